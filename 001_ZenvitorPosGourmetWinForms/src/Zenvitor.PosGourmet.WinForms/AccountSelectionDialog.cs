/*
 * Shows one large button for each account of a table and records the one the operator taps. Each
 * button shows the account number, shift and zone, and a label docked at its right edge shows the
 * total. Clicking either the button or the label stores the account and sets DialogResult to OK,
 * which closes the modal dialog.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class AccountSelectionDialog : Form
{
    /// <summary>
    /// This stays null if the dialog is closed without clicking an account.
    /// </summary>
    public Account? SelectedAccount { get; private set; }

    public AccountSelectionDialog(IReadOnlyList<Account> accounts)
    {
        Text = "Contas da mesa";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 420);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10);

        var title = Theme.Label("Seleccione uma conta", 17, FontStyle.Bold);
        title.Dock = DockStyle.Top;
        title.Height = 70;
        title.AutoSize = false;
        title.Padding = new Padding(22, 20, 0, 0);

        var list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(18)
        };

        foreach (var account in accounts)
        {
            // A blank or whitespace zone name is replaced by a fixed "unidentified zone" text.
            var zone = string.IsNullOrWhiteSpace(account.CashRegisterTypeName)
                ? "Zona não identificada"
                : account.CashRegisterTypeName;
            // A ShiftId of 0 or less reads as unidentified, while ShiftId 3 gives "Turno 3".
            var shift = account.ShiftId > 0 ? $"Turno {account.ShiftId}" : "Turno não identificado";
            var amount = $"{account.Total:N2} Kz";
            var button = Theme.Button($"CONTA #{account.Number:0000}\n{shift} · {zone}",
                Theme.NavySoft, 82);
            // The amount is included here because it appears only in the child label, not in the
            // button text.
            button.AccessibleName = $"Conta {account.Number}, {shift}, {zone}, {amount}";
            button.Width = 460;
            button.TextAlign = ContentAlignment.MiddleLeft;
            // The 155-pixel right padding keeps the button text clear of the 145-pixel total label
            // drawn over that edge.
            button.Padding = new Padding(14, 0, 155, 0);

            var total = new Label
            {
                Dock = DockStyle.Right,
                Width = 145,
                Text = amount,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 12, 0),
                BackColor = Theme.NavySoft,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10),
                Cursor = Cursors.Hand
            };
            button.Click += (_, _) => { SelectedAccount = account; DialogResult = DialogResult.OK; };
            // The label covers part of the button, so it needs its own handler; without it, clicks
            // on the total would select nothing.
            total.Click += (_, _) => { SelectedAccount = account; DialogResult = DialogResult.OK; };
            button.Controls.Add(total);
            list.Controls.Add(button);
        }

        // The fill panel is added before the top-docked title, so the title takes its 70 pixels
        // first and the list fills what remains.
        Controls.Add(list);
        Controls.Add(title);
    }
}
