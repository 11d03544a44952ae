/*
 * Checks four station helpers as their callers use them: where the customer display is placed and
 * what it renders, how the in-memory card repository derives balances and guards revisions, how
 * ODBC failures become operator messages, and how the exchange file store waits on a lock held by
 * another process. Each test builds its own data and shares only the card actor.
 */
using System.Data.Odbc;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.ConsumptionCards;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.Tests.Payment;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Online;

/// <summary>The customer display, the in-memory card ledger and the ODBC diagnostics, as their callers use them.</summary>
public sealed class StationLibraryTests
{
    private static readonly ConsumptionCardActor Actor = new(3, "Joao", "POSTO1");

    /// <summary>
    /// Builds a ledger movement bound to the card's open session and shift. A fresh operation id is
    /// used unless one is passed, which lets two transfer legs share it, and reverses names the
    /// movement that a reversal undoes.
    /// </summary>
    private static ConsumptionCardMovement Movement(ConsumptionCardAggregate card, ConsumptionCardMovementType type, decimal amount, Guid? operation = null, Guid? reverses = null) => new()
    {
        Id = Guid.NewGuid(), OperationId = operation ?? Guid.NewGuid(), SessionId = card.Session!.Id, Type = type, Amount = amount,
        ShiftId = card.Session.ShiftId, CreatedAt = DateTime.Now, ReversalOfMovementId = reverses
    };

    [Fact]
    public void The_customer_display_takes_the_screen_beside_the_operator_s_and_follows_the_cart() => FormDriver.Run(ui =>
    {
        var settings = new CustomerDisplaySettings { Enabled = true };
        // Each monitor's working area is 40 pixels shorter than its bounds (768 to 728), yet the
        // resolved rectangle below uses the full bounds: 1366,0 and 800×768.
        CustomerDisplayMonitor Monitor(string name, int x, int width) => new(name, new(x, 0, width, 768), new(x, 0, width, 728));
        Assert.True(CustomerDisplayPlacement.TryResolve(settings, new(0, 0, 1366, 768), [Monitor("POS", 0, 1366), Monitor("CLIENTE", 1366, 800)], out var bounds));
        Assert.Equal(new System.Drawing.Rectangle(1366, 0, 800, 768), bounds);
        // With only the operator's monitor there is nowhere to place the display, so TryResolve
        // returns false.
        Assert.False(CustomerDisplayPlacement.TryResolve(settings, new(0, 0, 1366, 768), [Monitor("POS", 0, 1366)], out _));

        using var folder = new TempFolder();
        var service = new PosService(new JsonPosRepository(folder.File("pos.json")));
        var account = service.CreateAccountWithProduct(1, 6);
        service.AddProduct(account.Id, 1);
        account = service.GetAccount(account.Id);
        using var display = new CustomerDisplayForm(settings, new CustomerDisplaySettingsManager(1, folder.Path));
        display.Show();
        display.Render(account, service.GetTable(account.TableId));
        var lines = FormDriver.Find<DataGridView>(display, _ => true);
        Assert.Contains($"{account.Total:N2} Kz", OnlineOrderTests.Labels(display));
        Assert.Contains($"Mesa {service.GetTable(1).Name}  •  Conta #{account.Number:0000}", OnlineOrderTests.Labels(display));
        // Quantities use at most two decimals, so 1 shows as 1 rather than 1,00.
        Assert.Equal(account.Lines.Select(x => $"{x.Quantity:0.##} × {x.Description}"), lines.Rows.Cast<DataGridViewRow>().Select(x => (string)x.Cells[0].Value));

        // Rendering with no account is the idle state: a waiting label and an empty grid.
        display.Render(null, null);
        Assert.Contains("Próximo cliente", OnlineOrderTests.Labels(display));
        Assert.Empty(lines.Rows.Cast<DataGridViewRow>());
    });

    [Fact]
    public void In_memory_cards_replay_their_balances_from_the_ledger_and_transfer_once()
    {
        var cards = new InMemoryConsumptionCardRepository();
        // The revision passed to each call is the one the caller last saw, and each append
        // advances it; that is why the values go 2, 3, 4, ending at 5 after the reversal.
        var card = cards.OpenSession(cards.Register("04A1B2C3D4", "0001", Actor).Card.Id, 1, 7, Actor);
        card = cards.AppendMovement(card.Card.Id, 2, Movement(card, ConsumptionCardMovementType.TopUp, 5000m));
        var consumption = Movement(card, ConsumptionCardMovementType.Consumption, 1250.5m);
        card = cards.AppendMovement(card.Card.Id, 3, consumption);
        // The consumption lowers the available balance to 5000 − 1250.5 = 3749.5, while the
        // financial balance stays at 5000.
        Assert.Equal((3749.5m, 5000m), (card.AvailableBalance, card.FinancialBalance));
        card = cards.AppendMovement(card.Card.Id, 4, Movement(card, ConsumptionCardMovementType.Reversal, 1250.5m, reverses: consumption.Id));
        Assert.Equal((5000m, 5000m, 5), (card.AvailableBalance, card.FinancialBalance, card.Card.Revision));
        // The revision is now 5, so a write that claims revision 4 is refused with the stale-card
        // message.
        Assert.Equal("O cartão foi alterado noutro posto. Volte a passá-lo no leitor.",
            Assert.Throws<InvalidOperationException>(() => cards.AppendMovement(card.Card.Id, 4, Movement(card, ConsumptionCardMovementType.Consumption, 1m))).Message);

        var other = cards.OpenSession(cards.Register("0099887766", "0002", Actor).Card.Id, 1, 7, Actor);
        var operation = Guid.NewGuid();
        var outgoing = Movement(card, ConsumptionCardMovementType.TransferOut, 2000m, operation);
        var incoming = Movement(other, ConsumptionCardMovementType.TransferIn, 2000m, operation);
        // The same transfer is applied twice with the same operation id and revisions; the second
        // call returns the cards without moving money again, so 5000 − 2000 leaves 3000 and the
        // other card holds 2000.
        cards.Transfer(card.Card.Id, 5, outgoing, other.Card.Id, 2, incoming);
        var (source, destination) = cards.Transfer(card.Card.Id, 5, outgoing, other.Card.Id, 2, incoming);

        Assert.Equal((3000m, 2000m, 2000m), (source.AvailableBalance, destination.AvailableBalance, destination.FinancialBalance));
        // Both sessions were opened with the 7 passed to OpenSession, so both cards are listed for
        // 7 and none for 8.
        Assert.Equal(new[] { "0001", "0002" }, cards.ReadOpenCards(7).Select(x => x.Card.DisplayNumber));
        Assert.Empty(cards.ReadOpenCards(8));
    }

    [Fact]
    public void Odbc_failures_become_the_operator_s_message_and_a_company_database_is_verified()
    {
        using var erp = new ErpDatabase();
        // The sample database verifies without throwing; a path to a missing file gives
        // FileNotFoundException with the operator's message.
        AccessOdbcDiagnostics.VerifyConnection(erp.Configuration);
        Assert.Equal("A base de dados configurada para a empresa não foi encontrada.", Assert.Throws<FileNotFoundException>(
            () => AccessOdbcDiagnostics.VerifyConnection(new ZenvitorErpConfiguration { DatabasePath = erp.File("outra.accdb") })).Message);

        // A driver name that does not exist gives a real OdbcException to classify; any other
        // exception is not a driver problem, and its own message passes through unchanged.
        var noDriver = Assert.Throws<OdbcException>(() => new OdbcConnection("Driver={Controlador Inexistente};Dbq=" + erp.DatabasePath).Open());
        Assert.True(AccessOdbcDiagnostics.IsDriverProblem(noDriver));
        Assert.StartsWith("O controlador ODBC «Microsoft Access Driver (*.mdb, *.accdb)» de 64 bits não está instalado.", AccessOdbcDiagnostics.UserMessage(noDriver));
        var other = new InvalidOperationException("Cartão não encontrado.");
        Assert.Equal((false, "Cartão não encontrado."), (AccessOdbcDiagnostics.IsDriverProblem(other), AccessOdbcDiagnostics.UserMessage(other)));
    }

    [Fact]
    public void The_exchange_file_waits_while_the_sync_agent_s_process_holds_its_lock()
    {
        using var folder = new TempFolder();
        var store = new OnlineOrderExchangeStore(1, folder.Path);
        store.Update(state => state.Orders.Count);
        // A separate python3 process takes an exclusive fcntl lock on the first byte of the
        // store's .lock file and holds it for 1.5 s.
        var agent = "import fcntl, sys, time\nf = open(sys.argv[1], 'a')\nfcntl.lockf(f, fcntl.LOCK_EX, 1, 0)\nprint('locked', flush=True)\ntime.sleep(1.5)";
        using var sync = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", $"-c \"{agent}\" \"{store.FilePath}.lock\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading the line proves the lock is held before the stopwatch starts.
        Assert.Equal("locked", sync.StandardOutput.ReadLine());
        var waited = System.Diagnostics.Stopwatch.StartNew();

        store.Update(state => { state.Outbox.Add(new OnlineOrderOutboxItem { Operation = "decision" }); return 0; });

        // More than 1000 ms elapsed shows that Update blocked until the other process released the
        // lock.
        Assert.True(waited.ElapsedMilliseconds > 1000, $"written after {waited.ElapsedMilliseconds} ms, while the other process held the lock");
        Assert.Single(store.Read().Outbox);
    }
}
