/*
 * Drives the document details screen over an ERP database seeded with three past sales, and checks
 * the messages shown and the rows left behind. Each test gets its own ErpDatabase built from
 * PastSales.Rows, set to the shared HTTP fixture's company id so the WhatsApp service reaches that
 * fixture's gateway. Reprint, credit note, receipt and cancellation must stop at the licence and
 * write nothing. Delivery, change of customer and WhatsApp sending must go through. The background
 * WhatsApp sender is called directly: it must reject a short number with its reason and queue a
 * valid one.
 */
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.Tests.Http;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Payment;

/// <summary>
/// An issued document as the dashboard opens it (DocumentDetailsForm with the ERP managers MainForm gives it), over the
/// ERP's past sales: what the licence refuses and what works without it.
/// </summary>
[Collection("HTTP stand-in")]
public sealed class DocumentFollowUpTests : IDisposable
{
    /// <summary>
    /// Compared exactly against the recorded messages; credit note, receipt and cancellation each
    /// end with it after their confirmation.
    /// </summary>
    private const string Refused = "Não foi possível confirmar a autenticidade da licença do Zenvitor ERP. A emissão de documentos está bloqueada.";
    private static readonly ErpUserSession Admin = ErpDatabase.User(1, 3, 1, "Administração");
    private readonly HttpStandIn _standIn;
    /// <summary>
    /// A fresh database per test instance, with the sample company and the past sales; Dispose
    /// releases it.
    /// </summary>
    private readonly ErpDatabase _erp = new(sampleCompany: true, rows: PastSales.Rows);

    public DocumentFollowUpTests(HttpStandIn standIn)
    {
        _standIn = standIn;
        // The services built from this configuration address the HTTP fixture under this company.
        _erp.Configuration.CompanyId = HttpStandIn.CompanyId;
    }

    public void Dispose() => _erp.Dispose();

    /// <summary>
    /// Builds the form with the managers the dashboard passes, then clicks one action. Handlers for
    /// the dialogs that click opens must be registered on the driver first, because they run during
    /// the click. The caller disposes the returned form.
    /// </summary>
    private DocumentDetailsForm Open(FormDriver ui, int documentId, string button)
    {
        var c = _erp.Configuration;
        var form = new DocumentDetailsForm(new AccessErpReportReader(c), documentId, new ZenvitorWhatsAppService(c), new AccessErpCreditNoteManager(c), Admin,
            new AccessErpPosSettingsManager(c), new AccessErpDocumentOperationsManager(c), new AccessErpCustomerManager(c)) { FiscalDocumentWriter = new AccessErpFiscalDocumentWriter(c) };
        form.Show();
        var action = FormDriver.Find<Button>(form, x => x.Text == button);
        // The action stays disabled while the form loads the document, so the click waits for it;
        // the label names the wait if it times out.
        ui.Until(() => action.Enabled, button + " on document " + documentId);
        action.PerformClick();
        return form;
    }

    [Fact]
    public void Reprint_credit_note_receipt_and_cancellation_of_past_sales_stop_at_the_licence_and_write_nothing() => FormDriver.Run(ui =>
    {
        ui.On<CreditNoteDialog>(dialog =>
        {
            var lines = FormDriver.Find<DataGridView>(dialog, _ => true);
            FormDriver.Tick(lines, 0);
            // Ticking the first line shows its full value: 2 x 800 = 1 600 plus 224 VAT = 1 824
            // Kz.
            FormDriver.Find<Label>(dialog, x => x.Text == $"{1_824m:N2} Kz");
            FormDriver.Type(lines, "Quantity", 0, "1");
            FormDriver.Click(dialog, "CRIAR NOTA DE CRÉDITO");
            // Quantity 1 of 2 halves the credited value: 1 824 / 2 = 912 Kz.
            FormDriver.Find<Label>(dialog, x => x.Text == $"{912m:N2} Kz");
            // The refusal arrives after the confirmation is answered, so the dialog stays open
            // until it is recorded.
            ui.Until(() => ui.Messages.Contains(Refused), "the credit note's refusal");
            dialog.Close();
        }).On<CurrentAccountReceiptDialog>(dialog =>
        {
            FormDriver.Click(dialog, "EMITIR E REGISTAR RECIBO");
            dialog.Close();
        });
        using (Open(ui, 9001, "REIMPRIMIR")) { }
        using (Open(ui, 9001, "NOTA DE CRÉDITO")) { }
        using (Open(ui, 9002, "EMITIR RECIBO")) { }
        using (Open(ui, 9003, "ANULAR")) { }

        // Reprint is refused outright with the TXT message. Each other action first asks for
        // confirmation, answered SIM by default, and then meets the refusal. The receipt's 7 410
        // is 6 500 plus 910 VAT on FT 1.
        Assert.Equal(new[]
        {
            "A identidade da licença Zenvitor não foi autenticada. A impressão TXT do documento foi bloqueada para impedir a emissão com nome ou NIF incorretos.",
            "Confirma a criação da Nota de Crédito para as linhas seleccionadas?", Refused,
            $"Emitir recibo de {7_410m:N2} Kz para FT FT1{DateTime.Today.Year}/1?", Refused,
            $"Anular definitivamente o documento NC NC1{DateTime.Today.Year}/1?\n\nOs movimentos de liquidação e de stock ligados serão anulados. Esta operação fica registada na auditoria.", Refused
        }, ui.Messages);
        // Still three documents, only the seeded receipt, and none cancelled: the refused actions
        // wrote nothing.
        Assert.Equal(new[] { "3", "1", "0" }, _erp.Row("SELECT (SELECT Count(*) FROM FACTURAS), (SELECT Count(*) FROM RECIBOS), (SELECT Count(*) FROM FACTURAS WHERE ANULADA<>0)"));
    });

    [Fact]
    public async Task A_past_sale_is_delivered_moved_to_another_customer_and_sent_to_that_customer_by_whatsapp()
    {
        FormDriver.Run(ui =>
        {
            // Only the delivery-note print question gets NÃO, so nothing is printed; every other
            // question is confirmed.
            ui.Answer = message => message.EndsWith("Imprimir a guia de entrega?") ? DialogResult.No : DialogResult.Yes;
            ui.On<DeliveryManagementForm>(form =>
            {
                var lines = FormDriver.Find<DataGridView>(form, _ => true);
                FormDriver.Tick(lines, 0);
                FormDriver.Type(lines, "Quantity", 0, "1");
                FormDriver.Click(form, "CONFIRMAR ENTREGA");
                form.Close();
            }).On<CustomerSelectionDialog>(dialog =>
            {
                var grid = FormDriver.Find<DataGridView>(dialog, _ => true);
                // The list loads asynchronously; the test then picks the seeded customer 4.
                ui.Until(() => grid.Rows.Count == 3, "the customer list");
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(x => ((ErpCustomer)x.DataBoundItem).Id == 4).Cells[1];
                FormDriver.Click(dialog, "USAR CLIENTE");
            }).On<WhatsAppSendDialog>(dialog => FormDriver.Click(dialog, "ENVIAR WHATSAPP"));
            using (Open(ui, 9001, "ENTREGAS")) { }
            using (Open(ui, 9001, "ALTERAR CLIENTE")) { }
            // The number is customer 4's phone, so the message shows the change of customer
            // carried through.
            using (Open(ui, 9001, "WHATSAPP"))
                ui.Until(() => ui.Messages.Any(x => x.StartsWith("Mensagem enviada para +244222100200.")), "the message sent");
        });

        // One delivery row for 1 of the 2 units on the first line, with 1 still pending.
        Assert.Equal(new[] { "1", "1", "1" }, _erp.Row("SELECT Count(*), Sum(Quantidade), Sum(Pendente) FROM Facturas_Itens_Entrega WHERE idFactura=9001"));
        Assert.Equal(new[] { "4", "Distribuidora Muxima, Lda", "5000123457" }, _erp.Row("SELECT CLIENTE_ID, C_Nome, C_NIF FROM FACTURAS WHERE ID=9001"));
        // %2B is the URL-encoded plus sign of the international number.
        var sent = await _standIn.Get("whatsapp/messages?to=%2B244222100200");
        Assert.Contains($"Documento: FR FR1{DateTime.Today.Year}/1", sent);
        Assert.Contains("Cliente: Distribuidora Muxima, Lda", sent);
    }

    [Fact]
    public async Task A_closed_sale_goes_out_by_whatsapp_in_the_background_and_a_wrong_number_is_skipped_with_its_reason()
    {
        var service = new ZenvitorWhatsAppService(_erp.Configuration);

        // Too short to be a number: refused at once, with the reason returned in skip.
        Assert.False(WhatsAppBackgroundSender.TryQueue(service, "923 11", "Conta #0003: 1 824,00 Kz", "fecho da conta #0003", out var skip));
        Assert.Equal("WhatsApp não enviado (fecho da conta #0003): O número «923 11» não é um número de WhatsApp válido. Indique-o com o indicativo do país (ex.: +244 9XX XXX XXX).", skip);
        // A spaced national number is accepted; the gateway stores it under +244923111333.
        Assert.True(WhatsAppBackgroundSender.TryQueue(service, "923 111 333", "Conta #0003: 1 824,00 Kz", "fecho da conta #0003", out skip));
        Assert.Equal("", skip);
        // Sending runs in the background, so the gateway is polled every 50 ms for up to 100
        // tries, about 5 seconds.
        for (var tries = 0; !(await _standIn.Get("whatsapp/messages?to=%2B244923111333")).Contains("Conta #0003"); tries++)
        {
            Assert.True(tries < 100, "The message did not reach the WhatsApp gateway.");
            await Task.Delay(50);
        }
    }
}
