/*
 * Draws the login screen's brand area as a custom control in one of two layouts. When
 * OperationalProductName is set it paints the logo, the product name and a caption in a
 * fixed-position column; otherwise it paints a cover-scaled background image under a translucent
 * overlay, then the logo and a three-line slogan placed relative to the client size. Images come
 * from embedded resources, loaded once per process through lazy statics shared by all instances,
 * and the logo follows Theme.IsDark rather than the palette received.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class PosLoginBrandPanel : Control, ILoginVisualControl
{
    internal string? OperationalProductName { get; set; }
    /// <summary>
    /// Exposes the same theme-matched logo to other code; it is null when the resource is missing.
    /// </summary>
    internal static Bitmap? HeaderLogo => Theme.IsDark ? OfficialDarkLogo.Value : OfficialLightLogo.Value;
    private LoginVisualPalette _palette = LoginVisualPalette.Zenvitor(dark: false);
    /// <summary>
    /// Lazy caches whatever the loader returns, including null, so a missing resource is searched
    /// for only once.
    /// </summary>
    private static readonly System.Lazy<Bitmap?> BrandBackground = new(LoadBackground);
    private static readonly System.Lazy<Bitmap?> OfficialLightLogo = new(()=>LoadLogo("zenvitor-logo-light.png"));
    private static readonly System.Lazy<Bitmap?> OfficialDarkLogo = new(()=>LoadLogo("zenvitor-logo-dark.png"));

    internal PosLoginBrandPanel()
    {
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        DoubleBuffered = true;
    }

    /// <summary>
    /// The role is ignored; Invalidate repaints with the new palette.
    /// </summary>
    public void ApplyPalette(LoginVisualPalette palette, LoginVisualRole role) { _palette = palette; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Cleared first so both layouts start from BackgroundAlt, which stays visible when the
        // background image is missing.
        e.Graphics.Clear(_palette.BackgroundAlt);
        if (OperationalProductName is not null)
        {
            var productLogo = Theme.IsDark ? OfficialDarkLogo.Value : OfficialLightLogo.Value;
            // Math.Max(1, ...) keeps widths positive when the control is narrower than its
            // 40-pixel margins.
            var hero = new Rectangle(20, 50, Math.Max(1, Width - 40), 130);
            // Height keeps the logo's aspect ratio at the hero width: a 400x100 logo in a 300-wide
            // hero draws 75 high; the 130 hero height does not limit it.
            if (productLogo is not null) { var height = Math.Max(1, hero.Width * productLogo.Height / productLogo.Width); e.Graphics.DrawImage(productLogo, new Rectangle(hero.X, hero.Y, hero.Width, height)); }
            using var product = new Font("Segoe UI", 20, FontStyle.Bold);
            using var caption = new Font("Segoe UI", 12);
            TextRenderer.DrawText(e.Graphics, OperationalProductName, product, new Rectangle(20, 220, Math.Max(1, Width - 40), 110), _palette.TextPrimary, TextFormatFlags.WordBreak);
            TextRenderer.DrawText(e.Graphics, "Pronto para atender.", caption, new Rectangle(20, 350, Math.Max(1, Width - 40), 70), _palette.TextSecondary, TextFormatFlags.WordBreak);
            return;
        }
        var image = BrandBackground.Value;
        if (image is not null)
        {
            // Cover scaling takes the larger ratio so both dimensions are filled and overflow is
            // centred off-screen: a 1000x500 image in a 600x600 client scales by max(0.6, 1.2) =
            // 1.2 to 1200x600, drawn at x = -300.
            var scale = Math.Max(ClientSize.Width / (float)image.Width, ClientSize.Height / (float)image.Height);
            var width = (int)(image.Width * scale); var height = (int)(image.Height * scale);
            e.Graphics.DrawImage(image, (ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
        }
        // The overlay is drawn over the image but before the logo and text, so only the photo is
        // tinted.
        using (var overlay = new SolidBrush(Color.FromArgb(Theme.IsDark ? 145 : 18, Theme.IsDark ? Color.Black : Color.White))) e.Graphics.FillRectangle(overlay, ClientRectangle);
        // Margins grow with the client: at 1080x720, left is max(40, 120) = 120 and top is max(45,
        // 65) = 65.
        var left = Math.Max(40, ClientSize.Width / 9); var top = Math.Max(45, ClientSize.Height / 11);
        // A client height of 800 is the breakpoint between the compact and large font, logo and
        // line-offset sizes used below.
        using var title = new Font("Segoe UI Semibold", ClientSize.Height < 800 ? 18 : 23);
        using var subtitle = new Font("Segoe UI", ClientSize.Height < 800 ? 15 : 19);
        var logo = Theme.IsDark ? OfficialDarkLogo.Value : OfficialLightLogo.Value;
        // Capped by the width right of the left margin, less a 40-pixel right margin.
        var logoWidth = Math.Min(ClientSize.Width - left - 40, ClientSize.Height < 800 ? 330 : 390);
        // Double division keeps the aspect ratio exact before rounding; a missing logo adds zero
        // height to the text offset.
        var logoHeight = logo is null ? 0 : Math.Max(1, (int)Math.Round(logoWidth * logo.Height / (double)logo.Width));
        if (logo is not null)
        {
            // The interpolation mode is restored afterwards so high-quality scaling applies only
            // to the logo.
            var mode = e.Graphics.InterpolationMode;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(logo, new Rectangle(left, top, logoWidth, logoHeight));
            e.Graphics.InterpolationMode = mode;
        }
        // Text starts at least 150 (compact) or 190 below top, or 30 below the logo when that is
        // lower, so a tall logo pushes the slogan down.
        var textTop = top + Math.Max(logoHeight + 30, ClientSize.Height < 800 ? 150 : 190);
        TextRenderer.DrawText(e.Graphics, "Chegou o tempo", title, new Point(left, textTop), _palette.TextPrimary);
        // Line offsets of 31/58 (compact) and 39/75 match the two font sizes; the last line is
        // drawn in Brand.
        TextRenderer.DrawText(e.Graphics, "de mudar o seu negócio", subtitle, new Point(left, textTop + (ClientSize.Height < 800 ? 31 : 39)), _palette.TextPrimary);
        TextRenderer.DrawText(e.Graphics, "ao melhor preço.", title, new Point(left, textTop + (ClientSize.Height < 800 ? 58 : 75)), _palette.Brand);
    }

    private static Bitmap? LoadBackground() => LoadLogo("zenvitor-login-brand.png");

    private static Bitmap? LoadLogo(string fileName)
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        // Matching by case-insensitive suffix ignores the namespace prefix of the manifest name;
        // the first match wins.
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(".Assets.Login." + fileName, StringComparison.OrdinalIgnoreCase));
        if (resource is null) return null;
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream is null) return null;
        // Copying into a new Bitmap detaches the image from the stream, which a stream-backed GDI+
        // Bitmap needs kept open, so the stream and source can be disposed.
        using var source = new Bitmap(stream);
        return new Bitmap(source);
    }
}
