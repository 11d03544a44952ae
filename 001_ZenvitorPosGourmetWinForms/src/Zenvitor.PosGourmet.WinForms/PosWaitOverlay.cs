/*
 * Borderless wait card painted with a palette chosen by Theme.IsDark. Show centres a card of at
 * most 520x150 over the owner's client area on screen, or over the owner's screen working area
 * when the owner has no visible handle. It shows the card without blocking, owned by the form when
 * that form is visible, and pumps messages until the first paint or for 300 ms, so the card is
 * drawn before the caller blocks the UI thread. Disposing it reactivates that form. RunStartup
 * instead starts the work on a pool thread, shows the overlay modally over the given bounds until
 * the task completes, and then returns the result or rethrows the failure.
 */
namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Aviso de espera do POS: Show mostra-o sobre uma janela enquanto dura o bloco <c>using</c>;
/// RunStartup cobre uma área do ecrã e executa o trabalho fora da interface até terminar.
/// </summary>
internal sealed class PosWaitOverlay : Form
{
    /// <summary>
    /// Card size in pixels; the width is clamped to the available area, but the height is not.
    /// </summary>
    private const int CardWidth = 520;
    private const int CardHeight = 150;
    private readonly string _message;
    private readonly LoginVisualPalette _palette = LoginVisualPalette.Zenvitor(Theme.IsDark);
    /// <summary>
    /// Form to reactivate on Dispose; it is set only when Show attaches the overlay to a visible,
    /// undisposed form.
    /// </summary>
    private Form? _restoreFocus;
    /// <summary>
    /// Set by OnPaint; Show's wait loop ends as soon as this turns true.
    /// </summary>
    private bool _painted;

    private PosWaitOverlay(string message, Rectangle bounds)
    {
        _message = message;
        Text = message;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        ControlBox = false;
        Bounds = bounds;
        BackColor = _palette.Background;
        DoubleBuffered = true;
        UseWaitCursor = true;
        Theme.Ignore(this);
    }

    public static PosWaitOverlay Show(Control owner, string message)
    {
        var form = owner.FindForm() ?? owner as Form;
        // Example: an owner client area at screen (100,50) sized 1000x600 gives a card at x = 100
        // + (1000-520)/2 = 340 and y = 50 + (600-150)/2 = 275.
        var area = owner.IsHandleCreated && owner.Visible ? owner.RectangleToScreen(owner.ClientRectangle) : Screen.FromControl(owner).WorkingArea;
        var width = Math.Min(CardWidth, area.Width);
        var overlay = new PosWaitOverlay(message, new Rectangle(area.X + (area.Width - width) / 2, area.Y + (area.Height - CardHeight) / 2, width, CardHeight));
        if (form is { Visible: true, IsDisposed: false })
        {
            // Copies the owner's TopMost so the overlay stays in the same z-order band as the
            // window it covers.
            overlay.TopMost = form.TopMost;
            overlay._restoreFocus = form;
            overlay.Show(form);
        }
        else overlay.Show();
        // O trabalho que se segue bloqueia a interface: deixa correr o ciclo de mensagens até ao primeiro desenho.
        for (var until = DateTime.UtcNow.AddMilliseconds(300); !overlay._painted && DateTime.UtcNow < until; Thread.Sleep(5))
            Application.DoEvents();
        return overlay;
    }

    public static T RunStartup<T>(Rectangle screenBounds, string message, Func<T> work)
    {
        // The work starts before the dialog exists and runs alongside it on a pool thread, so it
        // must not touch controls.
        var task = Task.Run(work);
        using (var overlay = new PosWaitOverlay(message, screenBounds))
        {
            // Cancels every close request, including Alt+F4, while the task is still running.
            overlay.FormClosing += (_, e) => e.Cancel = !task.IsCompleted;
            // Hooked on Shown so that BeginInvoke has a window handle. The continuation runs off
            // the UI thread and marshals Close back, which succeeds because the task is complete
            // by then. If the work has already finished, the continuation runs immediately.
            overlay.Shown += (_, _) => task.ContinueWith(_ => overlay.BeginInvoke(new Action(overlay.Close)));
            overlay.ShowDialog();
        }
        // The task has completed here; GetResult rethrows the work's own exception rather than an
        // AggregateException.
        return task.GetAwaiter().GetResult();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        _painted = true;
        e.Graphics.Clear(_palette.Background);
        var width = Math.Min(CardWidth, ClientSize.Width);
        // Recomputed from ClientSize so the card stays centred at any overlay size, such as the
        // full-screen bounds passed to RunStartup.
        var card = new Rectangle((ClientSize.Width - width) / 2, (ClientSize.Height - CardHeight) / 2, width, CardHeight);
        using (var surface = new SolidBrush(_palette.Surface)) e.Graphics.FillRectangle(surface, card);
        using (var border = new Pen(_palette.Border)) e.Graphics.DrawRectangle(border, card.X, card.Y, card.Width - 1, card.Height - 1);
        // Six-pixel brand-coloured stripe along the card's left edge.
        using (var accent = new SolidBrush(_palette.Brand)) e.Graphics.FillRectangle(accent, card.X, card.Y, 6, card.Height);
        using var title = new Font(AppTypography.FamilySemibold, 13F);
        using var caption = new Font("Segoe UI", 10F);
        TextRenderer.DrawText(e.Graphics, _message, title, new Rectangle(card.X + 28, card.Y + 22, card.Width - 48, 72), _palette.TextPrimary,
            TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, "Aguarde, por favor.", caption, new Rectangle(card.X + 28, card.Y + 100, card.Width - 48, 28), _palette.TextSecondary,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        // The field is cleared before disposing so that a repeated Dispose call cannot reactivate
        // the form. The owner is activated only after the overlay's own window is gone.
        var owner = _restoreFocus;
        _restoreFocus = null;
        base.Dispose(disposing);
        if (disposing && owner is { IsDisposed: false, Visible: true }) owner.Activate();
    }
}
