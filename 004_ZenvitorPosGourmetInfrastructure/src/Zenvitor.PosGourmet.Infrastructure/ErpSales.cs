
/*
 * Immutable record with value equality that returns a drafted credit note's identifiers, total,
 * type, refund method and fiscal-finalization flag.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpCreditNoteDraftResult(
    int DocumentId,
    string Reference,
    decimal Total,
    string CreditNoteType,
    string RefundMethod,
    bool RequiresFiscalFinalization);
