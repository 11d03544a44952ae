/*
 * Shows a full-screen dialog for searching customers, viewing one customer's details and returning
 * a chosen one to the caller. A search, run by Enter, the button or on first show, binds the
 * manager's results to the grid. Each change of the current row fills the detail panel and starts
 * an online points lookup. A shared cancellation source abandons the previous lookup, and a late
 * reply for another row is discarded. Confirming stores a copy of the customer with refreshed
 * points in SelectedCustomer and closes with OK. Add, edit, print and WhatsApp all act on the
 * grid's current row.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class CustomerSelectionDialog : Form
{
    private readonly AccessErpCustomerManager _manager;
    private readonly AccessErpPosSettingsManager? _settingsManager;
    private readonly ZenvitorWhatsAppService? _whatsAppService;
    private readonly ErpUserSession? _user;
    private readonly ErpPosPermissionMap? _permissions;
    /// <summary>
    /// Belongs to the online points lookup in flight. It is replaced on every row change and
    /// cancelled on close, so a slow reply for a row the user has left can be abandoned.
    /// </summary>
    private CancellationTokenSource? _pointsCancellation;
    private readonly TextBox _search = new();
    private readonly DataGridView _grid = Grid();
    private readonly Label _name = ValueLabel();
    private readonly Label _taxId = ValueLabel();
    private readonly Label _phone = ValueLabel();
    private readonly Label _balance = ValueLabel(numeric: true);
    private readonly Label _credit = ValueLabel(numeric: true);
    private readonly Label _points = ValueLabel(numeric: true);
    private readonly Button _select = Theme.Button("USAR CLIENTE", Theme.Orange, 56);

    public CustomerSelectionDialog(AccessErpCustomerManager manager, AccessErpPosSettingsManager? settingsManager = null, ZenvitorWhatsAppService? whatsAppService = null, ErpUserSession? user = null, ErpPosPermissionMap? permissions = null)
    {
        _manager = manager;
        _settingsManager = settingsManager;
        _whatsAppService = whatsAppService;
        _user = user;
        _permissions = permissions;
        Text = "Clientes — Zenvitor ERP";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Covers the primary screen, or a 1366x768 area when there is none. Shown later moves the
        // dialog onto the owner's screen.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        MinimumSize = new Size(1024, 768);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        // KeyPreview lets the form-level KeyDown see Escape even while the search box or grid has
        // focus.
        KeyPreview = true;
        BuildLayout();
        PosFormVisualSystem.Apply(this);

        // Every change of the current row re-renders the details, including the asynchronous
        // points lookup.
        _grid.SelectionChanged += async (_, _) => await RenderSelectedAsync();
        // RowIndex is -1 for the header row, so double-clicking a column header does not confirm a
        // selection.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await SelectCustomerAsync(); };
        // SuppressKeyPress keeps the Enter keystroke from reaching the text box after it has
        // triggered the search.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; LoadCustomers(); } };
        // Customers load only once the form is visible, using whatever text the search box holds.
        // The bounds are recomputed against the owner's screen, so the dialog covers the same
        // monitor as the calling form.
        Shown += (_, _) => { Bounds = Screen.FromControl(Owner ?? this).Bounds; LoadCustomers(); _search.Focus(); };
        // Stops any pending points lookup so it does not report into a closed form.
        FormClosed += (_, _) => _pointsCancellation?.Cancel();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    /// <summary>
    /// Set only by SelectCustomerAsync, together with DialogResult.OK. It stays null when the
    /// dialog is closed any other way.
    /// </summary>
    public ErpCustomer? SelectedCustomer { get; private set; }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Theme.Navy, Padding = new Padding(22, 10, 18, 10) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "CLIENTES", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 17F, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 46); close.Dock = DockStyle.Right; close.Width = 120; close.Click += (_, _) => Close();
        header.Controls.Add(close);

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 68, Padding = new Padding(18, 9, 18, 9), BackColor = Theme.Surface };
        _search.Dock = DockStyle.Fill; _search.Font = new Font("Segoe UI", 13F); _search.PlaceholderText = "Nome, código, NIF ou telefone...";
        var search = Theme.Button("PESQUISAR", Theme.Blue, 52); search.Dock = DockStyle.Right; search.Width = 160; search.Click += (_, _) => LoadCustomers();
        toolbar.Controls.Add(_search); toolbar.Controls.Add(search);
        // The "!= false" test treats a missing permission map as permission granted, but a
        // logged-in user is still required. NOVO below follows the same rule.
        var edit = Theme.Button("ALTERAR", Theme.NavySoft, 52); edit.Dock = DockStyle.Right; edit.Width = 130; edit.Enabled = _user is not null && _permissions?.CanEditCustomer != false; edit.Click += (_, _) => EditCustomer();
        toolbar.Controls.Add(edit);
        var add = Theme.Button("NOVO", Theme.Green, 52); add.Dock = DockStyle.Right; add.Width = 120; add.Enabled = _user is not null && _permissions?.CanAddCustomer != false; add.Click += (_, _) => NewCustomer();
        toolbar.Controls.Add(add);

        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(14) };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        split.Controls.Add(_grid, 0, 0);
        split.Controls.Add(BuildDetails(), 1, 0);

        // Docked controls are laid out from the last one added. Adding the header last puts it at
        // the very top, the toolbar below it, and the split fills what remains.
        Controls.Add(split); Controls.Add(toolbar); Controls.Add(header);
    }

    private Control BuildDetails()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(12, 0, 0, 0), Padding = new Padding(14), BackColor = Theme.Surface };
        var title = Theme.Label("FICHA DO CLIENTE", 14, FontStyle.Bold); title.Dock = DockStyle.Top; title.Height = 48; title.AutoSize = false;

        // Six rows at 16.66% each share the 330-pixel height evenly among the six metrics.
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 330, RowCount = 6, ColumnCount = 1 };
        for (var index = 0; index < 6; index++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66F));
        grid.Controls.Add(Metric("NOME", _name)); grid.Controls.Add(Metric("NIF", _taxId)); grid.Controls.Add(Metric("TELEFONE", _phone));
        grid.Controls.Add(Metric("SALDO", _balance)); grid.Controls.Add(Metric("LIMITE DE CRÉDITO", _credit)); grid.Controls.Add(Metric("PONTOS", _points));

        var statementActions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 60, ColumnCount = 2 };
        statementActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        statementActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var print = Theme.Button("IMPRIMIR C/C", Theme.Blue, 56);
        print.Dock = DockStyle.Fill; print.Margin = new Padding(0, 4, 3, 0); print.Click += (_, _) => PrintStatement();
        var send = Theme.Button("WHATSAPP C/C", Theme.Green, 56);
        send.Dock = DockStyle.Fill; send.Margin = new Padding(3, 4, 0, 0); send.Enabled = _whatsAppService is not null; send.Click += (_, _) => SendStatement();
        statementActions.Controls.Add(print, 0, 0); statementActions.Controls.Add(send, 1, 0);

        _select.Dock = DockStyle.Bottom;
        _select.Click += async (_, _) => await SelectCustomerAsync();
        // Docking again runs in reverse order of addition. The title takes the top, the
        // print/WhatsApp row the bottom, the select button sits just above that row, and the
        // metrics grid sits under the title.
        panel.Controls.Add(grid); panel.Controls.Add(_select); panel.Controls.Add(statementActions); panel.Controls.Add(title);
        return panel;
    }

    /// <summary>
    /// The overlay lives until the try block ends, so it is still up while the no-results message
    /// shows. A failed search is reported as a warning with the exception text, and the wait cursor
    /// is always reset in finally.
    /// </summary>
    private void LoadCustomers() { try { using var _ = PosWaitOverlay.Show(this, "A pesquisar clientes…"); UseWaitCursor = true;
            var customers = _manager.Search(_search.Text, 200).ToList();
            _grid.DataSource = customers;
            ConfigureGrid();
            if (customers.Count == 0) PosMessageBox.Show(this, "Nenhum cliente encontrado.", "Clientes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception error) { PosMessageBox.Show(this, error.Message, "Clientes", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { UseWaitCursor = false; } }

    private void NewCustomer()
    {
        // Repeats the NOVO button's enabled test, so the method refuses on its own even if called
        // directly.
        if (_user is null || _permissions?.CanAddCustomer == false) return;
        using var form = new CustomerEditForm(_manager, _user);
        if (ModalMask.ShowDialog(form, this) != DialogResult.OK || form.SavedCustomer is null) return;
        // The search text becomes the new name, so the reload is likely to include the new record
        // before it is reselected by Id. If the search does not return it, no row is selected.
        _search.Text = form.SavedCustomer.Name;
        LoadCustomers();
        SelectGridCustomer(form.SavedCustomer.Id);
    }

    private void EditCustomer()
    {
        if (_user is null || _permissions?.CanEditCustomer == false || _grid.CurrentRow?.DataBoundItem is not ErpCustomer customer) return;
        using var form = new CustomerEditForm(_manager, _user, customer);
        if (ModalMask.ShowDialog(form, this) != DialogResult.OK || form.SavedCustomer is null) return;
        // Keeps the current search text. If the edit makes the customer stop matching,
        // SelectGridCustomer finds no row and nothing is reselected.
        LoadCustomers();
        SelectGridCustomer(form.SavedCustomer.Id);
    }
    private void SelectGridCustomer(int id)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.DataBoundItem is ErpCustomer customer && customer.Id == id)
            {
                row.Selected = true;
                // Selected alone does not move CurrentRow, which every action reads, so the first
                // visible cell is made current. Hidden columns are skipped because a hidden cell
                // cannot be current.
                _grid.CurrentCell = row.Cells.Cast<DataGridViewCell>().FirstOrDefault(x => x.Visible);
                break;
            }
        }
    }


    private async Task RenderSelectedAsync()
    {
        if (_grid.CurrentRow?.DataBoundItem is not ErpCustomer customer) { ClearDetails(); return; }
        _name.Text = customer.Name;
        _taxId.Text = Blank(customer.TaxId);
        _phone.Text = Blank(customer.Phone);
        _balance.Text = $"{customer.Balance:N2} Kz";
        _credit.Text = $"{customer.CreditLimit:N2} Kz";
        // Stored points that are not zero are shown at once. Zero shows a pending text until the
        // online reply arrives.
        _points.Text = customer.Points != 0 ? customer.Points.ToString("N2") : "A consultar…";
        // Cancels the previous row's lookup before a fresh token source is created for this row.
        _pointsCancellation?.Cancel();
        _pointsCancellation = new CancellationTokenSource();
        // Without a tax id there is nothing to look up online, so the stored points are final.
        if (string.IsNullOrWhiteSpace(customer.TaxId)) { _points.Text = customer.Points.ToString("N2"); return; }
        var points = await _manager.ReadOnlinePointsAsync(customer.TaxId, _pointsCancellation.Token);
        // The user may have moved rows or closed the form during the await. The reply is dropped
        // unless the label still exists and the same customer Id is current. For example, select
        // A, then B before A's reply: A's points are never written.
        if (_points.IsDisposed || _grid.CurrentRow?.DataBoundItem is not ErpCustomer current || current.Id != customer.Id) return;
        // An online value of 0 falls back to the stored points. For example, online 0 with 12.5
        // stored shows 12.50.
        _points.Text = (points != 0 ? points : customer.Points).ToString("N2");
    }

    private async Task SelectCustomerAsync()
    {
        if (_grid.CurrentRow?.DataBoundItem is not ErpCustomer customer) return;
        // Confirmation does its own online lookup without a cancellation token, so the dialog
        // stays open until that lookup returns.
        var points = string.IsNullOrWhiteSpace(customer.TaxId) ? customer.Points : await _manager.ReadOnlinePointsAsync(customer.TaxId);
        // The with expression builds a modified copy carrying the refreshed points, using the same
        // zero-falls-back rule as the details panel.
        SelectedCustomer = customer with { Points = points != 0 ? points : customer.Points };
        DialogResult = DialogResult.OK;
        Close();
    }
    private void PrintStatement()
    {
        if (_grid.CurrentRow?.DataBoundItem is not ErpCustomer customer) return;
        try
        {
            UseWaitCursor = true;
            PosPrintResult result;
            using (PosWaitOverlay.Show(this, "A preparar a conta corrente…"))
            {
                var statement = _manager.ReadCurrentAccount(customer.Id);
                // Without a settings manager, default settings are used.
                var settings = _settingsManager?.Read() ?? new ErpPosSettings();
                result = CustomerCurrentAccountPrinter.Print(statement, settings);
            }
            // Tells the user which printing path the printer helper reports having used.
            var source = result.UsedCrystalReports ? "Crystal Reports" : "TXT formatado";
            PosMessageBox.Show(this, $"Conta corrente enviada para a impressora em {source}.", "Cliente", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error) { PosMessageBox.Show(this, error.Message, "Conta corrente", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { UseWaitCursor = false; }
    }

    private void SendStatement()
    {
        if (_grid.CurrentRow?.DataBoundItem is not ErpCustomer customer || _whatsAppService is null) return;
        try
        {
            ErpCustomerStatement statement;
            using (PosWaitOverlay.Show(this, "A preparar a conta corrente…"))
            {
                statement = _manager.ReadCurrentAccount(customer.Id);
            }
            // Settings are read after the overlay closes. The message text comes from a template
            // and is passed to the send dialog together with the customer's phone.
            var settings = _settingsManager?.Read() ?? new ErpPosSettings();
            var message = PosTextTemplates.CurrentAccount(statement, settings);
            using var dialog = new WhatsAppSendDialog(_whatsAppService, $"Enviar conta corrente de {customer.Name}", message, customer.Phone);
            ModalMask.ShowDialog(dialog, this);
        }
        catch (Exception error) { PosMessageBox.Show(this, error.Message, "Conta corrente", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    private void ConfigureGrid()
    {
        // Internal and monetary fields are hidden in the grid because the balance, credit and
        // points appear in the detail panel.
        Hide("Id", "Email", "Address", "PointsValue", "DisplayName", "Balance", "CreditLimit", "Points");
        Column("Code", "Código", 82);
        Column("Name", "Cliente", 230, fill: true);
        Column("TaxId", "NIF", 120);
        Column("Phone", "Telefone", 118);
    }

    /// <summary>
    /// Names missing from the generated columns are skipped rather than treated as errors.
    /// </summary>
    private void Hide(params string[] names) { foreach (var name in names) { var column = _grid.Columns[name]; if (column is not null) column.Visible = false; } }
    /// <summary>
    /// Returns without changes when the column does not exist. Otherwise it sets the caption and
    /// width, and fill makes the column absorb the spare width.
    /// </summary>
    private void Column(string name, string title, int width, bool fill = false, bool numeric = false)
    {
        var column = _grid.Columns[name];
        if (column is null) return;
        column.HeaderText = title; column.Width = width;
        if (fill) column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        if (numeric) { column.DefaultCellStyle.Format = "N2"; Theme.AlignNumber(column); }
        else Theme.AlignText(column);
    }

    /// <summary>
    /// Resets every detail label to the dash placeholder shown when no customer is current.
    /// </summary>
    private void ClearDetails() { foreach (var label in new[] { _name, _taxId, _phone, _balance, _credit, _points }) label.Text = "—"; }
    /// <summary>
    /// The value is added before the caption, so the caption docks to the top and the value fills
    /// the rest of the cell.
    /// </summary>
    private static Control Metric(string caption, Label value)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
        var label = Theme.Label(caption, 8, FontStyle.Bold, Theme.Muted); label.Dock = DockStyle.Top; label.Height = 19; label.AutoSize = false;
        value.Dock = DockStyle.Fill;
        panel.Controls.Add(value); panel.Controls.Add(label);
        return panel;
    }
    private static Label ValueLabel(bool numeric = false) => new() { Text = "—", AutoSize = false, TextAlign = numeric ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 10F), ForeColor = Theme.Text };
    /// <summary>
    /// Shows a dash in place of an empty or whitespace-only value.
    /// </summary>
    private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
    /// <summary>
    /// The grid is read-only with single full-row selection, so CurrentRow always points to at most
    /// one customer. Its columns are generated from the bound item's properties.
    /// </summary>
    private static DataGridView Grid() => new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoGenerateColumns = true,
        BackgroundColor = Theme.Surface, BorderStyle = BorderStyle.None, ColumnHeadersHeight = 44, RowTemplate = { Height = 38 },
        EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = { BackColor = Theme.Navy, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5F) }
    };
}
