/*
 * Immutable positional records carrying document data: lines and payments, gathered with a header
 * into one document details record, plus reports of removed lines and pending accounts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Zenvitor.PosGourmet.Core;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// The four tax fields default to zero, so a line can be built from its first six values alone.
/// </summary>
public sealed record ErpDocumentLine(
    string Code,
    string Description,
    decimal Quantity,
    string Unit,
    decimal Total,
    bool Removed,
    decimal TaxRate = 0m,
    decimal TaxBase = 0m,
    decimal TaxAmount = 0m,
    int TaxTypeId = 0);

/// <summary>
/// AllowsChange is false unless a caller sets it.
/// </summary>
public sealed record ErpDocumentPayment(int MethodId, string Method, decimal Amount, bool AllowsChange = false);

/// <summary>
/// AmountReceived defaults to zero when only the change is supplied.
/// </summary>
public sealed record ErpDocumentDetails(
    ErpDocumentReport Header,
    IReadOnlyList<ErpDocumentLine> Lines,
    IReadOnlyList<ErpDocumentPayment> Payments,
    decimal Change,
    decimal AmountReceived = 0m);

public sealed record ErpRemovedLineReport(
    int DocumentId,
    DateTime RemovedAt,
    string Document,
    string Table,
    string Code,
    string Product,
    decimal Quantity,
    string Unit,
    decimal Total,
    string RemovedBy);

public sealed record ErpPendingAccount(
    int Id,
    string Number,
    DateTime Date,
    string Table,
    string Customer,
    decimal Total);
