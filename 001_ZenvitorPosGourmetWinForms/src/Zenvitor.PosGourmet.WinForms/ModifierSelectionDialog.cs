/*
 * Shows a modal form that lists a product's modifiers as checkbox rows and keeps a running
 * surcharge total in the footer. The form closes with OK or Cancel through its two buttons. After
 * it closes, the caller reads SelectedModifierIds. The constructor builds one row per modifier
 * through CreateModifierRow, which records each modifier with its checkbox in _checks. Both the
 * total and the selected IDs are computed from that shared list.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class ModifierSelectionDialog : Form
{
    private readonly Product _product;
    /// <summary>
    /// Mandatory modifiers are checked but filtered out here, so only ticked optional ones are
    /// returned. Each read builds a new list from the current checkbox states.
    /// </summary>
    public IReadOnlyCollection<int> SelectedModifierIds => _checks.Where(x => x.Check.Checked && x.Modifier.IsOptional).Select(x => x.Modifier.Id).ToList();
    /// <summary>
    /// Filled only by CreateModifierRow, in the same order as product.Modifiers.
    /// </summary>
    private readonly List<(ProductModifier Modifier, CheckBox Check)> _checks = new();
    private readonly Label _extraTotal = Theme.Label("0,00 Kz", 15, FontStyle.Bold, Theme.Orange);

    public ModifierSelectionDialog(Product product)
    {
        _product = product;
        Text = "Personalizar artigo"; StartPosition = FormStartPosition.CenterParent; ClientSize = new(640, 560); MinimumSize = new(600, 500); BackColor = Theme.Background; Font = new("Segoe UI", 10);
        var header = new Panel { Dock = DockStyle.Top, Height = 95, BackColor = Theme.Navy, Padding = new(24, 16, 24, 12) };
        header.Controls.Add(new Label { Text = product.Name, Dock = DockStyle.Top, Height = 37, Font = new("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.White });
        header.Controls.Add(new Label { Text = "Escolha os modificadores opcionais", Dock = DockStyle.Bottom, Height = 25, Font = new("Segoe UI", 10), ForeColor = Color.FromArgb(205, 218, 230) });

        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(18), BackColor = Theme.Background };
        foreach (var modifier in product.Modifiers) list.Controls.Add(CreateModifierRow(modifier));

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 100, BackColor = Theme.Surface, Padding = new(20, 15, 20, 15) };
        var label = Theme.Label("ACRÉSCIMO", 9, FontStyle.Bold, Theme.Muted); label.Location = new(22, 16);
        _extraTotal.AutoSize = false; _extraTotal.Location = new(20, 42); _extraTotal.Size = new(245, 30); _extraTotal.TextAlign = ContentAlignment.MiddleRight;
        var cancel = Theme.Button("CANCELAR", Theme.Muted, 52); cancel.Location = new(300, 23); cancel.Size = new(135, 52); cancel.DialogResult = DialogResult.Cancel;
        var ok = Theme.Button("ADICIONAR", Theme.Orange, 52); ok.Location = new(450, 23); ok.Size = new(150, 52); ok.DialogResult = DialogResult.OK;
        footer.Controls.AddRange(new Control[] { label, _extraTotal, cancel, ok });
        // The list is added first so that its Fill dock takes the space left after the footer and
        // header dock to their edges.
        Controls.Add(list); Controls.Add(footer); Controls.Add(header); AcceptButton = ok; CancelButton = cancel;
        // Runs once at startup so that mandatory modifiers, which start checked, are already in
        // the total.
        RefreshTotal();
    }

    private Control CreateModifierRow(ProductModifier modifier)
    {
        var row = new Panel { Width = 580, Height = 78, BackColor = Theme.Surface, Margin = new(0, 0, 0, 9), Padding = new(12), BorderStyle = BorderStyle.FixedSingle };
        // Mandatory modifiers are locked checked. An optional modifier blocked by stock starts
        // unchecked and is disabled, so it can never be selected.
        var check = new CheckBox { Checked = !modifier.IsOptional, Enabled = modifier.IsOptional && !modifier.IsBlockedByStock, Location = new(14, 17), Size = new(34, 34), AutoSize = false };
        var name = new Label { Text = modifier.Description, Location = new(55, 10), Size = new(340, 27), Font = new("Segoe UI Semibold", 11), ForeColor = Theme.Text };
        var detail = new Label { Text = modifier.IsBlockedByStock ? "SEM STOCK" : modifier.IsOptional ? "Opcional" : "Obrigatório", Location = new(55, 41), Size = new(250, 22), Font = new("Segoe UI", 8.5f), ForeColor = modifier.IsBlockedByStock ? Theme.Red : Theme.Muted };
        var price = new Label { Text = modifier.ShowValue ? $"+ {modifier.GrossPrice:N2} Kz" : "INCLUÍDO", Location = new(405, 22), Size = new(150, 28), TextAlign = ContentAlignment.MiddleRight, Font = new("Segoe UI", 10, FontStyle.Bold), ForeColor = modifier.ShowValue ? Theme.Orange : Theme.Green };
        // Every toggle recomputes the whole total from _checks rather than adjusting it by a
        // difference.
        check.CheckedChanged += (_, _) => RefreshTotal();
        _checks.Add((modifier, check));
        row.Controls.AddRange(new Control[] { check, name, detail, price });
        return row;
    }

    private void RefreshTotal()
    {
        // Mandatory items count here too, while modifiers with ShowValue false add nothing. For
        // example, a checked modifier with GrossPrice 150 and QuantityPerUnit 2 adds 300.
        var total = _checks.Where(x => x.Check.Checked && x.Modifier.ShowValue).Sum(x => x.Modifier.GrossPrice * x.Modifier.QuantityPerUnit);
        _extraTotal.Text = $"{total:N2} Kz";
    }
}
