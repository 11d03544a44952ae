/*
 * Describes one online order line by product code, quantity and notes, with modifier ids optional
 * and null by default.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed record OnlineOrderImportLine(
    string OnlineOrderId,
    string OnlineOrderLineId,
    string ProductCode,
    decimal Quantity,
    string Notes,
    IReadOnlyCollection<int>? ModifierIds = null);
