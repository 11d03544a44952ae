/*
 * Shows a full-screen editor that stages item moves between two restaurant accounts and commits
 * them with one service call. The left account comes from the constructor; the right is either an
 * existing account or a new split account. Account lines are copied into two in-memory
 * TransferItem lists. The move and merge buttons shift quantities between those lists, and Render
 * rebuilds both list views and totals from them. Confirm then turns every item sitting opposite
 * its origin into a move and sends those moves, with the table choices and the UpdatedAt values
 * captured at selection, to ApplyAccountTransfer.
 */
namespace Zenvitor.PosGourmet.WinForms;

using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Core.Services;
sealed class AccountOperationsForm : Form
{
    private readonly PosService _service;
    private readonly string _operatorName;
    private readonly ErpUserSession _user;
    /// <summary>
    /// When null, the print-log choice is not read or saved and the log printer gets default
    /// settings.
    /// </summary>
    private readonly AccessErpPosSettingsManager? _settingsManager;
    /// <summary>
    /// When null, the price-list button is hidden and ChangePriceList does nothing.
    /// </summary>
    private readonly AccessErpPriceListManager? _priceListManager;
    /// <summary>
    /// Passed to both account searches and to table lookups; defaults to Unrestricted when the
    /// caller gives none.
    /// </summary>
    private readonly AccountVisibilityScope _visibilityScope;
    private readonly Button _priceList = Theme.Button("LISTA DE PREÇOS", Theme.Orange, 52);
    /// <summary>
    /// Text is set by RenderHeaders and shows the table, account number and customer.
    /// </summary>
    private readonly Button _leftAccount = Theme.Button(string.Empty, Theme.NavySoft, 66);
    private readonly Button _rightAccount = Theme.Button(string.Empty, Theme.NavySoft, 66);
    private readonly Button _leftTable = Theme.Button("MESA", Theme.Blue, 66);
    private readonly Button _rightTable = Theme.Button("MESA", Theme.Blue, 66);
    private readonly ListView _leftList = CreateList();
    private readonly ListView _rightList = CreateList();
    private readonly Label _leftTotal = TotalLabel();
    private readonly Label _rightTotal = TotalLabel();
    private readonly CheckBox _printLog = new CheckBox
    {
        Text = "IMPRIMIR LOG COMPACTO",
        AutoSize = true,
        ForeColor = Theme.Text,
        Font = new Font("Segoe UI Semibold", 10F)
    };
    /// <summary>
    /// Working copies of the two sides; each item keeps the account it came from, so Confirm and
    /// HasStagedChanges can tell moved items from items still at home.
    /// </summary>
    private readonly List<TransferItem> _leftItems = new();
    private readonly List<TransferItem> _rightItems = new();
    private Account _left;
    private Account? _right;
    /// <summary>
    /// Captured whenever a side is (re)selected and sent as the expected update time, so the
    /// request carries the account state the staged moves were built on.
    /// </summary>
    private DateTime _leftExpectedAt;
    private DateTime? _rightExpectedAt;
    /// <summary>
    /// Staged table choices; for a new split account the right value starts as the left account's
    /// table.
    /// </summary>
    private int? _leftTableId;
    private int? _rightTableId;

    /// <summary>
    /// Set only when ApplyAccountTransfer returns without throwing; the form then closes with
    /// DialogResult.OK.
    /// </summary>
    public AccountTransferResult? Result { get; private set; }

    public AccountOperationsForm(
        PosService service,
        Account initialAccount,
        ErpUserSession user,
        AccessErpPosSettingsManager? settingsManager = null,
        AccessErpPriceListManager? priceListManager = null,
        AccountVisibilityScope? visibilityScope = null)
    {
        _service = service;
        _user = user;
        _operatorName = user.DisplayName;
        _settingsManager = settingsManager;
        _priceListManager = priceListManager;
        _visibilityScope = visibilityScope ?? AccountVisibilityScope.Unrestricted;
        _left = initialAccount;
        Text = "Opções da conta";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Normal;
        // Falls back to a 1366x768 area when no primary screen is reported.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        BuildLayout();
        BindEvents();
        // Level 0 users always print the log and cannot untick it. Other users get the saved
        // setting, and a missing manager counts as on: a null result is not false, so the box
        // starts checked.
        _printLog.Checked = _user.Level == 0 || _settingsManager?.ReadPrintAccountOperationLog() != false;
        _printLog.Enabled = _user.Level > 0;
        // Attached after the initial Checked value is set, so construction itself never saves the
        // setting.
        _printLog.CheckedChanged += (_, _) =>
        {
            if (_user.Level > 0)
                _settingsManager?.SavePrintAccountOperationLog(_printLog.Checked);
        };
        // Left must be selected first because SelectNewRight copies the left account's table.
        SelectLeft(initialAccount);
        SelectNewRight();
        Render();
        // After showing, the form resizes to whichever screen it actually landed on.
        Shown += (_, _) => Bounds = Screen.FromControl(this).Bounds;
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new Padding(24, 12, 24, 12) };
        var title = Theme.Label("GESTÃO DA CONTA  •  DIVIDIR / TRANSFERIR / JUNTAR", 16F, FontStyle.Bold, Color.White);
        title.Dock = DockStyle.Fill;
        title.AutoSize = false;
        title.TextAlign = ContentAlignment.MiddleLeft;
        var subtitle = Theme.Label("Transferências só são gravadas ao confirmar", 9F, FontStyle.Regular, Color.FromArgb(200, 216, 232));
        subtitle.Dock = DockStyle.Right;
        subtitle.Width = 260;
        subtitle.AutoSize = false;
        subtitle.TextAlign = ContentAlignment.MiddleRight;
        _priceList.Dock = DockStyle.Right;
        _priceList.Width = 190;
        // Shown only when a price-list manager was supplied.
        _priceList.Visible = _priceListManager is not null;
        _priceList.Click += (_, _) => ChangePriceList();
        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        header.Controls.Add(_priceList);

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18, 14, 18, 10),
            ColumnCount = 3,
            BackColor = Theme.Background
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        // The centre column keeps a fixed width for the move buttons, and the two account panels
        // share the rest equally.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        body.Controls.Add(BuildCart(_leftAccount, _leftTable, _leftList, _leftTotal), 0, 0);
        body.Controls.Add(BuildTransferButtons(), 1, 0);
        body.Controls.Add(BuildCart(_rightAccount, _rightTable, _rightList, _rightTotal), 2, 0);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 82, BackColor = Theme.Surface, Padding = new Padding(20, 14, 20, 14) };
        _printLog.Location = new Point(22, 30);
        var cancel = Theme.Button("CANCELAR", Theme.Red, 54);
        cancel.Dock = DockStyle.Right;
        cancel.Width = 190;
        var confirm = Theme.Button("CONFIRMAR ALTERAÇÃO", Theme.Green, 54);
        confirm.Dock = DockStyle.Right;
        confirm.Width = 265;
        confirm.Margin = new Padding(10, 0, 0, 0);
        cancel.Click += (_, _) => CloseWithoutSaving();
        confirm.Click += (_, _) => Confirm();
        footer.Controls.Add(_printLog);
        footer.Controls.Add(cancel);
        footer.Controls.Add(confirm);

        // WinForms docks controls in reverse order of addition, so the header and footer claim
        // their edges before the body fills what remains.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
    }

    private static Control BuildCart(Button account, Button table, ListView list, Label total)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(10) };
        var top = new Panel { Dock = DockStyle.Top, Height = 70 };
        table.Dock = DockStyle.Right;
        table.Width = 100;
        table.Margin = Padding.Empty;
        account.Dock = DockStyle.Fill;
        account.TextAlign = ContentAlignment.MiddleLeft;
        account.Padding = new Padding(14, 0, 8, 0);
        account.Margin = Padding.Empty;
        // The right-docked table button is added after the fill button so that it is laid out
        // first and the account button fills what is left.
        top.Controls.Add(account);
        top.Controls.Add(table);
        total.Dock = DockStyle.Bottom;
        total.Height = 58;
        list.Dock = DockStyle.Fill;
        panel.Controls.Add(list);
        panel.Controls.Add(total);
        panel.Controls.Add(top);
        return panel;
    }

    private Control BuildTransferButtons()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            BackColor = Theme.Background
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        var moves = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(5, 45, 5, 0),
            BackColor = Theme.Background
        };
        // ITEM moves the whole quantity of the first selected row, +1 moves one unit of it, and
        // SELEC moves the whole quantity of every selected row.
        AddMove(moves, "ITEM  >", true, false, false);
        AddMove(moves, "+1  >", true, true, false);
        AddMove(moves, "SELEC.  >>", true, false, true);
        // An empty spacer separates the left-to-right buttons from the right-to-left ones.
        moves.Controls.Add(new Panel { Width = 126, Height = 22 });
        AddMove(moves, "<<  SELEC.", false, false, true);
        AddMove(moves, "<  +1", false, true, false);
        AddMove(moves, "<  ITEM", false, false, false);
        var merge = Theme.Button("JUNTAR", Theme.Orange, 58);
        merge.Dock = DockStyle.Fill;
        merge.Margin = new Padding(8, 0, 8, 0);
        merge.Click += (_, _) => StageMergeRightIntoLeft();
        panel.Controls.Add(moves, 0, 0);
        panel.Controls.Add(merge, 0, 1);
        return panel;
    }

    private void AddMove(FlowLayoutPanel panel, string text, bool leftToRight, bool oneUnit, bool allSelected)
    {
        // One-unit moves get a distinct colour.
        var button = Theme.Button(text, oneUnit ? Theme.Blue : Theme.NavySoft, 54);
        button.Width = 126;
        button.Margin = new Padding(3, 5, 3, 5);
        button.Click += (_, _) => MoveItems(leftToRight, oneUnit, allSelected);
        panel.Controls.Add(button);
    }

    private void BindEvents()
    {
        _leftAccount.Click += (_, _) => LocateLeft();
        _rightAccount.Click += (_, _) => LocateRight();
        _leftTable.Click += (_, _) => SelectTable(true);
        _rightTable.Click += (_, _) => SelectTable(false);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
                CloseWithoutSaving();
        };
    }

    /// <summary>
    /// Picking a new left account rebuilds the right side as a new split account, because its
    /// default table follows the left account.
    /// </summary>
    private void LocateLeft()
    {
        if (!ConfirmReset())
            return;
        // The account currently on the right is excluded from the search.
        using var dialog = new OpenAccountSearchDialog(_service, _right?.Id, false, _visibilityScope);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.SelectedAccount is not { } account)
            return;
        SelectLeft(account);
        SelectNewRight();
        Render();
    }

    private void LocateRight()
    {
        if (!ConfirmReset())
            return;
        // The left account is excluded, and the dialog may instead ask for a fresh split account
        // through CreateNew.
        using var dialog = new OpenAccountSearchDialog(_service, _left.Id, true, _visibilityScope);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK)
            return;
        if (dialog.CreateNew)
            SelectNewRight();
        else if (dialog.SelectedAccount is { } account)
            SelectRight(account);
        Render();
    }

    /// <summary>
    /// Returns true without asking when nothing is staged; otherwise only a Yes answer lets the
    /// caller discard the staged moves.
    /// </summary>
    private bool ConfirmReset() =>
        !HasStagedChanges() ||
        PosMessageBox.Show(this, "Trocar a conta irá descartar os movimentos ainda não confirmados. Deseja continuar?", "Gestão da conta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    private void SelectLeft(Account account)
    {
        _left = account;
        _leftExpectedAt = account.UpdatedAt;
        _leftTableId = account.TableId;
        _leftItems.Clear();
        _leftItems.AddRange(ReadItems(account));
        // The header button shows the account's price list, or a generic label when it has none.
        _priceList.Text = string.IsNullOrWhiteSpace(account.PriceListName)
            ? "LISTA: ACTUAL" : "LISTA: " + account.PriceListName;
    }

    private void ChangePriceList()
    {
        if (_priceListManager is null)
            return;
        // Price changes are blocked while moves are staged, because both sides are reloaded
        // afterwards and the staged lists would be replaced.
        if (HasStagedChanges())
        {
            PosMessageBox.Show(this, "Confirme ou cancele primeiro os movimentos entre contas.",
                "Lista de preços", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new AccountPriceListDialog(_service, _priceListManager, _left, _user, supervisorAuthorized: false);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || !dialog.Changed)
            return;
        // Reloading refreshes the line prices, the cached items and the expected UpdatedAt values
        // later sent with the transfer.
        SelectLeft(_service.GetAccount(_left.Id));
        if (_right is not null)
            SelectRight(_service.GetAccount(_right.Id));
        Render();
    }

    private void SelectRight(Account account)
    {
        _right = account;
        _rightExpectedAt = account.UpdatedAt;
        _rightTableId = account.TableId;
        _rightItems.Clear();
        _rightItems.AddRange(ReadItems(account));
    }

    /// <summary>
    /// A null right account means the moved items will form a new account on Confirm.
    /// </summary>
    private void SelectNewRight()
    {
        _right = null;
        _rightExpectedAt = null;
        _rightTableId = _left.TableId;
        _rightItems.Clear();
    }

    /// <summary>
    /// Only live, positive-quantity lines are copied. Each line's unit price is its total divided
    /// by its quantity, passed through Money.Round, so displayed totals are recomputed from
    /// quantity times this unit price rather than taken from the line.
    /// </summary>
    private static IEnumerable<TransferItem> ReadItems(Account account) =>
        account.Lines
            .Where(x => !x.IsRemoved && !x.IsReversal && x.Quantity > 0)
            .Select(x => new TransferItem(
                account.Id,
                x.Id,
                x.Code,
                x.Description,
                x.Quantity,
                x.Quantity == 0 ? 0 : Money.Round(x.Total / x.Quantity),
                x.IsSent));

    private void MoveItems(bool leftToRight, bool oneUnit, bool allSelected)
    {
        var source = leftToRight ? _leftList : _rightList;
        var from = leftToRight ? _leftItems : _rightItems;
        var to = leftToRight ? _rightItems : _leftItems;
        // Each row's Tag is the TransferItem itself, so changing its quantity changes the list
        // entry directly.
        var selected = source.SelectedItems.Cast<ListViewItem>().Select(x => (TransferItem)x.Tag).ToList();
        if (selected.Count == 0)
        {
            PosMessageBox.Show(this, "Seleccione pelo menos um item.", "Gestão da conta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Without allSelected only the first selected row moves, even when several are
        // highlighted.
        if (!allSelected)
            selected = selected.Take(1).ToList();
        foreach (var item in selected)
        {
            // Math.Min keeps fractional quantities whole: a row with 0.5 left moves 0.5 on +1,
            // while a row of 3 moves 1.
            var amount = oneUnit ? Math.Min(1, item.Quantity) : item.Quantity;
            item.Quantity -= amount;
            // Matching on origin account and line keeps one row per original line, so moving units
            // back and forth adds to the existing row instead of adding duplicates.
            var target = to.FirstOrDefault(x => x.OriginalAccountId == item.OriginalAccountId && x.LineId == item.LineId);
            if (target is null)
                to.Add(item.Copy(amount));
            else
                target.Quantity += amount;
            // Emptied rows disappear; for example, pressing +1 three times on a quantity of 3
            // leaves a single right row of 3 and no left row.
            if (item.Quantity <= 0)
                from.Remove(item);
        }
        Render();
    }
    /// <summary>
    /// Moves every right item into the left list as a staged change only; nothing reaches the
    /// service until Confirm.
    /// </summary>
    private void StageMergeRightIntoLeft()
    {
        if (_right is null)
        {
            PosMessageBox.Show(this, "Localize a segunda conta que deseja juntar à conta da esquerda.",
                "Juntar contas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_rightItems.Count == 0)
        {
            PosMessageBox.Show(this, "A conta da direita não possui itens disponíveis para juntar.",
                "Juntar contas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (PosMessageBox.Show(this,
            $"Juntar integralmente a conta #{_right.Number:0000} à conta #{_left.Number:0000}?\n\n" +
            "A operação só será gravada ao confirmar.",
            "Juntar contas", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
            return;

        foreach (var item in _rightItems.ToList())
        {
            // Items that originally came from the left account fold back into their own left rows.
            var target = _leftItems.FirstOrDefault(x =>
                x.OriginalAccountId == item.OriginalAccountId && x.LineId == item.LineId);
            if (target is null)
                _leftItems.Add(item.Copy(item.Quantity));
            else
                target.Quantity += item.Quantity;
        }
        _rightItems.Clear();
        Render();
    }

    private void SelectTable(bool leftSide)
    {
        // A new split account with no items cannot get a table yet, since it would have nothing to
        // hold.
        if (!leftSide && _right is null && _rightItems.Count == 0)
        {
            PosMessageBox.Show(this, "Transfira primeiro um item para criar a nova conta.", "Trocar mesa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var currentId = leftSide ? _leftTableId : _rightTableId;
        var roomNames = _service.Rooms.ToDictionary(x => x.Id, x => x.Name);
        using var dialog = new TableSelectionDialog(_service.Rooms
            .SelectMany(room => _service.GetTables(room.Id, _visibilityScope))
            .Where(x => x.Table.Id != currentId && !x.Table.IsBlocked && !x.HasRestrictedAccounts)
            .Select(x => (x.Table, roomNames.GetValueOrDefault(x.Table.RoomId, "Sala"), x.OpenAccounts, x.HasExternalAccounts))
            .ToList());
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.SelectedTable is null)
            return;
        if (leftSide) _leftTableId = dialog.SelectedTable.Id; else _rightTableId = dialog.SelectedTable.Id;
        // Only the headers are redrawn because the item lists are unchanged.
        RenderHeaders();
    }

    private void Confirm()
    {
        try
        {
            var moves = new List<AccountTransferMove>();
            // Only items sitting opposite their origin become moves; units moved out and back
            // cancel out. For example, moving 2 units of a left line right and 1 back leaves one
            // move of 1.
            moves.AddRange(_rightItems.Where(x => x.OriginalAccountId == _left.Id)
                .Select(x => new AccountTransferMove(_left.Id, x.LineId, x.Quantity)));
            // With a new split account there are only left-to-right moves, and the request carries
            // a null right id and expected time.
            if (_right is not null)
                moves.AddRange(_leftItems.Where(x => x.OriginalAccountId == _right.Id)
                    .Select(x => new AccountTransferMove(_right.Id, x.LineId, x.Quantity)));
            Result = _service.ApplyAccountTransfer(new AccountTransferRequest
            {
                LeftAccountId = _left.Id,
                ExpectedLeftUpdatedAt = _leftExpectedAt,
                RightAccountId = _right?.Id,
                ExpectedRightUpdatedAt = _rightExpectedAt,
                LeftTableId = _leftTableId,
                RightTableId = _rightTableId,
                OperatorName = _operatorName,
                Moves = moves
            });
            // Printing happens after the transfer is committed, so a print failure only warns and
            // the form still closes with OK.
            if (_printLog.Checked)
            {
                try
                {
                    // Default settings are used when no settings manager was given.
                    var settings = _settingsManager?.Read() ?? new ErpPosSettings();
                    AccountOperationLogPrinter.Print(Result.Log, settings);
                }
                catch (Exception ex)
                {
                    PosMessageBox.Show(this, "A alteração foi confirmada, mas não foi possível imprimir o log.\n\n" + ex.Message,
                        "Impressão do log", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Não foi possível confirmar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void CloseWithoutSaving()
    {
        // The user is asked only when something is staged; declining keeps the form open.
        if (HasStagedChanges() &&
            PosMessageBox.Show(this, "Cancelar e descartar todas as alterações desta tela?", "Gestão da conta",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        DialogResult = DialogResult.Cancel;
    }

    /// <summary>
    /// Staged means a changed table or any item sitting opposite its origin. The table of a new
    /// split account is not counted because the right account is null.
    /// </summary>
    private bool HasStagedChanges() =>
        _leftTableId != _left.TableId ||
        (_right is not null && _rightTableId != _right.TableId) ||
        _rightItems.Any(x => x.OriginalAccountId == _left.Id) ||
        (_right is not null && _leftItems.Any(x => x.OriginalAccountId == _right.Id));

    /// <summary>
    /// Lists and totals are always rebuilt from the two item lists, so any selection in the list
    /// views is lost after each move.
    /// </summary>
    private void Render()
    {
        RenderHeaders();
        RenderList(_leftList, _leftItems);
        RenderList(_rightList, _rightItems);
        _leftTotal.Text = $"TOTAL   {_leftItems.Sum(x => x.Total):N2} Kz";
        _rightTotal.Text = $"TOTAL   {_rightItems.Sum(x => x.Total):N2} Kz";
    }

    private void RenderHeaders()
    {
        // A null staged table falls back to the account's own table.
        var leftTable = _service.GetTable(_leftTableId ?? _left.TableId);
        _leftAccount.Text = $"LOCALIZAR  •  MESA {leftTable.Name}  •  CONTA #{_left.Number:0000}\n{_left.CustomerName}";
        _leftTable.Text = "MESA\n" + leftTable.Name;
        if (_right is null)
        {
            // A new split account shows its staged table, or the left account's table when none is
            // set.
            var target = _service.GetTable(_rightTableId ?? _left.TableId);
            _rightAccount.Text = "LOCALIZAR  •  NOVA CONTA PARA DIVISÃO";
            _rightTable.Text = "MESA\n" + target.Name;
        }
        else
        {
            var rightTable = _service.GetTable(_rightTableId ?? _right.TableId);
            _rightAccount.Text = $"LOCALIZAR  •  MESA {rightTable.Name}  •  CONTA #{_right.Number:0000}\n{_right.CustomerName}";
            _rightTable.Text = "MESA\n" + rightTable.Name;
        }
    }

    private static void RenderList(ListView list, IEnumerable<TransferItem> items)
    {
        // BeginUpdate and EndUpdate suppress repainting while the rows are rebuilt.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var item in items)
        {
            // The item is stored in Tag so MoveItems can recover it from the selected rows.
            var row = new ListViewItem(item.Code) { Tag = item, ImageIndex = 0 };
            row.SubItems.Add(item.Description + (item.IsSent ? "  •  enviado" : string.Empty));
            row.SubItems.Add(item.Quantity.ToString("0.###"));
            row.SubItems.Add(item.UnitTotal.ToString("N2"));
            row.SubItems.Add(item.Total.ToString("N2"));
            list.Items.Add(row);
        }
        list.EndUpdate();
    }

    private static ListView CreateList()
    {
        // A blank 1x36 image forces 36-pixel rows, which are easier to tap.
        var rowSpacing = new ImageList { ImageSize = new Size(1, 36), ColorDepth = ColorDepth.Depth8Bit };
        rowSpacing.Images.Add(new Bitmap(1, 36));
        var list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = true,
            HideSelection = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = new Font("Segoe UI", 11.5F),
            SmallImageList = rowSpacing
        };
        list.Columns.Add("Código", 70, HorizontalAlignment.Left);
        list.Columns.Add("Artigo", 180, HorizontalAlignment.Left);
        list.Columns.Add("Qtd.", 55, HorizontalAlignment.Right);
        list.Columns.Add("Preço", 85, HorizontalAlignment.Right);
        list.Columns.Add("Total", 95, HorizontalAlignment.Right);
        // Keeps the description column filling the spare width whenever the list resizes.
        list.Resize += (_, _) => ResizeColumns(list);
        EnableTouchMultiSelection(list);
        return list;
    }

    /// <summary>
    /// Makes a plain left click toggle the clicked row while keeping the rest of the selection, so
    /// touch users can build a multi-selection without Ctrl. For example, with A and B selected,
    /// tapping C selects A, B and C, and tapping B then leaves A and C.
    /// </summary>
    private static void EnableTouchMultiSelection(ListView list)
    {
        HashSet<ListViewItem>? selectionBeforeClick = null;
        ListViewItem? clicked = null;
        var selectClicked = false;
        list.MouseDown += (_, e) =>
        {
            // Clicks with modifier keys keep the ListView's normal behaviour.
            if (e.Button != MouseButtons.Left || ModifierKeys != Keys.None)
                return;
            clicked = list.GetItemAt(e.X, e.Y);
            if (clicked is null)
            {
                // A click on empty space clears the snapshot so the matching MouseUp does nothing.
                selectionBeforeClick = null;
                return;
            }
            // The snapshot is taken before the ListView's default handling changes the selection.
            selectionBeforeClick = list.SelectedItems.Cast<ListViewItem>().ToHashSet();
            selectClicked = !selectionBeforeClick.Contains(clicked);
        };
        list.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || clicked is null || selectionBeforeClick is null)
                return;
            var target = clicked;
            var previousSelection = selectionBeforeClick;
            clicked = null;
            selectionBeforeClick = null;
            // Deferred with BeginInvoke so the snapshot is reapplied after the ListView finishes
            // its own click selection, which would otherwise overwrite it.
            list.BeginInvoke(new Action(() =>
            {
                foreach (ListViewItem row in list.Items)
                    row.Selected = previousSelection.Contains(row) && !ReferenceEquals(row, target);
                target.Selected = selectClicked;
                if (target.Selected)
                    target.Focused = true;
            }));
        };
    }

    /// <summary>
    /// Fits the description column to the space left after the other four columns and a small
    /// margin, with a 100-pixel minimum. For example, a 700-pixel client width gives 389.
    /// </summary>
    private static void ResizeColumns(ListView list)
    {
        if (list.Columns.Count != 5 || list.ClientSize.Width <= 0)
            return;
        // 305 is the combined width of the code, quantity, price and total columns (70+55+85+95).
        list.Columns[1].Width = Math.Max(100, list.ClientSize.Width - 305 - 6);
    }

    private static Label TotalLabel() =>
        new()
        {
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 0, 14, 0),
            ForeColor = Theme.Orange,
            BackColor = Theme.Navy,
            Font = new Font("Segoe UI", 16F, FontStyle.Bold)
        };

    /// <summary>
    /// A staged row with a mutable quantity; copies keep the origin account and line, so a row can
    /// always be traced back to the account line it came from.
    /// </summary>
    private sealed class TransferItem
    {
        public TransferItem(Guid originalAccountId, Guid lineId, string code, string description, decimal quantity, decimal unitTotal, bool isSent)
        {
            OriginalAccountId = originalAccountId;
            LineId = lineId;
            Code = code;
            Description = description;
            Quantity = quantity;
            UnitTotal = unitTotal;
            IsSent = isSent;
        }
        public Guid OriginalAccountId { get; }
        public Guid LineId { get; }
        public string Code { get; }
        public string Description { get; }
        public decimal Quantity { get; set; }
        public decimal UnitTotal { get; }
        public bool IsSent { get; }
        /// <summary>
        /// Recomputed from quantity times unit price on each read, so totals follow every move.
        /// </summary>
        public decimal Total => Money.Round(Quantity * UnitTotal);
        public TransferItem Copy(decimal quantity) => new(OriginalAccountId, LineId, Code, Description, quantity, UnitTotal, IsSent);
    }
}
