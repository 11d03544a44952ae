/*
 * Full-screen window for browsing and editing articles, families and subfamilies through
 * AccessErpProductManager. Each load and save goes through Execute, which shows the wait overlay
 * and turns any exception into a logged warning message. The _binding flag is raised while grids
 * and combos are rebound or repositioned in code, so their selection handlers do not start nested
 * loads. Rights come from the permission map when one is given, otherwise from the session's
 * catalog right, and they only enable buttons. Changed tells the caller whether anything was saved
 * here or in the article form.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Gestão de artigos do Zenvitor ERP no POS: pesquisa e ficha dos artigos, famílias e subfamílias.</summary>
internal sealed class ProductManagementForm : Form
{
    private readonly AccessErpProductManager _manager;
    private readonly ErpUserSession _user;
    private readonly bool _canAdd;
    private readonly bool _canEdit;
    private readonly bool _canEditPrices;
    private readonly TextBox _search = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12F), PlaceholderText = "Pesquisar por código ou designação…" };
    private readonly ComboBox _familyFilter = Combo();
    private readonly ComboBox _subFamilyFilter = Combo();
    private readonly DataGridView _products = Grid();
    private readonly DataGridView _families = Grid();
    private readonly DataGridView _subFamilies = Grid();
    private readonly TextBox _familyName = Input("Nome da família");
    private readonly TextBox _familyOrder = Input("Descrição / ordem");
    private readonly TextBox _subFamilyName = Input("Nome da subfamília");
    private readonly TextBox _subFamilyOrder = Input("Descrição / ordem");
    private readonly Label _count = Theme.Label("", 9.5F, color: Theme.Muted);
    /// <summary>
    /// Id of the family in the editor; 0 makes the next save create a family.
    /// </summary>
    private int _familyId;
    /// <summary>
    /// Same rule for the subfamily; it is reset to 0 each time the subfamily grid reloads.
    /// </summary>
    private int _subFamilyId;
    /// <summary>
    /// While true, selection handlers return immediately. Execute resets it after an exception so
    /// that a failure part-way through a load cannot leave the handlers muted.
    /// </summary>
    private bool _binding;

    public ProductManagementForm(AccessErpProductManager manager, ErpUserSession user, ErpPosPermissionMap? permissions)
    {
        _manager = manager;
        _user = user;
        // A null permission map falls back to CanManageCatalog for all three rights.
        _canAdd = permissions?.AllowsArticle("add") ?? user.CanManageCatalog;
        _canEdit = permissions?.AllowsArticle("edit") ?? user.CanManageCatalog;
        // The "PVP" right is only passed on to the article form as its price-editing switch.
        _canEditPrices = permissions?.AllowsArticle("PVP") ?? user.CanManageCatalog;
        Text = "Gestão de artigos";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Initial bounds; on Shown they are replaced by the owner's bounds when there is an owner.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        BuildLayout();
        // Loading waits for Shown so the wait overlay covers a visible window.
        Shown += (_, _) => { Bounds = Owner?.Bounds ?? Bounds; Execute(LoadFamilies); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    public bool Changed { get; private set; }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new Padding(24, 11, 20, 11) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "GESTÃO DE ARTIGOS", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 17F, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 48);
        close.Dock = DockStyle.Right; close.Width = 120; close.Click += (_, _) => Close();
        header.Controls.Add(close);
        var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F), Padding = new Point(18, 8) };
        tabs.TabPages.Add(BuildProductsTab());
        tabs.TabPages.Add(BuildFamiliesTab());
        // Docking is laid out from the last added control, so the header takes the top and the
        // tabs fill the remaining space.
        Controls.Add(tabs);
        Controls.Add(header);
    }

    private TabPage BuildProductsTab()
    {
        var page = new TabPage("ARTIGOS") { Padding = new Padding(14) };
        var filters = new TableLayoutPanel { Dock = DockStyle.Top, Height = 58, ColumnCount = 5, Padding = new Padding(0, 4, 0, 8) };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        // The search box takes 40%, each filter 20%, and the two buttons get fixed widths.
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        var search = Theme.Button("PESQUISAR", Theme.Blue, 46);
        search.Dock = DockStyle.Fill; search.Click += (_, _) => Execute(LoadProducts);
        var add = Theme.Button("NOVO ARTIGO", Theme.Green, 46);
        // Id 0 opens the article form in creation mode, which receives the add right instead of
        // the edit right.
        add.Dock = DockStyle.Fill; add.Enabled = _canAdd; add.Click += (_, _) => OpenProduct(0);
        filters.Controls.Add(_search, 0, 0); filters.Controls.Add(_familyFilter, 1, 0); filters.Controls.Add(_subFamilyFilter, 2, 0);
        filters.Controls.Add(search, 3, 0); filters.Controls.Add(add, 4, 0);
        _count.Dock = DockStyle.Bottom; _count.AutoSize = false; _count.Height = 30; _count.TextAlign = ContentAlignment.MiddleLeft;
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Execute(LoadProducts); } };
        // The subfamily filter is rebuilt first, so the product query uses its reset "all" entry
        // rather than a subfamily of the previous family.
        _familyFilter.SelectedIndexChanged += (_, _) => { if (!_binding) Execute(() => { LoadSubFamilyFilter(); LoadProducts(); }); };
        _subFamilyFilter.SelectedIndexChanged += (_, _) => { if (!_binding) Execute(LoadProducts); };
        // RowIndex -1 is the header row, so double-clicking a header opens nothing.
        _products.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _products.Rows[e.RowIndex].DataBoundItem is ErpProductChoice product) OpenProduct(product.Id); };
        _products.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && _products.CurrentRow?.DataBoundItem is ErpProductChoice product) { e.SuppressKeyPress = true; OpenProduct(product.Id); } };
        page.Controls.Add(_products); page.Controls.Add(_count); page.Controls.Add(filters);
        return page;
    }

    private TabPage BuildFamiliesTab()
    {
        var page = new TabPage("FAMÍLIAS E SUBFAMÍLIAS") { Padding = new Padding(14) };
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        split.Controls.Add(EditorPanel("FAMÍLIAS", _families, _familyName, _familyOrder, () => { _familyId = 0; _familyName.Clear(); _familyOrder.Clear(); }, SaveFamily), 0, 0);
        split.Controls.Add(EditorPanel("SUBFAMÍLIAS DA FAMÍLIA", _subFamilies, _subFamilyName, _subFamilyOrder, () => { _subFamilyId = 0; _subFamilyName.Clear(); _subFamilyOrder.Clear(); }, SaveSubFamily), 1, 0);
        // Columns are generated from the bound type, so after every binding Configure hides all
        // but these columns and sets their titles.
        _families.DataBindingComplete += (_, _) => Configure(_families, [("Id", "ID", 60), ("Name", "Família", 200), ("SortOrder", "Descrição", 160), ("ProductCount", "Artigos", 90)]);
        _subFamilies.DataBindingComplete += (_, _) => Configure(_subFamilies, [("Id", "ID", 60), ("Name", "Subfamília", 200), ("SortOrder", "Descrição", 160), ("ProductCount", "Artigos", 90)]);
        _families.SelectionChanged += (_, _) =>
        {
            if (_binding || _families.CurrentRow?.DataBoundItem is not ErpProductFamily family) return;
            _familyId = family.Id; _familyName.Text = family.Name; _familyOrder.Text = family.SortOrder;
            // Selecting a family reloads only its subfamilies; the article filters are not
            // affected.
            Execute(() => LoadSubFamilies());
        };
        _subFamilies.SelectionChanged += (_, _) =>
        {
            if (_binding || _subFamilies.CurrentRow?.DataBoundItem is not ErpProductSubFamily subFamily) return;
            _subFamilyId = subFamily.Id; _subFamilyName.Text = subFamily.Name; _subFamilyOrder.Text = subFamily.SortOrder;
        };
        page.Controls.Add(split);
        return page;
    }

    private Control EditorPanel(string title, DataGridView grid, TextBox name, TextBox order, Action clear, Action save)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, Padding = new Padding(7) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        var label = Theme.Label(title, 12F, FontStyle.Bold);
        label.Dock = DockStyle.Fill; label.AutoSize = false; label.TextAlign = ContentAlignment.MiddleLeft;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // NOVA only clears the fields and the Id, so the following save creates a record.
        var add = Theme.Button("NOVA", Theme.NavySoft, 54); add.Width = 130; add.Enabled = _canAdd; add.Click += (_, _) => { clear(); name.Focus(); };
        var store = Theme.Button("GRAVAR", Theme.Orange, 54); store.Width = 130; store.Enabled = _canAdd || _canEdit; store.Click += (_, _) => Execute(save);
        actions.Controls.Add(add); actions.Controls.Add(store);
        panel.Controls.Add(label, 0, 0); panel.Controls.Add(grid, 0, 1); panel.Controls.Add(name, 0, 2); panel.Controls.Add(order, 0, 3); panel.Controls.Add(actions, 0, 4);
        return panel;
    }

    private void LoadFamilies() => LoadFamilies(0);

    private void LoadFamilies(int selectId)
    {
        // Read before _binding is raised, so a failed read leaves the flag untouched.
        var families = _manager.ReadFamilies().ToList();
        _binding = true;
        // Choice 0 means no family filter; LoadProducts turns 0 into null.
        _familyFilter.DataSource = new[] { new Choice(0, "TODAS AS FAMÍLIAS") }.Concat(families.Select(x => new Choice(x.Id, x.Name))).ToList();
        _familyFilter.DisplayMember = nameof(Choice.Name);
        _families.DataSource = families;
        _binding = false;
        LoadSubFamilyFilter();
        LoadProducts();
        // Reselects the row with selectId, such as a family just saved; for 0 or an unknown Id it
        // falls back to the first row.
        var selected = _families.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => ((ErpProductFamily)row.DataBoundItem).Id == selectId) ?? (_families.Rows.Count > 0 ? _families.Rows[0] : null);
        if (selected is null) return;
        _binding = true;
        // Setting CurrentCell fires SelectionChanged; the flag mutes it because the fields and
        // subfamilies are filled explicitly below.
        _families.CurrentCell = selected.Cells["Id"];
        _binding = false;
        var family = (ErpProductFamily)selected.DataBoundItem;
        _familyId = family.Id; _familyName.Text = family.Name; _familyOrder.Text = family.SortOrder;
        LoadSubFamilies();
    }

    private void LoadSubFamilies(int selectId = 0)
    {
        _binding = true;
        // Without a family (Id 0), the grid is bound to an empty list and no query is made.
        _subFamilies.DataSource = _familyId > 0 ? _manager.ReadSubFamilies(_familyId).ToList() : [];
        _binding = false;
        // The editor is cleared on every reload and refilled only if a row matches selectId, so
        // with the default 0 it stays empty for a new subfamily.
        _subFamilyId = 0; _subFamilyName.Clear(); _subFamilyOrder.Clear();
        foreach (DataGridViewRow row in _subFamilies.Rows)
            if (row.DataBoundItem is ErpProductSubFamily subFamily && subFamily.Id == selectId)
            {
                _binding = true;
                _subFamilies.CurrentCell = row.Cells["Id"];
                _binding = false;
                _subFamilyId = subFamily.Id; _subFamilyName.Text = subFamily.Name; _subFamilyOrder.Text = subFamily.SortOrder;
            }
    }

    private void LoadSubFamilyFilter()
    {
        _binding = true;
        // Before the family filter is bound, SelectedItem is null and the Id defaults to 0.
        var familyId = (_familyFilter.SelectedItem as Choice)?.Id ?? 0;
        var items = new List<Choice> { new(0, "TODAS AS SUBFAMÍLIAS") };
        if (familyId > 0) items.AddRange(_manager.ReadSubFamilies(familyId).Select(x => new Choice(x.Id, x.Name)));
        _subFamilyFilter.DataSource = items;
        _subFamilyFilter.DisplayMember = nameof(Choice.Name);
        _binding = false;
    }

    private void LoadProducts()
    {
        var familyId = (_familyFilter.SelectedItem as Choice)?.Id ?? 0;
        var subFamilyId = (_subFamilyFilter.SelectedItem as Choice)?.Id ?? 0;
        // Filter Ids of 0 become null so that they do not restrict the search.
        var products = _manager.SearchProductChoices(_search.Text, 0, familyId > 0 ? familyId : null, subFamilyId > 0 ? subFamilyId : null).ToList();
        _products.DataSource = products;
        Configure(_products, [("Id", "ID", 70), ("Code", "Código", 130), ("Name", "Artigo", 320), ("Family", "Família", 200), ("SubFamily", "Subfamília", 200)]);
        // N0 adds thousands grouping in the current culture.
        _count.Text = $"{products.Count:N0} artigo(s)  •  duplo clique abre a ficha do artigo";
    }

    private void OpenProduct(int productId)
    {
        // A new article (Id ≤ 0) is editable with the add right and an existing one with the edit
        // right; price editing is passed separately.
        using var form = new ProductDetailsForm(_manager, productId, _user, productId <= 0 ? _canAdd : _canEdit, _canEditPrices);
        ModalMask.ShowDialog(form, this);
        // The article list is refreshed only when the article form reports a change.
        if (!form.Changed) return;
        Changed = true;
        Execute(LoadProducts);
    }

    private void SaveFamily()
    {
        // ProductCount is sent as 0. The manager returns the saved Id, which LoadFamilies then
        // reselects.
        var id = _manager.SaveFamily(new ErpProductFamily(_familyId, _familyName.Text, _familyOrder.Text, 0), _user);
        Changed = true;
        // The full reload also rebuilds the family filter and the article list, which show family
        // names.
        LoadFamilies(id);
    }

    private void SaveSubFamily()
    {
        // Thrown inside Execute, so it reaches the user as a warning message and nothing is saved.
        if (_familyId <= 0) throw new InvalidOperationException("Seleccione a família da subfamília.");
        var id = _manager.SaveSubFamily(new ErpProductSubFamily(_subFamilyId, _familyId, _subFamilyName.Text, _subFamilyOrder.Text, 0), _user);
        Changed = true;
        // Only the subfamily grid reloads; the articles tab's subfamily filter keeps its items
        // until the family filter changes or the families reload.
        LoadSubFamilies(id);
    }

    private void Execute(Action action)
    {
        try
        {
            // The overlay is disposed when the try block is left, before the catch runs, so the
            // warning is not hidden behind the card.
            using var wait = PosWaitOverlay.Show(this, "A processar os artigos…");
            UseWaitCursor = true;
            action();
        }
        catch (Exception exception)
        {
            _binding = false;
            AppDiagnostics.Log(exception, "Gestão de artigos");
            PosMessageBox.Show(this, exception.Message, "Gestão de artigos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }

    private static void Configure(DataGridView grid, (string Name, string Title, int Width)[] columns)
    {
        // Every generated column is hidden first, so any property not listed stays out of view.
        foreach (DataGridViewColumn column in grid.Columns) column.Visible = false;
        foreach (var (name, title, width) in columns)
        {
            // Listed names that the bound type lacks are skipped.
            if (grid.Columns[name] is not { } column) continue;
            column.Visible = true; column.HeaderText = title; column.Width = width;
            if (name is "Id" or "ProductCount") Theme.AlignNumber(column); else Theme.AlignText(column);
        }
        // The Name column takes the remaining width. The articles grid also has a Name column, so
        // it fills in the same way.
        if (grid.Columns["Name"] is { } fill) fill.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
    }

    private static ComboBox Combo() => new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F), Margin = new Padding(6, 4, 6, 4) };

    private static TextBox Input(string placeholder) => new() { Dock = DockStyle.Fill, PlaceholderText = placeholder, Font = new Font("Segoe UI", 12F), Margin = new Padding(4) };

    private static DataGridView Grid() => new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        BackgroundColor = Theme.Surface, BorderStyle = BorderStyle.None, ColumnHeadersHeight = 42, RowTemplate = { Height = 38 }
    };

    /// <summary>
    /// Filter combo entry; Id 0 is the "all" entry.
    /// </summary>
    private sealed record Choice(int Id, string Name);
}
