/*
 * Immutable positional records carry an ERP report for one period: a snapshot gathers a summary
 * plus read-only lists of detail rows.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Records compare by value, but the list members compare by reference.
/// </summary>
public sealed record ErpReportSnapshot(
    DateTime From,
    DateTime To,
    ErpReportSummary Summary,
    IReadOnlyList<ErpProductReport> Products,
    IReadOnlyList<ErpOperatorReport> Operators,
    IReadOnlyList<ErpFamilyReport> Families,
    IReadOnlyList<ErpRoomReport> Rooms,
    IReadOnlyList<ErpDocumentReport> Documents,
    IReadOnlyList<ErpParticipationReport> Participations,
    IReadOnlyList<ErpRemovedLineReport> RemovedLines,
    IReadOnlyList<ErpPendingAccount> PendingAccounts);

/// <summary>
/// Each row links a primary document to a participation entity, plus optional credit-note and
/// entity documents by id and label.
/// </summary>
public sealed record ErpParticipationReport(
    int PrimaryDocumentId,
    string PrimaryDocument,
    DateTime Date,
    string Customer,
    int ParticipationEntityId,
    string ParticipationEntity,
    decimal DocumentTotal,
    decimal ParticipationAmount,
    decimal CustomerAmount,
    int CreditNoteDocumentId,
    string CreditNoteDocument,
    int EntityDocumentId,
    string EntityDocument,
    string State);
