/*
 * Exercises the pending-order screen end to end. Each test writes orders into an OnlineStation's
 * exchange file, opens OnlineOrdersForm or MainForm through FormDriver, acts as the operator, and
 * then checks both the POS account and what was written back to the exchange file: order and line
 * status, version and outbox decisions. Open returns only after the grid holds the expected number
 * of orders and a header label is shown, so the assertions run on a loaded list. Tick and Touch
 * stand in for touch input that the grid and the choice dialog do not expose publicly.
 */
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Tests.Payment;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Online;

/// <summary>ONLINE: the pending orders the sync agent left in the exchange file, decided on OnlineOrdersForm.</summary>
public sealed class OnlineOrderTests : IDisposable
{
    private readonly OnlineStation _station = new();

    public void Dispose() => _station.Dispose();

    /// <summary>OnlineOrdersForm as MainForm's ONLINE opens it, with the POS's theme applied to it (Program.cs applies it
    /// to every open form).</summary>
    internal static OnlineOrdersForm Open(FormDriver ui, OnlineStation station, int orders)
    {
        var form = new OnlineOrdersForm(station.Online, station.Service, station.Operations, station.Settings, station.User, station.Stock);
        form.Show();
        Theme.Apply(form);
        // When zero orders are expected, an empty grid matches at once, so the label check is what
        // waits for the list to load.
        ui.Until(() => Grid(form, "Total").Rows.Count == orders && Labels(form).Any(x => x.StartsWith("PEDIDO ") || x == "SEM PEDIDOS PENDENTES"), "the pending orders");
        return form;
    }

    /// <summary>
    /// Recurses through every nested container, so labels inside panels are returned too, in
    /// control order.
    /// </summary>
    internal static IEnumerable<string> Labels(Control root)
        => root.Controls.Cast<Control>().SelectMany(x => (x is Label ? new[] { x.Text } : []).Concat(Labels(x)));

    /// <summary>
    /// The orders grid is the one with a Total column and the lines grid the one with a Reject
    /// column.
    /// </summary>
    internal static DataGridView Grid(Form form, string column) => FormDriver.Find<DataGridView>(form, grid => grid.Columns.Contains(column));

    /// <summary>A touch on a line's check box: the content click Mono's grid raises for it.</summary>
    private static void Tick(DataGridView grid, int row, string column)
    {
        grid.CurrentCell = grid.Rows[row].Cells[column];
        // OnCellContentClick is protected, so reflection raises it with the column's index and the
        // row; CurrentCell is set first so the handler sees the same cell.
        typeof(DataGridView).GetMethod("OnCellContentClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(grid, [new DataGridViewCellEventArgs(grid.Columns[column].Index, row)]);
    }

    /// <summary>The sala/mesa the operator touches in the choice dialog the form opens.</summary>
    private static void Touch(Form form, string button, string choice)
    {
        // The button opens the dialog modally and the click blocks until it closes; the timer
        // keeps ticking every 50 ms inside the dialog's message loop and clicks the choice once a
        // visible choice dialog appears.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name.StartsWith("TouchChoiceDialog") && x.Visible);
            if (dialog is not null) FormDriver.Click(dialog, choice);
        };
        timer.Start();
        FormDriver.Click(form, button);
    }

    private OnlineOrder Stored(string id) => _station.Exchange.Read().Orders.Single(x => x.Id == id);

    [Fact]
    public void An_order_is_refused_and_another_accepted_line_by_line_into_a_new_account_of_the_chosen_table() => FormDriver.Run(ui =>
    {
        // Three orders arrive but only two rows are expected, so the waiter app order is not
        // listed in this grid.
        _station.Arrives("WEB-1", OnlineOrderChannel.QrCode, ("BEB001", 2), ("PRA002", 1));
        _station.Arrives("WEB-2", OnlineOrderChannel.QrCode, ("SOB001", 3));
        _station.Arrives("APP-1", OnlineOrderChannel.WaiterApp, ("CAF001", 1));
        using var form = Open(ui, _station, 2);
        var orders = Grid(form, "Total");
        orders.Rows[1].Selected = true;
        // Rejecting the selected order asks once whether to reject all its still-pending lines,
        // and the order then leaves the list.
        FormDriver.Click(form, "REJEITAR PEDIDO");
        ui.Until(() => orders.Rows.Count == 1, "the refused order to leave the list");
        Assert.Equal("Rejeitar todas as linhas ainda pendentes deste pedido?", ui.Messages.Single());

        var lines = Grid(form, "Reject");
        // CurrentStock shows 48,00 for the first line's product and a dash for the second line.
        Assert.Equal(new[] { "48,00", "—" }, lines.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["CurrentStock"].Value));
        // Ticking Reject on the second line clears its Accept cell, so only L1 is accepted.
        Tick(lines, 1, "Reject");
        Assert.Equal(false, lines.Rows[1].Cells["Accept"].Value);
        Touch(form, "ESCOLHER SALA / MESA", "ESPLANADA - E1");
        FormDriver.Click(form, "CONFIRMAR SELECÇÃO");
        // The form exposes the new account's id and hides itself once the account is created.
        ui.Until(() => form.AcceptedAccountId is not null && !form.Visible, "the accepted order's account");

        var account = _station.Service.GetAccount(form.AcceptedAccountId!.Value);
        Assert.Equal((7, "Rosa Lemos", "+244923111222"), (account.TableId, account.CustomerName, account.CustomerPhone));
        // The single account line keeps the order and line ids that link it back to WEB-1 L1; the
        // rejected L2 never reaches the account.
        Assert.Equal(("BEB001", 2m, "WEB-1", "L1"), account.Lines.Select(x => (x.Code, x.Quantity, x.OnlineOrderId, x.OnlineOrderLineId)).Single());
        Assert.Equal("Pedido lançado na conta. O carrinho será aberto para confirmar e enviar a comanda.", ui.Messages.Last());
        var accepted = Stored("WEB-1");
        // The accepted order is stored as Accepted with version 2, and each line keeps its own
        // decision.
        Assert.Equal((OnlineOrderStatus.Accepted, 2), (accepted.Status, accepted.Version));
        Assert.Equal(new[] { OnlineOrderStatus.Accepted, OnlineOrderStatus.Rejected }, accepted.Lines.Select(x => x.Status).ToArray());
        Assert.Equal(OnlineOrderStatus.Rejected, Stored("WEB-2").Status);
        // Outbox decisions are listed in the order they were taken: the refusal of WEB-2 first,
        // then the acceptance of WEB-1, whose payload lists the rejected line and the chosen table
        // 7.
        Assert.Equal(new[] { "WEB-2", "WEB-1" }, _station.Exchange.Read().Outbox.Where(x => x.Operation == "decision").Select(x => x.EntityId));
        Assert.Contains("\"rejectedLineIds\":[\"L2\"],\"tableId\":7", _station.Exchange.Read().Outbox.Last().PayloadJson);
    });

    [Fact]
    public void Stock_below_the_ordered_quantity_is_shown_and_asked_about_and_a_no_leaves_the_order_pending() => FormDriver.Run(ui =>
    {
        // 60 ordered against 48 in stock turns the stock cell red before any decision is taken.
        _station.Arrives("WEB-3", OnlineOrderChannel.QrCode, ("BEB001", 60));
        using var form = Open(ui, _station, 1);
        var stock = Grid(form, "Reject").Rows[0].Cells["CurrentStock"];
        Assert.Equal(("48,00", Theme.Red), (stock.Value, stock.Style.BackColor));

        // Answering No to the stock question leaves the order pending and opens no account on
        // table 7.
        ui.Answer = _ => DialogResult.No;
        FormDriver.Click(form, "ACEITAR PEDIDO");
        ui.Until(() => ui.Messages.Count == 1, "the stock question");

        Assert.StartsWith("O stock foi atualizado antes da aceitação e requer atenção:\n\n• Coca-Cola 33cl: pedido 60,00, stock 48,00", ui.Messages[0]);
        Assert.Equal(OnlineOrderStatus.Pending, Stored("WEB-3").Status);
        Assert.Empty(_station.Service.GetOpenAccounts(7));
    });

    [Fact]
    public void Without_the_api_key_a_customer_qr_waits_in_the_outbox_for_the_sync_agent_and_is_not_shown() => FormDriver.Run(ui =>
    {
        // The default station has no API key, so the QR slot is recorded as pending with a
        // create-slot outbox item for the sync agent, and no QR dialog is opened.
        using var form = Open(ui, _station, 0);
        FormDriver.Click(form, "QR CLIENTE");
        ui.Until(() => ui.Messages.Count == 1, "the pending QR notice");

        var slot = _station.Exchange.Read().Slots.Single();
        Assert.Equal((OnlineSlotStatus.Pending, OnlineOrderChannel.QrCode, _station.Shift.Id), (slot.Status, slot.Channel, slot.ShiftId));
        Assert.Equal(("create-slot", slot.Id), _station.Exchange.Read().Outbox.Select(x => (x.Operation, x.EntityId)).Single());
        Assert.StartsWith("O QR ficou pendente e ainda não está disponível na Cloud.", ui.Messages[0]);
        Assert.Contains("Este posto não tem token/API key dos pedidos online.", ui.Messages[0]);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), x => x is OnlineQrDisplayDialog);
    });

    [Fact]
    public void The_polling_timer_imports_a_waiter_app_order_into_its_table_prints_its_commands_and_sends_it() => FormDriver.Run(ui =>
    {
        _station.Setting("POS", "PRINT0", "Zenvitor-PDF"); // the kitchen and bar printers: stubs/printer's CUPS queue
        _station.Setting("POS", "PRINT1", "Zenvitor-PDF");
        // Command tickets are also written as text files under this folder, which is where the
        // test reads them below.
        _station.Setting("POS_PRINTING", "TextOutputDirectory", _station.File("tickets"));
        _station.Arrives("APP-1", OnlineOrderChannel.WaiterApp, ("CAF001", 2), ("ACO003", 1));
        using var main = new MainForm(_station.Service, _station.File("empresa.json"), "ERP", _station.User, operationsManager: _station.Operations,
            settingsManager: _station.Settings, onlineOrderManager: _station.Online, onlineOrderStockReader: _station.Stock, companyId: _station.CompanyId);
        main.Show();
        // No button is pressed: MainForm's polling timer imports the order, so a longer wait is
        // given for it.
        ui.Until(() => Stored("APP-1").Status == OnlineOrderStatus.Accepted, "the order imported by the polling timer", 30);

        // The waiter app order named table 3, which now has one open account whose lines are
        // already marked as sent.
        var account = _station.Service.GetOpenAccounts(3).Single();
        Assert.Equal(new[] { ("CAF001", 2m, true), ("ACO003", 1m, true) }, account.Lines.Select(x => (x.Code, x.Quantity, x.IsSent)).ToArray());
        // Sorting by path gives the two ticket files a stable order for the per-ticket checks.
        var tickets = Directory.GetFiles(_station.File("tickets"), "Comanda_*.txt", SearchOption.AllDirectories).OrderBy(x => x).Select(File.ReadAllText).ToList();
        Assert.Equal(2, tickets.Count);
        Assert.Contains("1 x Funge", tickets[0]);
        Assert.Contains("2 x Café Expresso", tickets[1]);
        Assert.All(tickets, ticket => Assert.Contains("Operador: João Baptista", ticket));
        Assert.Contains("\"tableId\":3", _station.Exchange.Read().Outbox.Single().PayloadJson);
    });
}
