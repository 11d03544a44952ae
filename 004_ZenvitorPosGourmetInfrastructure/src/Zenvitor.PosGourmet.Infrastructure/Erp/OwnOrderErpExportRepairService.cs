/*
 * Declares two immutable positional records that only carry data, compared by value, with no
 * behavior of their own.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Equality compares all nine fields, including both decimal amounts.
/// </summary>
public sealed record ErpManagedModifier(
    int Id,
    string ProductCode,
    string ProductName,
    decimal Quantity,
    decimal ExtraPrice,
    bool Optional,
    bool ShowOnDocument,
    bool ShowValue,
    bool MovesStock);

public sealed record ErpProductChoice(
    int Id,
    string Code,
    string Name,
    string Family,
    string SubFamily);
