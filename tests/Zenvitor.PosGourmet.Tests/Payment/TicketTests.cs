/*
 * Renders the ticket designer's default layout and checks that the fiscal blocks and a square QR
 * code are present. It then prints a sale against the seeded ERP company and checks the refusal.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Payment;

/// <summary>The sales ticket: what it carries (the ticket designer's own sample sale) and its refusal for the ERP company.</summary>
public sealed class TicketTests
{
    [Fact]
    public void A_sale_ticket_carries_the_fiscal_blocks_and_is_refused_while_the_licence_does_not_confirm_the_company()
    {
        // The default elements are written, previewed at 80 columns and parsed back into typed
        // lines; the sample sale comes from the layout itself.
        var ticket = TicketPrintMarkup.Parse(TextTicketLayout.RenderPreview(TextTicketLayout.Write(TextTicketLayout.DefaultElements()), 80));
        var text = string.Join("\n", ticket.Select(x => x.Value.Trim()));

        Assert.Contains("EMPRESA ZENVITOR\nNIF: 5001234567\n", text);
        Assert.Contains("Valor por extenso: Três mil e quatrocentos\nKwanzas\n", text);
        Assert.Contains("ABCD-Processado por programa validado\nZenvitor ERP 8.0.0\n", text);
        var qr = ticket.Single(x => x.Kind == TicketPrintLineKind.QrCode).Value;
        // The QR value joins the company tax id and document number with pipes.
        Assert.Equal("5001234567|1|FR 2026/000027", qr);
        using (var image = TicketGraphicRenderer.CreateQrCode(qr))
            Assert.True(image.Width == image.Height && image.Width >= 185, $"{image.Width}x{image.Height}");

        using var erp = new ErpDatabase(sampleCompany: true, rows: PastSales.Rows);
        var settings = new AccessErpPosSettingsManager(erp.Configuration).Read();
        var sale = new Account { Number = 3, SalesDocumentTypeId = 5, SalesDocumentAbbreviation = "FR", Lines = { new OrderLine { Quantity = 1, Description = "Muamba de Galinha", UnitGrossPrice = 7_410m, VatRate = 14m } } };
        // Printing the seeded company's sale is refused with the licence message.
        var refused = Assert.Throws<InvalidOperationException>(() => SalesDocumentPrinter.PrintIfConfigured(sale, new DiningTable { Name = "1" }, settings));
        Assert.Equal("A identidade da licença Zenvitor não foi autenticada. A impressão TXT do documento foi bloqueada para impedir a emissão com nome ou NIF incorretos.", refused.Message);
        // Reading the settings yields no company name or tax id.
        Assert.Equal(("", ""), (settings.CompanyName, settings.CompanyTaxId));
    }
}
