/*
 * Immutable value records that carry fiscal issue and readiness results, plus the data for
 * preparing and requesting a current-account receipt.
 */
using Zenvitor.PosGourmet.Core.Domain;
using System.Collections.Generic;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// The last two parameters default to false and 0, so callers may leave them out when constructing
/// it.
/// </summary>
public sealed record ErpFiscalIssueResult(
    int DocumentId,
    int FiscalNumber,
    string DocumentNumber,
    string FiscalHash,
    int NumeratorId,
    bool RecoveredFromPreviousCommit = false,
    int RemovalArchiveDocumentId = 0);

public sealed record ErpFiscalReadinessResult(bool Ready, string Database, int SignedDocumentTypes, string Message);

public sealed record ErpCurrentAccountReceiptPreparation(
    int SourceDocumentId,
    string SourceDocumentNumber,
    int CustomerId,
    string Customer,
    string CustomerTaxId,
    string CustomerPhone,
    decimal Outstanding,
    IReadOnlyList<SalesDocumentType> ReceiptTypes,
    IReadOnlyList<PaymentMethod> PaymentMethods);

/// <summary>
/// Amount is a decimal, so money values stay exact in base ten rather than binary floating point.
/// </summary>
public sealed record ErpCurrentAccountReceiptRequest(
    int SourceDocumentId,
    int ReceiptDocumentTypeId,
    int PaymentMethodId,
    decimal Amount,
    string Reference,
    int UserId,
    string Workstation);
