/*
 * A dashboard KPI tile with a coloured left accent bar, a small title, a large value and a detail
 * line below. Value and Detail forward to the inner labels. SetCompact swaps between two shared
 * fonts. ApplyTheme recolours the background and text, but the accent keeps the colour given at
 * construction.
 */
namespace Zenvitor.PosGourmet.WinForms;

internal sealed class PosKpiCard : Panel
{
    /// <summary>
    /// These fonts are static and shared by every card, so SetCompact switches references and never
    /// creates or disposes a font.
    /// </summary>
    private static readonly Font RegularValueFont = new("Segoe UI Semibold", 17f);
    private static readonly Font CompactValueFont = new("Segoe UI Semibold", 15f);
    private readonly Label _title = new();
    private readonly Label _value = new();
    private readonly Label _detail = new();
    private readonly Panel _accent = new();

    internal PosKpiCard(string title, Color accent)
    {
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        Padding = new Padding(10, 8, 8, 6);
        DoubleBuffered = true;

        _accent.Dock = DockStyle.Left;
        _accent.Width = 4;
        _accent.BackColor = accent;

        _title.Dock = DockStyle.Top;
        _title.Height = 20;
        _title.Text = title;
        _title.Font = new Font("Segoe UI Semibold", 8.5f);

        _value.Dock = DockStyle.Fill;
        _value.Font = RegularValueFont;
        _value.TextAlign = ContentAlignment.MiddleLeft;
        _value.AutoEllipsis = true;
        _detail.Dock = DockStyle.Bottom;
        _detail.Height = 16;
        _detail.Font = new Font("Segoe UI", 8.5f);

        // WinForms docks controls from the last added to the first. The accent therefore takes the
        // full left edge, then the title takes the top and the detail the bottom. The value, added
        // first, fills what remains.
        Controls.Add(_value);
        Controls.Add(_detail);
        Controls.Add(_title);
        Controls.Add(_accent);
    }

    internal string Value
    {
        get => _value.Text;
        set => _value.Text = value;
    }

    internal string Detail
    {
        get => _detail.Text;
        set => _detail.Text = value;
    }

    internal void SetCompact(bool compact)
    {
        _value.Font = compact ? CompactValueFont : RegularValueFont;
    }

    internal void ApplyTheme(DashboardVisualTheme theme)
    {
        BackColor = theme.Colors.Surface;
        _title.ForeColor = theme.Colors.TextSecondary;
        _value.ForeColor = theme.Colors.TextPrimary;
        _detail.ForeColor = theme.Colors.TextMuted;
    }
}
