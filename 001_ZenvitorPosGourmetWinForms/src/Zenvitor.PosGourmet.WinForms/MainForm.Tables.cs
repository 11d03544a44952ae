/*
 * Builds the order cart panel, wires the main buttons and keys, and moves the form between the
 * table grid and an account's ordering view. ShowTables clears the account state and fills the
 * content area with one card per table. A card click or key calls OpenTable. That call either
 * picks an existing account for ShowAccount or hands a pending table to ShowNewAccount. Both entry
 * points set _roomId, _accountId, _pendingTableId and the family and subfamily filters, then
 * rebuild rooms, families, products and cart from that shared state.
 */
using Zenvitor.PosGourmet.Core.Domain;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using QRCoder;
using System;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
namespace Zenvitor.PosGourmet.WinForms;
public sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Creates the cart column and keeps its header and footer in fields. WinForms docks controls
    /// from the last added, so head and footer take their edges before the list and empty panel
    /// fill what remains.
    /// </summary>
    private Control BuildCart()
    {
        var cart = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(_uiLayout.ScaleWidth(18, 12)) };
        _cartPanel = cart;
        var head = new Panel { Dock = DockStyle.Top, Height = _uiLayout.ScaleHeight(80, 66) };
        _cartHead = head;
        _cartTitle.Location = new Point(0, 8);
        _cartSubtitle.Location = new Point(0, 39);
        // The account options button fills the header but starts hidden, so at first only the
        // title and subtitle labels show.
        _accountOptionsButton.Dock = DockStyle.Fill;
        _accountOptionsButton.TextAlign = ContentAlignment.MiddleLeft;
        _accountOptionsButton.Padding = new Padding(ProductCardHorizontalMargin, 0, 42, 0);
        _accountOptionsButton.Font = new Font("Segoe UI Semibold", 10F);
        _accountOptionsButton.Visible = false;
        head.Controls.Add(_accountOptionsButton);
        head.Controls.Add(_cartTitle); head.Controls.Add(_cartSubtitle);
        _cartList.Dock = DockStyle.Fill; _cartList.FlowDirection = FlowDirection.TopDown; _cartList.WrapContents = false; _cartList.AutoScroll = true; _cartList.BackColor = Theme.Surface;
        _cartEmpty.Dock = DockStyle.Fill; _cartEmpty.BackColor = Theme.Surface;
        _cartEmptyLabel.Text = "Seleccione uma mesa\npara começar o atendimento"; _cartEmptyLabel.Dock = DockStyle.Fill; _cartEmptyLabel.TextAlign = ContentAlignment.MiddleCenter; _cartEmptyLabel.ForeColor = Theme.Muted; _cartEmptyLabel.Font = new Font("Segoe UI", 11F);
        _cartEmpty.Controls.Add(_cartEmptyLabel);
        // The fixed 212-pixel footer fits three rows: total at y=45, send and close at y=98, and
        // the new account button at y=158.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 212, Padding = new Padding(0, 12, 0, 0) };
        _cartFooter = footer;
        var totalCaption = Theme.Label("TOTAL A PAGAR", 9F, FontStyle.Bold, Theme.Muted);
        totalCaption.Location = new Point(0, 18);
        _totalLabel.AutoSize = false; _totalLabel.Location = new Point(0, 45); _totalLabel.Size = new Size(330, 42); _totalLabel.TextAlign = ContentAlignment.MiddleRight;
        _sendButton.Location = new Point(0, 98); _sendButton.Width = 158;
        _closeButton.Location = new Point(172, 98); _closeButton.Width = 170;
        _newAccountButton.Location = new Point(0, 158); _newAccountButton.Width = 342;
        footer.Controls.Add(totalCaption); footer.Controls.Add(_totalLabel); footer.Controls.Add(_sendButton); footer.Controls.Add(_closeButton); footer.Controls.Add(_newAccountButton);
        // The coordinates above are only starting values; OrderFooterLayout arranges the footer
        // once now and again on every client size change.
        var footerLayout = new OrderFooterLayout(this, footer);
        footer.ClientSizeChanged += footerLayout.OnFooterResize;
        footerLayout.Arrange();
        cart.Controls.Add(_cartList); cart.Controls.Add(_cartEmpty); cart.Controls.Add(footer); cart.Controls.Add(head);
        return cart;
    }
    private void BindEvents()
    {
        _backButton.Click += (_, _) => ShowTables();
        _openAccountsButton.Click += (_, _) => LocateOpenAccount();
        // Typing restarts the search timer on each keystroke, so product rendering waits for a
        // pause in typing instead of running once per character.
        _search.TextChanged += (_, _) =>
        {
            if (!HasOrderContext) return;
            _productSearchTimer.Stop();
            _productSearchTimer.Start();
        };
        _search.KeyDown += (_, e) =>
        {
            // Enter skips the pause: it stops the pending timer and renders products at once, and
            // SuppressKeyPress keeps the key from reaching the text box.
            if (e.KeyCode != Keys.Enter || !HasOrderContext) return;
            e.SuppressKeyPress = true;
            _productSearchTimer.Stop();
            RenderProducts();
        };
        // The send button has two roles: with pending lines it sends them to production, and with
        // none it prints a table consultation. It reads _accountId with "!", so it relies on an
        // account being open.
        _sendButton.Click += (_, _) => Execute(() =>
        {
            var account = _service.GetAccount(_accountId!.Value);
            if (account.PendingLines == 0)
            {
                // Sem artigos pendentes, a acção passa a ser uma consulta de mesa.
                var printerSettings = _settingsManager?.Read() ?? throw new InvalidOperationException("A impressão da consulta não está configurada.");
                var printResult = TableConsultationPrinter.Print(account, _service.GetTable(account.TableId), printerSettings);
                ShowToast(PrintConfirmation("Consulta de mesa enviada para a impressora.", printResult));
                return;
            }
            var sent = SendPendingOrder(account);
            RenderCart();
            ShowToast($"{sent} linha(s) enviada(s) à produção.");
        });
        _closeButton.Click += (_, _) => CloseCurrentAccount();
        _newAccountButton.Click += (_, _) => NewAccount();
        _accountOptionsButton.Click += (_, _) => OpenAccountOperations();
        // Form-level shortcuts act only in order context: F2 focuses product search and Escape
        // returns to the table grid.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F2 && HasOrderContext) _search.Focus();
            if (e.KeyCode == Keys.Escape && HasOrderContext) ShowTables();
        };
    }
    /// <summary>
    /// Rebuilds the room buttons from _service.Rooms and marks the selected room and any room
    /// holding an unacknowledged online order alert.
    /// </summary>
    private void RenderRooms()
    {
        _roomList.SuspendLayout();
        // Disposing a control removes it from its parent, so this loop ends when the list is
        // empty; Clear alone would leave the buttons undisposed.
        while (_roomList.Controls.Count > 0)
            _roomList.Controls[0].Dispose();
        foreach (var room in _service.Rooms)
        {
            var selected = room.Id == _roomId;
            // A room is flagged when any alerted table belongs to it; a table that GetTable cannot
            // resolve counts as not in this room instead of breaking the render.
            var hasOnlineAlert = _onlineTableAlertTicks.Keys.Any(tableId =>
            {
                try { return _service.GetTable(tableId).RoomId == room.Id; }
                catch { return false; }
            });
            // Colour precedence is alert red, then selected orange, then the default navy, so an
            // alerted room shows red even when selected.
            var button = Theme.Button(
                    room.Name.ToUpperInvariant() + (hasOnlineAlert ? "  • NOVO" : string.Empty),
                    hasOnlineAlert ? Theme.Red : selected ? Theme.Orange : Theme.NavySoft,
                    _uiLayout.RoomButtonHeight);
            button.Width = 172; button.TextAlign = ContentAlignment.MiddleLeft; button.Padding = new Padding(12, 0, 0, 0);
            button.Tag = room.Id;
            // Switching rooms drops any open account and pending table. It re-renders the rooms so
            // the highlight moves, then shows that room's tables.
            button.Click += (_, _) => { _roomId = (int)button.Tag!; _accountId = null; _pendingTableId = null; RenderRooms(); ShowTables(); };
            _roomList.Controls.Add(button);
        }
        _roomList.ResumeLayout();
        ResizeRoomButtons();
    }
    /// <summary>
    /// Stretches room buttons to the list's usable width. Example: client 200, padding 20, visible
    /// scrollbar 17 gives 200-20-17-10=153; anything under 110 leaves the widths unchanged.
    /// </summary>
    private void ResizeRoomButtons()
    {
        var scrollbarWidth = _roomList.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
        var width = _roomList.ClientSize.Width - _roomList.Padding.Horizontal - scrollbarWidth - 10;
        if (width < 110) return;
        foreach (Control control in _roomList.Controls)
            if (control is Button && control.Width != width)
                control.Width = width;
    }
    /// <summary>
    /// Swaps the sidebar between room navigation and product families depending on whether an order
    /// is in progress; the session panel is hidden while ordering.
    /// </summary>
    private void UpdateSidebarMode()
    {
        var ordering = HasOrderContext;
        if (_sidebarTitle != null)
            _sidebarTitle.Text = ordering ? "FAMÍLIAS" : "SALAS";
        _roomList.Visible = !ordering;
        if (_roomsSession != null) _roomsSession.Visible = !ordering;
        _familyList.Visible = ordering;
        if (ordering) ResizeFamilyButtons();
    }
    /// <summary>
    /// Always reserves scrollbar width here, whether or not the bar is shown. The
    /// _resizingFamilyButtons flag stops a nested call while buttons are being fitted.
    /// </summary>
    private void ResizeFamilyButtons()
    {
        var width = _familyList.Width - _familyList.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 10;
        if (_resizingFamilyButtons || width <= 0) return;
        _resizingFamilyButtons = true;
        _familyList.SuspendLayout();
        try
        {
            foreach (var button in _familyList.Controls.OfType<FamilyFilterButton>())
                button.FitToWidth(width, _uiLayout.RoomButtonHeight);
        }
        finally
        {
            _familyList.ResumeLayout();
            _resizingFamilyButtons = false;
        }
    }
    /// <summary>
    /// Returns to the table grid. When an operational path is shared, it first reloads shared
    /// state; a failure is only logged, so the grid still shows the last known state.
    /// </summary>
    private void ShowTables()
    {
        if (JsonPosRepository.IsSharedOperationalPathConfigured(_companyId))
        {
            try { _service.RefreshOperationalState(); }
            catch (Exception ex) { AppDiagnostics.Log(ex, "Actualização das contas partilhadas"); }
        }
        // Clearing the account, pending table, filters and search leaves the form outside any
        // order.
        _accountId = null; _pendingTableId = null; _productSelectorFilter = ProductSelectorFilter.All; _familyId = null; _subFamilyId = null; _search.Clear();
        _familyList.Visible = false; _subFamilyList.Visible = false;
        var room = _service.Rooms.FirstOrDefault(x => x.Id == _roomId);
        _pageTitle.Text = room?.Name ?? "SEM SALAS VISÍVEIS";
        _pageSubtitle.Text = string.IsNullOrWhiteSpace(_currentZoneName) ? "Toque numa mesa para abrir ou continuar uma conta" : "ZONA: " + _currentZoneName.ToUpperInvariant() + "  •  Toque numa mesa para abrir ou continuar uma conta";
        _syncWorkspaceToolbar?.Invoke();
        _content.SuspendLayout();
        // Product images are released before the content controls are disposed.
        DisposeProductImages();
        while (_content.Controls.Count > 0)
            _content.Controls[0].Dispose();
        // Only tables visible under the operator's account scope get cards.
        foreach (var status in _service.GetTables(_roomId, _accountVisibilityScope))
            _content.Controls.Add(CreateTableCard(status));
        // When the selected room is not visible at this station, a hint replaces the grid. Its
        // width is the content width less 35, but never below 250.
        if (room == null)
        {
            var hint = Theme.Label("Configure a visibilidade das salas neste posto.\nAs contas foram preservadas; consulte CONTAS ABERTAS.", 12F, FontStyle.Bold, Theme.Muted);
            hint.AutoSize = false;
            hint.Size = new Size(Math.Max(250, _content.ClientSize.Width - 35), 110);
            _content.Controls.Add(hint);
        }
        _content.ResumeLayout(true);
        ResizeContentCards();
        RenderCart(); StartVisibleOnlineTableAlerts();
        // The reservation refresh runs unawaited, and only while the form is shown and a
        // reservation reader exists.
        if (Visible && _reservationReader != null) _ = RefreshReservationButtonAsync();
    }
    /// <summary>
    /// Builds one clickable table card. Colour precedence is blocked or restricted (muted), then
    /// open accounts (orange), then reserved (blue), then free (green).
    /// </summary>
    private Control CreateTableCard(TableStatus status)
    {
        var hasOnlineAlert = _onlineTableAlertTicks.ContainsKey(status.Table.Id);
        bool restricted = status.Table.IsBlocked || status.HasRestrictedAccounts;
        var color = restricted ? Theme.Muted : status.OpenAccounts > 0 ? Theme.Orange : status.Table.IsReserved ? Theme.Blue : Theme.Green;
        var card = new TableCard {
            Name = TableCardControlName,
            Width = CalculateProductCardWidth(), Height = _uiLayout.TableCardHeight, BackColor = hasOnlineAlert ? OnlineTableAlertBackColor() : Theme.Surface,
            Margin = new Padding(_uiLayout.ScaleWidth(7, 5)), Padding = new Padding(_uiLayout.ScaleWidth(ProductCardHorizontalMargin, 10)), BorderStyle = BorderStyle.FixedSingle,
            Cursor = restricted ? Cursors.No : Cursors.Hand, Tag = status.Table.Id,
            AccessibleRole = AccessibleRole.PushButton,
            AccessibleName = "Mesa " + status.Table.Name + ", " + status.Label,
            AccessibleDescription = _reservationReader == null
                    ? "Prima Enter ou Espaço para abrir a mesa."
                    : "Prima Enter ou Espaço para abrir a mesa. Prima Shift mais F10 para consultar as reservas desta mesa."
        };
        // An online alert turns the accent strip orange whatever the table's status colour is.
        var accent = new Panel { Name = TableCardAccentControlName, Dock = DockStyle.Top, Height = _uiLayout.ScaleHeight(6, 4), BackColor = hasOnlineAlert ? Theme.Orange : color };
        var name = new Label { Text = "MESA " + status.Table.Name, Dock = DockStyle.Top, Height = _uiLayout.ScaleHeight(42, 32), TextAlign = ContentAlignment.BottomLeft, Font = new Font("Segoe UI", Math.Max(11.5F, (float)(15 * _uiLayout.Scale)), FontStyle.Bold), ForeColor = Theme.Text };
        var lightStatus = new Label
        {
            Text = hasOnlineAlert ? "● NOVO PEDIDO ONLINE  •  " + status.Label : status.Label,
            Dock = DockStyle.Top, Height = _uiLayout.ScaleHeight(29, 23),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", Math.Max(8f, (float)((hasOnlineAlert ? 8f : 9f) * _uiLayout.Scale))),
            ForeColor = hasOnlineAlert ? Theme.Red : color
        };
        var bottomLine = new Panel { Dock = DockStyle.Fill };
        // The caption shows restricted access first, then the account count, then the seat count
        // for free tables.
        var openingCaption = new Label
        {
            Text = status.HasRestrictedAccounts ? "Acesso reservado" : status.OpenAccounts > 0 ? $"{status.OpenAccounts} conta(s)" : $"{status.Table.Seats} lugares",
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", Math.Max(8f, (float)(9 * _uiLayout.Scale))), ForeColor = Theme.Muted
        };
        bottomLine.Controls.Add(openingCaption);
        // The amount label is added only for tables with open accounts and is brought in front of
        // the caption that fills the same line.
        if (status.OpenAccounts > 0)
        {
            var amount = new Label
            {
                Text = $"{status.Total:N2} Kz",
                Dock = DockStyle.Right, Width = _uiLayout.ScaleWidth(94, 78),
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", Math.Max(8f, (float)(9 * _uiLayout.Scale))), ForeColor = Theme.Muted
            };
            bottomLine.Controls.Add(amount);
            amount.BringToFront();
        }
        // Added in reverse of display order, so that docking puts the accent at the very top, then
        // the name, the status, and the bottom line filling the rest.
        card.Controls.Add(bottomLine); card.Controls.Add(lightStatus); card.Controls.Add(name); card.Controls.Add(accent);
        // A restricted table is still wired when reservations can be consulted, but with an empty
        // open action, and its cursor is set back to No after wiring.
        Action? openReservations = _reservationReader == null ? null : () => OpenReservations(status.Table.Id, status.Table.Name);
        if (!restricted || openReservations != null)
        {
            WireProductCard(card, _content, restricted ? () => { } : () => OpenTable(status.Table.Id), openReservations);
            if (restricted) card.Cursor = Cursors.No;
        }
        card.KeyDown += (_, e) =>
        {
            // Enter or Space opens the table unless it is restricted; Shift+F10 or the Apps key
            // opens its reservations when a reader exists.
            if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && !restricted)
            {
                e.SuppressKeyPress = true;
                OpenTable(status.Table.Id);
            }
            else if ((e.Shift && e.KeyCode == Keys.F10) || e.KeyCode == Keys.Apps)
            {
                e.SuppressKeyPress = true;
                openReservations?.Invoke();
            }
        };
        return card;
    }
    /// <summary>
    /// Shows the reservation manager modally and disposes it afterwards, then refreshes the
    /// reservation button because bookings may have changed.
    /// </summary>
    private void OpenReservations(int? tableId = null, string? tableName = null)
    {
        if (_reservationReader == null) return;
        using var management = new ReservationManagementForm(_reservationReader, tableId, tableName);
        ModalMask.ShowDialog(management, this);
        _ = RefreshReservationButtonAsync();
    }
    /// <summary>
    /// Decides what a table tap opens: a new account, the only account, or a choice among several.
    /// </summary>
    private void OpenTable(int tableId) => Execute(() =>
    {
        var accounts = _service.GetOpenAccounts(tableId, _accountVisibilityScope);
        if (accounts.Count == 0)
        {
            // No visible accounts but some unscoped ones means the table is busy in another zone,
            // so opening a second account there is refused.
            if (_service.GetOpenAccounts(tableId).Count > 0)
                throw new InvalidOperationException("Esta mesa tem contas abertas noutra zona e não está autorizada para este operador.");
            // A new account requires an open sales shift. The table only becomes pending; the
            // account is created later by the first article.
            EnsureOpenShiftForSales(); AcknowledgeOnlineTableAlert(tableId); ShowNewAccount(tableId, false); return;
        }
        Account? selected;
        if (accounts.Count == 1) selected = accounts[0];
        else
        {
            using var selection = new AccountSelectionDialog(accounts);
            // Cancelling the selection leaves selected null. The alert is still acknowledged, but
            // no account opens.
            selected = ModalMask.ShowDialog(selection, this) == DialogResult.OK ? selection.SelectedAccount : null;
        }
        AcknowledgeOnlineTableAlert(tableId);
        if (selected != null) ShowAccount(selected.Id);
    });
    /// <summary>
    /// Opens an account for ordering. A shift already validated by the caller is reused; otherwise
    /// the open sales shift is read.
    /// </summary>
    private void ShowAccount(Guid accountId, bool resetProductSelection = true, ErpShiftSummary? validatedShift = null, bool preserveProductGrid = false)
    {
        var account = _service.GetVisibleAccount(accountId, _accountVisibilityScope);
        var openMovements = validatedShift ?? _operationsManager?.ReadOpenShiftForSales(false);
        if (openMovements != null && PosService.RequiresShiftTransfer(account, openMovements.Id, openMovements.RegisterTypeId))
        {
            var transferAnswer = PosMessageBox.Show(this,
                $"Conta #{account.Number:0000} · Turno {account.ShiftId} · {account.CashRegisterTypeName}\n\n" +
                $"Pretende mover esta conta para o turno {openMovements.Id} · {openMovements.RegisterName}?\n\n" +
                "Sim: mover com registo da origem. Não: abrir sem mover.",
                "Abrir conta de outro turno/zona", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (transferAnswer == DialogResult.Cancel) return;
            // Yes moves the account: it takes an operation lock under a fresh id, transfers the
            // account, and releases the lock in finally even when the transfer throws.
            if (transferAnswer == DialogResult.Yes)
            {
                var transferOperation = Guid.NewGuid();
                var reservedForTransfer = ReserveAccountForPayment(account, transferOperation, "transferência ao abrir");
                // A null reservation means the lock could not be taken, so nothing is opened.
                if (reservedForTransfer == null) return;
                try
                {
                    account = TransferAccountToCurrentShift(reservedForTransfer, openMovements, transferOperation,
                        AccountShiftTransferReason.OtherShift, false);
                }
                finally { _service.ReleaseAccountOperationLock(account.Id, transferOperation); }
            }
        }
        // Order state is set only after any transfer, so an aborted transfer leaves the previous
        // view untouched.
        _accountId = accountId; _pendingTableId = null;
        if (resetProductSelection) { _productSelectorFilter = ProductSelectorFilter.All; _familyId = null; _subFamilyId = null; }
        // If the account's document type is no longer offered, the configured sales document is
        // used, or else the first available type. A failed settings read falls back to id 0, which
        // leads to the first type.
        if (_service.SalesDocumentTypes.All(x => x.Id != account.SalesDocumentTypeId))
        {
            // Contas antigas ou corrompidas não podem ficar impossíveis de liquidar só porque
            // o tipo de documento deixou de estar dentro do conjunto enviado pelo ERP.
            var configuredId = 0;
            try { configuredId = _settingsManager?.Read().SalesDocumentId ?? 0; } catch { }
            var replacement = _service.SalesDocumentTypes.FirstOrDefault(x => x.Id == configuredId)
                ?? _service.SalesDocumentTypes.FirstOrDefault();
            if (replacement != null) _service.SetAccountDocumentType(account.Id, replacement.Id);
        }
        var table = _service.GetTable(account.TableId);
        // The selected room follows the account's table so the sidebar highlights the right room.
        _roomId = table.RoomId; RenderRooms();
        _pageTitle.Text = $"Mesa {table.Name}  •  Conta #{account.Number:0000}";
        _pageSubtitle.Text = $"Turno {account.ShiftId} · {account.CashRegisterTypeName} · Seleccione os artigos";
        _syncWorkspaceToolbar?.Invoke();
        _familyList.Visible = true;
        // The subfamily list stays visible only when the product grid is kept as it is.
        _subFamilyList.Visible &= preserveProductGrid;
        if (!preserveProductGrid)
        {
            RenderFamilies();
            RenderSubFamilies();
            RenderProducts();
        }
        RenderCart();
    }
    /// <summary>
    /// Enters order mode for a table with no account yet: _pendingTableId holds the table until the
    /// first article creates the account.
    /// </summary>
    private void ShowNewAccount(int tableId, bool ignoreErpLockForPendingOpen = false)
    {
        var table = _service.GetTable(tableId);
        _accountId = null; _pendingTableId = tableId; _productSelectorFilter = ProductSelectorFilter.All; _familyId = null; _subFamilyId = null; _roomId = table.RoomId; RenderRooms();
        _pageTitle.Text = "Mesa " + table.Name + "  •  Nova conta";
        _pageSubtitle.Text = "Seleccione o primeiro artigo para criar a conta";
        _syncWorkspaceToolbar?.Invoke();
        _familyList.Visible = true; _subFamilyList.Visible = false;
        RenderFamilies(); RenderSubFamilies(); RenderProducts(); RenderCart();
    }
    /// <summary>
    /// Rebuilds the family sidebar and keeps its scroll offset. AutoScrollPosition reads negative,
    /// so a list scrolled 120 pixels reads Y=-120 and is restored as (0,120).
    /// </summary>
    private void RenderFamilies()
    {
        var scrollPosition = new Point(0, -_familyList.AutoScrollPosition.Y);
        _familyList.SuspendLayout();
        while (_familyList.Controls.Count > 0)
            _familyList.Controls[0].Dispose();
        // The three virtual filters always come before the real families from the service.
        AddVirtualProductFilterButton("Todos", ProductSelectorFilter.All);
        AddVirtualProductFilterButton("Destaques", ProductSelectorFilter.Highlighted);
        AddVirtualProductFilterButton("Favoritos", ProductSelectorFilter.Favorites);
        foreach (var (id, name) in _service.GetFamilies()) AddFamilyButton(name.ToUpperInvariant(), id);
        ResizeFamilyButtons();
        _familyList.ResumeLayout();
        _familyList.AutoScrollPosition = scrollPosition;
    }
}
