/*
 * Lets an operator pick lines and quantities from a prepared ERP document and submit a credit-note
 * draft. The constructor builds the layout, then adds one grid row per preparation line, with the
 * source line kept in the row Tag. Grid edits pass through SyncRow, which keeps the check box and
 * quantity consistent, and UpdateTotal, which recomputes the shown amount. CreateAsync checks the
 * selection, the reason and the refund method and asks for confirmation. It then runs the
 * manager's CreateDraft off the UI thread, stores the outcome in Result and closes with OK.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class CreditNoteDialog : Form
{
    private readonly AccessErpCreditNoteManager _manager;
    private readonly ErpCreditNotePreparation _preparation;
    private readonly ErpUserSession _user;
    private readonly DataGridView _lines = new();
    private readonly ComboBox _refund = new();
    private readonly TextBox _reason = new();
    private readonly Label _selectedTotal = Theme.Label("0,00 Kz", 18, FontStyle.Bold, Theme.Orange);
    private readonly Button _create = Theme.Button("CRIAR NOTA DE CRÉDITO", Theme.Orange, 54);

    /// <summary>
    /// Set only after a successful draft, so it stays null when the dialog is closed any other way.
    /// </summary>
    public ErpCreditNoteDraftResult? Result { get; private set; }

    public CreditNoteDialog(AccessErpCreditNoteManager manager, ErpCreditNotePreparation preparation, ErpUserSession user)
    {
        _manager = manager;
        _preparation = preparation;
        _user = user;
        Text = "Nota de Crédito — Zenvitor POS Gourmet";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10F);
        Size = ResponsiveLayout.DialogSize(1180, 760, 24);
        // KeyPreview lets the form see Escape before the focused control does, so Escape closes
        // the dialog from any field.
        KeyPreview = true;
        BuildLayout();
        LoadLines();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new(24, 10, 18, 10) };
        var title = new Label { Dock = DockStyle.Fill, Text = "NOTA DE CRÉDITO  •  SELECÇÃO DE ARTIGOS", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold) };
        var close = Theme.Button("FECHAR", Theme.Red, 50);
        close.Dock = DockStyle.Right; close.Width = 120; close.Click += (_, _) => Close();
        header.Controls.Add(title); header.Controls.Add(close);

        var info = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Theme.Surface, Padding = new(24, 14, 24, 12) };
        var context = Theme.Label($"Documento: {_preparation.DocumentNumber}  •  {_preparation.Date:dd/MM/yyyy}\nCliente: {Blank(_preparation.Customer)}  •  Total original: {_preparation.OriginalTotal:N2} Kz\nTipo a criar: {_preparation.CreditNoteType}", 10.5F);
        context.Dock = DockStyle.Fill; context.AutoSize = false;
        var official = Theme.Label("A NC será preparada no ERP com ligação às linhas originais. A numeração e assinatura fiscal são concluídas pelo Zenvitor ERP.", 9, FontStyle.Bold, Theme.Orange);
        official.Dock = DockStyle.Bottom; official.Height = 25; official.AutoSize = false;
        info.Controls.Add(context); info.Controls.Add(official);

        ConfigureGrid();
        var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new(18, 14, 18, 10), BackColor = Theme.Background };
        gridPanel.Controls.Add(_lines);

        // The first row holds select-all, clear, the total and the create button. The second row
        // holds the reason field across all four columns, or across two when the refund chooser
        // shares the row.
        var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 172, Padding = new(20, 8, 20, 10), ColumnCount = 4, RowCount = 2, BackColor = Theme.Surface };
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 48)); actions.RowStyles.Add(new RowStyle(SizeType.Percent, 52));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        var all = Theme.Button("SELECCIONAR TUDO", Theme.Blue, 48); var none = Theme.Button("LIMPAR", Theme.NavySoft, 48);
        all.Dock = none.Dock = DockStyle.Fill;
        all.Margin = none.Margin = new(4);
        all.Click += (_, _) => SelectAll(true); none.Click += (_, _) => SelectAll(false);
        var totalPanel = new Panel { Dock = DockStyle.Fill, Padding = new(8, 0, 8, 0) };
        var totalCaption = Theme.Label("TOTAL SELECCIONADO", 8.5F, FontStyle.Bold, Theme.Muted);
        totalCaption.Dock = DockStyle.Top; totalCaption.Height = 24; totalCaption.AutoSize = false;
        _selectedTotal.Dock = DockStyle.Fill; _selectedTotal.AutoSize = false; _selectedTotal.TextAlign = ContentAlignment.MiddleRight;
        totalPanel.Controls.Add(_selectedTotal); totalPanel.Controls.Add(totalCaption);
        _create.Dock = DockStyle.Fill; _create.Margin = new(6, 4, 4, 4); _create.Click += async (_, _) => await CreateAsync();
        actions.Controls.Add(all, 0, 0); actions.Controls.Add(none, 1, 0); actions.Controls.Add(totalPanel, 2, 0); actions.Controls.Add(_create, 3, 0);

        // The reason starts with a default text, so the reason check in CreateAsync fails only if
        // the operator clears it.
        _reason.Dock = DockStyle.Fill; _reason.Font = new Font("Segoe UI", 11F); _reason.PlaceholderText = "Motivo obrigatório da Nota de Crédito"; _reason.Text = "Devolução de artigo";
        if (_preparation.RequiresRefundMethod)
        {
            var reason = Labeled("MOTIVO", _reason);
            actions.Controls.Add(reason, 0, 1); actions.SetColumnSpan(reason, 2);
            _refund.Dock = DockStyle.Fill; _refund.DropDownStyle = ComboBoxStyle.DropDownList; _refund.Font = new Font("Segoe UI", 11F);
            _refund.DisplayMember = nameof(ErpRefundMethod.Name); _refund.ValueMember = nameof(ErpRefundMethod.Id);
            // The combo is bound to a list of refund methods, and SelectedValue yields the
            // method's Id, which CreateAsync reads as an int.
            _refund.DataSource = _preparation.RefundMethods.ToList();
            var refund = Labeled("FORMA DE DEVOLUÇÃO DA FR", _refund);
            actions.Controls.Add(refund, 2, 1); actions.SetColumnSpan(refund, 2);
        }
        else
        {
            var reason = Labeled("MOTIVO", _reason);
            actions.Controls.Add(reason, 0, 1); actions.SetColumnSpan(reason, 4);
        }

        // WinForms docks controls from the last added to the first. The header takes the top edge
        // first, info sits below it, actions takes the bottom, and the grid panel fills what is
        // left, so reordering these calls moves the panels.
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
        _lines.AlternatingRowsDefaultCellStyle.BackColor = Theme.AlternateRow;
        // SyncRow, SelectAll, UpdateTotal and CreateAsync look these columns up by name. The click
        // handler below also tests index 0, so the check box must stay the first column. Among the
        // text columns, only Quantity is editable.
        _lines.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "NC", Width = 55 });
        _lines.Columns.Add(TextColumn("Code", "Código", 100, true));
        _lines.Columns.Add(TextColumn("Description", "Artigo", 330, true, true));
        _lines.Columns.Add(NumberColumn("Original", "Original", 100, true));
        _lines.Columns.Add(NumberColumn("Credited", "Já creditada", 115, true));
        _lines.Columns.Add(NumberColumn("Available", "Disponível", 105, true));
        _lines.Columns.Add(NumberColumn("Quantity", "Quantidade NC", 125, false));
        _lines.Columns.Add(TextColumn("Unit", "UN", 65, true));
        _lines.Columns.Add(NumberColumn("Total", "Total disponível", 145, true, "#,##0.00 'Kz'"));

        // Committing at once makes a check-box toggle raise CellValueChanged on the click itself
        // rather than when the cell loses focus.
        _lines.CurrentCellDirtyStateChanged += (_, _) => { if (_lines.IsCurrentCellDirty) _lines.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Mono never raises CurrentCellDirtyStateChanged: a touch on the box ends its edit, a typed quantity ends with CRIAR.
        _lines.CellContentClick += (_, e) => { if (e.ColumnIndex == 0) _lines.EndEdit(); };
        _lines.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) { SyncRow(e.RowIndex, e.ColumnIndex); UpdateTotal(); } };
        _lines.CellEndEdit += (_, _) => UpdateTotal();
        // A bad typed value is swallowed instead of thrown, and ToDecimal then reads it as 0.
        _lines.DataError += (_, e) => e.ThrowException = false;
        PosFormVisualSystem.ApplyEditableGrid(_lines);
    }

    private void LoadLines()
    {
        foreach (var line in _preparation.Lines)
        {
            // Quantity starts at the full available amount but the box starts unticked, so nothing
            // counts toward the total until a row is ticked.
            var row = _lines.Rows.Add(false, line.Code, line.Description, line.OriginalQuantity, line.CreditedQuantity, line.AvailableQuantity, line.AvailableQuantity, line.Unit, line.AvailableTotal);
            _lines.Rows[row].Tag = line;
            // Rows with nothing left to credit are read-only and greyed. SyncRow and SelectAll
            // skip them by the same test.
            if (line.AvailableQuantity <= 0)
            {
                _lines.Rows[row].ReadOnly = true;
                _lines.Rows[row].DefaultCellStyle.ForeColor = Theme.Muted;
            }
        }
        UpdateTotal();
    }

    private void SyncRow(int rowIndex, int columnIndex)
    {
        var row = _lines.Rows[rowIndex];
        if (row.Tag is not ErpCreditNoteLine source || source.AvailableQuantity <= 0) return;
        // Ticking a row whose quantity is empty or zero restores the full available amount. For
        // example, after LIMPAR set it to 0, a new tick brings back 3 of 3.
        if (columnIndex == _lines.Columns["Selected"]!.Index && Convert.ToBoolean(row.Cells["Selected"].Value) && ToDecimal(row.Cells["Quantity"].Value) <= 0)
            row.Cells["Quantity"].Value = source.AvailableQuantity;
        if (columnIndex == _lines.Columns["Quantity"]!.Index)
        {
            // With 3 available, a typed 5 becomes 3, and -1 or unparsable text becomes 0. A
            // positive quantity also ticks the box, while zero leaves the box as it is.
            var quantity = Math.Clamp(ToDecimal(row.Cells["Quantity"].Value), 0m, source.AvailableQuantity);
            // Mono raises CellValueChanged for an equal value too: write only a change, or this handler recurses.
            if (quantity != ToDecimal(row.Cells["Quantity"].Value)) row.Cells["Quantity"].Value = quantity;
            if (quantity > 0 && !Convert.ToBoolean(row.Cells["Selected"].Value)) row.Cells["Selected"].Value = true;
        }
    }

    private void SelectAll(bool selected)
    {
        foreach (DataGridViewRow row in _lines.Rows)
        {
            if (row.Tag is not ErpCreditNoteLine source || source.AvailableQuantity <= 0) continue;
            row.Cells["Selected"].Value = selected;
            // Clearing also zeroes the quantity, so ticking the row again later restores the
            // available amount through SyncRow.
            row.Cells["Quantity"].Value = selected ? source.AvailableQuantity : 0m;
        }
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        var total = 0m;
        foreach (DataGridViewRow row in _lines.Rows)
        {
            if (row.Tag is not ErpCreditNoteLine source || !Convert.ToBoolean(row.Cells["Selected"].Value)) continue;
            var quantity = Math.Clamp(ToDecimal(row.Cells["Quantity"].Value), 0m, source.AvailableQuantity);
            // The line total is shared pro rata: an AvailableTotal of 30 over 3 available units
            // with 2 selected gives 20. The guard avoids dividing by zero.
            if (source.AvailableQuantity > 0) total += source.AvailableTotal * quantity / source.AvailableQuantity;
        }
        _selectedTotal.Text = $"{total:N2} Kz";
    }

    private async Task CreateAsync()
    {
        // Ending the edit pushes a quantity still being typed into its cell before the rows are
        // read.
        _lines.EndEdit();
        var selections = new List<ErpCreditNoteSelection>();
        foreach (DataGridViewRow row in _lines.Rows)
        {
            if (row.Tag is not ErpCreditNoteLine source || !Convert.ToBoolean(row.Cells["Selected"].Value)) continue;
            var quantity = ToDecimal(row.Cells["Quantity"].Value);
            // Ticked rows with a zero quantity are left out, so a selection made only of zeros
            // counts as empty.
            if (quantity > 0) selections.Add(new ErpCreditNoteSelection(source.SourceLineId, quantity));
        }
        if (selections.Count == 0)
        {
            PosMessageBox.Show(this, "Seleccione pelo menos um artigo.", "Nota de Crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(_reason.Text))
        {
            PosMessageBox.Show(this, "Indique o motivo da Nota de Crédito.", "Nota de Crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _reason.Focus(); return;
        }
        // The id is taken only when a refund method is required. A SelectedValue that is not an
        // int leaves it null and triggers the warning below.
        var refundMethodId = _preparation.RequiresRefundMethod && _refund.SelectedValue is int id ? id : (int?)null;
        if (_preparation.RequiresRefundMethod && refundMethodId is null)
        {
            PosMessageBox.Show(this, "Indique a forma de devolução da Factura/Recibo.", "Nota de Crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (PosMessageBox.Show(this, "Confirma a criação da Nota de Crédito para as linhas seleccionadas?", "Nota de Crédito", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // The overlay is disposed when the try block ends. Task.Run keeps the UI responsive
            // while CreateDraft works, and the workstation falls back to the machine name when the
            // user has none.
            using var busy = PosWaitOverlay.Show(this, "A preparar a Nota de Crédito…");
            _create.Enabled = false;
            UseWaitCursor = true;
            var request = new ErpCreditNoteRequest(_preparation.DocumentId, selections, _reason.Text, refundMethodId, _user.Id,
                string.IsNullOrWhiteSpace(_user.Workstation) ? Environment.MachineName : _user.Workstation);
            Result = await Task.Run(() => _manager.CreateDraft(request));
            PosMessageBox.Show(this, $"{Result.Reference} preparada com sucesso.\n\nTotal: {Result.Total:N2} Kz\nA numeração e assinatura fiscal devem ser concluídas no Zenvitor ERP.", "Nota de Crédito preparada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { PosMessageBox.Show(this, ex.Message, "Nota de Crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { UseWaitCursor = false; _create.Enabled = true; }
    }

    private static Control Labeled(string caption, Control control)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new(4, 3, 4, 3) };
        var label = Theme.Label(caption, 8.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Top; label.Height = 20; label.AutoSize = false;
        control.Dock = DockStyle.Fill;
        panel.Controls.Add(control); panel.Controls.Add(label);
        return panel;
    }

    private static DataGridViewTextBoxColumn TextColumn(string name, string caption, int width, bool readOnly, bool fill = false)
        => new() { Name = name, HeaderText = caption, Width = width, ReadOnly = readOnly, AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None };

    private static DataGridViewTextBoxColumn NumberColumn(string name, string caption, int width, bool readOnly, string format = "N3")
        => new() { Name = name, HeaderText = caption, Width = width, ReadOnly = readOnly, DefaultCellStyle = new() { Alignment = DataGridViewContentAlignment.MiddleRight, Format = format } };

    /// <summary>
    /// Parsing uses the current culture. Null, empty or unparsable values give 0.
    /// </summary>
    private static decimal ToDecimal(object? value) => decimal.TryParse(Convert.ToString(value), out var result) ? result : 0m;
    /// <summary>
    /// A blank customer is shown as the final-consumer label.
    /// </summary>
    private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "Consumidor final" : value;
}
