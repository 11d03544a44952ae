namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// The POS's flat action button (Theme.Button). Disabled, it keeps the palette's
/// muted text on its own background instead of the system's etched grey text.
/// </summary>
internal sealed class PosActionButton : Button
{
    internal static Color DisabledText(bool dark) => LoginVisualPalette.Zenvitor(dark).TextMuted;

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Enabled)
        {
            base.OnPaint(e);
            return;
        }
        var palette = LoginVisualPalette.Zenvitor(Theme.IsDark);
        e.Graphics.Clear(BackColor.A == 255 ? BackColor : palette.BackgroundAlt);
        ControlPaint.DrawBorder(e.Graphics, ClientRectangle, palette.Border, ButtonBorderStyle.Solid);
        TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -Padding.Horizontal / 2, 0),
            DisabledText(Theme.IsDark), TextFlags(TextAlign) | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }

    private static TextFormatFlags TextFlags(ContentAlignment align)
    {
        var flags = align switch
        {
            ContentAlignment.TopLeft or ContentAlignment.MiddleLeft or ContentAlignment.BottomLeft => TextFormatFlags.Left,
            ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight => TextFormatFlags.Right,
            _ => TextFormatFlags.HorizontalCenter
        };
        return flags | align switch
        {
            ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight => TextFormatFlags.Top,
            ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight => TextFormatFlags.Bottom,
            _ => TextFormatFlags.VerticalCenter
        };
    }
}
