/*
 * Holds one stock reading for a product in a warehouse and derives from its status both a display
 * text and a shortfall check.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed record OnlineOrderStockState(
    int ProductId,
    OnlineOrderStockReadStatus Status,
    decimal? Quantity,
    int WarehouseId,
    string Error = "")
{
    public string DisplayText
        => Status switch
        {
            OnlineOrderStockReadStatus.NotControlled => "—",
            OnlineOrderStockReadStatus.Unavailable => "Indisponível",
            _ => Quantity.GetValueOrDefault().ToString("N2")
        };

    /// <summary>
    /// Only controlled stock can fall short; a missing quantity counts as 0, so asking for 1
    /// returns true.
    /// </summary>
    public bool IsInsufficient(decimal requestedQuantity)
        => Status == OnlineOrderStockReadStatus.Controlled
           && Quantity.GetValueOrDefault() < requestedQuantity;
}
