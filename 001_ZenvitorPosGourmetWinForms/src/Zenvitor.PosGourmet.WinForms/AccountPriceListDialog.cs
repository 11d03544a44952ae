/*
 * Lets an operator choose a price list for one open account and apply it to that account. Once the
 * form is shown, LoadLists reads the lists for the user's profile and preselects one. Every change
 * of selection re-renders the details text. Apply asks for confirmation when lines have already
 * been sent, then reads the base gross prices of the chosen list and hands them to the service,
 * which updates the account. It then sets Changed and closes with OK. Loading and applying both
 * run through Execute, which shows a wait overlay and turns any exception into a logged warning
 * box.
 */
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class AccountPriceListDialog : Form
{
    private readonly PosService _service;
    private readonly AccessErpPriceListManager _manager;
    private readonly Core.Domain.Account _account;
    private readonly ErpUserSession _user;
    /// <summary>
    /// The dialog passes this straight to ApplyPriceList and never checks it itself.
    /// </summary>
    private readonly bool _supervisorAuthorized;
    private readonly PriceListPicker _lists = new();
    private readonly Label _details = Theme.Label("", 10, color: Theme.Muted);

    public AccountPriceListDialog(PosService service, AccessErpPriceListManager manager,
        Core.Domain.Account account, ErpUserSession user, bool supervisorAuthorized = false)
    {
        _service = service;
        _manager = manager;
        _account = account;
        _user = user;
        _supervisorAuthorized = supervisorAuthorized;
        Text = "Lista de preços da conta";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(700, 460, 24);
        MinimumSize = new Size(640, 430);
        BackColor = Theme.Background;
        KeyPreview = true;
        BuildLayout();
        PosFormVisualSystem.Apply(this);
        // Lists are read only after the form is displayed, not in the constructor, so a read
        // failure is reported by Execute over a visible dialog.
        Shown += (_, _) => LoadLists();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    /// <summary>
    /// This becomes true only after ApplyPriceList returns without throwing, so a failed apply
    /// leaves it false.
    /// </summary>
    public bool Changed { get; private set; }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        header.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "LISTA DE PREÇOS DA CONTA",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 16, FontStyle.Bold)
        });
        var close = Theme.Button("FECHAR", Theme.Red, 48);
        close.Dock = DockStyle.Right;
        close.Width = 112;
        close.Click += (_, _) => Close();
        header.Controls.Add(close);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28, 24, 28, 18),
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Theme.Surface
        };
        // The rows hold the account summary, the picker, the details text (which takes all
        // leftover height) and the apply button.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));

        // Removed lines are left out of the count; account number 7 shows as "Conta #0007".
        var account = Theme.Label($"Conta #{_account.Number:0000}  •  {_account.Lines.Count(x => !x.IsRemoved):N0} linha(s)",
            14, FontStyle.Bold);
        account.Dock = DockStyle.Fill;
        account.AutoSize = false;
        account.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(account, 0, 0);
        layout.Controls.Add(Labeled("Lista / armazém de preços", _lists), 0, 1);
        _details.Dock = DockStyle.Fill;
        _details.AutoSize = false;
        _details.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(_details, 0, 2);

        var apply = Theme.Button("APLICAR À CONTA", Theme.Orange, 54);
        apply.Dock = DockStyle.Fill;
        apply.Margin = new Padding(0, 4, 0, 4);
        apply.Click += (_, _) => Apply();
        layout.Controls.Add(apply, 0, 3);

        // This keeps the details text in step with whatever the picker currently selects.
        _lists.SelectedItemChanged += (_, _) => RenderDetails();
        Controls.Add(layout);
        Controls.Add(header);
    }

    private void LoadLists()
    {
        Execute(() =>
        {
            var lists = _manager.ReadPriceLists(_user.ProfileId).ToList();
            // The fallback order is the account's own list, then the list flagged as the current
            // warehouse, then the first list. With no lists at all, current is null and
            // RenderDetails shows the no-lists message.
            var current = lists.FirstOrDefault(x => x.Id == _account.PriceListId)
                ?? lists.FirstOrDefault(x => x.IsCurrentWarehouse) ?? lists.FirstOrDefault();
            _lists.SetItems(lists, current);
            RenderDetails();
        });
    }

    private void RenderDetails()
    {
        var selected = _lists.SelectedItem;
        if (selected is null)
        {
            _details.Text = "Não existem listas disponíveis.";
            return;
        }

        // Sent lines are counted only when they are not removed. The same condition in Apply
        // decides whether confirmation is asked.
        var sent = _account.Lines.Count(x => x.IsSent && !x.IsRemoved);
        _details.Text = $"{selected.ProductPriceCount:N0} artigo(s) com preço  •  origem #{selected.PriceSourceId}\n" +
                        (sent > 0
                            ? $"A conta possui {sent:N0} linha(s) enviada(s); o preço financeiro também será actualizado, sem reenviar comandas."
                            : "As linhas actuais e os próximos artigos desta conta usarão esta lista.") +
                        "\nO armazém de stock permanece inalterado.";
    }

    private void Apply()
    {
        var selected = _lists.SelectedItem;
        if (selected is null) return;
        // Confirmation is asked only when at least one sent, non-removed line exists. Any answer
        // other than Yes returns without touching the account.
        if (_account.Lines.Any(x => x.IsSent && !x.IsRemoved) &&
            PosMessageBox.Show(this,
                "Existem linhas já enviadas. Aplicar os preços da lista a essas linhas sem reenviar comandas?",
                "Lista de preços", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        Execute(() =>
        {
            // The prices are read inside Execute, so a read failure shows as a warning and nothing
            // is applied.
            var prices = _manager.ReadBaseGrossPrices(selected.Id, _user.ProfileId);
            // updated is the line count the service returns and is only shown to the operator.
            var updated = _service.ApplyPriceList(_account.Id, selected.Id, selected.Name, prices, _supervisorAuthorized);
            Changed = true;
            PosMessageBox.Show(this,
                $"Lista «{selected.Name}» aplicada.\n\n{updated:N0} linha(s) actualizada(s); próximos artigos usarão a mesma lista.",
                "Lista de preços", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        });
    }

    /// <summary>
    /// After a failure the dialog stays open, so the operator can retry or pick another list.
    /// </summary>
    private void Execute(Action action)
    {
        try
        {
            // The using declaration disposes the overlay when the try block ends, before the catch
            // shows its message box.
            using var wait = PosWaitOverlay.Show(this, "A aplicar a lista de preços…");
            UseWaitCursor = true;
            action();
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Lista de preços da conta");
            PosMessageBox.Show(this, exception.Message, "Lista de preços", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The wait cursor is reset on success and on failure alike.
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// The title sits in a fixed 24-pixel row and the wrapped control fills the rest of the height.
    /// </summary>
    private static Control Labeled(string title, Control control)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var label = Theme.Label(title, 9, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Fill;
        label.AutoSize = false;
        control.Margin = new Padding(0, 0, 0, 2);
        panel.Controls.Add(label, 0, 0);
        panel.Controls.Add(control, 0, 1);
        return panel;
    }
}
