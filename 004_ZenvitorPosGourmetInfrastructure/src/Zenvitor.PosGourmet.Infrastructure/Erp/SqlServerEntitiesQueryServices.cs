/*
 * Holds an immutable result pairing receipt and source document identifiers with fiscal data.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpCurrentAccountReceiptResult(
    int ReceiptDocumentId,
    int SourceDocumentId,
    int FiscalNumber,
    string DocumentNumber,
    decimal Amount,
    string FiscalHash);
