/*
 * Immutable record of a product type carrying its own VAT rate, which nothing here ties to a
 * product's VatRate.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpProductType(
    int Id,
    string Name,
    decimal VatRate);
