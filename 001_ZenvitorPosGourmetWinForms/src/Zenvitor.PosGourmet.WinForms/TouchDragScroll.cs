/*
 * Lets a press-and-drag on a target control scroll a scrollable container, and keeps a simple tap
 * working as a click. Each Attach call keeps its own press, drag and click-suppression state in
 * locals captured by the three mouse handlers.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal static class TouchDragScroll
{
    public static void Attach(ScrollableControl scroller, Control target, Action? activate = null)
    {
        var pressed = false;
        var dragged = false;
        var suppressClick = false;
        var start = Point.Empty;
        var initialScroll = Point.Empty;
        target.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            pressed = true;
            dragged = false;
            // Screen coordinates stay stable even when the target moves with the content it
            // scrolls.
            start = Control.MousePosition;
            // AutoScrollPosition reads back negative offsets, so they are negated to the positive
            // form that the setter expects.
            initialScroll = new Point(-scroller.AutoScrollPosition.X, -scroller.AutoScrollPosition.Y);
            // Capture keeps MouseMove and MouseUp arriving after the pointer leaves the target.
            target.Capture = true;
        };
        target.MouseMove += (_, _) =>
        {
            if (!pressed) return;
            var current = Control.MousePosition;
            var dx = current.X - start.X;
            var dy = current.Y - start.Y;
            if (!dragged)
            {
                var drag = SystemInformation.DragSize;
                // The movement threshold is the larger of 6 px or half the system drag size. For
                // example, with a 4x4 drag size, a 5 px move is still a tap.
                if (Math.Abs(dx) < Math.Max(6, drag.Width / 2) && Math.Abs(dy) < Math.Max(6, drag.Height / 2)) return;
                dragged = true;
            }
            // The largest reachable offset: a Maximum of 999 with a LargeChange of 400 gives 600.
            var maxX = Math.Max(0, scroller.HorizontalScroll.Maximum - scroller.HorizontalScroll.LargeChange + 1);
            var maxY = Math.Max(0, scroller.VerticalScroll.Maximum - scroller.VerticalScroll.LargeChange + 1);
            // Content follows the finger. Starting at 300, a 50 px downward drag gives 250.
            scroller.AutoScrollPosition = new Point(
                Math.Clamp(initialScroll.X - dx, 0, maxX),
                Math.Clamp(initialScroll.Y - dy, 0, maxY));
        };
        target.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || !pressed) return;
            pressed = false;
            target.Capture = false;
            if (dragged)
            {
                suppressClick = true;
                // The reset is posted after the current messages, so the Click that follows this
                // MouseUp still sees the flag and is swallowed.
                if (scroller.IsHandleCreated) scroller.BeginInvoke(new Action(() => suppressClick = false));
            }
        };
        if (activate is not null)
            target.Click += (_, _) => { if (!suppressClick) activate(); };
    }
}
