/*
 * Runs the payment dialog that FECHAR CONTA opens, through its keypad and buttons, over an account
 * holding two products in a JSON repository in a temp folder. The test then passes the dialog's
 * Request to PosService.CloseAccount and checks what was stored. One test uses no terminal and
 * settles by card plus cash with change. With a terminal set against the HTTP fixture, card
 * payments are approved, declined or cancelled. With the simulator, the close stays locked until
 * the card is confirmed.
 */
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Http;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Payment;

/// <summary>
/// FECHAR CONTA as the POS runs it: the payment screen over the account (with the card terminal its settings name),
/// then PosService closing it.
/// </summary>
[Collection("HTTP stand-in")]
public sealed class PaymentDialogTests : IDisposable
{
    private readonly HttpStandIn _standIn;
    /// <summary>
    /// Product ids in the repository catalogue; with one of each, the account is due 7 400 Kz.
    /// </summary>
    private const int Burger = 6, Coffee = 1;
    private readonly TempFolder _folder = new();
    private readonly PosService _service;
    private readonly Account _account;

    public PaymentDialogTests(HttpStandIn standIn)
    {
        _standIn = standIn;
        // Each test starts from its own repository file, so closed accounts never leak between
        // tests.
        _service = new PosService(new JsonPosRepository(_folder.File("pos.json")));
        _account = _service.CreateAccountWithProduct(1, Burger);
        _service.AddProduct(_account.Id, Coffee);
        // Reloaded so the account includes the coffee line added after it was created.
        _account = _service.GetAccount(_account.Id);
    }

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Shown non-modally so the test can drive it directly; without a terminal setting, card
    /// payments are recorded with no terminal exchange.
    /// </summary>
    private PaymentDialog Open(PaymentTerminalSetting? terminal = null)
    {
        var dialog = new PaymentDialog(_account, _service.GetTable(_account.TableId), _service.SalesDocumentTypes, _service.PaymentMethods, terminalSetting: terminal);
        dialog.Show();
        return dialog;
    }

    private static void Keys(Form dialog, string keys)
    {
        // Each character is a keypad button's text, so "1000,13" also presses the comma key.
        foreach (var key in keys) FormDriver.Click(dialog, key.ToString());
    }

    [Fact]
    public void Demo_account_is_paid_by_card_and_cash_with_change_and_closed_locally() => FormDriver.Run(ui =>
    {
        using var dialog = Open();
        // The amount field is preset to the amount still due.
        Assert.Equal(7_400m, FormDriver.Find<NumericUpDown>(dialog, _ => true).Value);

        FormDriver.Click(dialog, "Multicaixa");
        Keys(dialog, "4000");
        FormDriver.Click(dialog, "ADICIONAR");
        FormDriver.Click(dialog, "Numerário");
        Assert.Equal(3_400m, FormDriver.Find<NumericUpDown>(dialog, _ => true).Value);
        Keys(dialog, "1000");
        FormDriver.Click(dialog, "ADICIONAR");
        var grid = FormDriver.Find<PosPaymentGrid>(dialog, _ => true);
        grid.CurrentCell = grid.Rows[1].Cells[0];
        FormDriver.Click(dialog, "REMOVER PAGAMENTO"); // the last row: the grid's current row goes with it
        Assert.Empty(ui.Messages);
        // Removing the 1 000 cash row brings the amount due back to 7 400 - 4 000 = 3 400.
        Assert.Equal($"POR PAGAR\n{3_400m:N2} Kz", FormDriver.Find<Label>(dialog, x => x.Text.StartsWith("POR PAGAR")).Text);
        Keys(dialog, "5000");
        FormDriver.Click(dialog, "ADICIONAR");
        // 5 000 cash against 3 400 due leaves 1 600 change.
        Assert.Equal($"Documento saldado. Troco: {1_600m:N2} Kz", FormDriver.Find<Label>(dialog, x => x.Text.StartsWith("Documento saldado")).Text);
        FormDriver.Click(dialog, "FECHAR CONTA");

        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        var result = _service.CloseAccount(_account.Id, dialog.Request);
        // Total received counts what was handed over, 4 000 + 5 000 = 9 000.
        Assert.Equal((1_600m, 9_000m), (result.Change, result.TotalReceived));
        var closed = _service.GetAccount(_account.Id);
        Assert.True(closed.IsClosed);
        // The cash row is stored at the 3 400 it settles, not the 5 000 handed over.
        Assert.Equal(new[] { ("MB", 4_000m), ("NU", 3_400m) }, closed.Payments.Select(x => (x.LedgerCode, x.Amount)));
    });

    private static string[] Details(Form dialog)
        => FormDriver.Find<PosPaymentGrid>(dialog, _ => true).Rows.Cast<DataGridViewRow>().Select(x => $"{x.Cells[1].Value:0.00} {x.Cells[2].Value}").ToArray();

    [Fact]
    public void Card_payments_go_through_the_ingenico_middleware_approved_declined_and_cancelled() => FormDriver.Run(ui =>
    {
        using var dialog = Open(new PaymentTerminalSetting { Enabled = true, BaseUrl = _standIn.Address.AbsoluteUri, ApiKey = HttpStandIn.ApiKey, TerminalId = "ECR-0001" });
        var close = FormDriver.Find<Button>(dialog, x => x.Text == "FECHAR CONTA");
        FormDriver.Click(dialog, "Multicaixa");
        Keys(dialog, "3000");
        FormDriver.Click(dialog, "ADICIONAR");
        ui.Until(() => Details(dialog).Any(x => x.Contains("APROVADO")), "the terminal's approval");
        FormDriver.Click(dialog, "Multicaixa");
        Keys(dialog, "1000,13");
        FormDriver.Click(dialog, "ADICIONAR");
        // The second card payment waits until its status leaves A AGUARDAR.
        ui.Until(() => Details(dialog).Length == 2 && !Details(dialog)[1].Contains("AGUARDAR"), "the terminal's answer");
        // The decimal separator follows the current culture, so commas are normalised before
        // comparing.
        Assert.Equal("1000.13 TERMINAL: RECUSADO", Details(dialog)[1].Replace(',', '.'));
        // A declined card leaves the account unpaid, so it cannot be closed.
        Assert.False(close.Enabled);

        FormDriver.Click(dialog, "VOLTAR");
        // Leaving while a card is approved raises a warning instead of discarding it.
        Assert.StartsWith("Existe um pagamento aprovado", ui.Messages.Single());
        var grid = FormDriver.Find<PosPaymentGrid>(dialog, _ => true);
        grid.CurrentCell = grid.Rows[0].Cells[0];
        FormDriver.Click(dialog, "REMOVER PAGAMENTO");
        ui.Until(() => Details(dialog).Length == 1, "the cancellation on the terminal");
        // The row is removed only after the terminal confirms the cancellation, with no new
        // message.
        Assert.Single(ui.Messages); // removed only once the terminal confirmed the cancellation

        FormDriver.Click(dialog, "Multicaixa");
        // With nothing typed, the preset amount due is used: the whole 7 400, since neither the
        // cancelled nor the declined payment counts.
        FormDriver.Click(dialog, "ADICIONAR");
        ui.Until(() => close.Enabled, "the settled account");
        FormDriver.Click(dialog, "FECHAR CONTA");
        // The declined row stays in the settlement but is not counted as received.
        var card = dialog.Request.Settlement.Payments.Single(x => x.CountsAsReceived);
        Assert.Equal((7_400m, TerminalPaymentStatus.Approved, "Ingenico ECR", 6), (card.Amount, card.TerminalStatus, card.TerminalProvider, card.TerminalApprovalCode.Length));
        _service.CloseAccount(_account.Id, dialog.Request);
    });

    [Fact]
    public void The_simulated_terminal_keeps_the_account_open_until_it_confirms_the_card() => FormDriver.Run(ui =>
    {
        // The simulator is polled every 250 ms.
        using var dialog = Open(new PaymentTerminalSetting { Enabled = true, Provider = "Simulador", PollIntervalMilliseconds = 250 });
        var close = FormDriver.Find<Button>(dialog, x => x.Text == "FECHAR CONTA");
        FormDriver.Click(dialog, "Multicaixa");
        FormDriver.Click(dialog, "ADICIONAR");
        Assert.Equal($"{7_400m:0.00} TERMINAL: A AGUARDAR", Details(dialog).Single());
        Assert.False(close.Enabled);
        ui.Until(() => close.Enabled, "the simulator's approval");
        Assert.Equal($"{7_400m:0.00} TERMINAL: APROVADO SIM-OK", Details(dialog).Single());
    });
}
