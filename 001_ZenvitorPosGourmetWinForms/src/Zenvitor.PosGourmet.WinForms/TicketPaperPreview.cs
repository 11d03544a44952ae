/*
 * Draws a white ticket preview by parsing the markup text into lines and stacking them top to
 * bottom as plain, bold or large right-aligned text, logos and QR codes. Setting Text repaints the
 * control, and RequiredHeight estimates the needed height from the same parsed lines.
 */
using System.Drawing.Drawing2D;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class TicketPaperPreview : Control {
    private string _text = string.Empty;
    public int PaperWidthMillimeters { get; set; } = 80;
    /// <summary>
    /// Starts at 34 and adds a fixed height per line kind, never returning less than 480; a logo
    /// plus three text lines gives 34 + 92 + 54 = 180, so 480 is returned.
    /// </summary>
    public int RequiredHeight => Math.Max(480, 34 + TicketPrintMarkup.Parse(_text).Sum(line => line.Kind switch { TicketPrintLineKind.Logo => 92, TicketPrintLineKind.QrCode => 154, TicketPrintLineKind.EmphasizedText => 25, TicketPrintLineKind.LargeRightText => 40, _ => 18 }));
    /// <summary>
    /// Null is stored as empty, and Invalidate schedules a repaint with the new markup.
    /// </summary>
    public override string Text { get => _text; set { _text = value ?? string.Empty; Invalidate(); } }
    public TicketPaperPreview() {
        DoubleBuffered = true;
        BackColor = Color.White;
        ForeColor = Color.Black;
    }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Color.White);
        // A 52 mm paper gets a 9-point font; every other width gets 10-point.
        using var font = new Font("Consolas", PaperWidthMillimeters == 52 ? 9f : 10f, FontStyle.Regular, GraphicsUnit.Point);
        using var brush = new SolidBrush(Color.Black);
        // Running top of the next line, below a 16-pixel margin; each branch adds its own step.
        float y = 16;
        foreach (var line in TicketPrintMarkup.Parse(_text)) {
            if (line.Kind is TicketPrintLineKind.Text or TicketPrintLineKind.EmphasizedText or TicketPrintLineKind.LargeRightText) {
                if (line.Kind == TicketPrintLineKind.LargeRightText) {
                    using var largeFont = new Font(font.FontFamily, font.Size * 2f, FontStyle.Bold, GraphicsUnit.Point);
                    using var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far };
                    e.Graphics.DrawString(line.Value, largeFont, brush, new RectangleF(16, y, Width - 32, 40), format);
                    y += 40;
                    continue;
                }
                if (line.Kind == TicketPrintLineKind.EmphasizedText) {
                    using var boldFont = new Font(font.FontFamily, font.Size * 1.32f, FontStyle.Bold, GraphicsUnit.Point);
                    e.Graphics.DrawString(line.Value, boldFont, brush, new RectangleF(16, y, Width - 32, 28), StringFormat.GenericTypographic);
                    y += 25;
                    continue;
                }
                e.Graphics.DrawString(line.Value, font, brush, new RectangleF(16, y, Width - 32, 20), StringFormat.GenericTypographic);
                y += 18;
                continue;
            }
            // A blank QR value yields no image, and a null image is skipped without advancing y.
            using var image = line.Kind == TicketPrintLineKind.Logo ? TicketGraphicRenderer.LoadLogo(line.Value) : string.IsNullOrWhiteSpace(line.Value) ? null : TicketGraphicRenderer.CreateQrCode(line.Value);
            if (image is null) continue;
            float maxHeight = line.Kind == TicketPrintLineKind.Logo ? 76 : 138;
            // A 200x100 logo on a 300-wide control gives min(209.04/200, 76/100) = 0.76, so it is
            // drawn at 152x76.
            float scale = Math.Min((line.Kind == TicketPrintLineKind.Logo ? (Width - 32) * 0.78f : maxHeight) / image.Width, maxHeight / image.Height);
            float width = image.Width * scale;
            float height = image.Height * scale;
            // Save and Restore keep the QR's sharp pixel settings from affecting later drawing.
            var state = e.Graphics.Save();
            if (line.Kind == TicketPrintLineKind.QrCode) {
                e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                e.Graphics.SmoothingMode = SmoothingMode.None;
            }
            e.Graphics.DrawImage(image, (Width - width) / 2, y, width, height);
            e.Graphics.Restore(state);
            // The step uses the maximum height plus a 12-pixel gap, not the scaled image height.
            y += maxHeight + 12;
        }
        using var border = new Pen(Color.FromArgb(175, 180, 185));
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}
