/*
 * Lets the operator record a delivery against an issued ERP document and print or send what was
 * delivered or is still pending. The grid shows one row per line of the current `_preparation`,
 * with each row's `Tag` holding its `ErpDeliveryLine`. `SyncRow` keeps the tick box and the
 * quantity cell consistent, and caps the quantity at what is still available. `Deliver` gathers
 * the rows with a positive quantity and registers them through `_manager`. It then re-reads the
 * preparation and reloads the grid, so `_preparation` must be replaced before `LoadLines` runs.
 * Every print re-reads the settings and goes to the consultation printer as text.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Entregas de um documento emitido: escolhe as quantidades a entregar, regista a entrega no ERP
/// (AccessErpDocumentOperationsManager), imprime a guia ou os pendentes e envia-os por WhatsApp.
/// </summary>
public sealed class DeliveryManagementForm : Form
{
    private readonly AccessErpDocumentOperationsManager _manager;
    private readonly ErpUserSession _user;
    private readonly ZenvitorWhatsAppService? _whatsAppService;
    private readonly AccessErpPosSettingsManager? _settingsManager;
    /// <summary>
    /// Not readonly because `Deliver` replaces it with a fresh read after each delivery; prints,
    /// WhatsApp texts and `LoadLines` always use the current value.
    /// </summary>
    private ErpDeliveryPreparation _preparation;
    /// <summary>
    /// Column 0 is the "Selected" tick box. Each row's `Tag` is the `ErpDeliveryLine` it shows,
    /// which `SyncRow`, `SelectAll` and `Deliver` depend on.
    /// </summary>
    private readonly DataGridView _lines = new();
    private readonly Label _context = Theme.Label(string.Empty, 10.5F);
    private readonly TextBox _notes = new();
    private readonly Button _deliver = Theme.Button("CONFIRMAR ENTREGA", Theme.Orange, 50);
    private readonly Button _printGuide = Theme.Button("REIMPRIMIR GUIA", Theme.NavySoft, 50);
    private readonly Button _printPending = Theme.Button("IMPRIMIR PENDENTES", Theme.NavySoft, 50);
    private readonly Button _whatsApp = Theme.Button("WHATSAPP", Theme.Green, 50);

    /// <summary>
    /// Both trailing services are optional. A null WhatsApp service leaves the WHATSAPP button
    /// disabled. A null settings manager makes `Print` show a warning and makes `Settings()` return
    /// null.
    /// </summary>
    public DeliveryManagementForm(AccessErpDocumentOperationsManager manager, ErpDeliveryPreparation preparation, ErpUserSession user,
        ZenvitorWhatsAppService? whatsAppService = null, AccessErpPosSettingsManager? settingsManager = null)
    {
        _manager = manager;
        _preparation = preparation;
        _user = user;
        _whatsAppService = whatsAppService;
        _settingsManager = settingsManager;
        Text = "Entregas — Zenvitor POS Gourmet";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10F);
        Size = ResponsiveLayout.DialogSize(1180, 760);
        KeyPreview = true;
        // `BuildLayout` must run first, because it creates the grid columns and buttons that
        // `LoadLines` fills and enables.
        BuildLayout();
        LoadLines();
        // `KeyPreview` lets Escape reach the form even while a grid cell or the notes box has
        // focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new(24, 10, 18, 10) };
        var title = new Label { Dock = DockStyle.Fill, Text = "ENTREGAS  •  " + _preparation.DocumentNumber, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold) };
        var close = Theme.Button("FECHAR", Theme.Red, 50);
        close.Dock = DockStyle.Right; close.Width = 120; close.Click += (_, _) => Close();
        header.Controls.Add(title); header.Controls.Add(close);

        var info = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Theme.Surface, Padding = new(24, 12, 24, 10) };
        _context.Dock = DockStyle.Fill; _context.AutoSize = false;
        info.Controls.Add(_context);

        ConfigureGrid();
        var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new(18, 14, 18, 10), BackColor = Theme.Background };
        gridPanel.Controls.Add(_lines);

        // The top row holds four equal buttons. The bottom row holds the notes field across two
        // columns, then WHATSAPP and CONFIRMAR.
        var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 160, Padding = new(20, 8, 20, 10), ColumnCount = 4, RowCount = 2, BackColor = Theme.Surface };
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        for (var column = 0; column < 4; column++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        var all = Theme.Button("SELECCIONAR TUDO", Theme.Blue, 50);
        var none = Theme.Button("LIMPAR", Theme.NavySoft, 50);
        all.Click += (_, _) => SelectAll(true); none.Click += (_, _) => SelectAll(false);
        _printGuide.Click += (_, _) => PrintLastGuide();
        _printPending.Click += (_, _) => Print("Pendentes_Entrega_" + _preparation.DocumentId, DeliveryTextTemplates.Pending(_preparation, _preparation.Lines, Settings()));
        _whatsApp.Click += (_, _) => SendByWhatsApp();
        // Evaluated once here and never changed afterwards.
        _whatsApp.Enabled = _whatsAppService is not null;
        _deliver.Click += (_, _) => Deliver();
        _notes.Font = new Font("Segoe UI", 11F);
        var notes = Labeled("OBSERVAÇÃO DA ENTREGA", _notes);
        var row0 = new Control[] { all, none, _printPending, _printGuide };
        for (var column = 0; column < row0.Length; column++) { row0[column].Dock = DockStyle.Fill; row0[column].Margin = new(4); actions.Controls.Add(row0[column], column, 0); }
        actions.Controls.Add(notes, 0, 1); actions.SetColumnSpan(notes, 2);
        _whatsApp.Dock = _deliver.Dock = DockStyle.Fill; _whatsApp.Margin = _deliver.Margin = new(4);
        actions.Controls.Add(_whatsApp, 2, 1); actions.Controls.Add(_deliver, 3, 1);

        // WinForms docks the last-added control first, so the header takes the top edge, the info
        // panel sits below it, the actions take the bottom, and the grid fills what is left.
        Controls.Add(gridPanel); Controls.Add(actions); Controls.Add(info); Controls.Add(header);
    }

    private void ConfigureGrid()
    {
        _lines.Dock = DockStyle.Fill; _lines.BackgroundColor = Theme.Surface; _lines.BorderStyle = BorderStyle.None;
        _lines.AllowUserToAddRows = false; _lines.AllowUserToDeleteRows = false; _lines.AllowUserToResizeRows = false;
        _lines.AutoGenerateColumns = false; _lines.RowHeadersVisible = false; _lines.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _lines.MultiSelect = false;
        _lines.RowTemplate.Height = 42; _lines.ColumnHeadersHeight = 46; _lines.EnableHeadersVisualStyles = false;
        _lines.ColumnHeadersDefaultCellStyle = new() { BackColor = Theme.Navy, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10F) };
        _lines.DefaultCellStyle = new() { BackColor = Theme.Surface, ForeColor = Theme.Text, SelectionBackColor = Theme.Selection, SelectionForeColor = Theme.Text, Padding = new(5), Font = new Font("Segoe UI", 10F) };
        _lines.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "ENT.", Width = 60 });
        _lines.Columns.Add(Column("Code", "Código", 100, true));
        _lines.Columns.Add(Column("Description", "Artigo", 300, true, fill: true));
        _lines.Columns.Add(Column("Ordered", "Documento", 105, true, "N3"));
        _lines.Columns.Add(Column("Delivered", "Entregue", 105, true, "N3"));
        _lines.Columns.Add(Column("Pending", "Pendente", 105, true, "N3"));
        // This is the only column the user can type into; all the others are read-only.
        _lines.Columns.Add(Column("Quantity", "A entregar", 120, false, "N3"));
        _lines.Columns.Add(Column("Unit", "UN", 60, true));
        // Committing as soon as the cell is dirty makes a tick raise `CellValueChanged` at once,
        // instead of only when the cell loses focus.
        _lines.CurrentCellDirtyStateChanged += (_, _) => { if (_lines.IsCurrentCellDirty) _lines.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Mono never raises CurrentCellDirtyStateChanged: a touch on the box ends its edit, a typed quantity ends with CONFIRMAR.
        _lines.CellContentClick += (_, e) => { if (e.ColumnIndex == 0) _lines.EndEdit(); };
        // A negative row index (the header) is ignored, so `SyncRow` only ever sees data rows.
        _lines.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) SyncRow(e.RowIndex, e.ColumnIndex); };
        // Parse and format errors in cells are swallowed instead of thrown. `ToDecimal` later
        // reads any unparsable quantity as 0.
        _lines.DataError += (_, e) => e.ThrowException = false;
        PosFormVisualSystem.ApplyEditableGrid(_lines);
    }

    private void LoadLines()
    {
        var last = _preparation.LastDelivery;
        // Builds three lines. A blank customer shows "Consumidor final". Room and table are joined
        // with " - " after dropping blanks, so Room "Sala 1" with a blank table gives "Mesa: Sala
        // 1".
        _context.Text = $"Cliente: {(string.IsNullOrWhiteSpace(_preparation.Customer) ? "Consumidor final" : _preparation.Customer)}  •  Data: {_preparation.Date:dd/MM/yyyy}"
            + $"\nMesa: {string.Join(" - ", new[] { _preparation.Room, _preparation.Table }.Where(x => !string.IsNullOrWhiteSpace(x)))}"
            + (last is null ? "\nSem entregas registadas." : $"\nÚltima entrega: #{last.DeliveryId} em {last.DeliveredAt:dd/MM/yyyy HH:mm}  •  {last.LineCount} linha(s)  •  {last.Quantity:N3}");
        // Clearing first stops a reload after a delivery from adding a second copy of the rows.
        _lines.Rows.Clear();
        foreach (var line in _preparation.Lines)
        {
            // Values follow the column order: tick off, code, description, ordered, delivered,
            // pending, a quantity to deliver of 0, and unit.
            var row = _lines.Rows.Add(false, line.Code, line.Description, line.DocumentQuantity, line.DeliveredQuantity, line.AvailableQuantity, 0m, line.Unit);
            _lines.Rows[row].Tag = line;
            // A line with nothing left is locked and greyed. `SyncRow` and `SelectAll` skip it
            // too.
            if (line.AvailableQuantity <= 0)
            {
                _lines.Rows[row].ReadOnly = true;
                _lines.Rows[row].DefaultCellStyle.ForeColor = Theme.Muted;
            }
        }
        // Reprinting needs a previous delivery. Printing pending lines and delivering need at
        // least one line with quantity left, so both switch off once everything has been
        // delivered.
        _printGuide.Enabled = last is not null;
        _printPending.Enabled = _deliver.Enabled = _preparation.Lines.Any(x => x.AvailableQuantity > 0);
    }

    private void SyncRow(int rowIndex, int columnIndex)
    {
        var row = _lines.Rows[rowIndex];
        // Writing a cell below raises `CellValueChanged` again. The second pass finds nothing to
        // change, so it stops: ticking a line with 5 left sets Quantity to 5, then re-checking 5
        // leaves both cells as they are.
        if (row.Tag is not ErpDeliveryLine source || source.AvailableQuantity <= 0) return;
        if (columnIndex == _lines.Columns["Selected"]!.Index)
            row.Cells["Quantity"].Value = Convert.ToBoolean(row.Cells["Selected"].Value) ? source.AvailableQuantity : 0m;
        else if (columnIndex == _lines.Columns["Quantity"]!.Index)
        {
            // The typed value is clamped to the range 0 to available. With 3 available, typing 7
            // becomes 3, and typing -2 becomes 0 and clears the tick.
            var quantity = Math.Clamp(ToDecimal(row.Cells["Quantity"].Value), 0m, source.AvailableQuantity);
            if (quantity != ToDecimal(row.Cells["Quantity"].Value)) row.Cells["Quantity"].Value = quantity;
            if (Convert.ToBoolean(row.Cells["Selected"].Value) != quantity > 0) row.Cells["Selected"].Value = quantity > 0;
        }
    }

    /// <summary>
    /// Setting the tick raises `CellValueChanged`, so `SyncRow` fills each quantity with the full
    /// available amount, or sets it to 0.
    /// </summary>
    private void SelectAll(bool selected)
    {
        foreach (DataGridViewRow row in _lines.Rows)
            if (row.Tag is ErpDeliveryLine { AvailableQuantity: > 0 }) row.Cells["Selected"].Value = selected;
    }

    private void Deliver()
    {
        // Commits a quantity still being typed, so it is read below.
        _lines.EndEdit();
        var selections = new List<ErpDeliverySelection>();
        foreach (DataGridViewRow row in _lines.Rows)
        {
            var quantity = ToDecimal(row.Cells["Quantity"].Value);
            // Only rows with a line tag and a positive quantity are sent, keyed by the source line
            // id.
            if (row.Tag is ErpDeliveryLine source && quantity > 0) selections.Add(new ErpDeliverySelection(source.SourceLineId, quantity));
        }
        if (selections.Count == 0)
        {
            PosMessageBox.Show(this, "Seleccione pelo menos um artigo para entregar.", "Entregas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Shows the line count and the summed quantity. Selections of 1.5 and 3 read as 2 lines
        // and 4.500 units, in the current culture's number format.
        if (PosMessageBox.Show(this, $"Registar a entrega de {selections.Count} linha(s), {selections.Sum(x => x.Quantity):N3} unidade(s)?", "Entregas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            ErpDeliveryResult result;
            // The overlay is disposed before any message box appears.
            using (PosWaitOverlay.Show(this, "A registar a entrega no Zenvitor ERP…"))
            {
                // Falls back to the machine name when the session has no workstation.
                var workstation = string.IsNullOrWhiteSpace(_user.Workstation) ? Environment.MachineName : _user.Workstation;
                result = _manager.RegisterDelivery(new ErpDeliveryRequest(_preparation.DocumentId, selections, DateTime.Now, _notes.Text.Trim(), _user.Id, workstation), _user);
            }
            // Keeps the preparation from before the delivery, because the guide is printed after
            // `_preparation` is replaced.
            var delivered = _preparation;
            _notes.Clear();
            // Re-reading makes the delivered and pending columns and `LastDelivery` include this
            // delivery. `LoadLines` then resets every quantity to 0.
            _preparation = _manager.ReadDeliveryPreparation(_preparation.DocumentId, _user);
            LoadLines();
            if (PosMessageBox.Show(this, $"Entrega #{result.DeliveryId} registada: {result.LineCount} linha(s), {result.Quantity:N3} unidade(s).\n\nImprimir a guia de entrega?", "Entregas", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Print("Guia_Entrega_" + result.DeliveryId, DeliveryTextTemplates.Guide(delivered, result, Settings()));
        }
        catch (Exception ex)
        {
            // Shows any failure while registering or re-reading. If only the re-read fails, the
            // grid keeps the old figures even though `RegisterDelivery` has already returned.
            PosMessageBox.Show(this, ex.Message, "Entregas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void PrintLastGuide()
    {
        // Does nothing when there is no previous delivery; the button is disabled in that case
        // anyway.
        if (_preparation.LastDelivery is { } last) Print("Guia_Entrega_" + last.DeliveryId, DeliveryTextTemplates.Guide(_preparation, last, Settings()));
    }

    private void SendByWhatsApp()
    {
        if (_whatsAppService is null) return;
        var last = _preparation.LastDelivery;
        // Sends the guide of the last delivery when one exists, and otherwise the list of pending
        // lines.
        var text = last is null ? DeliveryTextTemplates.Pending(_preparation, _preparation.Lines, Settings()) : DeliveryTextTemplates.Guide(_preparation, last, Settings());
        using var dialog = new WhatsAppSendDialog(_whatsAppService, (last is null ? "Enviar pendentes de " : "Enviar guia de entrega de ") + _preparation.DocumentNumber, text, _preparation.CustomerPhone);
        ModalMask.ShowDialog(dialog, this);
    }

    private void Print(string documentName, string text)
    {
        if (_settingsManager is null)
        {
            PosMessageBox.Show(this, "A impressão não está configurada neste posto.", "Entregas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Settings are read again on every print. The router returns a text file path, which
            // is added to the confirmation when it is present.
            var settings = _settingsManager.Read();
            var result = PosPrintRouter.Print(settings, documentName, text, settings.ConsultationPrinter, forceText: true);
            var file = string.IsNullOrWhiteSpace(result.TextFilePath) ? string.Empty : "\n\nFicheiro: " + result.TextFilePath;
            PosMessageBox.Show(this, "Enviado para a impressora." + file, "Entregas", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Returns null when there is no settings manager or when the read throws; the templates then
    /// receive null.
    /// </summary>
    private ErpPosSettings? Settings()
    {
        try { return _settingsManager?.Read(); }
        catch { return null; }
    }

    /// <summary>
    /// The control is added before the label, so the label takes the top 20 px and the control
    /// fills the rest of the panel.
    /// </summary>
    private static Control Labeled(string caption, Control control)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new(4, 3, 4, 3) };
        var label = Theme.Label(caption, 8.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Top; label.Height = 20; label.AutoSize = false;
        control.Dock = DockStyle.Fill;
        panel.Controls.Add(control); panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// Columns given a number format are right-aligned; `fill` makes the column take up the spare
    /// width.
    /// </summary>
    private static DataGridViewTextBoxColumn Column(string name, string caption, int width, bool readOnly, string? format = null, bool fill = false) => new()
    {
        Name = name, HeaderText = caption, Width = width, ReadOnly = readOnly,
        AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
        DefaultCellStyle = format is null ? new() : new() { Alignment = DataGridViewContentAlignment.MiddleRight, Format = format }
    };

    /// <summary>
    /// Null becomes an empty string and then 0. Any text that does not parse with the current
    /// culture also gives 0.
    /// </summary>
    private static decimal ToDecimal(object? value) => decimal.TryParse(Convert.ToString(value), out var result) ? result : 0m;
}
