/*
 * Immutable record describing a table, its room and seat count.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record PosReservationTable(
    int Id,
    string Code,
    string Name,
    int RoomId,
    string RoomName,
    int Seats)
{
    /// <summary>
    /// Falls back to the bare table name when the room name is blank.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(RoomName)
            ? Name
            : $"{RoomName}  •  {Name}";
}
