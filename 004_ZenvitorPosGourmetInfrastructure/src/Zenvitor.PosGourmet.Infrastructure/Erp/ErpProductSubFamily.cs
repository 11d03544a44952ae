/*
 * Immutable record shaped like a family, plus a FamilyId that names its parent family only by id.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpProductSubFamily(
    int Id,
    int FamilyId,
    string Name,
    string SortOrder,
    int ProductCount);
