/*
 * Shows a fixed dialog that lets the user pick one ERP company from a supplied list and previews
 * where that company's KDS database file is. Each change in the drop-down runs
 * UpdateDatabasePreview, which loads the company's configuration and resolves the database path.
 * Confirming stores the choice in SelectedCompany and closes with DialogResult.OK. Exiting closes
 * without setting it, so callers should read SelectedCompany only after an OK result.
 */
namespace Zenvitor.PosGourmet.Kds.WinForms;

using System.Drawing;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;

internal sealed class CompanySelectionForm : Form
{
    private readonly ComboBox _companies = new();
    private readonly Label _database = new();

    public CompanySelectionForm(IReadOnlyList<ZenvitorErpCompany> companies, int? selectedCompanyId)
    {
        Text = "Zenvitor KDS — Seleccionar empresa";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(680, 390);
        MinimumSize = new Size(680, 390);
        MaximizeBox = false;
        BackColor = KdsTheme.Background;
        ForeColor = KdsTheme.Text;
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;

        var logo = new Label
        {
            Text = "KDS",
            Location = new Point(48, 38),
            Size = new Size(115, 72),
            Font = new Font("Segoe UI", 34F, FontStyle.Bold),
            ForeColor = KdsTheme.Orange,
            TextAlign = ContentAlignment.MiddleLeft
        };
        var title = new Label
        {
            Text = "MONITOR DE PRODUÇÃO",
            Location = new Point(170, 48),
            Size = new Size(450, 36),
            Font = new Font("Segoe UI Semibold", 18F),
            ForeColor = KdsTheme.Text
        };
        var instruction = new Label
        {
            Text = "Escolha a empresa que pretende acompanhar.",
            Location = new Point(173, 87),
            Size = new Size(440, 28),
            ForeColor = KdsTheme.Muted
        };
        var label = new Label
        {
            Text = "EMPRESA",
            Location = new Point(52, 145),
            Size = new Size(560, 24),
            Font = new Font("Segoe UI Semibold", 9F),
            ForeColor = KdsTheme.Muted
        };

        _companies.Location = new Point(52, 174);
        _companies.Size = new Size(576, 34);
        _companies.DropDownStyle = ComboBoxStyle.DropDownList;
        _companies.Font = new Font("Segoe UI", 12F);
        // Items hold whole company objects and the box only shows their DisplayName, so
        // SelectedItem can later be cast back to ZenvitorErpCompany.
        _companies.DisplayMember = nameof(ZenvitorErpCompany.DisplayName);
        foreach (var company in companies)
            _companies.Items.Add(company);
        // The handler is attached before the initial SelectedIndex is set at the end of the
        // constructor, so the preview label is filled as soon as the dialog opens.
        _companies.SelectedIndexChanged += (_, _) => UpdateDatabasePreview();

        _database.Location = new Point(52, 219);
        _database.Size = new Size(576, 45);
        _database.ForeColor = KdsTheme.Muted;
        _database.Font = new Font("Segoe UI", 8.5F);
        _database.AutoEllipsis = true;

        var ok = KdsTheme.Button("ABRIR KDS", KdsTheme.Orange, 210, 52);
        ok.Location = new Point(418, 292);
        ok.Click += (_, _) => Confirm();

        var cancel = KdsTheme.Button("SAIR", KdsTheme.SurfaceSoft, 135, 52);
        cancel.Location = new Point(268, 292);
        cancel.Click += (_, _) => Close();

        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { logo, title, instruction, label, _companies, _database, ok, cancel });
        // Pairs each company with its position. For ids [4, 7, 9] and selectedCompanyId 7, this
        // gives index 1; when no id matches, FirstOrDefault returns a default tuple whose index is
        // 0.
        var selectedIndex = companies.Select(static (company, index) => (company, index))
            .FirstOrDefault(x => x.company.Id == selectedCompanyId).index;
        // Falls back to the first entry when no id was given or the given id is not in the list.
        _companies.SelectedIndex = selectedCompanyId.HasValue && companies.Any(x => x.Id == selectedCompanyId.Value)
            ? selectedIndex
            : 0;
    }

    public ZenvitorErpCompany? SelectedCompany { get; private set; }

    private void UpdateDatabasePreview()
    {
        // Errors from loading the configuration or resolving the path are shown as the label text
        // instead of leaving the event handler.
        try
        {
            var company = (ZenvitorErpCompany)_companies.SelectedItem!;
            var databasePath = LegacyKdsRepository.ResolveDatabasePath(ZenvitorErpConfiguration.Load(company.Id, company.Name));
            // A missing file is not treated as an error; the label says the database will be
            // created.
            _database.Text = File.Exists(databasePath)
                ? $"Base KDS: {databasePath}"
                : $"Será criada automaticamente: {databasePath}";
        }
        catch (Exception ex)
        {
            _database.Text = ex.Message;
        }
    }

    private void Confirm()
    {
        // With nothing selected the dialog stays open.
        if (_companies.SelectedItem is not ZenvitorErpCompany company)
            return;

        SelectedCompany = company;
        // SelectedCompany is set first, so a caller that sees OK always finds a company.
        DialogResult = DialogResult.OK;
        Close();
    }
}
