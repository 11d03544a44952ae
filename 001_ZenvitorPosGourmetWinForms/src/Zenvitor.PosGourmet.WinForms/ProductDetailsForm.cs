using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Ficha de um artigo do Zenvitor ERP: dados, preço do posto, encaminhamento de comandas, modificadores e preços por lista.</summary>
internal sealed class ProductDetailsForm : Form
{
    private readonly AccessErpProductManager? _manager;
    private readonly ErpUserSession _user;
    private readonly bool _canEdit;
    private readonly bool _canEditPrices;
    private readonly TextBox _code = Input();
    private readonly TextBox _name = Input();
    private readonly TextBox _reference = Input();
    private readonly ComboBox _family = Combo();
    private readonly ComboBox _subFamily = Combo();
    private readonly ComboBox _type = Combo();
    private readonly NumericUpDown _price = Number(2);
    private readonly Label _stock = Theme.Label("", 11F, FontStyle.Bold);
    private readonly CheckBox _controlsStock = Check("Movimenta stock");
    private readonly CheckBox _favorite = Check("Favorito no POS");
    private readonly CheckBox _highlighted = Check("Artigo em destaque");
    private readonly Label _image = Theme.Label("Sem imagem", 9.5F, color: Theme.Muted);
    /// <summary>
    /// There are eight routing boxes: printers 1–4, then monitors 1–4. This order must match the
    /// routes array in LoadProduct and the ErpProductRouting arguments in Save.
    /// </summary>
    private readonly CheckBox[] _routing = Enumerable.Range(1, 8).Select(i => Check(i <= 4 ? $"Impressora {i}" : $"Monitor {i - 4}")).ToArray();
    private readonly DataGridView _modifiers = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoGenerateColumns = true };
    private readonly NumericUpDown _modifierQuantity = Number(3);
    private readonly NumericUpDown _modifierPrice = Number(2);
    /// <summary>
    /// This order must match the flags array in ShowModifier and the indices 0–3 used in
    /// UpdateModifier.
    /// </summary>
    private readonly CheckBox[] _modifierFlags = [Check("Opcional"), Check("No documento"), Check("Mostra valor"), Check("Movimenta stock")];
    private readonly Button _prices = Theme.Button("PREÇOS POR LISTA", Theme.NavySoft, 54);
    private readonly Button _save = Theme.Button("GRAVAR ARTIGO", Theme.Orange, 54);
    private List<ErpManagedModifier> _modifierList = [];
    private ErpManagedProduct? _product;
    private string _imagePath = string.Empty;
    /// <summary>
    /// While true, change events from controls being filled in code must not write back or reload
    /// anything.
    /// </summary>
    private bool _binding;

    public ProductDetailsForm(AccessErpProductManager? manager, int productId, ErpUserSession user, bool canEdit, bool canEditPrices)
    {
        _manager = manager; _user = user; _canEdit = canEdit; _canEditPrices = canEditPrices;
        Text = "Ficha do artigo";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(1180, 760);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        BuildLayout();
        // Loading waits for Shown so that LoadProduct's message box and Close act on a form that
        // is already on screen.
        Shown += (_, _) => LoadProduct(productId);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    /// <summary>
    /// Set after a save or a list-price change, so the caller knows the article data may differ.
    /// </summary>
    public bool Changed { get; private set; }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "FICHA DO ARTIGO", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 16F, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 48); close.Dock = DockStyle.Right; close.Width = 116; close.Click += (_, _) => Close();
        header.Controls.Add(close);

        var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(18, 12, 12, 12), AutoScroll = true };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var image = Theme.Button("ESCOLHER IMAGEM…", Theme.NavySoft, 40); image.Dock = DockStyle.Fill; image.Click += (_, _) => ChooseImage();
        foreach (var (title, control) in new (string, Control)[] { ("Código", _code), ("Designação", _name), ("Referência", _reference), ("Família", _family), ("Subfamília", _subFamily),
                     ("Imposto", _type), ("PVP do posto", _price), ("Stock", _stock), ("", _controlsStock), ("", _favorite), ("", _highlighted), ("Imagem", image), ("", _image) })
        {
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            var label = Theme.Label(title, 9.5F, FontStyle.Bold, Theme.Muted); label.Dock = DockStyle.Fill; label.AutoSize = false; label.TextAlign = ContentAlignment.MiddleLeft;
            control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 4, 0, 4);
            fields.Controls.Add(label); fields.Controls.Add(control);
        }
        fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        fields.RowCount = fields.RowStyles.Count;

        var routing = new TableLayoutPanel { Dock = DockStyle.Top, Height = 84, ColumnCount = 4 };
        for (var i = 0; i < 4; i++) routing.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        foreach (var check in _routing) routing.Controls.Add(check);
        var modifierEditor = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 150, ColumnCount = 4, Padding = new Padding(0, 6, 0, 0) };
        for (var i = 0; i < 4; i++) modifierEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        var add = Theme.Button("+ MODIFICADORES", Theme.Green, 44); add.Dock = DockStyle.Fill; add.Click += (_, _) => AddModifiers();
        var remove = Theme.Button("REMOVER", Theme.Red, 44); remove.Dock = DockStyle.Fill; remove.Click += (_, _) => RemoveModifier();
        modifierEditor.Controls.Add(Caption("Quantidade")); modifierEditor.Controls.Add(_modifierQuantity); modifierEditor.Controls.Add(Caption("Preço extra")); modifierEditor.Controls.Add(_modifierPrice);
        foreach (var flag in _modifierFlags) modifierEditor.Controls.Add(flag);
        modifierEditor.Controls.Add(add); modifierEditor.Controls.Add(remove);
        _modifiers.SelectionChanged += (_, _) => ShowModifier();
        _modifierQuantity.ValueChanged += (_, _) => UpdateModifier();
        _modifierPrice.ValueChanged += (_, _) => UpdateModifier();
        foreach (var flag in _modifierFlags) flag.CheckedChanged += (_, _) => UpdateModifier();
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 12, 18, 12) };
        right.Controls.Add(_modifiers); right.Controls.Add(modifierEditor); right.Controls.Add(Title("MODIFICADORES")); right.Controls.Add(routing); right.Controls.Add(Title("ENCAMINHAMENTO DE COMANDAS"));

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        body.Controls.Add(fields, 0, 0); body.Controls.Add(right, 1, 0);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(18, 10, 18, 10), BackColor = Theme.Surface };
        _save.Dock = DockStyle.Right; _save.Width = 220; _save.Click += (_, _) => Save();
        _prices.Dock = DockStyle.Left; _prices.Width = 230; _prices.Click += (_, _) => OpenPrices();
        footer.Controls.Add(_save); footer.Controls.Add(_prices);
        // A user change of family reloads the subfamilies and selects "(sem subfamília)". During
        // binding this is skipped, so LoadProduct can pick the product's own subfamily.
        _family.SelectedIndexChanged += (_, _) => { if (!_binding) Execute(() => LoadSubFamilies(0)); };
        Controls.Add(body); Controls.Add(footer); Controls.Add(header);
    }

    /// <summary>
    /// A productId of zero or less opens a blank article with Id 0. This method is also called
    /// again after saving and after list prices change, to refresh every control.
    /// </summary>
    private void LoadProduct(int productId)
    {
        if (_manager is null)
        {
            PosMessageBox.Show(this, "A ficha de artigos requer a ligação ao Zenvitor ERP.", "Ficha do artigo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
            return;
        }
        Execute(() =>
        {
            _binding = true;
            // A blank article starts with stock control on and routing to printer 1 only.
            var product = productId > 0 ? _manager.ReadProduct(productId)
                : new ErpManagedProduct(0, "", "", "", 0, 0, 0, 0, 0, 0, true, false, false, "", [], new ErpProductRouting(true, false, false, false, false, false, false, false));
            _product = product;
            _family.DataSource = _manager.ReadFamilies().Select(x => new Choice(x.Id, x.Name)).ToList();
            _family.DisplayMember = nameof(Choice.Name);
            _family.SelectedItem = ((List<Choice>)_family.DataSource).FirstOrDefault(x => x.Id == product.FamilyId);
            // This must follow the family selection, because LoadSubFamilies reads
            // _family.SelectedItem.
            LoadSubFamilies(product.SubFamilyId);
            _type.DataSource = _manager.ReadProductTypes().Select(x => new Choice(x.Id, $"{x.Name}  •  {x.VatRate:0.##}%")).ToList();
            _type.DisplayMember = nameof(Choice.Name);
            _type.SelectedItem = ((List<Choice>)_type.DataSource).FirstOrDefault(x => x.Id == product.TypeId);
            _code.Text = product.Code; _code.ReadOnly = product.Id > 0;
            _name.Text = product.Name; _reference.Text = product.Reference;
            // NumericUpDown throws when Value is outside 0..999999999, so the stored price is
            // clamped. A negative price shows as 0.
            _price.Value = Math.Min(_price.Maximum, Math.Max(0, product.GrossPrice));
            _stock.Text = product.Id > 0 ? $"{product.Stock:N3}" : "—";
            _controlsStock.Checked = product.ControlsStock; _favorite.Checked = product.IsFavorite; _highlighted.Checked = product.IsHighlighted;
            _image.Text = string.IsNullOrWhiteSpace(product.ImagePath) ? "Sem imagem" : product.ImagePath;
            var r = product.Routing;
            var routes = new[] { r.Printer1, r.Printer2, r.Printer3, r.Printer4, r.Monitor1, r.Monitor2, r.Monitor3, r.Monitor4 };
            for (var i = 0; i < routes.Length; i++) _routing[i].Checked = routes[i];
            _modifierList = product.Modifiers.ToList();
            // This is cleared before RenderModifiers, whose ShowModifier returns early while
            // _binding is set.
            _binding = false;
            RenderModifiers();
            foreach (var control in new Control[] { _code, _name, _reference, _family, _subFamily, _type, _controlsStock, _favorite, _highlighted, _modifierQuantity, _modifierPrice }.Concat(_routing).Concat(_modifierFlags))
                control.Enabled = _canEdit && (control != _code || product.Id == 0);
            // The station price needs both the edit and the price permission. Without the latter,
            // Save keeps the loaded GrossPrice.
            _price.Enabled = _canEdit && _canEditPrices;
            _save.Enabled = _canEdit;
            // List prices are keyed by product id, so they are only available once the article has
            // been saved.
            _prices.Enabled = product.Id > 0;
            Text = product.Id > 0 ? $"Ficha do artigo {product.Code}" : "Novo artigo";
        });
    }

    /// <summary>
    /// The first item is always id 0, "(sem subfamília)". With no family, or when selectId is not
    /// found, that item is selected. _manager is only reached after LoadProduct has checked it.
    /// </summary>
    private void LoadSubFamilies(int selectId)
    {
        var familyId = (_family.SelectedItem as Choice)?.Id ?? 0;
        var items = new List<Choice> { new(0, "(sem subfamília)") };
        if (familyId > 0) items.AddRange(_manager!.ReadSubFamilies(familyId).Select(x => new Choice(x.Id, x.Name)));
        _subFamily.DataSource = items;
        _subFamily.DisplayMember = nameof(Choice.Name);
        _subFamily.SelectedItem = items.FirstOrDefault(x => x.Id == selectId) ?? items[0];
    }

    /// <summary>
    /// The grid is bound to a copy of _modifierList. A List&lt;T&gt; source cannot be sorted by the
    /// grid, so row index equals list index. With select -1, the grid's own current row is kept.
    /// </summary>
    private void RenderModifiers(int select = -1)
    {
        _binding = true;
        _modifiers.DataSource = _modifierList.ToList();
        foreach (DataGridViewColumn column in _modifiers.Columns) column.Visible = column.Name is "ProductCode" or "ProductName" or "Quantity" or "ExtraPrice";
        if (_modifiers.Columns["ProductCode"] is { } code) code.HeaderText = "Código";
        if (_modifiers.Columns["ProductName"] is { } name) { name.HeaderText = "Modificador"; name.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; }
        if (_modifiers.Columns["Quantity"] is { } quantity) { quantity.HeaderText = "Qtd."; quantity.DefaultCellStyle.Format = "N3"; }
        if (_modifiers.Columns["ExtraPrice"] is { } extra) { extra.HeaderText = "Extra"; extra.DefaultCellStyle.Format = "N2"; }
        _binding = false;
        // Setting CurrentCell raises SelectionChanged, which also calls ShowModifier. The explicit
        // call below covers the case where the row did not change.
        if (select >= 0 && select < _modifiers.Rows.Count) _modifiers.CurrentCell = _modifiers.Rows[select].Cells["ProductCode"];
        ShowModifier();
    }

    private void ShowModifier()
    {
        if (_binding) return;
        var index = _modifiers.CurrentRow?.Index ?? -1;
        if (index < 0 || index >= _modifierList.Count) return;
        var m = _modifierList[index];
        // Without this guard, setting quantity first would fire UpdateModifier. That would write
        // the previous modifier's price and flags into this one.
        _binding = true;
        _modifierQuantity.Value = Math.Min(_modifierQuantity.Maximum, Math.Max(0, m.Quantity));
        _modifierPrice.Value = Math.Min(_modifierPrice.Maximum, Math.Max(0, m.ExtraPrice));
        var flags = new[] { m.Optional, m.ShowOnDocument, m.ShowValue, m.MovesStock };
        for (var i = 0; i < flags.Length; i++) _modifierFlags[i].Checked = flags[i];
        _binding = false;
    }

    private void UpdateModifier()
    {
        var index = _modifiers.CurrentRow?.Index ?? -1;
        if (_binding || index < 0 || index >= _modifierList.Count) return;
        // Modifiers are records, so the edited one replaces the list entry.
        _modifierList[index] = _modifierList[index] with
        {
            Quantity = _modifierQuantity.Value, ExtraPrice = _modifierPrice.Value, Optional = _modifierFlags[0].Checked,
            ShowOnDocument = _modifierFlags[1].Checked, ShowValue = _modifierFlags[2].Checked, MovesStock = _modifierFlags[3].Checked
        };
        // The grid holds its own copy (see RenderModifiers), so that copy is updated too and the
        // row repainted.
        if (_modifiers.DataSource is List<ErpManagedModifier> rows) rows[index] = _modifierList[index];
        _modifiers.InvalidateRow(index);
    }

    private void AddModifiers()
    {
        if (_manager is null || !_canEdit) return;
        // The dialog receives the codes already used as modifiers plus the article's own code. A
        // new article passes id 0.
        using var dialog = new ModifierProductSelectionDialog(_manager, _product?.Id ?? 0, _modifierList.Select(x => x.ProductCode).Append(_code.Text));
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK) return;
        _modifierList.AddRange(dialog.SelectedProducts.Select(x => new ErpManagedModifier(0, x.Code, x.Name, 1, 0, true, true, true, true)));
        // The last added row becomes current so its quantity and flags can be edited at once.
        RenderModifiers(_modifierList.Count - 1);
    }

    private void RemoveModifier()
    {
        var index = _modifiers.CurrentRow?.Index ?? -1;
        if (!_canEdit || index < 0 || index >= _modifierList.Count) return;
        _modifierList.RemoveAt(index);
        // The row at the same position is selected, or the new last one. An empty list gives -1,
        // which selects nothing.
        RenderModifiers(Math.Min(index, _modifierList.Count - 1));
    }

    private void ChooseImage()
    {
        using var dialog = new OpenFileDialog { Title = "Imagem do artigo", Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp" };
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK) return;
        // This only holds a file chosen in this session and is cleared after each save.
        _imagePath = dialog.FileName;
        _image.Text = _imagePath;
    }

    private void Save()
    {
        if (_manager is null || _product is null || !_canEdit) return;
        Execute(() =>
        {
            var route = _routing.Select(x => x.Checked).ToArray();
            var product = _product with
            {
                Code = _code.Text, Name = _name.Text, Reference = _reference.Text, FamilyId = (_family.SelectedItem as Choice)?.Id ?? 0,
                SubFamilyId = (_subFamily.SelectedItem as Choice)?.Id ?? 0, TypeId = (_type.SelectedItem as Choice)?.Id ?? 0,
                GrossPrice = _canEditPrices ? _price.Value : _product.GrossPrice, ControlsStock = _controlsStock.Checked, IsFavorite = _favorite.Checked,
                IsHighlighted = _highlighted.Checked, ImagePath = _imagePath, Modifiers = _modifierList.ToList(),
                Routing = new ErpProductRouting(route[0], route[1], route[2], route[3], route[4], route[5], route[6], route[7])
            };
            // SaveProduct returns the article id, which is the new one for a new article.
            // Reloading with it makes the code read-only and enables list prices.
            var id = _manager.SaveProduct(product, _user);
            Changed = true;
            _imagePath = string.Empty;
            PosMessageBox.Show(this, $"O artigo «{product.Name.Trim()}» foi gravado no Zenvitor ERP.", "Ficha do artigo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            LoadProduct(id);
        });
    }

    private void OpenPrices()
    {
        // Only saved articles have list prices.
        if (_manager is null || _product is not { Id: > 0 }) return;
        using var dialog = new ProductListPricesDialog(_manager.PriceLists, _product.Id, _user, _canEditPrices);
        ModalMask.ShowDialog(dialog, this);
        if (!dialog.Changed) return;
        Changed = true;
        LoadProduct(_product.Id);
    }

    /// <summary>
    /// Errors are logged and shown as a warning instead of propagating. _binding is reset so that a
    /// failure halfway through a load does not leave the change handlers muted.
    /// </summary>
    private void Execute(Action action)
    {
        try
        {
            using var wait = PosWaitOverlay.Show(this, "A processar o artigo…");
            UseWaitCursor = true;
            action();
        }
        catch (Exception exception)
        {
            _binding = false;
            AppDiagnostics.Log(exception, "Ficha do artigo");
            PosMessageBox.Show(this, exception.Message, "Ficha do artigo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }

    private static Label Title(string text)
    {
        var label = Theme.Label(text, 11F, FontStyle.Bold);
        label.Dock = DockStyle.Top; label.Height = 34; label.AutoSize = false; label.TextAlign = ContentAlignment.BottomLeft;
        return label;
    }

    private static Label Caption(string text)
    {
        var label = Theme.Label(text, 9.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Fill; label.AutoSize = false; label.TextAlign = ContentAlignment.MiddleRight;
        return label;
    }

    private static TextBox Input() => new() { Font = new Font("Segoe UI", 12F) };
    private static ComboBox Combo() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F) };
    private static CheckBox Check(string text) => new() { Text = text, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F) };
    private static NumericUpDown Number(int decimals) => new() { DecimalPlaces = decimals, Maximum = 999999999, ThousandsSeparator = true, Font = new Font("Segoe UI Semibold", 12F), Dock = DockStyle.Fill };

    private sealed record Choice(int Id, string Name);
}
