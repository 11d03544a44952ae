using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Gestão dos menus de artigos (ProductMenuStore): criar e editar menus, escolher o do posto e o online, publicar.</summary>
internal sealed class ProductMenuManagementForm : Form
{
    private readonly ProductMenuStore _store;
    private readonly ErpUserSession _user;
    private readonly IReadOnlyList<Product> _products;
    private readonly Func<Task>? _publish;
    private readonly ListBox _menus = new() { Dock = DockStyle.Fill, ItemHeight = 48, IntegralHeight = false, Font = new Font("Segoe UI", 12F) };
    private readonly TextBox _name = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12F), MaxLength = 80, PlaceholderText = "Nome do menu" };
    private readonly ComboBox _kind = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F) };
    private readonly CheckBox _enabled = new() { Text = "Menu activo", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F) };
    private readonly TextBox _search = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12F), PlaceholderText = "Pesquisar artigo, código ou família…" };
    private readonly CheckedListBox _items = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, Font = new Font("Segoe UI", 11F) };
    private readonly Label _status = Theme.Label("", 9.5F, color: Theme.Muted);
    /// <summary>
    /// Checked product ids are kept apart from the visible list, so filtering with the search box
    /// does not lose checks on hidden products.
    /// </summary>
    private readonly HashSet<int> _selectedProducts = [];
    /// <summary>
    /// The Revision of the last catalog read is handed back to the store with each change.
    /// </summary>
    private ProductMenuCatalog _catalog = new();
    /// <summary>
    /// A fresh id means the editor holds a menu not yet saved. SaveMenu stores it under this id.
    /// </summary>
    private Guid _menuId = Guid.NewGuid();
    private bool _binding;

    public ProductMenuManagementForm(ProductMenuStore store, ErpUserSession user, IReadOnlyList<Product> products, Func<Task>? publish)
    {
        _store = store; _user = user; _products = products; _publish = publish;
        Text = "Menus de artigos";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(1180, 760);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        _kind.DataSource = new[] { new KindChoice(ProductMenuKind.Station, "Menu de posto"), new KindChoice(ProductMenuKind.Online, "Menu online") };
        _kind.DisplayMember = nameof(KindChoice.Name);
        BuildLayout();
        Shown += (_, _) => Execute(() => LoadCatalog(null));
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "MENUS DE ARTIGOS", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 16F, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 48); close.Dock = DockStyle.Right; close.Width = 116; close.Click += (_, _) => Close();
        header.Controls.Add(close);

        var left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(18, 12, 8, 12) };
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        var add = Theme.Button("NOVO MENU", Theme.NavySoft, 50); add.Dock = DockStyle.Fill; add.Click += (_, _) => NewMenu();
        var post = Theme.Button("USAR NESTE POSTO", Theme.Blue, 50); post.Dock = DockStyle.Fill;
        // When "Menu geral" is selected, SelectPost receives null.
        post.Click += (_, _) => Execute(() => { _store.SelectPost(SelectedMenuId(), _user); LoadCatalog(SelectedMenuId()); });
        left.Controls.Add(_menus, 0, 0); left.Controls.Add(add, 0, 1); left.Controls.Add(post, 0, 2);
        MenuListStyle.Apply(_menus);
        _menus.SelectedIndexChanged += (_, _) => { if (!_binding) ShowMenu(); };

        var editor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(8, 12, 18, 12) };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60)); editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); editor.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        editor.Controls.Add(_name, 0, 0); editor.Controls.Add(_kind, 1, 0);
        editor.Controls.Add(_enabled, 0, 1); editor.Controls.Add(_status, 1, 1);
        editor.Controls.Add(_search, 0, 2); editor.SetColumnSpan(_search, 2);
        editor.Controls.Add(_items, 0, 3); editor.SetColumnSpan(_items, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var save = Theme.Button("GRAVAR MENU", Theme.Orange, 52); save.Width = 200; save.Click += (_, _) => Execute(SaveMenu);
        var online = Theme.Button("MENU ONLINE", Theme.NavySoft, 52); online.Width = 200;
        online.Click += (_, _) => Execute(() => { _catalog = _store.SelectOnline(_catalog.Revision, SelectedMenuId(), _user); LoadCatalog(SelectedMenuId()); });
        var publish = Theme.Button("PUBLICAR ONLINE", Theme.Green, 52); publish.Width = 220; publish.Enabled = _publish is not null;
        // PublishAsync catches its own exceptions, because an async lambda handler has no caller
        // to report to.
        publish.Click += async (_, _) => await PublishAsync();
        actions.Controls.Add(save); actions.Controls.Add(online); actions.Controls.Add(publish);
        editor.Controls.Add(actions, 0, 4); editor.SetColumnSpan(actions, 2);
        _status.Dock = DockStyle.Fill; _status.AutoSize = false; _status.TextAlign = ContentAlignment.MiddleLeft;
        _search.TextChanged += (_, _) => RenderProducts();
        _items.ItemCheck += (_, e) =>
        {
            // ItemCheck fires before the state changes, so e.NewValue is the state being applied.
            // During RenderProducts the initial check states are not fed back.
            if (_binding || _items.Items[e.Index] is not ProductChoice choice) return;
            if (e.NewValue == CheckState.Checked) _selectedProducts.Add(choice.Id); else _selectedProducts.Remove(choice.Id);
        };

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
        body.Controls.Add(left, 0, 0); body.Controls.Add(editor, 1, 0);
        Controls.Add(body); Controls.Add(header);
    }

    private void LoadCatalog(Guid? select)
    {
        _catalog = _store.Read();
        var post = _store.ReadPostMenuId();
        _binding = true;
        _menus.Items.Clear();
        // Item 0 has no id and stands for the general menu with all articles.
        _menus.Items.Add(new MenuChoice(null, "Menu geral (todos os artigos)"));
        foreach (var menu in _catalog.Menus.OrderBy(x => x.Name))
        {
            var marks = (menu.Id == post ? "  • POSTO" : "") + (menu.Id == _catalog.OnlineMenuId ? "  • ONLINE" : "") + (menu.Enabled ? "" : "  (inactivo)");
            _menus.Items.Add(new MenuChoice(menu.Id, $"{menu.Name}  [{menu.ProductIds.Count}]{marks}"));
        }
        // When select is null or not found, FirstOrDefault over the index range gives 0, the
        // general menu. For example, a match at the fourth item gives 3.
        _menus.SelectedIndex = Math.Max(0, Enumerable.Range(0, _menus.Items.Count).FirstOrDefault(i => select is not null && ((MenuChoice)_menus.Items[i]).Id == select));
        _binding = false;
        ShowMenu();
    }

    private Guid? SelectedMenuId() => (_menus.SelectedItem as MenuChoice)?.Id;

    private void ShowMenu()
    {
        var menu = _catalog.Menus.FirstOrDefault(x => x.Id == SelectedMenuId());
        // The general menu, or an id no longer in the catalog, resets the editor to a new blank
        // menu.
        if (menu is null) { NewMenu(); return; }
        _menuId = menu.Id;
        _name.Text = menu.Name;
        _kind.SelectedItem = ((KindChoice[])_kind.DataSource!).First(x => x.Kind == menu.Kind);
        _enabled.Checked = menu.Enabled;
        _selectedProducts.Clear(); _selectedProducts.UnionWith(menu.ProductIds);
        RenderProducts();
    }

    private void NewMenu()
    {
        _menuId = Guid.NewGuid();
        _name.Text = string.Empty; _kind.SelectedIndex = 0; _enabled.Checked = true;
        _selectedProducts.Clear();
        RenderProducts();
        _name.Focus();
    }

    private void RenderProducts()
    {
        _binding = true;
        _items.BeginUpdate();
        _items.Items.Clear();
        // The search covers code, name, family and subfamily. Rows are ordered by family, then
        // name, and checked from _selectedProducts.
        foreach (var product in _products.Where(p => TextSearch.Contains($"{p.Code} {p.Name} {p.FamilyName} {p.SubFamilyName}", _search.Text)).OrderBy(p => p.FamilyName).ThenBy(p => p.Name))
            _items.Items.Add(new ProductChoice(product.Id, $"{product.Code}  •  {product.Name}  •  {product.FamilyName}"), _selectedProducts.Contains(product.Id));
        _items.EndUpdate();
        _binding = false;
        var online = _catalog.Menus.FirstOrDefault(x => x.Id == _catalog.OnlineMenuId)?.Name ?? "Menu geral";
        // "(por publicar)" appears while the published online revision is behind the current
        // online revision.
        _status.Text = $"{_selectedProducts.Count:N0} artigo(s) no menu\nOnline: {online}" + (_catalog.PublishedOnlineRevision < _catalog.OnlineRevision ? " (por publicar)" : "");
    }

    private void SaveMenu()
    {
        var kind = (_kind.SelectedItem as KindChoice)?.Kind ?? ProductMenuKind.Station;
        // The ids are copied so later check changes do not alter the menu handed to the store.
        _catalog = _store.SaveMenu(_catalog.Revision, new ProductMenu { Id = _menuId, Name = _name.Text, Kind = kind, Enabled = _enabled.Checked, ProductIds = new HashSet<int>(_selectedProducts) }, _user);
        // The catalog is reloaded so the counts and POSTO/ONLINE marks update and the saved menu
        // stays selected.
        LoadCatalog(_menuId);
        PosMessageBox.Show(this, "Menu gravado.", "Menus", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task PublishAsync()
    {
        if (_publish is null) return;
        try
        {
            UseWaitCursor = true;
            // The overlay is disposed before the catalog is reloaded and the confirmation shown.
            using (PosWaitOverlay.Show(this, "A publicar o menu online…"))
                await _publish();
            // Reloading refreshes the "(por publicar)" state after publishing.
            LoadCatalog(SelectedMenuId());
            PosMessageBox.Show(this, "O menu online foi publicado.", "Menus", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Publicar menu online");
            PosMessageBox.Show(this, exception.Message, "Menus", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Errors are logged and shown instead of propagating. _binding is reset so a failed load
    /// leaves the list and check handlers active.
    /// </summary>
    private void Execute(Action action)
    {
        try
        {
            using var wait = PosWaitOverlay.Show(this, "A processar os menus…");
            action();
        }
        catch (Exception exception)
        {
            _binding = false;
            AppDiagnostics.Log(exception, "Menus de artigos");
            PosMessageBox.Show(this, exception.Message, "Menus", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private sealed record KindChoice(ProductMenuKind Kind, string Name);

    private sealed record ProductChoice(int Id, string Name)
    {
        public override string ToString() => Name;
    }
}
