/*
 * Immutable records for an ERP credit note: a preparation holding the source document, its
 * creditable lines and refund methods, and a request that sends chosen line quantities back.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpRefundMethod(int Id, string Name);

public sealed record ErpCreditNoteLine(
    int SourceLineId,
    string Code,
    string Description,
    decimal OriginalQuantity,
    decimal CreditedQuantity,
    decimal AvailableQuantity,
    string Unit,
    decimal AvailableTotal);

public sealed record ErpCreditNotePreparation(
    int DocumentId,
    string DocumentNumber,
    DateTime Date,
    string Customer,
    decimal OriginalTotal,
    int CreditNoteTypeId,
    string CreditNoteType,
    bool RequiresRefundMethod,
    bool RequiresSettlement,
    IReadOnlyList<ErpCreditNoteLine> Lines,
    IReadOnlyList<ErpRefundMethod> RefundMethods);

/// <summary>
/// Pairs a source line id, of the kind ErpCreditNoteLine carries, with a quantity to credit.
/// </summary>
public sealed record ErpCreditNoteSelection(int SourceLineId, decimal Quantity);

/// <summary>
/// RefundMethodId is nullable, so a request can leave out a refund method.
/// </summary>
public sealed record ErpCreditNoteRequest(
    int DocumentId,
    IReadOnlyList<ErpCreditNoteSelection> Lines,
    string Reason,
    int? RefundMethodId,
    int UserId,
    string Workstation);
