/*
 * Styles the three account action buttons of the cart. Create builds a surface-coloured button
 * through Theme and passes it to Theme.Ignore. Apply repaints send, close and options, with the
 * send button's look and description depending on how many lines are pending. Paint reads each
 * button's Enabled state at the moment it runs, so Apply has to be called again after that state
 * changes for the disabled look to update.
 */
namespace Zenvitor.PosGourmet.WinForms;

internal static class CartActionVisuals
{
    internal static Button Create(string text, int height)
    {
        var button = Theme.Button(text, Theme.Surface, height);
        Theme.Ignore(button);
        return button;
    }

    internal static void Apply(Button send, Button close, Button options, int pendingLines)
    {
        // Pending lines take the brand colour; without them the button
        // stays in the normal surface.
        Paint(send, pendingLines > 0 ? Theme.Brand : Theme.Surface, pendingLines > 0 ? Color.White : Theme.Text,
            pendingLines > 0 ? Theme.Brand : Theme.Border, pendingLines > 0 ? 2 : 1);
        // The description tells screen-reader users what send will do: send the pending lines, or
        // print an account query when there are none.
        send.AccessibleDescription = pendingLines > 0
            ? $"{pendingLines} linha(s) por enviar. Enviar pedido."
            : "Sem itens por enviar. Imprimir consulta da conta.";
        Paint(close, Color.FromArgb(24, 115, 61), Color.White, Color.FromArgb(24, 115, 61), 2);
        close.AccessibleDescription = "Abrir o pagamento e fecho da conta.";

        // The options border uses a fixed colour in the dark theme and the brand colour otherwise.
        Paint(options, Theme.Selection, Theme.Text, Theme.IsDark ? Color.FromArgb(255, 107, 150) : Theme.Brand, 2);
        options.AccessibleName = "Opções da conta";
    }

    private static void Paint(Button button, Color background, Color foreground, Color border, int borderWidth)
    {
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        // A disabled button ignores the given colours and uses the muted palette with a 1-pixel
        // border.
        button.BackColor = button.Enabled ? background : Theme.BackgroundAlt;
        button.ForeColor = button.Enabled ? foreground : Theme.Muted;
        button.FlatAppearance.BorderSize = button.Enabled ? borderWidth : 1;
        button.FlatAppearance.BorderColor = button.Enabled ? border : Theme.Border;
        // A stable hover/press treatment that follows the selected palette.
        button.FlatAppearance.MouseOverBackColor = background == Theme.Surface || background == Theme.Selection
            ? Theme.Selection : ControlPaint.Light(background, 0.08f);
        button.FlatAppearance.MouseDownBackColor = background == Theme.Surface || background == Theme.Selection
            ? Theme.Selection : ControlPaint.Dark(background, 0.08f);
        // Invalidate queues a repaint so the new colours show at once.
        button.Invalidate();
    }
}
