/*
 * Draws small line icons on transparent bitmaps for a fixed set of names, each shape given in
 * fractions of the bitmap size so it scales to any size. TryGet maps the trimmed, lower-cased name
 * to a drawing routine, prepares an anti-aliased canvas and a round-capped pen in the requested
 * colour, then lets the routine draw; an unknown or null name, or a non-positive size, returns
 * null.
 */
using System.Drawing.Drawing2D;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Ícones de linha desenhados em código (sem ficheiros de recursos), na cor e no tamanho pedidos.
/// Devolve null para um nome que não conhece; quem chama fica então só com o texto.
/// </summary>
internal static class PaymentEmbeddedIcon
{
    /// <summary>
    /// The caller owns the returned bitmap and must dispose it.
    /// </summary>
    internal static Bitmap? TryGet(string name, Color color, int size)
    {
        if (size <= 0) return null;
        // A null name falls to the discard arm like an unknown one; matching ignores case and
        // surrounding spaces, so " Printer " finds the printer.
        Action<Graphics, Pen, float>? draw = name?.Trim().ToLowerInvariant() switch
        {
            "customer" => Customer,
            "printer" => Printer,
            "delete" => Delete,
            "search" => Search,
            "whatsapp" => WhatsApp,
            "plus" => Plus,
            "close" => Close,
            "withdrawal" => Withdrawal,
            _ => null,
        };
        if (draw is null) return null;
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        // Stroke width is one eleventh of the size but never below 1.4: size 22 gives 2, size 11
        // gives 1.4.
        using var pen = new Pen(color, Math.Max(1.4F, size / 11F)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        draw(graphics, pen, size);
        return bitmap;
    }

    /// <summary>
    /// Head as a circle in the upper third, shoulders as the top half of a wide ellipse.
    /// </summary>
    private static void Customer(Graphics g, Pen pen, float s)
    {
        g.DrawEllipse(pen, s * .33F, s * .08F, s * .34F, s * .34F);
        g.DrawArc(pen, s * .12F, s * .52F, s * .76F, s * .8F, 180, 180);
    }

    /// <summary>
    /// Paper on top, the printer body in the middle and the output sheet overlapping its lower
    /// edge.
    /// </summary>
    private static void Printer(Graphics g, Pen pen, float s)
    {
        g.DrawRectangle(pen, s * .27F, s * .08F, s * .46F, s * .26F);
        g.DrawRectangle(pen, s * .08F, s * .34F, s * .84F, s * .36F);
        g.DrawRectangle(pen, s * .27F, s * .58F, s * .46F, s * .34F);
    }

    private static void Delete(Graphics g, Pen pen, float s)
    {
        // A backspace key: a pentagon pointing left with a cross drawn inside its square part.
        g.DrawPolygon(pen, new[] { new PointF(s * .06F, s * .5F), new PointF(s * .32F, s * .18F), new PointF(s * .94F, s * .18F), new PointF(s * .94F, s * .82F), new PointF(s * .32F, s * .82F) });
        g.DrawLine(pen, s * .48F, s * .36F, s * .76F, s * .64F);
        g.DrawLine(pen, s * .76F, s * .36F, s * .48F, s * .64F);
    }

    private static void Search(Graphics g, Pen pen, float s)
    {
        g.DrawEllipse(pen, s * .1F, s * .1F, s * .56F, s * .56F);
        g.DrawLine(pen, s * .6F, s * .6F, s * .9F, s * .9F);
    }

    private static void WhatsApp(Graphics g, Pen pen, float s)
    {
        // A 320-degree open ring for the bubble, a small tail at the lower left and a short inner
        // arc.
        g.DrawArc(pen, s * .1F, s * .08F, s * .82F, s * .82F, 120, 320);
        g.DrawLines(pen, new[] { new PointF(s * .24F, s * .8F), new PointF(s * .08F, s * .94F), new PointF(s * .36F, s * .87F) });
        g.DrawArc(pen, s * .34F, s * .3F, s * .34F, s * .34F, 100, 170);
    }

    private static void Plus(Graphics g, Pen pen, float s)
    {
        g.DrawLine(pen, s * .5F, s * .14F, s * .5F, s * .86F);
        g.DrawLine(pen, s * .14F, s * .5F, s * .86F, s * .5F);
    }

    private static void Close(Graphics g, Pen pen, float s)
    {
        g.DrawLine(pen, s * .2F, s * .2F, s * .8F, s * .8F);
        g.DrawLine(pen, s * .8F, s * .2F, s * .2F, s * .8F);
    }

    /// <summary>
    /// A box with a coin circle at the bottom and an upward arrow rising from it.
    /// </summary>
    private static void Withdrawal(Graphics g, Pen pen, float s)
    {
        g.DrawRectangle(pen, s * .08F, s * .5F, s * .84F, s * .4F);
        g.DrawEllipse(pen, s * .42F, s * .62F, s * .16F, s * .16F);
        g.DrawLine(pen, s * .5F, s * .42F, s * .5F, s * .06F);
        g.DrawLines(pen, new[] { new PointF(s * .34F, s * .2F), new PointF(s * .5F, s * .06F), new PointF(s * .66F, s * .2F) });
    }
}
