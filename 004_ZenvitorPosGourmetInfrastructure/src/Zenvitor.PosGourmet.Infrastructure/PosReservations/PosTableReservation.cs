/*
 * Immutable reservation row that carries its table and room names and interprets a free-text
 * status. English or Portuguese status spellings are trimmed and upper-cased, then turned into an
 * activity flag, a future-attention check and a Portuguese display label.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record PosTableReservation(
    int Id,
    string Code,
    string Status,
    DateTime? ReservationAt,
    int People,
    string CustomerName,
    string CustomerPhone,
    string CustomerEmail,
    int TableId,
    string TableName,
    string RoomName,
    string Preferences,
    string Notes,
    string Origin,
    string SyncStatus)
{
    public DateTime? UpdatedAt { get; init; }

    /// <summary>
    /// Unknown, blank and seated statuses all count as active; only the cancelled, no-show and
    /// completed spellings return false.
    /// </summary>
    public bool IsActive
    {
        get
        {
            var status = NormalizeStatus(Status);
            return status is not ("CANCELLED" or "CANCELED" or "CANCELADA" or "NO_SHOW" or "FALTOU" or "ANULADA"
                or "COMPLETED" or "COMPLETE" or "CONCLUIDA" or "CONCLUÍDA" or "CONCLUIDO" or "CONCLUÍDO" or "FINISHED");
        }
    }

    /// <summary>
    /// A reservation at exactly now still qualifies; a blank status counts like pending, while
    /// seated does not.
    /// </summary>
    public bool RequiresFutureAttention(DateTime now)
    {
        return ReservationAt is not null
            && ReservationAt.Value >= now
            && NormalizeStatus(Status) is "" or "PENDING" or "PENDENTE" or "CONFIRMED" or "CONFIRMADA" or "CONFIRMADO" or "ACTIVE" or "ATIVA" or "ATIVO";
    }

    /// <summary>
    /// Unmapped values come back normalized, so " waiting " shows as WAITING, and a blank status
    /// shows SEM ESTADO.
    /// </summary>
    public string DisplayStatus => NormalizeStatus(Status) switch
    {
        "PENDING" or "PENDENTE" => "PENDENTE",
        "CONFIRMED" or "CONFIRMADA" or "CONFIRMADO" => "CONFIRMADA",
        "SEATED" or "SENTADA" or "OCUPADA" => "SENTADA",
        "CANCELLED" or "CANCELED" or "CANCELADA" => "CANCELADA",
        "NO_SHOW" or "FALTOU" => "FALTOU",
        "COMPLETED" or "COMPLETE" or "CONCLUIDA" or "CONCLUÍDA" or "CONCLUIDO" or "CONCLUÍDO" or "FINISHED" => "CONCLUÍDA",
        _ => string.IsNullOrWhiteSpace(NormalizeStatus(Status)) ? "SEM ESTADO" : NormalizeStatus(Status)
    };

    private static string NormalizeStatus(string value) => value.Trim().ToUpperInvariant();
}
