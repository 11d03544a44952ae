/*
 * Shows an online order slot's public URL as a scannable QR code in a borderless dialog and offers
 * to print it or send it by WhatsApp. The wording changes with the slot channel: MobilePos and
 * MinimalPos are employee access, and any other channel is a customer ordering QR. The QR bitmap
 * is built once in the constructor from the slot URL and released when the form is disposed.
 * Printing goes to OnlineQrTicketPrinter, and sending builds its text with BuildWhatsAppMessage
 * before opening a send dialog, which happens only when a WhatsApp service was supplied.
 */
using QRCoder;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

sealed class OnlineQrDisplayDialog : Form
{
    /// <summary>
    /// The slot supplies the URL, channel, operator, shift and token shown here, and Print and
    /// SendWhatsApp use it again later.
    /// </summary>
    private readonly OnlineOrderSlot _slot;
    private readonly ErpPosSettings _settings;
    /// <summary>
    /// Optional: when it is null the send button is disabled and SendWhatsApp returns without doing
    /// anything.
    /// </summary>
    private readonly ZenvitorWhatsAppService? _whatsAppService;
    /// <summary>
    /// Kept as a field so Dispose can release the generated bitmap that the PictureBox holds.
    /// </summary>
    private readonly PictureBox _qr;
    // Reutiliza um payload já validado; não reserva outro token.
    public OnlineQrDisplayDialog(OnlineOrderSlot slot, ErpPosSettings settings, ZenvitorWhatsAppService? whatsAppService = null)
    {
        _slot = slot;
        _settings = settings;
        _whatsAppService = whatsAppService;
        // MobilePos and MinimalPos count as employee access, and minimal then picks the "POS MINI"
        // wording over "POS MÓVEL".
        var mobile = slot.Channel is OnlineOrderChannel.MobilePos or OnlineOrderChannel.MinimalPos;
        var minimal = slot.Channel == OnlineOrderChannel.MinimalPos;
        Text = mobile ? "Link do empregado" : "QR do cliente";
        AccessibleName = Text;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = new System.Drawing.Size(780, 710);
        MinimumSize = new System.Drawing.Size(640, 600);
        BackColor = Theme.Background; ForeColor = Theme.Text; Font = new System.Drawing.Font("Segoe UI", 10);
        // KeyPreview lets the form-level KeyDown handler see Escape even while a child control has
        // focus.
        KeyPreview = true;
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(24, 0, 0, 0) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = mobile ? (minimal ? "LINK EMPREGADO  •  POS MINI" : "QR EMPREGADO  •  POS MÓVEL") : "QR CLIENTE  •  PEDIDOS ONLINE", TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = new("Segoe UI Semibold", 16), ForeColor = System.Drawing.Color.White });
        var close = Theme.Button("×", Theme.Red, 72); close.Dock = DockStyle.Right; close.Width = 76; close.Font = new("Segoe UI", 20, System.Drawing.FontStyle.Bold);
        close.AccessibleName = "Fechar QR"; close.Click += (_, _) => Close(); header.Controls.Add(close);
        // Four rows: a fixed 58px instruction, the QR taking all remaining height, 92px of details
        // and 74px of buttons.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(28, 14, 28, 18), BackColor = Theme.Background };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        var instruction = Theme.Label(mobile ? "LEIA ESTE QR NO DISPOSITIVO QUE SERÁ USADO PELO EMPREGADO" : "APRESENTE ESTE ECRÃ AO CLIENTE PARA LER O QR", 11.5f, System.Drawing.FontStyle.Bold, color: Theme.Text);
        instruction.Dock = DockStyle.Fill; instruction.AutoSize = false; instruction.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        var qrFrame = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(72, 6, 72, 6) };
        // Zoom keeps the QR square at any window size, and the URL is exposed to screen readers as
        // the description.
        _qr = new PictureBox { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, SizeMode = PictureBoxSizeMode.Zoom, Image = CreateQrImage(slot.PublicUrl), AccessibleRole = AccessibleRole.Graphic, AccessibleName = mobile ? "Código QR do empregado" : "Código QR do cliente", AccessibleDescription = slot.PublicUrl };
        qrFrame.Controls.Add(_qr);
        // UID da instalação desambigua slots com o mesmo número em bases distintas.
        var installation = string.IsNullOrWhiteSpace(slot.CompanyUid) ? slot.CompanyId : slot.CompanyUid;
        var details = Theme.Label(string.Empty, 10, color: Theme.Muted);
        details.Dock = DockStyle.Fill;
        details.AutoSize = false;
        details.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // The employee text names the operator, and the customer text says the code only works
        // during the shift. Both end with installation/token so a slot can be identified by hand.
        details.Text = mobile
            ? $"EMPREGADO: {slot.OperatorName}\nTURNO {slot.ShiftId}  •  CÓDIGO {installation}/{slot.Token}"
            : $"VÁLIDO APENAS DURANTE O TURNO {slot.ShiftId}\nCÓDIGO {installation}/{slot.Token}";
        details.AccessibleDescription = slot.PublicUrl;
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        // The percentages add up to 100, and the middle column is widest because it holds the
        // longer WhatsApp caption.
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
        var print = Theme.Button("&IMPRIMIR", Theme.Blue, 58);
        print.Dock = DockStyle.Fill; print.Margin = new Padding(0, 8, 6, 0);
        print.AccessibleName = "Imprimir QR";
        print.Click += (_, _) => Print();
        var send = Theme.Button("ENVIAR &WHATSAPP", Theme.Green, 58);
        send.Dock = DockStyle.Fill; send.Margin = new Padding(6, 8, 6, 0);
        send.AccessibleName = "Enviar QR por WhatsApp";
        send.Enabled = _whatsAppService is not null;
        send.Click += (_, _) => SendWhatsApp();
        var closeAction = Theme.Button("&FECHAR", Theme.Red, 58);
        closeAction.Dock = DockStyle.Fill; closeAction.Margin = new Padding(6, 8, 0, 0);
        closeAction.AccessibleName = "Fechar QR";
        closeAction.Click += (_, _) => Close();
        actions.Controls.Add(print, 0, 0);
        actions.Controls.Add(send, 1, 0);
        actions.Controls.Add(closeAction, 2, 0);
        panel.Controls.Add(instruction, 0, 0);
        panel.Controls.Add(qrFrame, 0, 1);
        panel.Controls.Add(details, 0, 2);
        panel.Controls.Add(actions, 0, 3);
        // WinForms docks the last-added control first, so the header claims the top strip and the
        // Fill panel takes what remains.
        Controls.Add(panel); Controls.Add(header);
        PosFormVisualSystem.Apply(this);
        // Enter prints and Escape closes, and the KeyDown handler also closes on Escape.
        AcceptButton = print; CancelButton = closeAction;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }
    /// <summary>
    /// Builds the plain-text WhatsApp message, with the company name (trimmed) or a fixed product
    /// name when it is blank. For a MinimalPos slot the second line reads "Acesso POS Mini — " plus
    /// the operator name, and for customer channels it reads "Pedidos online".
    /// </summary>
    internal static string BuildWhatsAppMessage(OnlineOrderSlot slot, ErpPosSettings settings)
    {
        var name = string.IsNullOrWhiteSpace(settings.CompanyName) ? "Zenvitor POS Gourmet" : settings.CompanyName.Trim();
        var simplified = slot.Channel is OnlineOrderChannel.MobilePos or OnlineOrderChannel.MinimalPos;
        var minimal = slot.Channel == OnlineOrderChannel.MinimalPos;
        var message = new System.Text.StringBuilder()
            .AppendLine(name)
            .AppendLine(simplified ? (minimal ? "Acesso POS Mini" : "Acesso POS móvel") + " — " + slot.OperatorName : "Pedidos online")
            .AppendLine()
            .AppendLine(simplified ? (minimal ? "Abra a venda POS Mini:" : "Abra o POS móvel:") : "Abra o menu e faça o seu pedido:")
            .AppendLine(slot.PublicUrl)
            .AppendLine()
            .AppendLine($"Turno: {slot.ShiftId}");
        // Uses Append rather than AppendLine so the message ends without a trailing newline.
        message.Append(simplified
            ? "Este acesso é pessoal e termina quando o turno for fechado. Não o partilhe."
            : "Este acesso termina quando o turno for fechado.");
        return message.ToString();
    }

    /// <summary>
    /// Only the generated image is disposed here, and base.Dispose handles the child controls.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _qr.Image?.Dispose(); base.Dispose(disposing); }
    private void Print()
    {
        // The success notice appears only if Print returns without throwing. Any exception shows
        // its message as a warning and the dialog stays open.
        try { OnlineQrTicketPrinter.Print(_slot, _settings); PosMessageBox.Show(this, "QR enviado para a impressora.", "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception ex) { PosMessageBox.Show(this, ex.Message, "Impressão do QR", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    private void SendWhatsApp()
    {
        if (_whatsAppService is null) return;
        // The using releases the send dialog once ModalMask.ShowDialog returns, and the title
        // follows the same channel rule as the constructor.
        using var dialog = new WhatsAppSendDialog(
            _whatsAppService,
            _slot.Channel is OnlineOrderChannel.MobilePos or OnlineOrderChannel.MinimalPos ? "Enviar link do empregado" : "Enviar QR do cliente",
            BuildWhatsAppMessage(_slot, _settings));
        ModalMask.ShowDialog(dialog, this);
    }
    /// <summary>
    /// Encodes the payload with error-correction level M at 12 pixels per module with quiet zones.
    /// The result is copied into a new Bitmap because an Image from FromStream needs its stream
    /// kept open, and the copy lets the stream and the temporary image be disposed.
    /// </summary>
    private static System.Drawing.Image CreateQrImage(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var bytes = new PngByteQRCode(data).GetGraphic(12, drawQuietZones: true);
        using var stream = new MemoryStream(bytes);
        using var image = System.Drawing.Image.FromStream(stream);
        return new System.Drawing.Bitmap(image);
    }
}
