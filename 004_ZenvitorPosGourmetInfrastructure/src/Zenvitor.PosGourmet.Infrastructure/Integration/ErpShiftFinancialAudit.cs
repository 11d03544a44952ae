/*
 * Records one shift's ERP financial audit, with per-document-type counts and totals rolled up into
 * shift-wide figures.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpDocumentTypeAudit(string Type, int Issued, int Cancelled, decimal GrossTotal, decimal SalesEffect);

public sealed record ErpShiftFinancialAudit(
    int ShiftId,
    IReadOnlyList<ErpDocumentTypeAudit> Documents,
    decimal SalesTotal,
    decimal ReceiptsTotal,
    decimal InvoiceFallbackTotal,
    decimal CashTotal,
    int PendingOrders,
    decimal PendingOrdersTotal,
    int ZeroOrdersOpen,
    int ZeroOrdersClosed,
    int RemovedLines,
    decimal RemovedLinesTotal)
{
    public int IssuedDocuments => Documents.Sum(x => x.Issued);
    public int CancelledDocuments => Documents.Sum(x => x.Cancelled);
    /// <summary>
    /// Uses receipts when any were recorded, otherwise the invoice fallback: receipts of 0 and a
    /// fallback of 120.50 give 120.50.
    /// </summary>
    public decimal EffectiveReceivedTotal => ReceiptsTotal != 0 ? ReceiptsTotal : InvoiceFallbackTotal;
}
