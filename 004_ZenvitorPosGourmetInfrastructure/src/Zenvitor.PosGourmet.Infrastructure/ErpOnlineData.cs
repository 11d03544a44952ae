/*
 * Declares immutable records that carry ERP results to callers: a customer linked to a document, a
 * delivery's outcome, and a document cancellation's outcome.
 */
using System.Collections.Concurrent;
using System.Data.Odbc;
using System.Net.Http.Json;
using System.Text.Json;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpDocumentCustomer(
    int DocumentId,
    int CustomerId,
    string Name,
    string TaxId,
    string Phone,
    string Email,
    string Address,
    DateTime LastModified);

/// <summary>
/// Lines and PendingLines default to null rather than empty lists, so callers must null-check them
/// before enumerating.
/// </summary>
public sealed record ErpDeliveryResult(
    int DeliveryId,
    int OriginDocumentId,
    int LineCount,
    decimal Quantity,
    DateTime DeliveredAt,
    IReadOnlyList<ErpDeliveryPrintLine>? Lines = null,
    IReadOnlyList<ErpDeliveryPrintLine>? PendingLines = null,
    string Notes = "");

/// <summary>
/// Record equality compares every field, including CancelledAt.
/// </summary>
public sealed record ErpDocumentCancellationResult(
    int DocumentId,
    string DocumentNumber,
    string DocumentType,
    DateTime CancelledAt,
    int SettlementsCancelled,
    int StockMovementsRemoved);
