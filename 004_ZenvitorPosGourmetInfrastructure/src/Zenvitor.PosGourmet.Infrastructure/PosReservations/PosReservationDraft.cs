/*
 * Immutable record holding the editable fields of one reservation, keyed by table id.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record PosReservationDraft(
    int Id,
    DateTime? ExpectedUpdatedAt,
    string CustomerName,
    string CustomerPhone,
    string CustomerEmail,
    int TableId,
    DateTime ReservationAt,
    int People,
    string Status,
    string Preferences,
    string Notes);
