/*
 * Holds the twelve colours the login screen paints with, and builds either a light or a dark set
 * from fixed HTML hex strings.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed record LoginVisualPalette(
    Color Background,
    Color BackgroundAlt,
    Color Surface,
    Color SurfaceHover,
    Color Border,
    Color TextPrimary,
    Color TextSecondary,
    Color TextMuted,
    Color Brand,
    Color SelectedSurface,
    Color Positive,
    Color Danger)
{
    /// <summary>
    /// Arguments bind by position to the record's parameters, so each hex string lands in the field
    /// at the same place; reordering either list silently swaps colours.
    /// </summary>
    internal static LoginVisualPalette Zenvitor(bool dark = false) => dark
        ? new(Hex("#202021"), Hex("#29292A"), Hex("#333334"), Hex("#3C3C3D"), Hex("#4A4A4B"), Hex("#F5F5F5"), Hex("#C7C7C7"), Hex("#8F8F8F"), Hex("#B71C50"), Hex("#482F38"), Hex("#51C878"), Hex("#FF667B"))
        : new(Hex("#F5F5F6"), Hex("#FAFAFA"), Hex("#FFFFFF"), Hex("#F3E3E9"), Hex("#E1E1E4"), Hex("#333334"), Hex("#666667"), Hex("#8F8F8F"), Hex("#B71C50"), Hex("#FBEAF0"), Hex("#249A57"), Hex("#C6284A"));
    /// <summary>
    /// ColorTranslator.FromHtml parses the six-digit # form into an opaque Color.
    /// </summary>
    private static Color Hex(string value) => ColorTranslator.FromHtml(value);
}
