/*
 * Immutable record of a product family and whether this station shows it.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpFamilyVisibilityItem(
    int Id,
    string Name,
    string Description,
    bool VisibleAtStation);
