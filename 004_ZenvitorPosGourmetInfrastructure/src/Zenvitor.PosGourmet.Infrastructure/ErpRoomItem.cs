/*
 * Immutable record of a room and whether this station shows it.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpRoomItem(
    int Id,
    string Name,
    string Description,
    bool VisibleAtStation);
