namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Base de dados KDS partilhada com os monitores de cozinha.</summary>
public interface ILegacyKdsRepository
{
    string DatabasePath { get; }

    IReadOnlyList<LegacyKdsDestination> ReadDestinations();

    IReadOnlyList<LegacyKdsTicket> ReadTickets();

    /// <summary>
    /// Returns the status that applies after the call; when nothing changes, the ticket's own
    /// status comes back.
    /// </summary>
    string AdvanceTicket(LegacyKdsTicket ticket);

    string ChangeTicketStatus(LegacyKdsTicket ticket, string targetStatus);
}
