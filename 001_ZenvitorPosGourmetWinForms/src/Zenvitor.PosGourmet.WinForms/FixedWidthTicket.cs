/*
 * Accumulates a receipt as fixed-width monospace text in a StringBuilder. Each fluent method
 * appends one or more lines and returns the same instance, so calls chain and the output follows
 * their order; ToString renders the result. Text is first normalised by Clean and split into lines
 * by Wrap, then padded for left, centre or right alignment, while Join packs a label and a value
 * onto one line. Emphasis variants wrap to a narrower width and pass each line through
 * TicketPrintMarkup, as the logo, QR code and large-right lines do.
 */
using System.Text;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class FixedWidthTicket
{
    private readonly int _width;
    /// <summary>
    /// For a 42-column ticket, 42 / 1.32 ≈ 31.8, which floors to 31 emphasis columns; the result is
    /// never below 12.
    /// </summary>
    private int EmphasisWidth => Math.Max(12, (int)Math.Floor(_width / 1.32));
    private readonly StringBuilder _builder = new();

    /// <summary>
    /// Widths outside 28–96 are clamped, so 20 becomes 28 and 120 becomes 96.
    /// </summary>
    public FixedWidthTicket(int width) => _width = Math.Clamp(width, 28, 96);
    public FixedWidthTicket Blank()
    {
        _builder.AppendLine();
        return this;
    }

    public FixedWidthTicket Rule()
    {
        _builder.AppendLine(new string('-', _width));
        return this;
    }

    public FixedWidthTicket DottedRule()
    {
        _builder.AppendLine(new string('.', _width));
        return this;
    }

    public FixedWidthTicket Center(string value)
    {
        foreach (var line in Wrap(value, _width))
        {
            // The left padding is half the spare space, rounded down; a 10-character line on 42
            // columns gets 16 leading spaces.
            _builder.AppendLine(line.PadLeft(line.Length + Math.Max(0, (_width - line.Length) / 2)));
        }

        return this;
    }

    public FixedWidthTicket Text(string value)
    {
        foreach (var line in Wrap(value, _width))
        {
            _builder.AppendLine(line);
        }

        return this;
    }

    public FixedWidthTicket Right(string value)
    {
        foreach (var line in Wrap(value, _width))
        {
            _builder.AppendLine(line.PadLeft(_width));
        }

        return this;
    }

    public FixedWidthTicket Indented(string value)
    {
        // Wraps two columns narrower so the two-space prefix keeps every line within the width.
        foreach (var line in Wrap(value, _width - 2))
        {
            _builder.Append("  ").AppendLine(line);
        }

        return this;
    }

    public FixedWidthTicket LeftRight(string left, string right)
    {
        _builder.AppendLine(Join(left, right));
        return this;
    }

    public FixedWidthTicket Money(string label, decimal amount) => LeftRight(label, $"{amount:N2} Kz");

    public FixedWidthTicket Emphasis(string value)
    {
        foreach (var line in Wrap(value, EmphasisWidth))
        {
            AppendEmphasis(line);
        }

        return this;
    }

    public FixedWidthTicket EmphasisCenter(string value)
    {
        foreach (var line in Wrap(value, EmphasisWidth))
        {
            AppendEmphasis(line.PadLeft(line.Length + Math.Max(0, (EmphasisWidth - line.Length) / 2)));
        }

        return this;
    }

    public FixedWidthTicket EmphasisRight(string value)
    {
        foreach (var line in Wrap(value, EmphasisWidth))
        {
            AppendEmphasis(line.PadLeft(EmphasisWidth));
        }

        return this;
    }

    public FixedWidthTicket EmphasisLeftRight(string left, string right)
    {
        left = Clean(left);
        right = Clean(right);
        // Both parts go on one line only if they fit with one separating space. Otherwise the left
        // text wraps left-aligned and the right text follows on its own right-aligned lines.
        if (left.Length + right.Length + 1 <= EmphasisWidth)
        {
            AppendEmphasis(Join(left, right, EmphasisWidth));
            return this;
        }

        foreach (var line in Wrap(left, EmphasisWidth))
        {
            AppendEmphasis(line);
        }

        foreach (var line in Wrap(right, EmphasisWidth))
        {
            AppendEmphasis(line.PadLeft(EmphasisWidth));
        }

        return this;
    }

    public FixedWidthTicket EmphasisMoney(string label, decimal amount) =>
        EmphasisLeftRight(label, $"{amount:N2} Kz");

    public FixedWidthTicket LargeRight(string value)
    {
        _builder.AppendLine(TicketPrintMarkup.LargeRight(Clean(value)));
        return this;
    }

    public FixedWidthTicket ItemHeader()
        => LeftRight("QTD / ARTIGO", "TOTAL").DottedRule();

    public FixedWidthTicket Logo(string filePath)
    {
        _builder.AppendLine(TicketPrintMarkup.Logo(filePath));
        return this;
    }

    public FixedWidthTicket QrCode(string payload)
    {
        _builder.AppendLine(TicketPrintMarkup.QrCode(payload));
        return this;
    }

    public FixedWidthTicket QuantityItem(decimal quantity, string description)
    {
        // "0.###" drops trailing zeros, so 2.500 prints "2.5 x " and 3 prints "3 x ". Continuation
        // lines are indented by the prefix length so they sit under the description.
        var prefix = quantity.ToString("0.###") + " x ";
        var wrapped = Wrap(description, Math.Max(8, _width - prefix.Length));
        _builder.Append(prefix).AppendLine(wrapped[0]);
        foreach (var line in wrapped.Skip(1))
        {
            _builder.Append(' ', prefix.Length).AppendLine(line);
        }

        return this;
    }

    public FixedWidthTicket Item(decimal quantity, string description, decimal total, IEnumerable<string> modifiers)
    {
        var amount = $"{total:N2}";
        var prefix = quantity.ToString("0.###") + " x ";
        // The description gets the columns left after the prefix, the amount and one space, with a
        // minimum of 8. On 42 columns, the prefix "2 x " and an 8-character amount leave 29.
        var descriptionWidth = Math.Max(8, _width - prefix.Length - amount.Length - 1);
        var wrapped = Wrap(description, descriptionWidth);
        // wrapped[0] always exists because Wrap returns at least one line.
        _builder.AppendLine(Join(prefix + wrapped[0], amount));
        foreach (var line in wrapped.Skip(1))
        {
            _builder.Append(' ', prefix.Length).AppendLine(line);
        }

        foreach (var modifier in modifiers)
        {
            Indented("+ " + modifier);
        }

        return this;
    }

    /// <summary>
    /// Trailing blank lines and whitespace are removed and exactly one newline is appended.
    /// </summary>
    public override string ToString() => _builder.ToString().TrimEnd() + Environment.NewLine;

    /// <summary>
    /// Cuts any line longer than the emphasis width before it is wrapped in markup.
    /// </summary>
    private void AppendEmphasis(string value) =>
        _builder.AppendLine(TicketPrintMarkup.Emphasis(
            value.Length <= EmphasisWidth ? value : value[..EmphasisWidth]));

    private string Join(string left, string right) => Join(left, right, _width);

    private static string Join(string left, string right, int width)
    {
        left = Clean(left);
        right = Clean(right);
        // A right part at least as wide as the line keeps only its last width characters, and the
        // left part is dropped.
        if (right.Length >= width)
        {
            return right[^width..];
        }

        var leftWidth = width - right.Length - 1;
        // Over-long left text is cut and marked with "~". With width 42 and right "9.00",
        // leftWidth is 37, so the left becomes its first 36 characters plus "~".
        if (left.Length > leftWidth)
        {
            left = left[..Math.Max(1, leftWidth - 1)] + "~";
        }

        // The two parts are always separated by at least one space.
        var spaces = Math.Max(1, width - left.Length - right.Length);
        return left + new string(' ', spaces) + right;
    }

    private static IReadOnlyList<string> Wrap(string value, int width)
    {
        value = Clean(value);
        // Empty or whitespace-only input yields one empty line, so callers still emit a line and
        // can index [0].
        if (value.Length == 0)
        {
            return new[] { string.Empty };
        }

        var lines = new List<string>();
        while (value.Length > width)
        {
            // Splits at the last space at or before index width; if there is none, or only one at
            // index 0, it hard-splits at width. Example: "abc def" with width 5 becomes "abc" and
            // "def".
            var split = value.LastIndexOf(' ', width);
            if (split <= 0)
            {
                split = width;
            }

            lines.Add(value[..split].TrimEnd());
            value = value[split..].TrimStart();
        }

        lines.Add(value);
        return lines;
    }

    /// <summary>
    /// Carriage returns, line feeds and tabs become spaces and the result is trimmed, so embedded
    /// newlines cannot break the fixed layout.
    /// </summary>
    private static string Clean(string? value) =>
        (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
}
