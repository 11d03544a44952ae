/*
 * A flat button that paints itself: OnPaint picks background, text and border colours from the
 * palette, the button kind, and the enabled, hovered, pressed and focused state that the mouse
 * overrides track. ApplyPalette swaps the palette and repaints; the role argument is not used.
 */
namespace Zenvitor.PosGourmet.WinForms;

internal enum LoginButtonKind
{
    Neutral,
    Primary
}

/// <summary>Botão táctil do login e das mensagens do POS, pintado com a paleta Zenvitor.</summary>
internal sealed class PosLoginButton : Button, ILoginVisualControl
{
    private readonly LoginButtonKind _kind;
    /// <summary>
    /// Starts from the Zenvitor palette for the current theme until ApplyPalette supplies another.
    /// </summary>
    private LoginVisualPalette _palette = LoginVisualPalette.Zenvitor(Theme.IsDark);
    private bool _hovered, _pressed;

    internal PosLoginButton(string text, LoginButtonKind kind)
    {
        Text = text;
        _kind = kind;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI Semibold", 11F);
        DoubleBuffered = true;
        AccessibleName = text;
    }

    public void ApplyPalette(LoginVisualPalette palette, LoginVisualRole role)
    {
        _palette = palette;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _hovered = true; base.OnMouseEnter(e); Invalidate(); }
    /// <summary>
    /// Leaving also clears pressed, so dragging out with the button held stops showing it pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hovered = _pressed = false; base.OnMouseLeave(e); Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; base.OnMouseDown(e); Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; base.OnMouseUp(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var primary = _kind == LoginButtonKind.Primary;
        Color back, fore, border;
        if (!Enabled)
        {
            // A disabled button ignores hover, press and kind.
            back = _palette.BackgroundAlt; fore = _palette.TextMuted; border = _palette.Border;
        }
        else if (primary)
        {
            // Press darkens the brand colour and hover lightens it; the border equals the fill, so
            // it does not show.
            back = _pressed ? ControlPaint.Dark(_palette.Brand, .08F) : _hovered ? ControlPaint.Light(_palette.Brand, .15F) : _palette.Brand;
            fore = Color.White; border = back;
        }
        else
        {
            back = _pressed ? _palette.SelectedSurface : _hovered ? _palette.SurfaceHover : _palette.Surface;
            // A neutral button shows a brand-coloured border while it has focus.
            fore = _palette.TextPrimary; border = Focused ? _palette.Brand : _palette.Border;
        }
        e.Graphics.Clear(back);
        // An enabled, focused button gets a 2-pixel border instead of 1.
        using (var pen = new Pen(border, Focused && Enabled ? 2F : 1F))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        // Text is inset 6 pixels left and right and 2 top and bottom, wraps on words and ends in
        // an ellipsis when it still does not fit.
        TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(ClientRectangle, -6, -2), fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }
}
