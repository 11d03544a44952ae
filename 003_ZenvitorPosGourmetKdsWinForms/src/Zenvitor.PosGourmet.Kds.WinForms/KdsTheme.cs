/*
 * Shared palette and small drawing helpers for the KDS screens. Button builds a flat borderless
 * button whose text colour follows the brightness of its background, and SetSegmentState switches
 * a button between its active and idle look. ApplyRoundedBorder clips a control to a rounded shape
 * and draws a border on every paint, using the RoundedRectangle path builder.
 */
namespace Zenvitor.PosGourmet.Kds.WinForms;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Paleta e auxiliares visuais comuns aos monitores KDS (programa KDS e KDS do POS).</summary>
internal static class KdsTheme
{
    public static readonly Color Background = Color.FromArgb(238, 242, 240);
    public static readonly Color Surface = Color.White;
    public static readonly Color SurfaceSoft = Color.FromArgb(232, 238, 235);
    public static readonly Color Soft = Color.FromArgb(247, 249, 248);
    public static readonly Color Border = Color.FromArgb(215, 223, 219);
    public static readonly Color Text = Color.FromArgb(23, 32, 28);
    public static readonly Color Muted = Color.FromArgb(106, 116, 111);
    public static readonly Color Green = Color.FromArgb(21, 93, 70);
    public static readonly Color Ready = Color.FromArgb(54, 163, 107);
    public static readonly Color Orange = Color.FromArgb(240, 123, 62);
    public static readonly Color Red = Color.FromArgb(213, 76, 63);
    public static readonly Color Blue = Color.FromArgb(79, 136, 187);
    public static readonly Color Pending = Color.FromArgb(152, 163, 157);
    public static readonly Color Watch = Color.FromArgb(229, 188, 63);
    /// <summary>
    /// Same colour as Surface.
    /// </summary>
    public static readonly Color Header = Surface;

    /// <summary>Botão plano do KDS; texto branco sobre cores escuras.</summary>
    public static Button Button(string text, Color backColor, int width, int height) => new()
    {
        Text = text,
        Width = width,
        Height = height,
        FlatStyle = FlatStyle.Flat,
        BackColor = backColor,
        ForeColor = backColor.GetBrightness() < 0.7F ? Color.White : Text,
        Font = new Font("Segoe UI Semibold", 10F),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0 }
    };

    /// <summary>
    /// Active segments get a green fill and border with white text; idle ones blend into the
    /// background with muted text. The border colour only shows when FlatAppearance.BorderSize is
    /// above zero, and Button sets it to 0.
    /// </summary>
    public static void SetSegmentState(Button button, bool active)
    {
        button.BackColor = active ? Green : Background;
        button.ForeColor = active ? Color.White : Muted;
        button.FlatAppearance.BorderColor = active ? Green : Border;
    }

    public static void ApplyRoundedBorder(Control control, int radius)
    {
        // Rebuilds the clipping region at the current size. Sizes of 1 px or less are skipped and
        // the previous region stays.
        void UpdateRegion()
        {
            if (control.Width <= 1 || control.Height <= 1)
            {
                return;
            }

            using var path = RoundedRectangle(new Rectangle(0, 0, control.Width, control.Height), radius);
            // The old region is disposed before it is replaced.
            control.Region?.Dispose();
            control.Region = new Region(path);
        }

        control.Resize += (_, _) => UpdateRegion();
        // The outline uses a rectangle one pixel smaller, so its right and bottom edges fall
        // inside the clipped region.
        control.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedRectangle(new Rectangle(0, 0, control.Width - 1, control.Height - 1), radius);
            using var pen = new Pen(Border);
            e.Graphics.DrawPath(pen, path);
        };
        // Applied once immediately and then again on every resize.
        UpdateRegion();
    }

    private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        // At least 2 px, so arcs are never zero-sized; radius 8 gives 16 px corner arcs. The arcs
        // run clockwise from the top-left corner, and CloseFigure joins them with straight edges.
        var diameter = Math.Max(2, radius * 2);
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
