/*
 * Borderless modal dialog where the user reviews or edits a phone number and a message, and the
 * dialog then awaits a send through the service. The constructor fills the two text boxes and
 * wires the key, closing and focus handlers, and BuildLayout builds the header, the body and the
 * action bar. The send button runs SendAsync, which validates the input first. While a request is
 * in flight it sets the _sending flag, which the Escape and FormClosing handlers read to keep the
 * form open. The cancellation source is cancelled and disposed once the form has closed.
 */
using System.Threading;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Revê o número e o texto de uma mensagem e envia-a pelo serviço de WhatsApp da empresa.</summary>
internal sealed class WhatsAppSendDialog : Form
{
    private readonly ZenvitorWhatsAppService _service;
    /// <summary>
    /// Its token goes to the service send call; FormClosed cancels and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly TextBox _phone = new();
    private readonly TextBox _message = new();
    private readonly Button _send = Theme.Button("ENVIAR WHATSAPP", Theme.Green, 52);
    /// <summary>
    /// True from successful validation until the send ends. The Escape and FormClosing handlers
    /// read it to keep the dialog open, and SendAsync reads it to ignore a second click.
    /// </summary>
    private bool _sending;

    public WhatsAppSendDialog(ZenvitorWhatsAppService service, string title, string message, string phone = "")
    {
        _service = service;
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10F);
        Size = ResponsiveLayout.DialogSize(760, 640);
        KeyPreview = true;
        // A null phone becomes empty, which later makes Shown focus the phone box instead of the
        // send button.
        _phone.Text = phone?.Trim() ?? string.Empty;
        // "\r\n" first becomes "\n", so the second Replace cannot double it, and then every "\n"
        // becomes Environment.NewLine for the multiline box. For example "a\r\nb\nc" ends up with
        // a platform newline between each letter.
        _message.Text = (message ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        BuildLayout(title);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && !_sending) Close(); };
        // Cancels every close attempt while a send is running, including those from the header and
        // Cancel buttons.
        FormClosing += (_, e) => { if (_sending) e.Cancel = true; };
        FormClosed += (_, _) => { _cancellation.Cancel(); _cancellation.Dispose(); };
        // Focuses the empty phone box when no number was supplied, otherwise the send button.
        Shown += (_, _) => (_phone.Text.Length == 0 ? (Control)_phone : _send).Focus();
    }

    private void BuildLayout(string title)
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Theme.Navy, Padding = new(22, 10, 16, 10) };
        var caption = Theme.Label(title.ToUpperInvariant(), 15F, FontStyle.Bold, Color.White);
        caption.Dock = DockStyle.Fill; caption.AutoSize = false; caption.TextAlign = ContentAlignment.MiddleLeft; caption.AutoEllipsis = true;
        var close = Theme.Button("FECHAR", Theme.Red, 50);
        close.Dock = DockStyle.Right; close.Width = 112; close.Click += (_, _) => Close();
        header.Controls.Add(caption); header.Controls.Add(close);

        // Row 0 gets a fixed 78 px for the phone caption and box; row 1 takes all remaining height
        // for the message.
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new(24, 16, 24, 8) };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _phone.Font = new Font("Segoe UI", 13F);
        body.Controls.Add(Labeled("TELEFONE / WHATSAPP (COM INDICATIVO, EX.: +244 9XX XXX XXX)", _phone), 0, 0);
        _message.Multiline = true; _message.ScrollBars = ScrollBars.Vertical; _message.AcceptsReturn = true; _message.WordWrap = true;
        _message.Font = new Font("Consolas", 10F);
        body.Controls.Add(Labeled("MENSAGEM", _message), 0, 1);

        var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 82, ColumnCount = 2, Padding = new(22, 12, 22, 12), BackColor = Theme.Surface };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
        var cancel = Theme.Button("CANCELAR", Theme.Red, 52);
        cancel.Dock = DockStyle.Fill; cancel.Margin = new(4); cancel.Click += (_, _) => Close();
        _send.Dock = DockStyle.Fill; _send.Margin = new(4); _send.Click += async (_, _) => await SendAsync();
        actions.Controls.Add(cancel, 0, 0); actions.Controls.Add(_send, 1, 0);

        // Docking follows reverse order of addition: the header is docked first at the top, then
        // the action bar at the bottom, and the body fills what is left.
        Controls.Add(body); Controls.Add(actions); Controls.Add(header);
    }

    private async Task SendAsync()
    {
        // Ignores a second click while a send is in progress.
        if (_sending) return;
        string to;
        try
        {
            // Validation runs before any state changes. The returned value is used only in the
            // confirmation text, while the service receives the raw box contents.
            to = ZenvitorWhatsAppService.ValidateRequest(_phone.Text, _message.Text);
        }
        catch (InvalidOperationException exception)
        {
            // Invalid input only shows a warning; the flag is never set and the dialog stays open.
            PosMessageBox.Show(this, exception.Message, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _sending = true;
        _send.Enabled = false;
        UseWaitCursor = true;
        try
        {
            string messageId;
            using (PosWaitOverlay.Show(this, "A enviar a mensagem por WhatsApp…"))
                messageId = await _service.SendAsync(_phone.Text, _message.Text, _cancellation.Token);
            // Cleared before the confirmation and Close, so the FormClosing handler lets the
            // dialog close.
            _sending = false;
            // A blank message id adds nothing; otherwise a new line with the reference is
            // appended.
            var reference = string.IsNullOrWhiteSpace(messageId) ? string.Empty : "\nReferência: " + messageId;
            PosMessageBox.Show(this, $"Mensagem enviada para {to}.{reference}", "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any other failure, including a cancellation the dialog did not request, is shown as
            // a warning and the dialog stays open for another try.
            PosMessageBox.Show(this, exception.Message, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _sending = false;
            // After Close the form may already be disposed, so the button and cursor are only
            // restored while it still exists.
            if (!IsDisposed) { _send.Enabled = true; UseWaitCursor = false; }
        }
    }

    /// <summary>
    /// The control is added with Fill before the label with Top, so the label docks first and the
    /// control fills the space below it.
    /// </summary>
    private static Panel Labeled(string caption, Control control)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new(0, 4, 0, 4) };
        var label = Theme.Label(caption, 8.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Top; label.Height = 22; label.AutoSize = false;
        control.Dock = DockStyle.Fill;
        panel.Controls.Add(control); panel.Controls.Add(label);
        return panel;
    }
}
