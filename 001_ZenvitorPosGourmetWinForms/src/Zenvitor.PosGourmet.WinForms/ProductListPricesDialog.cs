/*
 * Shows three gross prices for one product in a price list picked from a list, one price per unit,
 * and lets the user edit them when allowed. When the form is first shown, LoadLists fills the
 * picker for the user's profile, and LoadPrice then reads the selected list's record into _current
 * and the three editors. Save and Undo work on the list held in _current, set Changed and reload.
 * Every manager call goes through Execute, which shows a wait overlay and turns any exception into
 * a logged warning message.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Visualização/edição dos três níveis de preço de um artigo em cada lista ERP válida.</summary>
internal sealed class ProductListPricesDialog : Form
{
    private readonly AccessErpPriceListManager _manager;
    private readonly int _productId;
    private readonly ErpUserSession _user;
    private readonly bool _canEdit;
    private readonly PriceListPicker _list = new();
    /// <summary>
    /// These three editors line up by index with _unitLabels and with unit prices 1 to 3, so index
    /// i is shown as PVP i+1.
    /// </summary>
    private readonly NumericUpDown[] _prices = Enumerable.Range(0, 3).Select(_ => Price()).ToArray();
    private readonly Label[] _unitLabels = Enumerable.Range(0, 3).Select(_ => Theme.Label("", 10, FontStyle.Bold)).ToArray();
    private readonly Label _article = Theme.Label("", 16, FontStyle.Bold);
    private readonly Label _info = Theme.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
    private readonly Button _undo = Theme.Button("DESFAZER ÚLTIMA ALTERAÇÃO", Theme.NavySoft, 54);
    private readonly Button _save = Theme.Button("GRAVAR PREÇOS", Theme.Orange, 54);
    /// <summary>
    /// Holds the last price record read. Save and Undo use its ListId, so they act on the list the
    /// editors were filled from. It stays null until the first read succeeds.
    /// </summary>
    private ErpProductListPrice? _current;
    /// <summary>
    /// Set while LoadLists fills the picker, so the selection-changed handler does not read prices
    /// during the fill. LoadLists then calls LoadPrice once itself.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Becomes true only after a save or rollback call returns without throwing, because an
    /// exception skips the assignment.
    /// </summary>
    public bool Changed { get; private set; }
    public ProductListPricesDialog(AccessErpPriceListManager manager, int productId,
        ErpUserSession user, bool canEdit)
    {
        _manager = manager; _productId = productId; _user = user; _canEdit = canEdit;
        Text = "Preços por lista — Zenvitor POS Gourmet"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; Size = ResponsiveLayout.DialogSize(820, 650); MinimumSize = new Size(720, 580); BackColor = Theme.Background; KeyPreview = true;
        BuildLayout();
        // Loading on Shown, not in the constructor, lets Execute attach the overlay and any error
        // box to a form that is already visible.
        Shown += (_, _) => LoadLists();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }
    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "PREÇOS DO ARTIGO POR LISTA", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new("Segoe UI", 16, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 48); close.Dock = DockStyle.Right; close.Width = 116; close.Click += (_, _) => Close(); header.Controls.Add(close);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26, 20, 26, 20), ColumnCount = 1, RowCount = 7, BackColor = Theme.Surface };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        _article.Dock = DockStyle.Fill; _article.AutoSize = false; _article.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(_article, 0, 0);
        root.Controls.Add(Labeled("Lista / armazém de preços", _list), 0, 1);
        for (var i = 0; i < 3; i++) root.Controls.Add(PriceRow(_unitLabels[i], _prices[i]), 0, i + 2);
        _info.Dock = DockStyle.Fill; _info.AutoSize = false; _info.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(_info, 0, 5);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 }; actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Both buttons start from the caller's flag alone. LoadPrice later narrows them to lists
        // whose own CanEdit is also true.
        _undo.Dock = DockStyle.Fill; _undo.Margin = new Padding(0, 4, 6, 4); _undo.Enabled = _canEdit; _undo.Click += (_, _) => Undo(); _save.Dock = DockStyle.Fill; _save.Margin = new Padding(6, 4, 0, 4); _save.Enabled = _canEdit; _save.Click += (_, _) => Save();
        actions.Controls.Add(_undo, 0, 0); actions.Controls.Add(_save, 1, 0); root.Controls.Add(actions, 0, 6);
        _list.SelectedItemChanged += (_, _) => { if (!_loading) LoadPrice(); };
        // The fill panel is added before the top-docked header so the header keeps the top strip
        // and root fills the space below it.
        Controls.Add(root); Controls.Add(header);
    }
    private void LoadLists() => Execute(() =>
    {
        _loading = true;
        var rows = _manager.ReadPriceLists(_user.ProfileId).ToList();
        // Picks the entry flagged as the current warehouse, or else the first entry. With an empty
        // result, both lookups yield null.
        _list.SetItems(rows, rows.FirstOrDefault(x => x.IsCurrentWarehouse) ?? rows.FirstOrDefault());
        // The flag is cleared before this explicit LoadPrice, so later picks by the user trigger
        // reloads.
        _loading = false; LoadPrice();
    });
    private void LoadPrice()
    {
        // Nothing is read when no list is selected, and _current keeps its earlier value.
        if (_list.SelectedItem is not { } list) return;
        Execute(() =>
        {
            _current = _manager.ReadProductPrice(_productId, list.Id, _user.ProfileId);
            var p = _current;
            _article.Text = $"{p.ProductName}  •  {p.ProductCode}";
            var units = new[] { p.Unit1, p.Unit2, p.Unit3 };
            // Unit 1 is the base and gets factor 1. Only units 2 and 3 show their factor, with
            // three decimals, so a factor of 12 shows as 12.000.
            var factors = new[] { 1m, p.Factor2, p.Factor3 };
            var prices = new[] { p.GrossPrice1, p.GrossPrice2, p.GrossPrice3 };
            for (var i = 0; i < 3; i++)
            {
                _unitLabels[i].Text = $"PVP {i + 1}  •  {units[i].ToUpperInvariant()}" + (i == 0 ? "" : $"  •  factor {factors[i]:N3}");
                // The value is clamped to the editor's Maximum of 999999999, because assigning a
                // larger Value to a NumericUpDown throws.
                _prices[i].Value = Math.Min(_prices[i].Maximum, prices[i]);
                // Editing needs both the caller's canEdit flag and the selected list's CanEdit.
                _prices[i].Enabled = _canEdit && list.CanEdit;
            }
            _save.Enabled = _canEdit && list.CanEdit; _undo.Enabled = _canEdit && list.CanEdit;
            // The info text has three lines: the VAT rate and price source, then either the last
            // change time or a note that saving will create the list's own row, then the stock
            // note. A read-only warning is added when the list is not editable.
            _info.Text = $"Valores com IVA ({p.VatRate:N2}%). Origem de preços #{p.PriceSourceId}.\n" +
                (p.HasExplicitPrice ? $"Última alteração: {p.ChangedAt:dd/MM/yyyy HH:mm}" : "Ainda não existe preço nesta lista; ao gravar será criada uma linha própria.") +
                "\nO stock continua no armazém configurado no posto." + (list.CanEdit ? "" : "  Apenas consulta: falta a permissão EDIT neste armazém.");
        });
    }
    private void Save()
    {
        if (!_canEdit || _current is null) return;
        Execute(() =>
        {
            // Passes the three editor values in unit order 1, 2, 3 to the selected list.
            _manager.SaveProductPrices(_productId, _current.ListId, _prices[0].Value, _prices[1].Value, _prices[2].Value, _user);
            // Reading the price again refreshes the editors and the info text from what was
            // stored, including the new change time.
            Changed = true; LoadPrice();
            PosMessageBox.Show(this, "Os três preços foram gravados nesta lista. Foi criado um ponto de rollback.", "Preços por lista", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }
    private void Undo()
    {
        // Asks for confirmation first. Any answer other than Yes leaves everything unchanged.
        if (!_canEdit || _current is null || PosMessageBox.Show(this, "Restaurar os preços anteriores deste artigo nesta lista?", "Desfazer preços", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Execute(() =>
        {
            // A false return is turned into an exception, so Execute shows it as a warning and
            // Changed stays false.
            if (!_manager.RollbackLastProductPriceChange(_productId, _current.ListId, _user)) throw new InvalidOperationException("Não existe uma alteração do POS disponível para desfazer.");
            Changed = true; LoadPrice(); PosMessageBox.Show(this, "Os preços anteriores foram restaurados.", "Desfazer preços", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }
    private void Execute(Action action)
    {
        // The using declaration disposes the overlay when the try block exits, so it is gone
        // before any error box appears. Save and Undo call LoadPrice inside their action, so
        // Execute nests. The inner call handles its own read errors and clears the wait cursor
        // before the outer action ends.
        try { using var wait = PosWaitOverlay.Show(this, "A processar os preços do artigo…"); UseWaitCursor = true; action(); }
        catch (Exception exception) { AppDiagnostics.Log(exception, "Preços por lista"); PosMessageBox.Show(this, exception.Message, "Preços por lista", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { UseWaitCursor = false; }
    }
    /// <summary>
    /// Puts the unit caption and its editor in one row, split 58 to 42 percent.
    /// </summary>
    private static Control PriceRow(Label label, NumericUpDown price)
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 5, 0, 5) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        label.Dock = DockStyle.Fill; label.AutoSize = false; label.TextAlign = ContentAlignment.MiddleLeft; price.Dock = DockStyle.Fill;
        row.Controls.Add(label, 0, 0); row.Controls.Add(price, 1, 0); return row;
    }
    /// <summary>
    /// Places a caption in a fixed 23-pixel row above the control, which fills the rest of the
    /// space.
    /// </summary>
    private static Control Labeled(string title, Control control)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var label = Theme.Label(title, 9, FontStyle.Bold, Theme.Muted); label.Dock = DockStyle.Fill; label.AutoSize = false;
        control.Margin = new Padding(0, 0, 0, 4); panel.Controls.Add(label, 0, 0); panel.Controls.Add(control, 0, 1); return panel;
    }
    /// <summary>
    /// Builds each editor with two decimals and thousands grouping. Its Maximum is the limit used
    /// for clamping in LoadPrice.
    /// </summary>
    private static NumericUpDown Price() => new() { DecimalPlaces = 2, Maximum = 999999999, ThousandsSeparator = true, Font = new("Segoe UI Semibold", 17), BackColor = Theme.Input };
}
