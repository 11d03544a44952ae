/*
 * Shows a borderless modal prompt for a dining table that the ERP reports as having open bills,
 * with the table's room name and table name above a column of choices. Each button stores its
 * choice in Action and sets DialogResult, which closes the dialog when it is shown modally, so the
 * caller reads Action afterwards. Only Notify and Ignore can be clicked, because Interchange is
 * built disabled.
 */
namespace Zenvitor.PosGourmet.WinForms;

internal sealed class ErpTableConflictDialog : Form
{
    public ErpTableConflictAction Action { get; private set; }

    public ErpTableConflictDialog(Zenvitor.PosGourmet.Core.Domain.DiningTable table)
    {
        Text = "Mesa bloqueada no ERP";
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(700, 530); BackColor = Theme.Background; Font = new Font("Segoe UI", 11f);

        var title = Theme.Label("Mesa com conta ativa no Zenvitor ERP", 12f, FontStyle.Bold, Theme.Text);
        title.Dock = DockStyle.Top; title.AutoSize = false; title.Height = 56; title.TextAlign = ContentAlignment.MiddleCenter;

        var name = Theme.Label(table.RoomName, 11f, FontStyle.Regular, Theme.Muted);
        name.Dock = DockStyle.Top; name.AutoSize = false; name.Height = 36; name.TextAlign = ContentAlignment.MiddleCenter;

        var text = Theme.Label(table.Name + "\n\nEsta mesa está marcada com contas em aberto no ERP.\nIgnorar permite trabalhar numa conta local separada.\nAs contas e valores do ERP mantêm-se no ERP.\nNotificar mostra o aviso neste posto; não envia mensagens.", 11f, FontStyle.Regular, Theme.Text);
        text.Dock = DockStyle.Top; text.AutoSize = false; text.Height = 160; text.TextAlign = ContentAlignment.TopCenter;

        // The Fill panel takes whatever height is left below the three top-docked labels and above
        // the bottom-docked close button, and AutoScroll keeps the buttons reachable when they do
        // not fit.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22, 12, 22, 12) };
        actions.AutoScroll = true;
        actions.BackColor = Theme.Background;
        var interchange = Theme.Button("INTERCAMBIAR — INDISPONÍVEL", Theme.Green, 56);
        // Because the button is disabled, its handler cannot run from a click, so Interchange is
        // never chosen from this dialog.
        interchange.Enabled = false;
        interchange.Width = 520;
        interchange.Click += (_, _) => { Action = ErpTableConflictAction.Interchange; DialogResult = DialogResult.OK; };
        var notify = Theme.Button("NOTIFICAR NESTE POSTO", Theme.Orange, 56);
        notify.Width = 520;
        notify.Click += (_, _) => { Action = ErpTableConflictAction.Notify; DialogResult = DialogResult.OK; };
        var ignore = Theme.Button("IGNORAR", Theme.Blue, 56);
        ignore.Width = 520;
        ignore.Click += (_, _) => { Action = ErpTableConflictAction.Ignore; DialogResult = DialogResult.OK; };
        var close = Theme.Button("FECHAR", Theme.Red, 46);
        close.Width = 140;
        close.Dock = DockStyle.Bottom;
        close.Click += (_, _) => { Action = ErpTableConflictAction.Cancel; DialogResult = DialogResult.Cancel; };
        actions.Controls.Add(interchange); actions.Controls.Add(notify); actions.Controls.Add(ignore);
        Controls.Add(actions); Controls.Add(close);
        // Top-docked controls stack in reverse order of addition, so adding the title last puts it
        // at the very top, with the room name and the text below it.
        Controls.Add(text); Controls.Add(name); Controls.Add(title);
        // Enter picks Notify, and Escape clicks the close button, so Action is set to Cancel
        // instead of keeping its default value.
        AcceptButton = notify; CancelButton = close;
        TopMost = true;
    }
}
