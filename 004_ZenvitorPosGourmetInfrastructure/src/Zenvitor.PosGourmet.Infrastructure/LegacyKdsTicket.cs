/*
 * Immutable records for kitchen-display tickets, their line items and their destinations, where a
 * ticket's finality is derived from its status text.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record LegacyKdsDestination(string Code, string Name, int Order);

public sealed record LegacyKdsTicketItem(
    int Id,
    string Description,
    decimal Quantity,
    string Unit,
    string Notes,
    string Modifiers,
    bool Removed);

public sealed record LegacyKdsTicket(
    int Id,
    string SourcePrefix,
    string Uuid,
    string CommandCode,
    string Destination,
    string Status,
    string Table,
    string Room,
    string Operator,
    DateTime SentAt,
    DateTime? StartedAt,
    DateTime? ReadyAt,
    DateTime? DeliveredAt,
    int TargetMinutes,
    int Priority,
    string Notes,
    IReadOnlyList<LegacyKdsTicketItem> Items)
{
    /// <summary>
    /// Status is normalized before the comparison, so only the normalized forms are matched, and
    /// any other normalized value counts as not final.
    /// </summary>
    public bool IsFinal => LegacyKdsRepository.NormalizeStatus(Status) is "ENTREGUE" or "CONCLUIDO" or "CANCELADO";
}
