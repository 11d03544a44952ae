/*
 * Draws one selectable operator tile for the login screen: a bordered card with a round avatar (a
 * photo clipped to a circle, or initials), the user's display name, an optional profile name and a
 * check badge when selected. Hover, focus and the Selected flag change the fill and border, and
 * each change calls Invalidate so OnPaint redraws from current state. Mouse down takes focus, and
 * Enter or Space raise Click, so keyboard and mouse go through the same Click handlers; the card
 * itself never sets Selected.
 */
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class PosLoginUserCard : Control, ILoginVisualControl
{
    private bool _selected;
    private bool _hovered;
    private LoginVisualPalette _palette = LoginVisualPalette.Zenvitor(dark: false);

    internal PosLoginUserCard(ErpLoginUser user)
    {
        User = user;
        // TabStop plus the PushButton accessible role let the card be reached with Tab and
        // announced as a button.
        TabStop = true;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Utilizador " + user.DisplayName;
    }

    internal ErpLoginUser User { get; }
    /// <summary>
    /// The setter repaints even when the value is unchanged.
    /// </summary>
    internal bool Selected { get => _selected; set { _selected = value; Invalidate(); } }
    internal System.Drawing.Image? OperatorPhoto { get; set; }

    /// <summary>
    /// The role is ignored; the card picks its colours from the palette itself.
    /// </summary>
    public void ApplyPalette(LoginVisualPalette palette, LoginVisualRole role)
    {
        _palette = palette;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _hovered = true; base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { _hovered = false; base.OnMouseLeave(e); Invalidate(); }
    /// <summary>
    /// Focus is taken before the base handler raises MouseDown, so a clicked card also gets the
    /// focused border.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            // Raises Click directly, so subscribers cannot tell a key press from a mouse click.
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Selection wins over hover and focus for the fill; focus alone paints like hover.
        var backgroundColor = _selected
            ? _palette.SelectedSurface
            : _hovered || Focused
                ? _palette.SurfaceHover
                : _palette.Surface;
        e.Graphics.Clear(backgroundColor);
        // The border turns Brand when selected or focused, but is 2 pixels wide only when
        // selected.
        using var border = new System.Drawing.Pen(_selected || Focused ? _palette.Brand : _palette.Border, _selected ? 2f : 1f);
        // DrawRectangle outlines one pixel past the given size, so Width - 1 and Height - 1 keep
        // it inside the client area.
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // A 120-high card gets a 64-pixel avatar at x = 14, y = (120 - 64) / 2 = 28.
        var avatarSize = Height >= 110 ? 64 : 48;
        var avatar = new Rectangle(14, (Height - avatarSize) / 2, avatarSize, avatarSize);
        using (var avatarBrush = new SolidBrush(_selected ? _palette.Brand : _palette.SelectedSurface))
        {
            e.Graphics.FillEllipse(avatarBrush, avatar);
            using var initialsFont = new Font("Segoe UI Semibold", 14);
            if (OperatorPhoto is not null)
            {
                // Saving the graphics state lets Restore drop the elliptical clip, so the text
                // drawn later is not clipped to the avatar.
                var state=e.Graphics.Save();
                using var path=new System.Drawing.Drawing2D.GraphicsPath(); path.AddEllipse(avatar); e.Graphics.SetClip(path); e.Graphics.DrawImage(OperatorPhoto,avatar); e.Graphics.Restore(state);
            }
            else TextRenderer.DrawText(e.Graphics, User.Initials, initialsFont, avatar, _selected ? System.Drawing.Color.White : _palette.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        using var nameFont = new Font("Segoe UI Semibold", Width >= 320 ? 16 : 13);
        using var profileFont = new Font("Segoe UI", 11);
        var x = avatar.Right + 12;
        // Places the 30-high name and the profile line below it around the middle, never above 6:
        // height 120 gives top 31, name 31–61, profile 62–86.
        var top = Math.Max(6, (Height / 2) - 29);
        // Width - x - 20 leaves right padding, and EndEllipsis trims long names.
        TextRenderer.DrawText(e.Graphics, User.DisplayName, nameFont, new Rectangle(x, top, Width - x - 20, 30), _palette.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        // The profile line is skipped for null, empty or whitespace profile names.
        if (!string.IsNullOrWhiteSpace(User.ProfileName))
            TextRenderer.DrawText(e.Graphics, User.ProfileName, profileFont, new Rectangle(x, top + 31, Width - x - 20, 24), _palette.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

        if (_selected)
        {
            // The badge is a 20-pixel circle centred 19 from the right edge and 18 from the top,
            // with a white three-point tick.
            var checkCenter = new Point(Width - 19, 18);
            using var checkBackground = new SolidBrush(_palette.Brand);
            e.Graphics.FillEllipse(checkBackground, checkCenter.X - 10, checkCenter.Y - 10, 20, 20);
            using var checkPen = new System.Drawing.Pen(System.Drawing.Color.White, 2f);
            e.Graphics.DrawLines(checkPen, new[]
            {
                new Point(checkCenter.X - 5, checkCenter.Y),
                new Point(checkCenter.X - 1, checkCenter.Y + 4),
                new Point(checkCenter.X + 6, checkCenter.Y - 5),
            });
        }
    }
}
