/*
 * Runs the dashboard and shift screens against a sample ERP into which one cash sale is inserted
 * directly with SQL. The dashboard test first points text printing at a temporary folder. It then
 * checks the KPI cards, opens the sale from the documents report and prints that report to a text
 * file. The shift test opens shift 1 with a float and runs the financial audit. It then closes the
 * shift with a counted amount and checks the expected cash and the difference the ERP stores.
 */
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Pos;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.BackOffice;

/// <summary>DASHBOARD and TURNO from the POS header: the ERP's reports, a document from them, the printed report; a shift opened, audited and closed.</summary>
[Collection(PosUi.Collection)]
public sealed class DashboardAndShiftTests : IDisposable
{
    /// <summary>An invoice-receipt of today in shift 1, paid in cash.</summary>
    private static readonly string[] Sale = """
        INSERT INTO FACTURAS (ID, TIPO_ID, NUMERO, DATA, HORA, SUB_UNIDADE_ID, CAIXA_ID, MesaID, UTILIZADOR_ID, TOTAL, ANULADA, bloqueada)
          VALUES (1, 5, 1, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day'), strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'), 1, 1, 1, 2, 2166, 0, -1);
        INSERT INTO FACTURAS_ITENS (FACTURA_ID, P_CODIGO, DESCRICAO, QUANT, UN, PVP, TOTAL_ITEM, IVA, IVA_Valor, IVA_ID, LinhaRemovida, ArtigoPaiID, CaixaID)
          VALUES (1, 'BEB001', 'Coca-Cola 33cl', 2, 'UN', 800, 1600, 14, 224, 1, 0, 0, 1), (1, 'CAF001', 'Cafe Expresso', 1, 'UN', 300, 300, 14, 42, 1, 0, 0, 1);
        INSERT INTO RECIBOS (ID, FACTURA_ID, PAGAMENTO_ID, VALOR, CAIXAPAG_ID, ANULADO) VALUES (1, 1, 1, 2166, 1, 0)
        """.Split(';');

    private readonly BackOfficeErp _station = new();
    private readonly TempFolder _prints = new();

    /// <summary>
    /// Deletes the temporary print folder before releasing the ERP station.
    /// </summary>
    public void Dispose()
    {
        _prints.Dispose();
        _station.Dispose();
    }

    [Fact]
    public void Dashboard_reads_the_period_opens_a_document_from_the_report_and_prints_the_report_as_text() => PosUi.Run(ui =>
    {
        _station.Erp.Execute(Sale);
        var settings = new AccessErpPosSettingsManager(_station.Configuration);
        var printing = settings.Read().Printing;
        // Saving the printing settings with this folder makes IMPRIMIR write its report as a text
        // file under it.
        printing.TextOutputDirectory = _prints.Path;
        settings.SavePrinting(printing);
        using var dashboard = new DashboardForm(new AccessErpReportReader(_station.Configuration), _station.Admin, null, null, settings,
            new AccessErpOperationsManager(_station.Configuration), null, null, null, null, null, _station.Service);
        var cards = PosUi.All(dashboard).OfType<PosKpiCard>().ToList();
        // The cards are filled asynchronously, so the test waits until the first one has a value.
        ui.Show(dashboard, () => cards[0].Value.Length > 0);
        // The single sale gives a 2 166 total on the first card and a count of 1 on the second.
        Assert.Equal(new[] { $"{2_166m:N2} Kz", "1", "0", "0" }, cards.Select(x => x.Value));

        ui.Click(dashboard, "DOCUMENTOS");
        var grid = PosUi.Find<PosDashboardGrid>(dashboard, _ => true);
        // Document numbers carry the current year, so the expected text is built from today's
        // date.
        Assert.Equal($"FR FR1{DateTime.Today.Year}/1", grid.Rows[0].Cells[0].FormattedValue);
        var opened = "";
        // Registered before the double-click so the details form is answered as soon as it shows
        // its heading. Its full text is copied and the form is then closed.
        var documentShown = BackOfficeErp.AnswerWhenReady<DocumentDetailsForm>(ui, x => PosUi.Texts(x).Contains("DOCUMENTO EMITIDO"), details =>
        {
            opened = PosUi.Texts(details);
            details.Close();
        });
        BackOfficeErp.Raise(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0));
        documentShown();
        // After the details close, the report is read again. The test waits for the single row and
        // for every wait overlay to be hidden before clicking on.
        ui.Until(() => grid.Rows.Count == 1 && !Application.OpenForms.OfType<PosWaitOverlay>().Any(x => x.Visible)); // the report read again
        Assert.Contains($"DOCUMENTO EMITIDO  •  FR FR1{DateTime.Today.Year}/1", opened);
        Assert.Contains($"{2_166m:N2} Kz", opened);

        ui.Click(dashboard, "IMPRIMIR");
        // Single requires exactly one report file, searched in subfolders too.
        var report = File.ReadAllText(Directory.GetFiles(_prints.Path, "Relatorio_DOCUMENTOS_*.txt", SearchOption.AllDirectories).Single());
        Assert.Contains("RELATÓRIO POS GOURMET", report);
        Assert.Contains($"FR FR1{DateTime.Today.Year}/1", report);
    });

    [Fact]
    public void A_shift_is_opened_at_this_station_audited_and_closed_with_the_cash_counted() => PosUi.Run(ui =>
    {
        var operations = new AccessErpOperationsManager(_station.Configuration);
        using var shifts = new ShiftManagementForm(operations, _station.Admin, null, new AccessErpPosSettingsManager(_station.Configuration), null, null, _station.Service);
        // The form is usable once its combo box has been filled.
        ui.Show(shifts, () => PosUi.Find<ComboBox>(shifts, _ => true).Items.Count > 0);
        var amounts = PosUi.All(shifts).OfType<NumericUpDown>().ToList(); // opening balance, cash counted

        amounts[0].Value = 5_000m;
        ui.Click(shifts, "ABRIR TURNO");
        // The opening float entered in the first amount box opens shift 1 in cash register 1.
        Assert.Equal("Turno 1 aberto em Caixa 1.", ui.Messages.Last().Split('\n').Last());
        Assert.Equal(new[] { "False", "5000" }, _station.Erp.Row("SELECT FECHADO, SALDO_ABERTURA FROM SUB_UNIDADES_CAIXAS WHERE ID=1"));
        // The sale is inserted only after opening, so it falls inside shift 1.
        _station.Erp.Execute(Sale);

        ui.Click(shifts, "AUDITORIA FINANCEIRA");
        var details = PosUi.Find<TextBox>(shifts, x => x.Multiline).Text;
        Assert.Contains("AUDITORIA FINANCEIRA DO TURNO 1", details);
        // The audit shows the 2 166 cash sale twice, each right-aligned in 12 characters.
        Assert.Contains($"{2_166m,12:N2}{2_166m,12:N2}", details);

        amounts[1].Value = 7_000m;
        ui.Click(shifts, "FECHAR TURNO");
        // The confirmation is the second-to-last message, and the result follows it.
        Assert.Equal($"Fechar o turno 1 com {7_000m:N2} Kz de numerário contado?", ui.Messages[^2].Split('\n').Last());
        // The closing compares this expected amount with the 7 000 counted.
        Assert.Contains($"Numerário esperado: {7_166m:N2} Kz", ui.Messages.Last()); // the 5 000 float and the 2 166 taken in cash
        Assert.Contains($"Diferença: {-166m:N2} Kz", ui.Messages.Last());
        // The ERP stores the counted 7 000 and the difference 7 000 − 7 166 = −166.
        Assert.Equal(new[] { "True", "7000", "-166" }, _station.Erp.Row("SELECT FECHADO, NumerarioValor, NumerarioDiferenca FROM SUB_UNIDADES_CAIXAS WHERE ID=1"));
        // With the shift closed, no shift remains open for sales.
        Assert.Null(operations.ReadOpenShiftIdForSales());
    });
}
