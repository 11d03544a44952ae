/*
 * Stock figures for one product in one warehouse, including reserved and sent quantities.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed record PosStockAvailability(
    int ProductId,
    int WarehouseId,
    decimal ObservedStock,
    decimal ReservedQuantity,
    decimal SentQuantity,
    decimal AvailableQuantity);
