namespace Zenvitor.PosGourmet.WinForms;

internal static class ResponsiveLayout
{
    // Large POS dialogs are conveniences, not owners of the usable desktop.
    // They clamp to the monitor work area so their bottom actions remain reachable.
    public static Size DialogSize(int preferredWidth, int preferredHeight, int margin = 24)
    {
        // Uses the monitor under the cursor. The 480×420 floor can still exceed a very small work
        // area.
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        var maxWidth = Math.Max(480, work.Width - margin);
        var maxHeight = Math.Max(420, work.Height - margin);
        return new Size(Math.Min(preferredWidth, maxWidth), Math.Min(preferredHeight, maxHeight));
    }
}
