using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.Tests.Http;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Payment;

/// <summary>
/// The payment screen as MainForm opens it against the ERP once the licence check is passed (here it never is: these
/// start past it), with the company's customers, hotel stays and online tax-id services (the HTTP stand-in's company).
/// </summary>
[Collection("HTTP stand-in")]
public sealed class CustomerAndHotelTests : IDisposable
{
    private static readonly ErpUserSession Admin = ErpDatabase.User(1, 3, 1, "Administração");
    private readonly ErpDatabase _erp = new(sampleCompany: true, rows: PastSales.Rows);
    private readonly ErpCatalog _catalog;

    public CustomerAndHotelTests(HttpStandIn standIn)
    {
        _ = standIn;
        _erp.Configuration.CompanyId = HttpStandIn.CompanyId;
        _erp.Configuration.HotelManagementEnabled = true;
        // The catalogue is read once per test instance and reused by each Open.
        _catalog = new AccessErpCatalogReader(_erp.Configuration, Admin, true).Read();
    }

    public void Dispose() => _erp.Dispose();

    private PaymentDialog Open(int customerId = 0)
    {
        var muamba = _catalog.Products.Single(x => x.Code == "PRA001");
        var account = new Account { Number = 7, TableId = 1, ShiftId = 1, CustomerId = customerId, SalesDocumentTypeId = 5 };
        account.Lines.Add(new OrderLine { ProductId = muamba.Id, Code = muamba.Code, Description = muamba.Name, Quantity = 1, UnitGrossPrice = muamba.GrossPrice, VatRate = muamba.VatRate });
        var c = _erp.Configuration;
        var dialog = new PaymentDialog(account, _catalog.Tables.First(), _catalog.SalesDocumentTypes, _catalog.PaymentMethods, new AccessErpCustomerManager(c),
            new AccessErpHotelReader(c), null, new AccessErpPosSettingsManager(c), false, new ZenvitorWhatsAppService(c), Admin);
        dialog.Show();
        return dialog;
    }

    /// <summary>
    /// Fields are taken by position in the seven-row layout: the test uses 0 as the name, 1 as the
    /// tax id and 2 as the phone.
    /// </summary>
    private static TextBox Field(Form form, int index) => FormDriver.Find<TableLayoutPanel>(form, x => x.RowCount == 7).Controls.OfType<TextBox>().ElementAt(index);

    [Fact]
    public void A_new_customer_is_checked_offline_and_online_saved_in_the_erp_and_used_for_an_invoice() => FormDriver.Run(ui =>
    {
        ui.On<CustomerSelectionDialog>(list =>
        {
            FormDriver.Click(list, "NOVO");
            FormDriver.Click(list, "USAR CLIENTE");
            ui.Until(() => list.DialogResult == DialogResult.OK, "the customer chosen");
        }).On<CustomerEditForm>(edit =>
        {
            var message = FormDriver.Find<Label>(edit, x => x.Text.StartsWith("O NIF pode"));
            Field(edit, 1).Text = "540 198 765";
            FormDriver.Click(edit, "VALIDAR NIF");
            // The first tax id fails the offline check before any lookup; the ten-digit one is
            // then looked up, and the answer fills the name field.
            ui.Until(() => message.Text == "O NIF angolano deve ter pelo menos 10 caracteres.", "the offline tax-id check");
            Field(edit, 1).Text = "5401987654";
            FormDriver.Click(edit, "VALIDAR NIF");
            ui.Until(() => Field(edit, 0).Text == "Pescas do Namibe, SA", "the taxpayer register's answer");
            Field(edit, 2).Text = "+244 923 777 888";
            FormDriver.Click(edit, "GUARDAR CLIENTE");
        });
        using var dialog = Open();
        // At first the document panel offers only FR.
        Assert.Equal(new[] { "FR\nFactura/Recibo" }, FormDriver.Find<FlowLayoutPanel>(dialog, x => x.FlowDirection == FlowDirection.TopDown && x.AutoScroll).Controls.Cast<Control>().Select(x => x.Text));
        FormDriver.Click(dialog, "PESQUISAR / LISTA DE CLIENTES");

        // The new customer is saved as ERP row 5 with the validated name, tax id and phone.
        Assert.Equal(new[] { "5", "Pescas do Namibe, SA", "5401987654", "+244 923 777 888", "-1" }, _erp.Row("SELECT CODIGO, NOME, NIF, M_Telefone, TIPO_CLIENTE FROM CLIENTES WHERE ID=5"));
        Assert.Equal($"PONTOS  {0m:N2}", FormDriver.Find<Label>(dialog, x => x.Text.StartsWith("PONTOS")).Text);
        var close = FormDriver.Find<Button>(dialog, x => x.Text == "FECHAR CONTA");
        Assert.False(close.Enabled); // FR still unpaid
        // Choosing FT enables closing with nothing paid, and the request carries document type 1
        // and the new customer.
        FormDriver.Click(dialog, "FT\nFactura");
        Assert.True(close.Enabled);
        FormDriver.Click(dialog, "FECHAR CONTA");
        Assert.Equal((5, "Pescas do Namibe, SA", "5401987654", 1), (dialog.Request.CustomerId, dialog.Request.CustomerName, dialog.Request.CustomerTaxId, dialog.Request.SalesDocumentTypeId));
    });

    [Fact]
    public void Loyalty_points_pay_part_of_an_invoice_receipt_at_the_method_rate_and_cash_the_rest() => FormDriver.Run(ui =>
    {
        using var dialog = Open(customerId: 4);
        FormDriver.Click(dialog, "Pontos");
        // Digits are typed one key at a time on the dialog's keypad; 2000 Kz at this method's rate
        // is 1000 points, that is 2 Kz per point.
        foreach (var key in "2000") FormDriver.Click(dialog, key.ToString());
        Assert.EndsWith($"{2_000m:N2} Kz = {1_000m:N2} pontos", FormDriver.Find<Label>(dialog, x => x.Name == "methodInfo").Text);
        FormDriver.Click(dialog, "ADICIONAR");
        FormDriver.Click(dialog, "Numerário");
        // Cash then covers the remaining 5,410 Kz, so the two payments add up to the 7,410 Kz
        // account total.
        FormDriver.Click(dialog, "ADICIONAR");
        FormDriver.Click(dialog, "FECHAR CONTA");

        Assert.Equal(new[] { ("Pontos", 2_000m, true, 1_000m), ("Numerário", 5_410m, false, 0m) },
            dialog.Request.Settlement.Payments.Select(x => (x.MethodName, x.Amount, x.IsPoints, x.PointsQuantity)));
    });

    [Fact]
    public void Choosing_PC_asks_for_the_guest_room_whose_customer_the_consumption_is_billed_to() => FormDriver.Run(ui =>
    {
        string[] columns = [];
        ui.On<HotelStaySelectionDialog>(stays =>
        {
            columns = FormDriver.Find<DataGridView>(stays, _ => true).Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).Select(x => x.HeaderText).ToArray();
            FormDriver.Click(stays, "UTILIZAR QUARTO / FÓLIO");
        });
        using var dialog = Open(customerId: 4);
        var close = FormDriver.Find<Button>(dialog, x => x.Text == "FECHAR CONTA");
        // PC opens the hotel stay list; choosing a room bills the customer of that stay instead of
        // customer 4, and enables closing.
        FormDriver.Click(dialog, "PC\nConsulta de Mesa");
        Assert.Equal(new[] { "Quarto", "Grupo", "Hóspede", "Empresa / cliente", "PAX", "Estado", "Check-in", "Check-out", "Autorizado" }, columns);
        Assert.Equal("QUARTO 101  •  Maria da Conceição  •  FÓLIO 1", FormDriver.Find<Label>(dialog, x => x.Text.StartsWith("QUARTO")).Text);
        Assert.True(close.Enabled);

        FormDriver.Click(dialog, "FECHAR CONTA");
        var request = dialog.Request;
        Assert.Equal((1, "Hotel Baía Azul, Lda", 3, 1, 2, "101"), (request.CustomerId, request.CustomerName, request.SalesDocumentTypeId, request.HotelReservationRoomId, request.HotelGuestId, request.HotelRoomNumber));
    });

    [Fact]
    public void The_current_account_statement_is_printed_as_text_with_its_running_balance()
    {
        var statement = new AccessErpCustomerManager(_erp.Configuration).ReadCurrentAccount(1);
        var settings = new ErpPosSettings { ConsultationPrinter = "Impressora inexistente", Printing = { TextOutputDirectory = _erp.File("Impressao") } };

        // The printer does not exist, so Print writes the text file and then throws; the file path
        // is the first name between « and » in the message, which the next line extracts.
        var failure = Assert.Throws<InvalidOperationException>(() => CustomerCurrentAccountPrinter.Print(statement, settings));

        Assert.EndsWith("mas não foi possível enviá-lo à impressora. A impressora «Impressora inexistente» não está disponível.", failure.Message);
        var lines = File.ReadAllLines(failure.Message.Split('«', '»')[1]).Select(x => x.Trim()).ToList();
        Assert.Equal(new[] { "CONTA CORRENTE", "C0001 — Hotel Baía Azul, Lda", "NIF: 5417000011" }, lines.SkipWhile(x => x != "CONTA CORRENTE").Where(x => !x.StartsWith("---")).Take(3));
        Assert.Equal(new[] { "Factura FT 1", "Nota de crédito NC 1" }, lines.Where(x => x.StartsWith("Factura") || x.StartsWith("Nota")));
        // Lines dated today end with the running balance: 7,410.00 after the invoice and 0.00
        // after the credit note.
        Assert.Equal(new[] { 7_410m, 0m }.Select(x => x.ToString("N2")), lines.Where(x => x.StartsWith(DateTime.Today.ToString("dd/MM/yyyy"))).Select(x => x.Split(' ').Last()));

        settings.Printing.Format = PosPrintFormat.Crystal; // the ERP's report, without falling back to text
        settings.Printing.FallbackToText = false;
        // An empty report file is in place, so the failure reached is the missing report runtime.
        File.WriteAllText(settings.Printing.CurrentAccountReportFile = _erp.File("ContaCorrente.rpt"), "");
        Assert.Equal("O runtime do Crystal Reports usado pelo Zenvitor ERP não está instalado ou registado neste posto.",
            Assert.Throws<InvalidOperationException>(() => CustomerCurrentAccountPrinter.Print(statement, settings)).Message);
    }
}
