/*
 * A flat, themed dashboard button that has neutral, primary and danger looks and an optional
 * active state. ApplyTheme derives every colour from the theme and the fill state, then rebuilds
 * the icon in the new text colour. FitIcon shows the icon only when the icon and the text both
 * fit. Disabled buttons bypass the standard renderer and draw muted text with no icon.
 */
using System.Windows.Forms.Design;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class PosDashboardButton : Button
{
    private DashboardVisualTheme _theme;
    private bool _active;
    private Bitmap? _icon;

    /// <summary>
    /// The constructor calls ApplyTheme before IconName can be set, so no icon exists until a later
    /// ApplyTheme, Active change or DPI change.
    /// </summary>
    internal PosDashboardButton(
        string text,
        DashboardVisualTheme theme,
        DashboardButtonKind kind = DashboardButtonKind.Neutral)
    {
        Text = text;
        _theme = theme;
        Kind = kind;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 1;
        UseVisualStyleBackColor = false;
        TextImageRelation = TextImageRelation.ImageBeforeText;
        Font = new Font("Segoe UI Semibold", 9.5f);
        Cursor = Cursors.Hand;
        TabStop = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        ApplyTheme(theme);
    }

    internal DashboardButtonKind Kind { get; }

    /// <summary>
    /// Changing Active restyles the button at once by reapplying the stored theme.
    /// </summary>
    internal bool Active
    {
        get => _active;
        set
        {
            _active = value;
            ApplyTheme(_theme);
        }
    }

    /// <summary>
    /// Setting IconName or IconColor alone does not redraw; the icon is rebuilt only inside
    /// UpdateIcon.
    /// </summary>
    internal string? IconName { get; set; }

    internal Color? IconColor { get; set; }

    internal void ApplyTheme(DashboardVisualTheme theme)
    {
        _theme = theme;
        // Primary buttons always look active. A neutral or danger button gets the brand fill only
        // while Active is true.
        var filled = _active || Kind == DashboardButtonKind.Primary;
        BackColor = filled ? theme.Colors.Brand : theme.Colors.Surface;
        ForeColor = filled
            ? Color.White
            : Kind == DashboardButtonKind.Danger
                ? theme.Colors.Danger
                : theme.Colors.TextPrimary;
        FlatAppearance.BorderColor = filled
            ? theme.Colors.Brand
            : theme.Colors.Border;
        FlatAppearance.MouseOverBackColor = filled
            ? theme.BrandHover
            : theme.Colors.SurfaceHover;
        FlatAppearance.MouseDownBackColor = filled
            ? ControlPaint.Dark(theme.Colors.Brand, .08f)
            : theme.Colors.SelectedSurface;
        // This runs after ForeColor is set, so an icon with no IconColor is tinted with the new
        // text colour.
        UpdateIcon();
        Invalidate();
    }

    private void UpdateIcon()
    {
        if (string.IsNullOrWhiteSpace(IconName)) return;
        // The old bitmap is disposed only after FitIcon has replaced Image, so the button never
        // shows a disposed bitmap.
        var previous = _icon;
        _icon = PaymentEmbeddedIcon.TryGet(
            IconName,
            IconColor ?? ForeColor,
            16);
        FitIcon();
        previous?.Dispose();
    }

    /// <summary>
    /// For example, text 80 px wide plus a 16 px icon plus a 12 px gap needs 108 px. On a 100 px
    /// wide button the icon is hidden and only the text remains. Icon-only buttons always keep the
    /// icon.
    /// </summary>
    private void FitIcon()
    {
        if (_icon is null)
        {
            Image = null;
            return;
        }

        var textWidth = Text.Length == 0
            ? 0
            : TextRenderer.MeasureText(Text, Font).Width;
        var contentWidth = textWidth + _icon.Width + 12;
        Image = Text.Length == 0 || contentWidth <= ClientSize.Width
            ? _icon
            : null;
    }

    /// <summary>
    /// A resize can change whether text and icon fit, so the fit is checked again without
    /// rebuilding the bitmap.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        FitIcon();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        UpdateIcon();
    }

    /// <summary>
    /// The custom disabled look uses Surface and TextSecondary instead of the system grey
    /// rendering. It draws no image.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Enabled)
        {
            base.OnPaint(e);
            return;
        }

        e.Graphics.Clear(_theme.Colors.Surface);
        ControlPaint.DrawBorder(
            e.Graphics,
            ClientRectangle,
            _theme.Colors.Border,
            ButtonBorderStyle.Solid);
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            _theme.Colors.TextSecondary,
            TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Image is detached before the bitmap is disposed so the base control stops referring
            // to it.
            Image = null;
            _icon?.Dispose();
        }

        base.Dispose(disposing);
    }
}
