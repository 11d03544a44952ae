/*
 * Draws each connected display as a scaled rectangle laid out as on the desktop, and lets the user
 * pick one by clicking it. Painting rebuilds a map from device name to drawn rectangle, and the
 * click handler hit-tests against that map, so clicks only select something after a paint has run.
 * A selection stores the name, repaints and raises the change event.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class MonitorArrangementControl : Control
{
    /// <summary>
    /// Cleared and refilled on every paint; keys compare case-insensitively, like the selection
    /// check during painting.
    /// </summary>
    private readonly Dictionary<string, RectangleF> _displayRectangles = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedDeviceName = string.Empty;

    public MonitorArrangementControl()
    {
        DoubleBuffered = true;
        BackColor = Theme.Input;
        ForeColor = Theme.Text;
        MinimumSize = new Size(420, 220);
        Cursor = Cursors.Hand;
    }

    public event EventHandler? SelectedScreenChanged;

    public string SelectedDeviceName
    {
        get => _selectedDeviceName;
        // Null becomes empty, which matches no screen, so nothing is highlighted; Invalidate makes
        // the new selection appear.
        set { _selectedDeviceName = value ?? string.Empty; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        _displayRectangles.Clear();
        var screens = Screen.AllScreens;
        if (screens.Length == 0) return;
        // Union of all screen bounds, which can start at negative coordinates when a monitor sits
        // left of or above the primary one.
        var union = screens.Select(x => x.Bounds).Aggregate(Rectangle.Union);
        var available = new RectangleF(24, 24, Math.Max(1, ClientSize.Width - 48), Math.Max(1, ClientSize.Height - 48));
        // One scale for both axes keeps the aspect ratio; a 3840×1080 union in a 372×172 area
        // gives min(0.097, 0.159) ≈ 0.097.
        var scale = Math.Min(available.Width / Math.Max(1, union.Width), available.Height / Math.Max(1, union.Height));
        var drawnWidth = union.Width * scale;
        var drawnHeight = union.Height * scale;
        // Centers the scaled layout inside the leftover space.
        var offsetX = available.X + (available.Width - drawnWidth) / 2;
        var offsetY = available.Y + (available.Height - drawnHeight) / 2;
        using var basePen = new Pen(Theme.Muted, 2);
        for (var index = 0; index < screens.Length; index++)
        {
            var screen = screens[index];
            // Subtracting the union origin places the leftmost and topmost screen edges at the
            // offset.
            var rect = new RectangleF(
                offsetX + (screen.Bounds.X - union.X) * scale,
                offsetY + (screen.Bounds.Y - union.Y) * scale,
                screen.Bounds.Width * scale,
                screen.Bounds.Height * scale);
            _displayRectangles[screen.DeviceName] = rect;
            var selected = screen.DeviceName.Equals(SelectedDeviceName, StringComparison.OrdinalIgnoreCase);
            using var fill = new SolidBrush(selected ? Theme.Blue : Theme.Surface);
            using var border = new Pen(selected ? Theme.Orange : Theme.Muted, selected ? 4 : 2);
            e.Graphics.FillRectangle(fill, rect);
            e.Graphics.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
            // The label shows the 1-based index and the resolution, plus an extra line for the
            // primary screen.
            var label = $"{index + 1}\n{screen.Bounds.Width} × {screen.Bounds.Height}{(screen.Primary ? "\nPRINCIPAL" : string.Empty)}";
            TextRenderer.DrawText(e.Graphics, label, new Font("Segoe UI Semibold", selected ? 12 : 10), Rectangle.Round(rect), selected ? Color.White : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Takes the first rectangle containing the click; if none does, the default pair has a
        // null key and the next line returns.
        var match = _displayRectangles.FirstOrDefault(x => x.Value.Contains(e.Location));
        if (string.IsNullOrWhiteSpace(match.Key)) return;
        SelectedDeviceName = match.Key;
        SelectedScreenChanged?.Invoke(this, EventArgs.Empty);
    }
}
