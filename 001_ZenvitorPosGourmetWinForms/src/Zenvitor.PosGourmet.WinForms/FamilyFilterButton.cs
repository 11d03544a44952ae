/*
 * Draws a flat filter button that keeps its whole label visible by shrinking the font or growing
 * the height. FitToWidth is called with the column width and tries three fonts, from largest to
 * smallest, until the wrapped text fits the height. If none fits, the smallest font stays and the
 * button grows taller. OnPaint then draws the text inside TextBounds, whose side and
 * top-and-bottom insets match the ones used for measuring. The button creates its own fonts and
 * disposes them when it is disposed.
 */
namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Keeps each filter label completely visible in its available column.</summary>
internal sealed class FamilyFilterButton : Button
{
    private const TextFormatFlags TextFlags = TextFormatFlags.WordBreak
        | TextFormatFlags.NoPrefix
        | TextFormatFlags.TextBoxControl
        | TextFormatFlags.NoPadding;

    /// <summary>
    /// The sizes are 10, 9 and 8 point, and index 0 is the default font set by the constructor.
    /// </summary>
    private readonly Font[] _textFonts = Enumerable.Range(0, 3)
        .Select(reduction => new Font("Segoe UI Semibold", 10f - reduction, GraphicsUnit.Point))
        .ToArray();

    /// <summary>
    /// Selected is fixed at construction, and painting reads it rather than BackColor and
    /// ForeColor.
    /// </summary>
    internal bool Selected { get; }
    private Rectangle TextBounds => Rectangle.Inflate(ClientRectangle, -Padding.Left - 4, -8);

    internal FamilyFilterButton(string text, bool selected)
    {
        Text = text;
        Selected = selected;
        AutoSize = false;
        FlatStyle = FlatStyle.Flat;
        Margin = new Padding(5);
        Padding = new Padding(6, 0, 6, 0);
        Font = _textFonts[0];
        UseMnemonic = false;
        Cursor = Cursors.Hand;
        AccessibleName = "Filtro de artigos: " + text;
        AccessibleDescription = selected
            ? "Filtro seleccionado."
            : "Activa este filtro de artigos.";
        BackColor = selected ? Theme.Brand : Theme.Surface;
        ForeColor = selected ? Color.White : Theme.Text;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    internal void FitToWidth(int width, int minimumHeight)
    {
        Width = Math.Max(1, width);
        minimumHeight = Math.Max(44, minimumHeight);
        // Example: a width of 120 with the 6-pixel left padding gives a text width of 120 - 2 × 10
        // = 100, and a minimum height of 44 lets text up to 28 pixels tall fit.
        var textWidth = Math.Max(1, Width - (Padding.Left + 4) * 2);
        var measured = Size.Empty;
        foreach (var candidate in _textFonts)
        {
            Font = candidate;
            measured = TextRenderer.MeasureText(Text, Font, new Size(textWidth, int.MaxValue), TextFlags);
            // The loop stops at the largest font that fits. If none fits, the 8-point font stays
            // selected and the height below grows to the measured height plus 16.
            if (measured.Height <= minimumHeight - 16)
            {
                break;
            }
        }
        Height = Math.Max(minimumHeight, measured.Height + 16);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var background = Selected ? Theme.Brand : Theme.Surface;
        var text = Enabled ? (Selected ? Color.White : Theme.Text) : PosActionButton.DisabledText(Theme.IsDark);
        e.Graphics.Clear(background);
        using var border = new Pen(Selected || Focused ? Theme.Brand : Theme.Border, Focused ? 2 : 1);
        e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
        TextRenderer.DrawText(e.Graphics, Text, Font, TextBounds, text, TextFlags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // The inset focus rectangle appears only when the system is showing keyboard cues, in
        // addition to the thicker border.
        if (Focused && ShowFocusCues)
        {
            var inner = Rectangle.Inflate(ClientRectangle, -3, -3);
            ControlPaint.DrawFocusRectangle(e.Graphics, inner, text, background);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var font in _textFonts)
            {
                font.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
