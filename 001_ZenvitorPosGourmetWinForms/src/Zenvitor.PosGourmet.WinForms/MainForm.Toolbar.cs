/*
 * Handles the main point-of-sale form's toolbar commands and its adaptive layout helpers. Each
 * management dialog opens through ModalMask, and only when the dialog reports a change is the
 * catalog reread and the affected panes redrawn. Taps on product tiles and codes from the serial
 * barcode scanner both end in AddProductToOrder, which either adds to the open account or creates
 * a new one on the pending table. The nested layout classes position the toolbar and the order
 * footer from the current client widths. ModalMask places a darkened, owned form over the owner
 * while any dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Opens the product manager; after a change it reloads products and resets the filter,
        /// family and subfamily, so later renders don't keep selections from the old catalog.
        /// </summary>
        private void OpenProductManagement(object? sender, EventArgs e)
        {
            // The manager is needed for the dialog and the catalog reader for the reload
            // afterwards; without either, nothing opens.
            if (_productManager == null || _catalogReader == null) return;
            using var form = new ProductManagementForm(_productManager, _user, _permissions);
            ModalMask.ShowDialog(form, this);
            if (!form.Changed) return;
            // The overlay is disposed at the end of the method, and the wait cursor is cleared in
            // finally even if reading the catalog throws.
            using var overlay = PosWaitOverlay.Show(this, "A actualizar o catálogo de artigos…");
            UseWaitCursor = true;
            try
            {
                _service.ReplaceProducts(_catalogReader.Read().Products, true);
                RefreshCustomerDisplay();
                _productSelectorFilter = ProductSelectorFilter.All;
                _familyId = null;
                _subFamilyId = null;
                // The three panes are redrawn only while an order is on screen; otherwise the
                // cleared selections take effect the next time they are rendered.
                if (HasOrderContext) { RenderFamilies(); RenderSubFamilies(); RenderProducts(); }
            }
            finally { UseWaitCursor = false; }
        }

        /// <summary>
        /// The callback passed to the dialog refreshes operational state first, then answers
        /// whether the given table has at least one open account.
        /// </summary>
        private void OpenRoomTableManagement(object? sender, EventArgs e)
        {
            if (_operationsManager == null || _catalogReader == null) return;
            using var form = new RoomTableManagementForm(_operationsManager,
                tableId => { _service.RefreshOperationalState(); return _service.GetOpenAccounts(tableId).Count > 0; });
            ModalMask.ShowDialog(form, this);
            if (!form.Changed) return;
            using var overlay = PosWaitOverlay.Show(this, "A actualizar salas e mesas…");
            UseWaitCursor = true;
            try
            {
                // Rooms, tables and products are all replaced from one catalog read, so they come
                // from the same snapshot.
                var catalog = _catalogReader.Read();
                _service.ReplaceRoomsAndTables(catalog.Rooms, catalog.Tables);
                _service.ReplaceProducts(catalog.Products, true);
                // The selected room falls back to the first room, or 0 when there are none; the
                // open account and product selections are cleared before the rooms and tables are
                // shown again.
                _roomId = _service.Rooms.FirstOrDefault()?.Id ?? 0;
                _accountId = null; _productSelectorFilter = ProductSelectorFilter.All; _familyId = null; _subFamilyId = null;
                RefreshCustomerDisplay();
                RenderRooms(); ShowTables();
            }
            finally { UseWaitCursor = false; }
        }

        /// <summary>
        /// Runs after the shift dialog closes, whether or not anything changed, because opening or
        /// closing shifts can change which accounts the user may see.
        /// </summary>
        private void OpenShiftManagement(object? sender, EventArgs e)
        {
            if (_operationsManager == null) return;
            using var form = new ShiftManagementForm(_operationsManager, _user, _whatsAppService,
                _settingsManager, _onlineOrderManager, _permissions, _service);
            ModalMask.ShowDialog(form, this);
            RefreshAccountVisibilityContext();
            // The visibility context must be refreshed before this check; an open account that the
            // new scope no longer allows sends the user back to the tables.
            if (_accountId.HasValue && !_service.CanViewAccount(_service.GetAccount(_accountId.Value), _accountVisibilityScope))
            { ShowTables(); return; }
            if (!HasOrderContext) ShowTables();
        }

        /// <summary>
        /// An exception escaping an async void handler is not returned to any caller, so every
        /// failure of the menu flow is caught here and shown as an error box.
        /// </summary>
        private async void OpenMenuManagement(object? sender, EventArgs e)
        {
            try { await OpenMenuManagementAsync(); }
            catch (Exception ex) { PosMessageBox.Show(this, ex.Message, "Menus do agendamento online", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// After the settings dialog, the line display and customer display are reloaded, the UI
        /// layout is rebuilt only when the dialog flags a change, and the online connection is
        /// reconnected last.
        /// </summary>
        private async void OpenPosOptions(object? sender, EventArgs e)
        {
            if (_settingsManager == null) return;
            using var form = new PosSettingsForm(_settingsManager, _customerDisplaySettingsManager, true, true, null, title: "OPÇÕES DO MÓDULO", companyId: _companyId, dataFile: _dataFile);
            ModalMask.ShowDialog(form, this);
            _lineDisplayController?.Reload();
            RefreshCustomerDisplay();
            if (form.UiLayoutChanged) ReloadUiLayout(true);
            // A failed reconnection is only shown as a warning; the settings already saved stay in
            // effect.
            try { await ReloadOnlineConnectionAsync(); }
            catch (Exception ex) { PosMessageBox.Show(this, ex.Message, "Ligação dos pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void ToggleTheme(object? sender, EventArgs e) => Theme.ToggleAndRestart(this);

        private void ResizeContentArea(object? sender, EventArgs e)
        {
            // Cards are resized before horizontal scrolling is suppressed, so the scroll rule
            // applies to the new sizes.
            ResizeContentCards();
            KeepContentVerticalScrollOnly();
        }

        private void KeepContentScrollOnLayout(object? sender, LayoutEventArgs e) => KeepContentVerticalScrollOnly();

        private void OnFamilyListResize(object? sender, EventArgs e) => ResizeFamilyButtons();

        private void RestoreToolbarGestureState(object? sender, EventArgs e)
        {
            // Control.Capture can outlive a drag outside this subtree; if the
            // matching MouseUp is lost, the gesture must not stay armed.
            if (_familyGestureCaptured && !_familyList.Capture)
                CancelProductGesture();
        }

        /// <summary>
        /// Opens reservations with no table preset.
        /// </summary>
        private void OpenReservationsFromToolbar(object? sender, EventArgs e) => OpenReservations(default(int?), null);

        /// <summary>
        /// Tile taps and scanner reads share this path, so both go through Execute with the same
        /// handling.
        /// </summary>
        private void AddProductFromTile(Product product) => Execute(() => AddProductToOrder(product));

        // The serial barcode scanner (CONFIG. → LEITOR): a code read is a tap on the product with that code or barcode.
        private void StartBarcodeScanner()
        {
            // Any running scanner is disposed first, so calling this again restarts with current
            // settings, and no scanner is left when settings are missing or the scanner is
            // disabled.
            _barcodeScanner?.Dispose();
            _barcodeScanner = null;
            if (_settingsManager == null) return;
            // Failures while reading the settings or opening the port are logged and do not stop
            // the form.
            try
            {
                var setting = _settingsManager.Read().Scanner;
                if (!setting.Enabled) return;
                _barcodeScanner = new SerialBarcodeScanner(setting);
                _barcodeScanner.CodeReceived += (_, code) => AddScannedProduct(code);
                _barcodeScanner.Start();
            }
            catch (Exception ex) { AppDiagnostics.Log(ex, "Leitor de códigos de barras série"); }
        }

        private void AddScannedProduct(string code)
        {
            // A code matches the article code or any of the four barcodes, ignoring case; "abc1"
            // finds an article coded "ABC1". When several articles share the code, the first in
            // catalog order wins.
            var product = _service.Products.FirstOrDefault(p => new[] { p.Code, p.EanBarcode, p.StockBarcode, p.RetailBarcode, p.WholesaleBarcode }
                .Contains(code, StringComparer.OrdinalIgnoreCase));
            if (product == null)
                PosMessageBox.Show(this, $"Nenhum artigo tem o código «{code}».", "Leitor de códigos de barras", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                AddProductFromTile(product);
        }

        private void AddProductToOrder(Product product)
        {
            // With a snapshot client, the products are refreshed before the lookup so availability
            // and stock are current; the refreshed copy, not the tapped one, is used from here on.
            if (_catalogReader?.SnapshotClient != null)
                _service.ReplaceProducts(_catalogReader.Read().Products, false);
            var current = _service.Products.FirstOrDefault(p => p.Id == product.Id)
                ?? throw new InvalidOperationException("Este artigo deixou de estar disponível no catálogo.");
            // The open shift is ensured before any dialog; it is later stored as access metadata
            // when a new account is created.
            var shift = EnsureOpenShiftForSales();
            IReadOnlyCollection<int>? modifierIds = null;
            // The modifier dialog appears only when at least one modifier can be ticked;
            // cancelling it adds nothing.
            if (current.Modifiers.Any(IsSelectableModifier))
            {
                using (var dialog = new ModifierSelectionDialog(current))
                {
                    if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK) return;
                    modifierIds = dialog.SelectedModifierIds;
                }
            }

            var ignoreStock = CanIgnoreStockForCurrentOrder();
            var snapshot = _catalogReader?.SnapshotClient;
            // Stale published stock blocks only articles that control stock, and only when the
            // current order may not ignore stock.
            if (snapshot != null && snapshot.IsStale && current.ControlsStock && !ignoreStock)
                throw new InvalidOperationException("O stock publicado pelo Sync está desactualizado. Verifique a ligação ao servidor antes de lançar este artigo.");
            // Sold by weight with the scale on (CONFIG. → BALANÇA): the quantity is the weight read; its errors stop the sale.
            var scale = current.Unit.Equals("KG", StringComparison.OrdinalIgnoreCase) ? _settingsManager?.Read().Scale : null;
            // For an article with unit "kg" and the scale enabled, the read weight becomes the
            // quantity; for any other unit, or with the scale off, it is 1.
            var quantity = scale is { Enabled: true } ? _settingsManager!.ReadScaleWeight(scale) : 1m;

            // With an account open, the line is added to it and only the cart is redrawn.
            if (_accountId.HasValue)
            {
                _service.AddProductQuantity(_accountId.Value, product.Id, quantity, modifierIds, false, ignoreStock);
                RenderCart();
                return;
            }

            // Without an account, a pending table is required; the new account takes the order's
            // stock document id, or 0 when there is none.
            var tableId = _pendingTableId ?? throw new InvalidOperationException("Seleccione uma mesa antes de lançar o artigo.");
            var account = _service.CreateAccountWithProduct(tableId, product.Id, modifierIds, false, false, ignoreStock,
                CurrentOrderStockDocument()?.Id ?? 0, quantity);
            SetAccountAccessMetadata(account.Id, shift);
            ShowAccount(account.Id, false, shift, true);
        }

        /// <summary>
        /// Edit and price rights come from the permission set, falling back to the user's
        /// catalog-management flag when there is none.
        /// </summary>
        private void OpenProductDetails(Product product)
        {
            using var form = new ProductDetailsForm(_productManager, product.Id, _user,
                _permissions?.AllowsArticle("edit") ?? _user.CanManageCatalog,
                _permissions?.AllowsArticle("PVP") ?? _user.CanManageCatalog);
            ModalMask.ShowDialog(form, this);
            // After a change, all three panes are redrawn, without checking for an order context
            // or resetting the current family selection.
            if (!form.Changed || _catalogReader == null) return;
            using var overlay = PosWaitOverlay.Show(this, "A actualizar o catálogo de artigos…");
            UseWaitCursor = true;
            try
            {
                _service.ReplaceProducts(_catalogReader.Read().Products, true);
                RenderFamilies();
                RenderSubFamilies();
                RenderProducts();
            }
            finally { UseWaitCursor = false; }
        }

        // Only optional modifiers the stock still allows can be ticked in the selection dialog.
        private static bool IsSelectableModifier(ProductModifier modifier) =>
            modifier.IsOptional && !modifier.IsBlockedByStock;

        /// <summary>
        /// Thin wrapper over MeasureButtonWidth, which receives the minimum width used by the
        /// toolbar.
        /// </summary>
        private static int ToolbarButtonWidth(Button button, int minimum) => MeasureButtonWidth(button, minimum);

        // Height of one text line of the label at the width it gets; the width never drops below one pixel.
        private static int MeasureSingleLineHeight(Label label, ref int textWidth)
        {
            // The clamped width is written back through ref, so the caller then lays out with at
            // least 1; the measured height gets 2 pixels of margin.
            textWidth = Math.Max(1, textWidth);
            return TextRenderer.MeasureText(label.Text, label.Font, new Size(textWidth, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis).Height + 2;
        }

        /// <summary>
        /// Buttons are skipped together with their children; for any other control, a left
        /// double-click anywhere in its subtree runs the action, because the handler is attached
        /// recursively.
        /// </summary>
        private static void AttachDoubleClick(Control control, Action action)
        {
            if (control is Button) return;
            control.Cursor = Cursors.Hand;
            control.MouseDoubleClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left) action();
            };
            foreach (Control child in control.Controls)
                AttachDoubleClick(child, action);
        }

        private sealed class AdaptiveToolbarLayout
        {
            private readonly MainForm _owner;
            private readonly Panel _toolbar;
            private readonly Font _titleFont;
            private readonly Font _compactTitleFont;
            /// <summary>
            /// Arrange changes fonts, bounds and the toolbar height, which can raise the resize or
            /// change events that call it again; this flag drops those reentrant calls.
            /// </summary>
            private bool _arranging;

            public AdaptiveToolbarLayout(MainForm owner, Panel toolbar, Font titleFont, Font compactTitleFont)
            {
                _owner = owner;
                _toolbar = toolbar;
                _titleFont = titleFont;
                _compactTitleFont = compactTitleFont;
            }

            public void Arrange()
            {
                var width = _toolbar.ClientSize.Width;
                // A zero-width toolbar is not laid out, so no negative text widths are computed.
                if (_arranging || width <= 0) return;
                _arranging = true;
                try
                {
                    // During an order, the search box and back button are shown; otherwise only
                    // the reservations button, and only when a reservation reader exists.
                    var searching = _owner.HasOrderContext;
                    _owner.UpdateSidebarMode();
                    var reservations = !searching && _owner._reservationReader != null;
                    _owner._search.Visible = _owner._backButton.Visible = searching;
                    _owner._reservationsButton.Visible = reservations;
                    // Minimum widths are 136 for open accounts, 92 for back and 124 for
                    // reservations.
                    var openWidth = ToolbarButtonWidth(_owner._openAccountsButton, 136);
                    var primaryActionButton = searching ? _owner._backButton : _owner._reservationsButton;
                    var actionWidth = searching || reservations
                        ? ToolbarButtonWidth(primaryActionButton, searching ? 92 : 124)
                        : 0;
                    var actionsWidth = openWidth + (actionWidth > 0 ? 8 + actionWidth : 0);
                    // With open 136 and reservations 124, actionsWidth is 136+8+124=268, so the
                    // actions stack below the title when the width is under 350+8+268=626; with
                    // back (92) the threshold is 180+8+236=424.
                    var stacked = width < (searching ? 180 : 350) + 8 + actionsWidth;
                    var textWidth = stacked ? width : width - 8 - actionsWidth;
                    // The compact title font is used only during an order, when the text gets less
                    // than 260 pixels.
                    _owner._pageTitle.Font = searching && textWidth < 260 ? _compactTitleFont : _titleFont;
                    _owner._pageTitle.AutoEllipsis = !searching;
                    // During an order, the title is measured as one ellipsized line at its width;
                    // otherwise it uses its natural single-run height.
                    var titleHeight = searching
                        ? MeasureSingleLineHeight(_owner._pageTitle, ref textWidth)
                        : TextRenderer.MeasureText(_owner._pageTitle.Text, _owner._pageTitle.Font).Height;
                    _owner._pageTitle.SetBounds(0, 8, textWidth, titleHeight);
                    _owner._pageSubtitle.SetBounds(0, _owner._pageTitle.Bottom + 2, textWidth,
                        MeasureSingleLineHeight(_owner._pageSubtitle, ref textWidth));
                    var actionHeight = _owner._uiLayout.ScaleHeight(44, 44);
                    // The action group is right-aligned and clamped at 0; when stacked, it sits 8
                    // pixels under the subtitle.
                    var actionsX = Math.Max(0, width - actionsWidth);
                    var actionsY = stacked ? _owner._pageSubtitle.Bottom + 8 : 8;
                    _owner._openAccountsButton.SetBounds(actionsX, actionsY, openWidth, actionHeight);
                    if (actionWidth > 0)
                        primaryActionButton.SetBounds(_owner._openAccountsButton.Right + 8, actionsY, actionWidth, actionHeight);
                    var bottom = actionsY + actionHeight;
                    if (searching)
                    {
                        // The search box sits under the actions and spans the whole action group.
                        _owner._search.SetBounds(actionsX, bottom + 8, actionsWidth, _owner._search.PreferredHeight);
                        bottom = _owner._search.Bottom;
                    }
                    // The toolbar never shrinks below the configured height and otherwise grows to
                    // the lowest element plus 8.
                    _toolbar.Height = Math.Max(_owner._uiLayout.ToolbarHeight,
                        Math.Max(bottom, _owner._pageSubtitle.Bottom) + 8);
                }
                finally { _arranging = false; }
            }

            public void ArrangeAfterResize(object? sender, EventArgs e) => Arrange();

            public void ArrangeAfterChange(object? sender, EventArgs e) => Arrange();

            /// <summary>
            /// Only the compact font is disposed here; the regular title font is not.
            /// </summary>
            public void DisposeCompactTitleFont(object? sender, EventArgs e) => _compactTitleFont.Dispose();
        }

        private sealed class OrderFooterLayout
        {
            private readonly Panel _footer;
            private readonly MainForm _owner;

            public OrderFooterLayout(MainForm owner, Panel footer)
            {
                _owner = owner;
                _footer = footer;
            }

            public void Arrange()
            {
                // For a content width of 401 and a gap of 10, halfWidth is 195: send gets 195,
                // close starts at 205 and takes 196, absorbing the odd pixel.
                var width = Math.Max(0, _footer.ClientSize.Width - _footer.Padding.Horizontal);
                var gap = _owner._uiLayout.ScaleWidth(ProductCardHorizontalMargin, 10);
                var halfWidth = Math.Max(0, (width - gap) / 2);
                _owner._totalLabel.Width = width;
                _owner._sendButton.Width = halfWidth;
                _owner._closeButton.Left = halfWidth + gap;
                _owner._closeButton.Width = Math.Max(0, width - _owner._closeButton.Left);
                _owner._newAccountButton.Width = width;
            }

            public void OnFooterResize(object? sender, EventArgs e) => Arrange();
        }

        /// <summary>
        /// Binds one product tile and its children to the owner's shared press, drag and release
        /// handling, carrying this tile's scroll host and actions.
        /// </summary>
        private sealed class ProductGestureBinding
        {
            private readonly MainForm _owner;
            private readonly ScrollableControl _scrollHost;
            private readonly Action _activate;
            private readonly Action _openDetails;

            public ProductGestureBinding(MainForm owner, ScrollableControl scrollHost, Action activate, Action openDetails)
            {
                _owner = owner;
                _scrollHost = scrollHost;
                _activate = activate;
                _openDetails = openDetails;
            }

            public void Attach(Control control)
            {
                control.Cursor = Cursors.Hand;
                // Only MouseDown needs this tile's data; move and release go straight to the
                // owner's handlers.
                control.MouseDown += OnMouseDown;
                control.MouseMove += _owner.ProductGestureMouseMove;
                control.MouseUp += _owner.ProductGestureMouseUp;
                foreach (Control child in control.Controls)
                    Attach(child);
            }

            private void OnMouseDown(object? sender, MouseEventArgs e) =>
                _owner.ProductGestureMouseDown(sender, e, _scrollHost, _activate, _openDetails);

            /// <summary>
            /// Runs the tile's activation action, for callers that hold an event rather than the
            /// action itself.
            /// </summary>
            public void OnActivate(object? sender, EventArgs e) => _activate();
        }
    }

    // Every modal dialog opens over a borderless, darkened form that covers
    // the owner's client area; the owner is reactivated when it closes.
    internal static class ModalMask
    {
        /// <summary>
        /// With no visible, undisposed owner form, the dialog opens without a mask. Otherwise the
        /// dialog is owned by the mask, and the mask is always closed in finally, with the owner
        /// reactivated if it is still shown.
        /// </summary>
        public static DialogResult ShowDialog(Form dialog, IWin32Window? owner)
        {
            var parent = ResolveOwner(owner);
            if (parent is null || parent.IsDisposed || !parent.Visible)
                return dialog.ShowDialog(owner);
            using var mask = new MaskForm(parent);
            mask.Show(parent);
            try { return dialog.ShowDialog(mask); }
            finally
            {
                mask.Close();
                if (!parent.IsDisposed && parent.Visible) parent.Activate();
            }
        }

        /// <summary>
        /// Same flow for common dialogs such as file or colour pickers.
        /// </summary>
        public static DialogResult ShowDialog(CommonDialog dialog, IWin32Window? owner)
        {
            var parent = ResolveOwner(owner);
            if (parent is null || parent.IsDisposed || !parent.Visible)
                return dialog.ShowDialog(owner);
            using var mask = new MaskForm(parent);
            mask.Show(parent);
            try { return dialog.ShowDialog(mask); }
            finally
            {
                mask.Close();
                if (!parent.IsDisposed && parent.Visible) parent.Activate();
            }
        }

        /// <summary>
        /// A form is used as is and a control gives its containing form; any other handle resolves
        /// only if it belongs to a control of this process, else null.
        /// </summary>
        private static Form? ResolveOwner(IWin32Window? owner) => owner switch
        {
            null => null,
            Form form => form,
            Control control => control.FindForm(),
            _ => Control.FromHandle(owner.Handle)?.FindForm(),
        };

        private sealed class MaskForm : Form
        {
            public MaskForm(Form owner)
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.Black;
                // The mask is darker in the dark theme, covers the owner's client area in screen
                // coordinates, and copies TopMost so it is not hidden behind a topmost owner.
                Opacity = Theme.IsDark ? 0.5 : 0.35;
                Bounds = owner.RectangleToScreen(owner.ClientRectangle);
                TopMost = owner.TopMost;
                Cursor = Cursors.Default;
            }
        }
    }
}
