/*
 * Lets the user choose, line by line, how much of an account moves to a new account. The dialog
 * only collects the choice; the caller reads Selections after an OK result. One row is built for
 * each line that is neither removed nor a reversal and has a positive quantity, each with a
 * spinner from 0 up to that quantity. Every change of a spinner recomputes the amount to transfer.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Chooses, line by line, the quantities that move from the account to a new account on the same table.</summary>
internal sealed class SplitAccountDialog : Form
{
    /// <summary>
    /// Each line paired with its spinner; Selections and RefreshTotal both read this list.
    /// </summary>
    private readonly List<(OrderLine Line, NumericUpDown Quantity)> _rows = new();
    private readonly Label _transferTotal = Theme.Label("0,00 Kz", 15, FontStyle.Bold, Theme.Orange);

    /// <summary>
    /// Rebuilt from the spinners on each read, leaving out lines set to 0.
    /// </summary>
    public IReadOnlyCollection<AccountLineSplit> Selections => _rows
        .Where(x => x.Quantity.Value > 0)
        .Select(x => new AccountLineSplit(x.Line.Id, x.Quantity.Value))
        .ToList();

    public SplitAccountDialog(Account account)
    {
        Text = "Dividir conta"; StartPosition = FormStartPosition.CenterParent; ClientSize = new(720, 600); MinimumSize = new(680, 520);
        BackColor = Theme.Background; Font = new("Segoe UI", 10); KeyPreview = true;
        var header = new Panel { Dock = DockStyle.Top, Height = 95, BackColor = Theme.Navy, Padding = new(24, 16, 24, 12) };
        header.Controls.Add(new Label { Text = $"DIVIDIR CONTA #{account.Number:0000}", Dock = DockStyle.Top, Height = 37, Font = new("Segoe UI", 18, FontStyle.Bold), ForeColor = Theme.IsDark ? Color.White : Theme.Text });
        header.Controls.Add(new Label { Text = "Indique as quantidades que passam para uma nova conta nesta mesa", Dock = DockStyle.Bottom, Height = 25, Font = new("Segoe UI", 10), ForeColor = Theme.Muted });

        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(18), BackColor = Theme.Background };
        foreach (var line in account.Lines.Where(x => !x.IsRemoved && !x.IsReversal && x.Quantity > 0))
            list.Controls.Add(CreateLineRow(line));
        // With no eligible lines, a notice replaces the list and the confirm button is disabled
        // below.
        if (_rows.Count == 0)
            list.Controls.Add(Theme.Label("A conta não tem linhas que possam ser divididas.", 11, color: Theme.Muted));

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 100, BackColor = Theme.Surface, Padding = new(20, 15, 20, 15) };
        var caption = Theme.Label("A TRANSFERIR", 9, FontStyle.Bold, Theme.Muted); caption.Location = new(22, 16);
        _transferTotal.AutoSize = false; _transferTotal.Location = new(20, 42); _transferTotal.Size = new(245, 30); _transferTotal.TextAlign = ContentAlignment.MiddleLeft;
        var cancel = Theme.Button("CANCELAR", Theme.Red, 52); cancel.Location = new(330, 23); cancel.Size = new(150, 52); cancel.DialogResult = DialogResult.Cancel;
        var ok = Theme.Button("CONFIRMAR DIVISÃO", Theme.Green, 52); ok.Location = new(495, 23); ok.Size = new(195, 52); ok.DialogResult = DialogResult.OK;
        ok.Enabled = _rows.Count > 0;
        footer.Controls.AddRange(new Control[] { caption, _transferTotal, cancel, ok });
        // AcceptButton and CancelButton make Enter confirm and Escape cancel, and each button's
        // DialogResult closes the modal dialog.
        Controls.Add(list); Controls.Add(footer); Controls.Add(header); AcceptButton = ok; CancelButton = cancel;
        // Sets the initial total of 0, because no spinner has changed yet.
        RefreshTotal();
    }

    private Control CreateLineRow(OrderLine line)
    {
        var row = new Panel { Width = 660, Height = 78, BackColor = Theme.Surface, Margin = new(0, 0, 0, 9), Padding = new(12), BorderStyle = BorderStyle.FixedSingle };
        var name = new Label { Text = $"{line.Quantity:0.###} × {line.Description}", Location = new(14, 10), Size = new(330, 27), AutoEllipsis = true, Font = new("Segoe UI Semibold", 11), ForeColor = Theme.Text };
        var detail = new Label { Text = $"{line.Total:N2} Kz  •  {(line.IsSent ? "Enviada" : "Nova")}", Location = new(14, 41), Size = new(330, 22), Font = new("Segoe UI", 8.5f), ForeColor = Theme.Muted };
        var quantity = new NumericUpDown
        {
            Location = new(360, 20), Size = new(110, 34), Font = new("Segoe UI", 13),
            Minimum = 0, Maximum = line.Quantity, DecimalPlaces = line.Quantity == decimal.Truncate(line.Quantity) ? 0 : 3,
            Increment = 1, TextAlign = HorizontalAlignment.Center
        };
        var all = Theme.Button("TUDO", Theme.NavySoft, 40); all.Location = new(482, 17); all.Size = new(80, 40);
        var none = Theme.Button("0", Theme.NavySoft, 40); none.Location = new(570, 17); none.Size = new(60, 40);
        all.Click += (_, _) => quantity.Value = quantity.Maximum;
        none.Click += (_, _) => quantity.Value = 0;
        quantity.ValueChanged += (_, _) => RefreshTotal();
        // Registered here so that the spinner counts in Selections and in the total.
        _rows.Add((line, quantity));
        row.Controls.AddRange(new Control[] { name, detail, quantity, all, none });
        return row;
    }

    private void RefreshTotal()
    {
        // Each line adds its total in proportion to the chosen quantity. For example, 2 of 3 items
        // totalling 4 500 Kz adds 3 000 Kz. The sum is rounded once, at the end.
        var total = _rows.Sum(x => x.Line.Quantity == 0 ? 0 : x.Line.Total * x.Quantity.Value / x.Line.Quantity);
        _transferTotal.Text = $"{Money.Round(total):N2} Kz";
    }
}
