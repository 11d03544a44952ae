/*
 * A modal picker lets the user tick ERP products to attach as modifiers of a parent product,
 * filtered by free text, family and subfamily. Once the form is shown it loads families, then
 * subfamilies, then product rows. Each search or filter change reloads the grid from the manager
 * and drops products whose code is already among the existing codes. Ticks are kept in a
 * dictionary keyed by product id that outlives every reload, so a choice made under one filter
 * survives switching to another and comes back ticked. The caller reads SelectedProducts after an
 * OK result.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class ModifierProductSelectionDialog : Form
{
    private readonly AccessErpProductManager _manager;
    private readonly int _parentProductId;
    /// <summary>
    /// Codes already attached to the parent; matching ignores case, so "abc" also hides a product
    /// coded "ABC".
    /// </summary>
    private readonly HashSet<string> _existingCodes;
    /// <summary>
    /// The lasting selection, independent of which rows the grid shows; keying by Id means
    /// re-ticking a product overwrites its entry instead of duplicating it.
    /// </summary>
    private readonly Dictionary<int, ErpProductChoice> _selected = new();
    private readonly TextBox _search = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F) };
    private readonly ComboBox _family = Combo();
    private readonly ComboBox _subFamily = Combo();
    private readonly DataGridView _grid = Grid();
    private readonly Label _count = Theme.Label("0 artigo(s) seleccionado(s)", 10F, FontStyle.Bold, Theme.Muted);
    /// <summary>
    /// Set while the code itself repopulates the combos or grid, so their change events do not
    /// trigger reloads or record ticks mid-fill.
    /// </summary>
    private bool _binding;

    public ModifierProductSelectionDialog(
        AccessErpProductManager manager,
        int parentProductId,
        IEnumerable<string> existingCodes)
    {
        _manager = manager;
        _parentProductId = parentProductId;
        // Blank codes are dropped so a blank existing code cannot hide every product whose own
        // code is blank.
        _existingCodes = existingCodes.Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Text = "Seleccionar artigos modificadores";

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(1040, 720, 24);
        MinimumSize = new Size(900, 620);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        // Lets the form see Escape before the focused child control does.
        KeyPreview = true;
        BuildLayout();
        BindEvents();
        // Data loading waits until the dialog is on screen rather than running in the constructor.
        Shown += (_, _) => LoadFamilies();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
                DialogResult = DialogResult.Cancel;
        };
    }

    /// <summary>
    /// Returns a new list sorted by name; selections that are no longer visible under the current
    /// filter are still included.
    /// </summary>
    public IReadOnlyList<ErpProductChoice> SelectedProducts => _selected.Values
        .OrderBy(item => item.Name).ToList();

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "ADICIONAR MODIFICADORES", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 17F, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 50);
        close.Dock = DockStyle.Right;
        close.Width = 120;
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        header.Controls.Add(close);

        var filters = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 92,
            ColumnCount = 4,
            Padding = new Padding(16, 10, 16, 8),
            BackColor = Theme.Surface
        };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
        filters.Controls.Add(Labeled("PESQUISA", _search), 0, 0);
        filters.Controls.Add(Labeled("FAMÍLIA", _family), 1, 0);
        filters.Controls.Add(Labeled("SUBFAMÍLIA", _subFamily), 2, 0);
        var search = Theme.Button("PESQUISAR", Theme.Blue, 52);
        search.Dock = DockStyle.Fill;
        search.Margin = new Padding(6, 20, 0, 0);
        search.Click += (_, _) => LoadChoices();
        filters.Controls.Add(search, 3, 0);

        _grid.Dock = DockStyle.Fill;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "Marcar", Width = 72 });
        _grid.Columns.Add(TextColumn("Code", "Código", 100));
        _grid.Columns.Add(TextColumn("Name", "Artigo", 260, true));
        _grid.Columns.Add(TextColumn("Family", "Família", 170));
        _grid.Columns.Add(TextColumn("SubFamily", "Subfamília", 170));

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = Theme.Surface, Padding = new Padding(18, 12, 18, 12) };
        _count.Dock = DockStyle.Fill;
        _count.AutoSize = false;
        _count.TextAlign = ContentAlignment.MiddleLeft;
        var cancel = Theme.Button("CANCELAR", Theme.Red, 52);
        cancel.Dock = DockStyle.Right;
        cancel.Width = 170;
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var add = Theme.Button("ADICIONAR SELECCIONADOS", Theme.Green, 52);
        add.Dock = DockStyle.Right;
        add.Width = 250;
        add.Click += (_, _) =>
        {
            // Re-reads every visible tick so the empty check sees the grid as it stands now.
            CaptureVisibleSelections();
            if (_selected.Count == 0)
            {
                PosMessageBox.Show(this, "Marque pelo menos um artigo.", "Modificadores",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult = DialogResult.OK;
        };
        footer.Controls.Add(_count);
        footer.Controls.Add(cancel);
        footer.Controls.Add(add);

        // The Fill grid is added first, so header, filters and footer dock before it and the grid
        // takes only the space left between them.
        Controls.Add(_grid);
        Controls.Add(footer);
        Controls.Add(filters);
        Controls.Add(header);
    }

    private void BindEvents()
    {
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops Enter from being passed on to the text box once it has started a search.
                e.SuppressKeyPress = true;
                LoadChoices();
            }
        };
        _family.SelectedIndexChanged += (_, _) =>
        {
            if (_binding) return;
            // Rows.Clear in LoadChoices discards checkbox values, so visible ticks must be saved
            // before the reload.
            CaptureVisibleSelections();
            LoadSubFamilies();
            LoadChoices();
        };
        _subFamily.SelectedIndexChanged += (_, _) =>
        {
            if (_binding) return;
            CaptureVisibleSelections();
            LoadChoices();
        };
        // A checkbox edit is normally committed only when the cell loses focus; committing while
        // dirty raises CellValueChanged at once, so the count updates on each click.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            // Reacts only to the checkbox column, and not during LoadChoices, whose Rows.Add would
            // otherwise re-record rows while they are being filled.
            if (!_binding && e.RowIndex >= 0 && e.ColumnIndex == _grid.Columns["Selected"]!.Index)
                CaptureRow(e.RowIndex);
        };
        _grid.CellClick += (_, e) =>
        {
            // Clicking any other cell of a row toggles its checkbox. The checkbox column is
            // skipped because the grid toggles it itself, and header clicks have RowIndex -1.
            // Setting Value raises CellValueChanged, which records the change.
            if (e.RowIndex < 0 || e.ColumnIndex == _grid.Columns["Selected"]!.Index) return;
            var cell = _grid.Rows[e.RowIndex].Cells["Selected"];
            cell.Value = !Convert.ToBoolean(cell.Value ?? false);
        };
    }

    private void LoadFamilies()
    {
        _binding = true;
        // Id 0 is the "all families" entry; SelectedId and LoadChoices treat any id of 0 or below
        // as no filter.
        var items = new List<FilterChoice> { new(0, "TODAS AS FAMÍLIAS") };
        items.AddRange(_manager.ReadFamilies().Select(item => new FilterChoice(item.Id, item.Name)));
        _family.DataSource = items;
        _family.DisplayMember = nameof(FilterChoice.Name);
        _family.ValueMember = nameof(FilterChoice.Id);
        // Cleared before LoadSubFamilies, which sets and clears the flag on its own.
        _binding = false;
        LoadSubFamilies();
        LoadChoices();
    }

    private void LoadSubFamilies()
    {
        _binding = true;
        var familyId = SelectedId(_family);
        var items = new List<FilterChoice> { new(0, "TODAS AS SUBFAMÍLIAS") };
        // Subfamilies are read only for a specific family; with "all families" the list holds just
        // its own "all" entry.
        if (familyId > 0)
            items.AddRange(_manager.ReadSubFamilies(familyId).Select(item => new FilterChoice(item.Id, item.Name)));
        _subFamily.DataSource = items;
        _subFamily.DisplayMember = nameof(FilterChoice.Name);
        _subFamily.ValueMember = nameof(FilterChoice.Id);
        _binding = false;
    }

    private void LoadChoices()
    {
        try
        {
            // The overlay is disposed when the try block ends, whether the search succeeds or
            // throws.
            using var _ = PosWaitOverlay.Show(this, "A pesquisar artigos…");
            var familyId = SelectedId(_family);
            var subFamilyId = SelectedId(_subFamily);
            // Ids of 0 or below become null, so "TODAS AS FAMÍLIAS" (id 0) searches every family
            // instead of family 0.
            var rows = _manager.SearchProductChoices(_search.Text, _parentProductId,
                    familyId <= 0 ? null : familyId, subFamilyId <= 0 ? null : subFamilyId)
                .Where(item => !_existingCodes.Contains(item.Code)).ToList();
            _binding = true;
            _grid.Rows.Clear();
            foreach (var item in rows)
            {
                // A row starts ticked when its id is already in _selected, which restores ticks
                // after a filter change.
                var rowIndex = _grid.Rows.Add(_selected.ContainsKey(item.Id), item.Code, item.Name, item.Family, item.SubFamily);
                _grid.Rows[rowIndex].Tag = item;
            }
            _binding = false;
            UpdateCount();
        }
        catch (Exception ex)
        {
            // A failed search may leave the flag set; without this reset every combo and cell
            // event would stay muted.
            _binding = false;
            PosMessageBox.Show(this, ex.Message, "Pesquisa de modificadores",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void CaptureVisibleSelections()
    {
        foreach (DataGridViewRow row in _grid.Rows)
            CaptureRow(row.Index);
    }

    private void CaptureRow(int rowIndex)
    {
        // Rows without an ErpProductChoice in Tag, or indices out of range, are ignored.
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count || _grid.Rows[rowIndex].Tag is not ErpProductChoice product)
            return;
        if (Convert.ToBoolean(_grid.Rows[rowIndex].Cells["Selected"].Value ?? false))
            _selected[product.Id] = product;
        else
            _selected.Remove(product.Id);
        UpdateCount();
    }

    /// <summary>
    /// N0 adds the culture's group separator, so 1234 shows as "1,234" under an English culture.
    /// </summary>
    private void UpdateCount() => _count.Text = $"{_selected.Count:N0} artigo(s) seleccionado(s)";

    /// <summary>
    /// Returns 0 when nothing is selected, for example before a DataSource is set, which reads as
    /// "all".
    /// </summary>
    private static int SelectedId(ComboBox combo) =>
        combo.SelectedItem is FilterChoice choice ? choice.Id : 0;

    private static ComboBox Combo() => new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new Font("Segoe UI", 10.5F)
    };

    /// <summary>
    /// The label is added after the filling control, so it docks to the top first and the control
    /// fills the rest of the panel.
    /// </summary>
    private static Control Labeled(string title, Control control)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 20, 6, 0)
        };
        var label = Theme.Label(title, 8.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Top;
        label.Height = 20;
        label.AutoSize = false;
        panel.Controls.Add(control);
        panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// Text columns are read-only, leaving the checkbox column as the only editable cell in a row.
    /// </summary>
    private static DataGridViewTextBoxColumn TextColumn(string name, string title, int width, bool fill = false) => new()
    {
        Name = name,
        HeaderText = title,
        Width = width,
        ReadOnly = true,
        AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleLeft }
    };

    /// <summary>
    /// ReadOnly stays false at grid level so the checkbox column can be edited; the text columns
    /// lock themselves.
    /// </summary>
    private static DataGridView Grid() => new()
    {
        ReadOnly = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        RowHeadersVisible = false,
        MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BackgroundColor = Theme.Surface,
        BorderStyle = BorderStyle.None,
        EnableHeadersVisualStyles = false,
        ColumnHeadersHeight = 44,
        RowTemplate = { Height = 42 },
        ColumnHeadersDefaultCellStyle =
        {
            BackColor = Theme.Navy,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9.5F)
        },
        DefaultCellStyle =
        {
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            SelectionBackColor = Theme.Selection,
            SelectionForeColor = Theme.Text
        }
    };

    /// <summary>
    /// One combo entry; the Id drives filtering and the Name is shown.
    /// </summary>
    private sealed record FilterChoice(int Id, string Name);
}
