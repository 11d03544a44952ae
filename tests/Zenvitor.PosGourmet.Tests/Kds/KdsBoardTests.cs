/*
 * Tests of LegacyKdsRepository, each on a fresh KDS database built by KdsDatabase and disposed
 * after that test. Tickets are written straight into the tables and then read back through the
 * repository. The checks cover filtering and order, the status flow with its timestamps and item
 * states, and refusal of a change based on a stale copy. KdsProcessSettingsTests checks the
 * per-company process settings by pointing ZENVITOR_POS_SETTINGS_ROOT at a temp folder and
 * restoring it afterwards.
 */
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Kds.WinForms;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Kds;

/// <summary>The KDS program's jobs on a company's KDS database, through LegacyKdsRepository as the board calls it.</summary>
public sealed class KdsBoardTests : IDisposable
{
    /// <summary>
    /// Noon today, so offsets of a few minutes stay on the same day.
    /// </summary>
    private static readonly DateTime Sent = DateTime.Today.AddHours(12);
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own database file.
    /// </summary>
    private readonly KdsDatabase _database = new();

    public void Dispose() => _database.Dispose();

    [Fact]
    public void Tickets_and_destinations_are_read_without_hidden_deleted_or_repeated_ones()
    {
        // With monitoring switched off for P4, ReadDestinations lists only P1 to P3.
        _database.Execute("UPDATE KDS_DESTINOS SET MonitorAtivo=0 WHERE Codigo='P4'");
        var grill = _database.InsertTicket("M5-1", "P1", "PENDENTE", Sent.AddMinutes(2), ("Bife da vazia", 2m, false), ("Batata frita", 1m, true));
        var bar = _database.InsertTicket("KDS_", "uuid-bar", "M5-2", "P2", "EM PREPARAÇÃO", Sent, false, ("Limonada", 1m, false));
        // This row has the same UUID as the bar ticket but sits under the POS_KDS_ prefix, and it
        // must not appear twice. The deleted ticket on the next line must be left out.
        _database.InsertTicket("POS_KDS_", "uuid-bar", "M5-2", "P2", "PENDENTE", Sent, false);
        _database.InsertTicket("KDS_", "uuid-gone", "M5-3", "P1", "PENDENTE", Sent, true);

        Assert.Equal(new[] { "P1", "P2", "P3" }, _database.Repository.ReadDestinations().Select(x => x.Code));
        Assert.Equal("Produção 1", _database.Repository.ReadDestinations()[0].Name);
        var tickets = _database.Repository.ReadTickets();
        // The order follows the sent time: bar was sent at noon, grill two minutes later.
        Assert.Equal(new[] { bar, grill }, tickets.Select(x => x.Id));
        Assert.Equal("KDS_", tickets[0].SourcePrefix);
        // "EM PREPARAÇÃO" normalizes to "PREPARACAO", upper case and without the accent or the
        // leading word.
        Assert.Equal("PREPARACAO", LegacyKdsRepository.NormalizeStatus(tickets[0].Status));
        Assert.Equal(new[] { "M5-1" }, tickets.Where(x => x.Destination == "P1").Select(x => x.CommandCode));
        var items = tickets[1].Items;
        // Items come back in insertion order and keep their removed flag.
        Assert.Equal(new[] { ("Bife da vazia", 2m, false), ("Batata frita", 1m, true) }, items.Select(x => (x.Description, x.Quantity, x.Removed)));
    }

    [Fact]
    public void A_ticket_advances_from_pending_to_delivered_stamping_each_time()
    {
        var id = _database.InsertTicket("M2-1", "P1", "PENDENTE", Sent, ("Caldo verde", 1m, false), ("Pão", 1m, true));

        // Each AdvanceTicket call moves one step and returns the new status. The ticket is reread
        // every time so each call works on the current row.
        foreach (var expected in new[] { "PREPARACAO", "PRONTO", "ENTREGUE" })
            Assert.Equal(expected, _database.Repository.AdvanceTicket(_database.Ticket(id)));

        var ticket = _database.Ticket(id);
        Assert.Equal("ENTREGUE", ticket.Status);
        Assert.NotNull(ticket.StartedAt);
        Assert.True(ticket.StartedAt <= ticket.ReadyAt && ticket.ReadyAt <= ticket.DeliveredAt);
        // Items follow the ticket to ENTREGUE, but a removed line stays REMOVIDO.
        Assert.Equal(new[] { "ENTREGUE", "REMOVIDO" }, new[] { "Caldo verde", "Pão" }.Select(x => _database.Row($"SELECT Estado FROM KDS_TICKET_ITENS WHERE Designacao='{x}'")[0]));
        // One event row is written per step, three in all.
        Assert.Equal("3", _database.Row($"SELECT Count(*) FROM KDS_EVENTOS WHERE TicketID={id}")[0]);
        // Advancing a delivered ticket returns ENTREGUE again.
        Assert.Equal(ticket.Status, _database.Repository.AdvanceTicket(ticket));
    }

    [Fact]
    public void A_ticket_moved_to_another_column_and_back_to_pending_loses_its_times()
    {
        var id = _database.InsertTicket("M7-1", "P3", "PENDENTE", Sent, ("Pudim", 1m, false));

        // Jumping straight from PENDENTE to PRONTO fills in StartedAt as well as ReadyAt.
        Assert.Equal("PRONTO", _database.Repository.ChangeTicketStatus(_database.Ticket(id), "PRONTO"));
        var ready = _database.Ticket(id);
        Assert.NotNull(ready.StartedAt);
        Assert.NotNull(ready.ReadyAt);
        Assert.Null(ready.DeliveredAt);

        // Moving back to PENDENTE clears the times and resets the items. An unknown status throws
        // ArgumentOutOfRangeException.
        Assert.Equal("PENDENTE", _database.Repository.ChangeTicketStatus(ready, "PENDENTE"));
        var pending = _database.Ticket(id);
        Assert.Equal("PENDENTE", pending.Status);
        Assert.Null(pending.StartedAt);
        Assert.Null(pending.ReadyAt);
        Assert.Equal("PENDENTE", _database.Row("SELECT Estado FROM KDS_TICKET_ITENS WHERE Designacao='Pudim'")[0]);
        Assert.Throws<ArgumentOutOfRangeException>(() => _database.Repository.ChangeTicketStatus(pending, "PERDIDO"));
    }

    [Fact]
    public void A_change_is_refused_when_another_monitor_changed_the_ticket_first()
    {
        var id = _database.InsertTicket("M1-4", "P1", "PENDENTE", Sent, ("Arroz de pato", 1m, false));
        // Two reads of the same row stand for two monitors holding the same version.
        var seenByKitchen = _database.Ticket(id);
        var seenByPass = _database.Ticket(id);

        _database.Repository.AdvanceTicket(seenByKitchen);
        // The pass's stale copy is refused, and the kitchen's change remains on both the ticket
        // and its items.
        var refused = Assert.Throws<InvalidOperationException>(() => _database.Repository.ChangeTicketStatus(seenByPass, "PRONTO"));

        Assert.Contains("alterado por outro monitor", refused.Message);
        Assert.Equal("PREPARACAO", _database.Ticket(id).Status);
        Assert.Equal("PREPARACAO", _database.Row("SELECT Estado FROM KDS_TICKET_ITENS WHERE Designacao='Arroz de pato'")[0]);
    }
}

/// <summary>The board's mode and process columns, kept per company under the POS settings root.</summary>
[Collection("ZENVITOR_POS_SETTINGS_ROOT")]
public sealed class KdsProcessSettingsTests
{
    [Fact]
    public void Process_columns_are_saved_and_read_per_company()
    {
        using var folder = new TempFolder();
        // The old value is kept so the finally block can restore it. The collection attribute
        // keeps tests that share this variable from running at the same time.
        var previous = Environment.GetEnvironmentVariable("ZENVITOR_POS_SETTINGS_ROOT");
        Environment.SetEnvironmentVariable("ZENVITOR_POS_SETTINGS_ROOT", folder.Path);
        try
        {
            // With no file yet, Load returns the defaults: process mode off and all four columns.
            var first = KdsProcessSettings.Load(1);
            Assert.False(first.ProcessMode);
            Assert.Equal(new[] { "PENDENTE", "PREPARACAO", "PRONTO", "ENTREGUE" }, first.Columns);
            first.ProcessMode = true;
            first.Columns = new List<string> { "PREPARACAO", "PRONTO" };
            first.Save(1);

            var reread = KdsProcessSettings.Load(1);
            Assert.True(reread.ProcessMode);
            Assert.Equal(new[] { "PREPARACAO", "PRONTO" }, reread.Columns);
            // Describe matches a status given in lower case, with accent and leading "em".
            Assert.Equal("Preparação", reread.Describe("em preparação").Title);
            Assert.False(KdsProcessSettings.Load(2).ProcessMode);
            Assert.Equal(4, KdsProcessSettings.Load(2).Columns.Count);
            // Saving company 1 writes kds-process-1.json under the root, while company 2 keeps its
            // defaults.
            Assert.True(File.Exists(folder.File("kds-process-1.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENVITOR_POS_SETTINGS_ROOT", previous);
        }
    }
}
