/*
 * Immutable record of one product's catalog data. Family, subfamily and type are held as plain
 * ids, and record equality compares the Modifiers list by reference, not item by item.
 */
using System.Collections.Generic;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpManagedProduct(
    int Id,
    string Code,
    string Name,
    string Reference,
    int FamilyId,
    int SubFamilyId,
    int TypeId,
    decimal GrossPrice,
    decimal VatRate,
    decimal Stock,
    bool ControlsStock,
    bool IsFavorite,
    bool IsHighlighted,
    string ImagePath,
    IReadOnlyList<ErpManagedModifier> Modifiers,
    ErpProductRouting Routing);
