/*
 * Shows a borderless modal grid of table tiles, one per entry, and stores the clicked table in
 * SelectedTable while closing with OK. Each tile's color and text come from its entry's state and
 * open-order count. FECHAR or Escape cancels and leaves SelectedTable null.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class TableSelectionDialog : Form
{
    public DiningTable? SelectedTable { get; private set; }
    /// <summary>
    /// Constant false; the dialog never sets or reads it.
    /// </summary>
    public bool SelectedTableHasExternalAccounts => false;

    public TableSelectionDialog(IReadOnlyList<(DiningTable Table, string State, int OpenOrders, bool HasOpenOrders)> tables)
    {
        Text = "Trocar mesa"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ClientSize = new(850, 650); BackColor = Theme.Background; Font = new("Segoe UI", 10F);
        var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Theme.Navy, Padding = new(22, 10, 18, 10) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "SELECCIONAR MESA DE DESTINO", TextAlign = ContentAlignment.MiddleLeft, ForeColor = System.Drawing.Color.White, Font = new("Segoe UI", 18F, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 48); close.Dock = DockStyle.Right; close.Width = 120; close.DialogResult = DialogResult.Cancel; header.Controls.Add(close);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new(18), BackColor = Theme.Background };
        foreach (var entry in tables)
        {
            // Tiles with any open orders turn orange, so 2 gives orange and "2 conta(s)", while 0
            // stays green.
            var button = Theme.Button($"{entry.State.ToUpperInvariant()}\nMESA {entry.Table.Name}\n{entry.OpenOrders} conta(s)", entry.OpenOrders > 0 ? Theme.Orange : Theme.Green, 124); button.Width = 185; button.TextAlign = ContentAlignment.MiddleLeft; button.Padding = new(14, 0, 8, 0);
            // Setting DialogResult on the modal form closes it, and each lambda captures its own
            // loop entry.
            button.Click += (_, _) => { SelectedTable = entry.Table; DialogResult = DialogResult.OK; };
            panel.Controls.Add(button);
        }
        // Adding the fill panel before the top header lets the header dock first, so the tiles
        // start below it.
        Controls.Add(panel); Controls.Add(header); CancelButton = close;
    }
}
