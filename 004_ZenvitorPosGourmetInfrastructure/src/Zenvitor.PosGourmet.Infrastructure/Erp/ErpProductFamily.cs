/*
 * Immutable record of one product family, whose SortOrder is held as text rather than a number.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpProductFamily(
    int Id,
    string Name,
    string SortOrder,
    int ProductCount);
