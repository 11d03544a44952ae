/*
 * Sets options across the tabs of the settings form and checks that each one lands where it is
 * kept. Some go to the module settings in the ERP, including the FACTURAS_TIPO row for FR. The
 * customer display settings go to a station folder, and the density goes to the layout store.
 * Field finds an input by its caption and Page switches tabs. The ticket designer opens as a modal
 * dialog answered by a handler registered before its button is clicked. Dispose removes the layout
 * files this company may have written under the local application data folder.
 */
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Pos;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.BackOffice;

/// <summary>CONFIG. from the POS header: the module's options kept in the ERP and this station's own settings.</summary>
[Collection(PosUi.Collection)]
public sealed class SettingsTests : IDisposable
{
    private readonly BackOfficeErp _station = new();
    private readonly TempFolder _stationFolder = new();
    /// <summary>
    /// The per-user folder where station layout files are written; Dispose clears this company's
    /// files from it.
    /// </summary>
    private static readonly string LayoutFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "POS Gourmet CSharp", "postos");

    public void Dispose()
    {
        // Only files named for this test company are removed, and nothing is done when the folder
        // does not exist.
        foreach (var file in Directory.Exists(LayoutFolder) ? Directory.GetFiles(LayoutFolder, $"layout-empresa-{BackOfficeErp.CompanyId}-*") : [])
            File.Delete(file);
        _stationFolder.Dispose();
        _station.Dispose();
    }

    /// <summary>The input after a caption in one of the form's option tables (a check box carries its caption itself).</summary>
    private static Control Field(Control page, string caption)
    {
        // With `is Label or CheckBox` binding as a single pattern, the caption match applies to
        // both kinds of control.
        var label = PosUi.Find<Control>(page, x => x.Text == caption && x is Label or CheckBox);
        // Relies on the input being added to the parent immediately after its label, so the next
        // control in Controls is taken.
        return label is CheckBox ? label : label.Parent!.Controls[label.Parent.Controls.IndexOf(label) + 1];
    }

    [Fact]
    public void Options_set_printers_commands_the_ticket_design_the_customer_display_and_the_screen_density() => PosUi.Run(ui =>
    {
        var displays = new CustomerDisplaySettingsManager(BackOfficeErp.CompanyId, _stationFolder.Path);
        using var options = new PosSettingsForm(new AccessErpPosSettingsManager(_station.Configuration), displays, true, true, null,
            "OPÇÕES DO MÓDULO", BackOfficeErp.CompanyId, _station.Erp.File("pos.json"));
        ui.Show(options);
        var tabs = PosUi.Find<TabControl>(options, _ => true);
        // Selects the tab with that exact title and pumps briefly so its controls are laid out
        // before Field searches them.
        TabPage Page(string title)
        {
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(x => x.Text == title);
            ui.Pump(200);
            return tabs.SelectedTab;
        }

        var documents = Page("DOCUMENTOS");
        var types = PosUi.Find<ListBox>(documents, _ => true);
        // Printer and copies apply to the document type selected in the list, here FR.
        types.SelectedItem = types.Items.Cast<ErpDocumentPrintSetting>().Single(x => x.Type == "FR");
        Field(documents, "Impressora").Text = "Balcao";
        ((NumericUpDown)Field(documents, "Cópias")).Value = 2;
        // The COMANDAS tab has its own "Impressora" field, set separately from the documents one.
        Field(Page("COMANDAS"), "Impressora").Text = "Cozinha";

        var preview = "";
        var designed = BackOfficeErp.AnswerWhenReady<TextTicketDesignerForm>(ui, _ => true, designer =>
        {
            PosUi.Find<ListBox>(designer, _ => true).SelectedIndex = 1;
            ui.Click(designer, "+ TEXTO");
            PosUi.Find<TextBox>(designer, x => x.Multiline).Text = "Bem-vindo a {MESA}";
            // The preview is read before APLICAR DESENHO so it reflects the new text block.
            preview = PosUi.Find<TicketPaperPreview>(designer, _ => true).Text;
            ui.Click(designer, "APLICAR DESENHO");
        });
        ui.Click(Page("IMPRESSÃO"), "DESENHAR TALÃO TXT");
        designed();
        // The preview shows the text before {MESA} without the placeholder itself, while the saved
        // layout keeps the token (checked below).
        Assert.Contains("Bem-vindo a ", preview);

        var customerDisplay = Page("ECRÃ CLIENTE");
        var monitors = PosUi.Find<MonitorArrangementControl>(customerDisplay, _ => true);
        // Refresh first so the arrangement is drawn at its current size before it is clicked in
        // the middle.
        monitors.Refresh();
        // A left click at the centre chooses the screen drawn there, which the checks below expect
        // to be the primary screen.
        BackOfficeErp.Raise(monitors, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, monitors.Width / 2, monitors.Height / 2, 0));
        ((CheckBox)Field(customerDisplay, "Ecrã do cliente activo")).Checked = true;
        ((ComboBox)Field(Page("ECRÃ DO POS"), "Densidade do ecrã")).SelectedItem = PosUiDensityMode.Compact;
        ui.Click(options, "GRAVAR OPÇÕES");

        // Changing the density is what makes UiLayoutChanged true.
        Assert.Equal((DialogResult.OK, true), (options.DialogResult, options.UiLayoutChanged));
        var saved = new AccessErpPosSettingsManager(_station.Configuration).Read();
        Assert.Equal(("Balcao", 2), saved.Documents.Where(x => x.Type == "FR").Select(x => (x.Printer, x.Copies)).Single());
        // The document printer and copy count are also written to the FR row of FACTURAS_TIPO.
        Assert.Equal(new[] { "Balcao", "2" }, _station.Erp.Row("SELECT IMPRESSORA, NrCOPIAS FROM FACTURAS_TIPO WHERE TIPO='FR'"));
        Assert.Equal("Cozinha", saved.Commands.Single(x => x.Slot == 1).Printer);
        Assert.Contains("Bem-vindo a {MESA}", saved.Printing.SalesTicketLayoutJson);
        var display = displays.Read();
        var screen = Screen.PrimaryScreen!;
        Assert.Equal((true, screen.DeviceName, screen.Bounds.Width), (display.Enabled, display.ScreenDeviceName, display.Width));
        Assert.Equal(PosUiDensityMode.Compact, new PosUiLayoutSettingsStore(BackOfficeErp.CompanyId).Read().Mode);
    });
}
