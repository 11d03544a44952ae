/*
 * Declares three private immutable records nested in the writer, grouping a payment method's
 * identifiers, a receipt's header and balance fields, and an earlier fiscal issue with its
 * document type and total.
 */
using System.Data.Odbc;
using System.Security.Cryptography;
using Zenvitor.PosGourmet.Core;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
    private sealed record PaymentMethodInfo(int Id, int BankAccountId, string Currency, string Name, string LedgerCode);

    private sealed record ReceiptSource(
        int Id,
        string Number,
        int TypeId,
        int CustomerId,
        string Customer,
        string CustomerTaxId,
        string CustomerPhone,
        decimal Total,
        decimal Paid,
        decimal Outstanding,
        bool Cancelled,
        bool Locked,
        int FinancialType,
        bool IsSettlementDocument,
        bool IsCurrentAccount);

    /// <summary>
    /// Positional record, so two instances are equal only when the result, document type id and
    /// total all compare equal.
    /// </summary>
    private sealed record ExistingFiscalIssue(ErpFiscalIssueResult Result, int DocumentTypeId, decimal Total);
}
