/*
 * A bordered search field with a painted magnifier icon, an inner borderless text box and a clear
 * button. Text and the TextChanged event forward to the inner box, so callers can treat the
 * control as one input. The clear button and the Escape key both empty the text. OnPaint draws the
 * border and icon on every paint.
 */
using System.Windows.Forms.Design;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class PosSearchBox : UserControl
{
    private DashboardVisualTheme _theme;
    private readonly TextBox _input = new();
    private readonly Button _clear = new();

    internal PosSearchBox(DashboardVisualTheme theme)
    {
        _theme = theme;
        Height = 42;
        // The 38 px left padding keeps the text clear of the icon, which is painted at x = 12 with
        // an 18 px width.
        Padding = new Padding(38, 5, 5, 5);
        DoubleBuffered = true;

        _input.BorderStyle = BorderStyle.None;
        // Anchoring left and right but not top or bottom keeps the box vertically centred in its
        // table cell.
        _input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _input.Margin = Padding.Empty;
        _input.Font = new Font("Segoe UI", 10f);
        _input.PlaceholderText = "Pesquisar neste relatório...";
        _clear.Dock = DockStyle.Fill;
        _clear.Margin = Padding.Empty;
        _clear.Text = "×";
        _clear.FlatStyle = FlatStyle.Flat;
        _clear.AccessibleName = "Limpar pesquisa";
        _clear.FlatAppearance.BorderSize = 0;
        _clear.Click += (_, _) =>
        {
            _input.Clear();
            _input.Focus();
        };
        // This event is re-raised from the inner box, so handlers see each edit with the search
        // control as sender.
        _input.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
        _input.KeyDown += (_, e) =>
        {
            // Escape is consumed only when there is text to clear. On an empty box it passes
            // through to the parent.
            if (e.KeyCode == Keys.Escape && _input.TextLength > 0)
            {
                _input.Clear();
                e.SuppressKeyPress = true;
            }
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        // Column 0 takes all spare width for the input, and column 1 gives the clear button a
        // fixed 30 px.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(_input, 0, 0);
        layout.Controls.Add(_clear, 1, 0);
        Controls.Add(layout);
        ApplyTheme(theme);
    }

    public override string Text
    {
        get => _input.Text;
        set => _input.Text = value;
    }

    /// <summary>
    /// Declaring an event with this name hides the inherited one, so only subscribers to this
    /// declaration receive the forwarded changes.
    /// </summary>
    public event EventHandler? TextChanged;

    /// <summary>
    /// Selecting all the text lets the next keystroke replace the previous search.
    /// </summary>
    internal void FocusInput()
    {
        _input.Focus();
        _input.SelectAll();
    }

    internal void ApplyTheme(DashboardVisualTheme theme)
    {
        _theme = theme;
        BackColor = theme.Colors.Surface;
        _input.BackColor = theme.Colors.Surface;
        _input.ForeColor = theme.Colors.TextPrimary;
        _clear.BackColor = theme.Colors.Surface;
        _clear.ForeColor = theme.Colors.TextMuted;
        Invalidate();
    }

    /// <summary>
    /// At the default 42 px height, the icon is drawn at y = (42 - 18) / 2 = 12. A new bitmap is
    /// created on each paint and disposed right after drawing.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(_theme.Colors.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        var icon = PaymentEmbeddedIcon.TryGet(
            "search",
            _theme.Colors.TextMuted,
            18);
        if (icon is not null)
        {
            using var _ = icon;
            e.Graphics.DrawImage(icon, 12, (Height - 18) / 2, 18, 18);
            return;
        }

        // If no embedded icon is available, a simple magnifier is drawn from a circle and a
        // diagonal handle.
        using var iconPen = new Pen(_theme.Colors.TextMuted, 1.6f);
        e.Graphics.DrawEllipse(iconPen, 13, 11, 11, 11);
        e.Graphics.DrawLine(iconPen, 22, 21, 28, 27);
    }
}
