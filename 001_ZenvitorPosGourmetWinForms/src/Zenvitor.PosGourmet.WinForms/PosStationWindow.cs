/*
 * Shows a borderless dialog for choosing the product menu this station uses. The list holds a
 * "Menu geral" entry with no id, followed by enabled menus that contain products, sorted by name.
 * The list is owner-drawn in theme colours and the current menu is preselected. After OK the
 * caller reads SelectedMenuId.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed record MenuChoice(Guid? Id, string Name)
{
    /// <summary>
    /// ListBox shows each item's ToString, so only the name appears in the list.
    /// </summary>
    public override string ToString() => Name;
}

internal static class MenuListStyle
{
    internal static void Apply(ListBox list)
    {
        list.DrawMode = DrawMode.OwnerDrawFixed;
        list.DrawItem += (_, e) =>
        {
            // DrawItem can be raised with index -1, for example while the list is empty, and there
            // is then no item to draw.
            if (e.Index < 0) return;
            var selected = (e.State & DrawItemState.Selected) != 0;
            using var brush = new SolidBrush(selected ? Theme.Brand : Theme.Surface);
            e.Graphics.FillRectangle(brush, e.Bounds);
            // The text is inset 10 pixels on each side and ends in an ellipsis when it is wider
            // than the row.
            TextRenderer.DrawText(e.Graphics, list.Items[e.Index].ToString(), list.Font, Rectangle.Inflate(e.Bounds, -10, 0), selected ? Color.White : Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
    }
}

internal sealed class ProductMenuSelectionDialog : Form
{
    /// <summary>
    /// A null result means either the general menu or no selection.
    /// </summary>
    public Guid? SelectedMenuId => (_choices.SelectedItem as MenuChoice)?.Id;
    private readonly ListBox _choices = new()
    {
        Dock = DockStyle.Fill,
        ItemHeight = 48,
        IntegralHeight = false,
        Font = new("Segoe UI", 13),
        AccessibleName = "Menus disponíveis neste posto"
    };
    public ProductMenuSelectionDialog(ProductMenuCatalog state, Guid? current)
    {
        Text = "Escolher menu deste posto";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(660, 550, 24);
        BackColor = Theme.Background;
        KeyPreview = true;
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), RowCount = 3, ColumnCount = 1 };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        var info = Theme.Label("MENU DESTE POSTO\nA escolha não altera outros postos nem o menu online.", 12, FontStyle.Bold);
        info.Dock = DockStyle.Fill; info.AutoSize = false;
        host.Controls.Add(info, 0, 0);
        host.Controls.Add(_choices, 0, 1);
        _choices.Items.Add(new MenuChoice(null, "Menu geral"));
        // Disabled menus and menus without products are left out, so a station cannot pick an
        // empty menu.
        foreach (var menu in state.Menus.Where(x => x.Enabled && x.ProductIds.Count > 0).OrderBy(x => x.Name)) _choices.Items.Add(new MenuChoice(menu.Id, menu.Name));
        // If current matches no entry, FirstOrDefault yields 0 and the general menu is selected. A
        // null current also matches index 0.
        _choices.SelectedIndex = Enumerable.Range(0, _choices.Items.Count).FirstOrDefault(i => ((MenuChoice)_choices.Items[i]).Id == current);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var keep = Theme.Button("MANTER ACTUAL", Theme.NavySoft, 50); keep.Dock = DockStyle.Fill; keep.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var use = Theme.Button("USAR NESTE POSTO", Theme.Blue, 50); use.Dock = DockStyle.Fill; use.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        actions.Controls.Add(keep, 0, 0); actions.Controls.Add(use, 1, 0);
        host.Controls.Add(actions, 0, 2);
        // Enter acts as "USAR NESTE POSTO" (OK) and Escape acts as "MANTER ACTUAL" (Cancel).
        Controls.Add(host); AcceptButton = use; CancelButton = keep;
        MenuListStyle.Apply(_choices);
        Theme.Apply(this);
        PosFormVisualSystem.Apply(this);
    }
}
