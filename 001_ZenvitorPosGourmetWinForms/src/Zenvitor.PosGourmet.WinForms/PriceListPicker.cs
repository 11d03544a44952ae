/*
 * Button that stands in for a drop-down of price lists. SetItems stores a copy of the lists and
 * the initial choice, and a click opens PriceListSearchDialog over them. Every selection path goes
 * through Select, which redraws the button and raises SelectedItemChanged only when the Id
 * changes. The button is disabled while the list is empty.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Campo táctil da lista de preços: mostra a lista escolhida e abre a pesquisa de listas.</summary>
internal sealed class PriceListPicker : Button
{
    private IReadOnlyList<ErpPriceList> _items = [];
    private ErpPriceList? _selectedItem;

    public PriceListPicker()
    {
        Dock = DockStyle.Fill;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 1;
        FlatAppearance.BorderColor = Theme.Border;
        UseVisualStyleBackColor = false;
        BackColor = Theme.Input;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI Semibold", 12F);
        TextAlign = ContentAlignment.MiddleLeft;
        Padding = new Padding(12, 0, 12, 0);
        Cursor = Cursors.Hand;
        AccessibleName = "Lista de preços";
        Render();
    }

    public event EventHandler? SelectedItemChanged;

    public ErpPriceList? SelectedItem => _selectedItem;

    public void SetItems(IEnumerable<ErpPriceList> items, ErpPriceList? selected)
    {
        _items = items.ToList();
        // Prefers the instance with the same Id from the new list; a selected list that is absent
        // from it is kept as passed. Null clears the selection.
        Select(selected is null ? null : _items.FirstOrDefault(x => x.Id == selected.Id) ?? selected);
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (_items.Count == 0) return;
        // With nothing selected, the dialog starts on the first list.
        using var dialog = new PriceListSearchDialog(_items, _selectedItem ?? _items[0]);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK && dialog.SelectedItem is { } chosen)
            Select(chosen);
    }

    private void Select(ErpPriceList? item)
    {
        // Compared by Id, so switching to another instance with the same Id redraws the button
        // without raising the event.
        var changed = item?.Id != _selectedItem?.Id;
        _selectedItem = item;
        Render();
        if (changed) SelectedItemChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Render()
    {
        Enabled = _items.Count > 0;
        Text = _selectedItem is null
            ? (_items.Count == 0 ? "Sem listas de preços disponíveis" : "Seleccionar lista de preços…")
            : $"{_selectedItem.DisplayName}   ▾";
        AccessibleDescription = _selectedItem?.Description;
    }
}
