/*
 * A flat record holding one ERP document's header fields for reporting, where fields after
 * Cancelled default to zero, empty or null. Its computed properties read only the record's own
 * values to give a settlement state and to sign-adjust tax and total for deduction documents.
 */
using System;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpDocumentReport(
    int Id,
    string Number,
    DateTime Date,
    string Type,
    string Customer,
    string Operator,
    decimal Total,
    bool Cancelled,
    int FiscalUnitId = 0,
    string SaftSourceDocument = "",
    string FiscalHash = "",
    string CustomerTaxId = "",
    string SaftInvoiceType = "",
    string DocumentType = "",
    int SubUnitId = 0,
    string SequenceNumber = "",
    int CustomerId = 0,
    string CustomerPhone = "",
    string CustomerEmail = "",
    string CustomerAddress = "",
    int OriginDocumentId = 0,
    int DocumentTypeId = 0,
    decimal TotalPaid = 0,
    bool IsSettlementDocument = false,
    DateTime? LastModified = null,
    string Room = "",
    string Table = "",
    bool RequiresSettlement = false,
    decimal Discount = 0,
    decimal Tax = 0,
    int FinancialTypeId = 0)
{
    /// <summary>
    /// A cancelled document wins first. Otherwise a non-zero total with a positive balance after
    /// two-decimal rounding is pending. For example, Total 10.004 with TotalPaid 10 rounds to 0, so
    /// the document is settled.
    /// </summary>
    public string State => Cancelled 
      ? "Anulado" 
      : ((Total != 0 && Math.Round(Total - TotalPaid, 2) > 0) 
         ? "Pendente" 
         : "Liquidado");
    /// <summary>
    /// Any one of three codes marks a deduction, compared case-insensitively after trimming
    /// whitespace.
    /// </summary>
    public bool IsDeduction =>
        SaftInvoiceType.Trim().Equals("NC", StringComparison.OrdinalIgnoreCase) ||
        DocumentType.Trim().Equals("DEV", StringComparison.OrdinalIgnoreCase) ||
        Type.TrimStart().StartsWith("DEV", StringComparison.OrdinalIgnoreCase);

    public decimal ReportDiscount => Discount;

    /// <summary>
    /// Taking the absolute value and then negating forces deductions negative, whatever sign is
    /// stored. For example, Tax 5 or -5 both report -5.
    /// </summary>
    public decimal ReportTax => IsDeduction
        ? -Math.Abs(Tax)
        : Tax;

    public decimal ReportTotal => IsDeduction
        ? -Math.Abs(Total)
        : Total;
}
