/*
 * Extends the shared login palette with grid and warning colours that switch between light and
 * dark mode. BrandHover stays the same in both modes.
 */
using System.Drawing;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Dashboard-specific semantic colours.
/// </summary>
internal sealed class DashboardVisualTheme
{
    internal DashboardVisualTheme(bool dark)
    {
        // Replaces the light placeholder palette assigned to Colors, so the first read already
        // matches the requested mode.
        SetMode(dark);
    }

    internal bool IsDark { get; private set; }

    internal LoginVisualPalette Colors { get; private set; } =
        LoginVisualPalette.Zenvitor(false);

    internal Color GridHeader =>
        IsDark
            ? ColorTranslator.FromHtml("#29292A")
            : ColorTranslator.FromHtml("#F2F2F4");

    internal Color GridAlternate =>
        IsDark
            ? ColorTranslator.FromHtml("#303031")
            : ColorTranslator.FromHtml("#FCFCFC");

    internal Color BrandHover =>
        ColorTranslator.FromHtml("#9F1746");

    internal Color Warning =>
        IsDark
            ? ColorTranslator.FromHtml("#F0B45B")
            : ColorTranslator.FromHtml("#B56800");

    /// <summary>
    /// Callers must reapply the theme to controls afterwards, because properties read earlier keep
    /// the old colours.
    /// </summary>
    internal void SetMode(bool dark)
    {
        IsDark = dark;
        Colors = LoginVisualPalette.Zenvitor(dark);
    }
}
