/*
 * Shows a borderless dialog that lets the user search a fixed list of ERP price lists and pick
 * one. Each change to the filter text reruns FilterItems and rebuilds one tall button per match,
 * and resizing the results panel widens those buttons again. Clicking a button stores that item in
 * SelectedItem, sets DialogResult to OK and closes the dialog. Escape or the close button closes
 * it without setting OK, and SelectedItem keeps the selection passed in.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class PriceListSearchDialog : Form
{
    private readonly IReadOnlyList<ErpPriceList> _items;
    private readonly TextBox _filter;
    private readonly FlowLayoutPanel _results;
    private readonly Label _count;

    public PriceListSearchDialog(IReadOnlyList<ErpPriceList> items, ErpPriceList selected)
    {
        _items = items;
        _filter = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 13),
            PlaceholderText = "Pesquisar por nome, descrição ou origem…"
        };
        _results = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, Padding = new Padding(0, 4, 0, 4), BackColor = Theme.Surface };
        _count = Theme.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
        // Starts as the caller's current choice, so RenderResults can highlight it and the caller
        // still reads it if the dialog closes without a pick.
        SelectedItem = selected;

        Text = "Pesquisar lista de preços";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(760, 620, 24);
        MinimumSize = new Size(660, 520);
        BackColor = Theme.Background;
        // Lets the form's KeyDown handler see Escape even while the filter box has focus.
        KeyPreview = true;

        BuildLayout();
        PosFormVisualSystem.Apply(this);

        _filter.TextChanged += (_, _) => RenderResults();
        _results.SizeChanged += (_, _) => ResizeResultButtons();
        // The first list is built only once the form is shown, when the results panel has its real
        // width for sizing the buttons.
        Shown += (_, _) =>
        {
            RenderResults();
            _filter.Focus();
        };
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
                Close();
        };
    }

    public ErpPriceList? SelectedItem { get; private set; }

    /// <summary>
    /// Keeps items whose name, description, price source name or Id text matches the filter under
    /// TextSearch.Contains. Current-warehouse lists sort first (true before false under descending
    /// order), then by name ignoring case, then by Id. For example, two non-current lists both
    /// named "Base" with Ids 7 and 3 come out as 3, then 7.
    /// </summary>
    internal static IReadOnlyList<ErpPriceList> FilterItems(IEnumerable<ErpPriceList> items, string filter)
    {
        return items
            .Where(x => TextSearch.Contains(x.Name, filter)
                        || TextSearch.Contains(x.Description, filter)
                        || TextSearch.Contains(x.PriceSourceName, filter)
                        || TextSearch.Contains(x.Id.ToString(), filter))
            .OrderByDescending(x => x.IsCurrentWarehouse)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Id)
            .ToList();
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        header.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "SELECCIONAR LISTA DE PREÇOS",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 16, FontStyle.Bold)
        });
        var close = Theme.Button("FECHAR", Theme.Red, 48);
        close.Dock = DockStyle.Right;
        close.Width = 112;
        close.Click += (_, _) => Close();
        header.Controls.Add(close);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 18, 24, 20),
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.Surface
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _filter.Margin = new Padding(0, 0, 0, 8);
        layout.Controls.Add(_filter, 0, 0);
        _count.Dock = DockStyle.Fill;
        _count.AutoSize = false;
        _count.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(_count, 0, 1);
        layout.Controls.Add(_results, 0, 2);

        // WinForms docks controls in reverse order of addition, so adding the header last lets it
        // take the top 72 pixels before the Fill layout claims the rest.
        Controls.Add(layout);
        Controls.Add(header);
    }

    private void RenderResults()
    {
        IReadOnlyList<ErpPriceList> filtered = FilterItems(_items, _filter.Text);
        // Uses the singular only for exactly one match; N0 adds group separators, so zero reads "0
        // listas encontradas".
        _count.Text = filtered.Count == 1 ? "1 lista encontrada" : $"{filtered.Count:N0} listas encontradas";
        // Suspends layout so adding many buttons does not relayout the panel each time; the
        // finally block resumes it even if building fails.
        _results.SuspendLayout();
        try
        {
            _results.Controls.Clear();
            foreach (ErpPriceList item in filtered)
            {
                // A blank description falls back to showing the price source as the second line.
                string subtitle = string.IsNullOrWhiteSpace(item.Description)
                    ? "Origem: " + item.PriceSourceName
                    : item.Description.Trim();
                var button = new PosDashboardButton(item.DisplayName.ToUpperInvariant() + "\r\n" + subtitle, new DashboardVisualTheme(Theme.IsDark), DashboardButtonKind.Tab)
                {
                    Active = SelectedItem?.Id == item.Id,
                    Dock = DockStyle.None,
                    Height = 64
                };
                button.AutoSize = false;
                button.TextAlign = ContentAlignment.MiddleLeft;
                button.Padding = new Padding(14, 0, 10, 0);
                button.Margin = new Padding(0, 0, 0, 8);
                button.Tag = item;
                button.Click += (_, _) => Choose(item);
                _results.Controls.Add(button);
            }
            // The buttons have Dock set to None, so their width must be set explicitly to fill the
            // panel.
            ResizeResultButtons();
        }
        finally
        {
            _results.ResumeLayout();
        }
    }

    private void ResizeResultButtons()
    {
        // For example, a client width of 700 with the vertical scrollbar visible (17 pixels) gives
        // 700 − 17 − 4 = 679, while a client width of 200 is raised to the 220 minimum.
        int width = Math.Max(220, _results.ClientSize.Width - (_results.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0) - 4);
        foreach (Control control in _results.Controls)
            control.Width = width;
    }

    /// <summary>
    /// This is the only place where DialogResult becomes OK.
    /// </summary>
    private void Choose(ErpPriceList item)
    {
        SelectedItem = item;
        DialogResult = DialogResult.OK;
        Close();
    }
}
