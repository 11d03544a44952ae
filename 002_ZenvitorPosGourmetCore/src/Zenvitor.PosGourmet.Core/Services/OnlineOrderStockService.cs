/*
 * Builds a stock state for each product for online orders, keyed by product Id. Products are
 * deduplicated by Id, and those that do not control stock get a NotControlled state with no
 * quantity. The stock-controlled ones are read from the reader in one batch, and a failed read
 * marks all of them Unavailable with the error message.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

public sealed class OnlineOrderStockService
{
    private readonly IOnlineOrderStockReader _reader;

    public OnlineOrderStockService(IOnlineOrderStockReader reader)
    {
        _reader = reader;
    }

    public IReadOnlyDictionary<int, OnlineOrderStockState> ReadCurrent(
        IReadOnlyCollection<Product> products)
    {
        // Keeps the first product of each Id, which also keeps ToDictionary from throwing on
        // duplicate keys.
        var uniqueProducts = products
            .GroupBy(product => product.Id)
            .Select(group => group.First())
            .ToList();
        var states = uniqueProducts
            .Where(product => !product.ControlsStock)
            .ToDictionary(
                product => product.Id,
                product => new OnlineOrderStockState(
                    product.Id,
                    OnlineOrderStockReadStatus.NotControlled,
                    null,
                    _reader.WarehouseId,
                    ""));
        var controlledProducts = uniqueProducts.Where(product => product.ControlsStock).ToList();

        // With nothing stock-controlled, the reader is never called.
        if (controlledProducts.Count == 0)
        {
            return states;
        }

        try
        {
            var currentStock = _reader.ReadCurrentStock(controlledProducts);
            foreach (var product in controlledProducts)
            {
                // A controlled product missing from the reader's result is reported as Controlled
                // with quantity 0.
                states[product.Id] = new OnlineOrderStockState(
                    product.Id,
                    OnlineOrderStockReadStatus.Controlled,
                    currentStock.TryGetValue(product.Id, out var quantity) ? quantity : 0m,
                    _reader.WarehouseId,
                    "");
            }
        }
        catch (Exception exception)
        {
            // The single exception is applied to every controlled product, since the batch read
            // gives no outcome per product.
            foreach (var product in controlledProducts)
            {
                states[product.Id] = new OnlineOrderStockState(
                    product.Id,
                    OnlineOrderStockReadStatus.Unavailable,
                    null,
                    _reader.WarehouseId,
                    exception.Message);
            }
        }

        return states;
    }
}
