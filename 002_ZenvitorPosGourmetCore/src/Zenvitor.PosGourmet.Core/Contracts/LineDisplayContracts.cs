/*
 * Holds the left and right text for one display row and fits it into a fixed number of columns,
 * after trimming each side and turning line breaks and tabs into spaces.
 */
namespace Zenvitor.PosGourmet.Core.Contracts;

public sealed record LineDisplayRow(string Left, string Right = "");

/// <summary>Pure fixed-width formatter; no printer protocol lives in the domain.</summary>
public static class LineDisplayFormatter
{
    public static string Format(LineDisplayRow row, int columns)
    {
        if (columns < 1) throw new ArgumentOutOfRangeException(nameof(columns));
        var left = Clean(row.Left);
        var right = Clean(row.Right);
        // A right text that fills the whole width keeps only its last columns characters and drops
        // the left side entirely.
        if (right.Length >= columns) return right[^columns..];

        // The left text gives way to the right text plus a one-space gap. With 20 columns, NOVO
        // SALDO and 1,500.00 Kz give leftWidth 8, so the row reads "NOVO SAL 1,500.00 Kz".
        var leftWidth = Math.Max(0, columns - right.Length - (right.Length > 0 ? 1 : 0));
        if (left.Length > leftWidth) left = left[..leftWidth];
        return right.Length is 0 ? left.PadRight(columns) : left + new string(' ', columns - left.Length - right.Length) + right;
    }

    private static string Clean(string value)
        => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
}
