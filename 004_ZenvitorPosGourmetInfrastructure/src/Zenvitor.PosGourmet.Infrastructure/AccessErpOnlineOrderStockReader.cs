/*
 * Reads current stock levels over ODBC from an ERP database for the configured warehouse and maps
 * them onto the given products. Stock-controlled products are first deduplicated by Id. One
 * grouped query then sums the quantities per product code. Each product takes the total found
 * under its Code, else under its LegacyKey, else zero.
 */
using System.Data;
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class AccessErpOnlineOrderStockReader : IOnlineOrderStockReader
{
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpOnlineOrderStockReader(ZenvitorErpConfiguration configuration)
    {
        _configuration = configuration;
    }

    public int WarehouseId => _configuration.WarehouseId;

    public IReadOnlyDictionary<int, decimal> ReadCurrentStock(
        IReadOnlyCollection<Product> products)
    {
        // Duplicates by Id keep their first occurrence, so the ToDictionary call at the end cannot
        // throw on a repeated key.
        var stockProducts = products
            .Where(product => product.ControlsStock)
            .GroupBy(product => product.Id)
            .Select(group => group.First())
            .ToList();
        // When no product controls stock, no connection is opened.
        if (stockProducts.Count == 0)
        {
            return new Dictionary<int, decimal>();
        }

        using var connection = AccessOdbcConnectionFactory.Open(_configuration, true);
        using var command = new OdbcCommand(
            "SELECT P_CODIGO,\n" +
            " Sum(IIf(IsNull(QUANT),0,QUANT)) AS StockActual\n" +
            " FROM PRODUTOS_STOCK\n" +
            " WHERE SUB_UNIDADE_ID=?\n" +
            " GROUP BY P_CODIGO", connection)
        {
            CommandTimeout = 40
        };
        command.Parameters.Add("@warehouse", OdbcType.Int).Value = WarehouseId;
        using var reader = command.ExecuteReader();
        // Codes are matched case-insensitively, and if two trimmed codes collide, the last row
        // read wins.
        var byCode = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var code = Convert.ToString(reader["P_CODIGO"])?.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                continue;
            }

            byCode[code] = Convert.ToDecimal(reader["StockActual"] is DBNull
                ? 0
                : reader["StockActual"]);
        }

        // For example, if Code "A1" is missing but LegacyKey "a1" has 5, the result is 5; if
        // neither is found, it is 0m.
        return stockProducts.ToDictionary(
            product => product.Id,
            product => byCode.TryGetValue(product.Code, out var rawCode)
                ? rawCode
                : byCode.TryGetValue(product.LegacyKey, out var legacyCode)
                    ? legacyCode
                    : 0m);
    }
}
