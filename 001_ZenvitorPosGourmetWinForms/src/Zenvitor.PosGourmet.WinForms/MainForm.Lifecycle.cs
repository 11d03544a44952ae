/*
 * Keeps the main form's header, account visibility and product menu in step with the current
 * shift, cash register and menu catalog. RefreshAccountVisibilityContext reads the open shift and
 * register type, builds the visibility scope, repaints the header and repairs access metadata on
 * each open account. InitializeMenusAsync loads the catalog under a wait overlay and may let a
 * catalog manager pick this post's menu. It then starts a timer that re-reads menus and may
 * publish a pending online revision. RefreshMenusAsync is the shared loader, and its
 * _refreshingMenus flag makes an overlapping call return null instead of running twice.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed partial class MainForm
{
    private void RefreshAccountVisibilityContext()
    {
        // Without an operations manager the form runs in a demonstration context: unrestricted
        // scope, a fixed zone label, no shift, and nothing is read.
        if (_operationsManager is null)
        {
            _accountVisibilityScope = Core.Domain.AccountVisibilityScope.Unrestricted;
            _currentZoneName = "DEMONSTRAÇÃO";
            _currentCashRegisterType = string.Empty;
            _activeShift = null;
            RefreshOperationalHeader();
            return;
        }

        try
        {
            var shift = _operationsManager.ReadOpenShiftForSales(false);
            // The register type comes from the open shift when there is one, otherwise from the
            // type configured for this workstation.
            var registerTypeId = shift?.RegisterTypeId ??
                _operationsManager.ReadWorkstationCashRegisterTypeId();
            var registerType = _operationsManager.ReadCashRegisterTypes()
                .FirstOrDefault(x => x.Id == registerTypeId);
            // The user level is clamped to 0..3, so level 5 becomes 3 and -1 becomes 0.
            _accountVisibilityScope = new Core.Domain.AccountVisibilityScope(
                registerTypeId,
                Math.Clamp(_user.Level, 0, 3));
            // The zone name prefers the shift's register name, then the register type's name, then
            // empty, which FormatOperationalContext shows as a dash.
            _currentZoneName = shift?.RegisterName ?? registerType?.Name ?? string.Empty;
            _currentCashRegisterType = registerType?.Description?.Trim() ?? string.Empty;
            _activeShift = shift;
            RefreshOperationalHeader();

            // A shift is read for an account only when it has a shift but no register type of its
            // own. The operator level is read only when the stored level is negative.
            foreach (var account in _service.GetAllOpenAccounts())
            {
                var accountShift = account.ShiftId > 0 && account.CashRegisterTypeId <= 0
                    ? _operationsManager.ReadShift(account.ShiftId, true)
                    : null;
                var level = account.OpenedByOperatorLevel < 0
                    ? _operationsManager.ReadOperatorLevel(account.OpenedByOperatorId)
                    : account.OpenedByOperatorLevel;
                // When no shift was read, register type 0 and a null register name are passed.
                _service.RepairAccountAccessMetadata(
                    account.Id,
                    accountShift?.RegisterTypeId ?? 0,
                    accountShift?.RegisterName,
                    level);
            }
        }
        catch (Exception exception)
        {
            // Failures are only logged, so fields assigned before the exception keep their new
            // values and the rest keep their old ones.
            AppDiagnostics.Log(exception, "Actualização das zonas das contas abertas");
        }
    }

    private void RefreshOperationalHeader()
    {
        // A width from 1 to 1100 selects the compact layout; a width of 0 counts as wide.
        var compact = ClientSize.Width > 0 && ClientSize.Width <= 1100;
        var title = compact
            ? _dataSourceLabel
            : $"POS GOURMET v{CurrentVersion()}  •  {_dataSourceLabel}";
        var operationalContext = FormatOperationalContext(
            _currentZoneName,
            _currentCashRegisterType,
            _activeShift?.Id,
            _activeShift?.Closed ?? false,
            compact);
        // The menu name is appended only when the active menu is not the one named "Menu geral".
        if (_service.ActiveMenuName != "Menu geral")
        {
            operationalContext += $"  •  MENU: {_service.ActiveMenuName}";
        }
        if (_catalogReader?.SnapshotClient is { } snapshotClient)
        {
            operationalContext += $"  •  {snapshotClient.Status}";
        }
        // The label shows title and context on two lines, while the accessible description joins
        // them with a period.
        _operationalContextLabel.Text = title + "\n" + operationalContext;
        _operationalContextLabel.AccessibleName = "Contexto operacional do POS";
        _operationalContextLabel.AccessibleDescription = title + ". " + operationalContext;
    }

    internal static string FormatOperationalContext(
        string zoneName,
        string cashRegisterType,
        int? shiftId,
        bool shiftClosed,
        bool compact)
    {
        // Blank values become a dash, and other values are trimmed and upper-cased with invariant
        // rules.
        var zone = string.IsNullOrWhiteSpace(zoneName) ? "—" : zoneName.Trim().ToUpperInvariant();
        var registerType = string.IsNullOrWhiteSpace(cashRegisterType) ? "—" : cashRegisterType.Trim().ToUpperInvariant();
        // For shift 12 open, compact gives "T#12 ABERTO" and wide gives "TURNO #12 ABERTO". With
        // no shift the result is "SEM TURNO" or "TURNO: SEM TURNO".
        var shift = shiftId is null
            ? (compact ? "SEM TURNO" : "TURNO: SEM TURNO")
            : compact
                ? $"T#{shiftId.Value} {(shiftClosed ? "FECHADO" : "ABERTO")}"
                : $"TURNO #{shiftId.Value} {(shiftClosed ? "FECHADO" : "ABERTO")}";
        // A compact result looks like "CAIXA: BAR  •  TIPO: —  •  T#12 ABERTO".
        return $"{(compact ? "CAIXA" : "ZONA/CAIXA")}: {zone}  •  TIPO: {registerType}  •  {shift}";
    }

    private void PromptForOpenShift()
    {
        if (_operationsManager is null) return;
        try
        {
            // The method returns silently when a shift open for sales exists. Otherwise it asks,
            // and only a Yes opens shift management.
            if (_operationsManager.HasOpenShiftForSales()) return;
            var result = PosMessageBox.Show(
                this,
                "Não existe um turno aberto neste posto. As vendas permanecerão bloqueadas até abrir um turno.\n\nPretende abrir a gestão de turnos agora?",
                "Turno obrigatório",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            using var dialog = new ShiftManagementForm(
                _operationsManager,
                _user,
                _whatsAppService,
                _settingsManager,
                _onlineOrderManager,
                _permissions,
                _service);
            ModalMask.ShowDialog(dialog, this);
        }
        catch (Exception exception)
        {
            // Errors while checking the shift or showing the dialog are logged and shown as a
            // warning, not rethrown.
            AppDiagnostics.Log(exception, "Validação do turno no arranque");
            PosMessageBox.Show(this, exception.Message, "Turno obrigatório", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static string BuildSalesWhatsAppText(Core.Domain.Account account,
        Core.Domain.DiningTable table)
    {
        var text = new System.Text.StringBuilder();
        // The account number is padded to at least four digits, so 7 prints as "0007". The tax id
        // shown is normalized from the customer id, name and tax id.
        text.AppendLine($"{account.SalesDocumentAbbreviation} — Conta #{account.Number:0000}")
            .AppendLine($"Mesa: {table.LocationName}")
            .AppendLine($"Cliente: {account.CustomerName}")
            .AppendLine($"NIF: {Core.Domain.PosCustomerDefaults.NormalizeTaxId(account.CustomerId, account.CustomerName, account.CustomerTaxId)}")
            .AppendLine(new string('-', 32));
        // Removed lines are skipped, and the quantity prints with up to two decimals, so 2 gives
        // "2" and 1.5 gives "1.5".
        foreach (var line in account.Lines.Where(x => !x.IsRemoved))
        {
            text.AppendLine($"{line.Quantity:0.##} x {line.Description}  {line.Total:N2} Kz");
        }
        return text.AppendLine(new string('-', 32))
            .AppendLine($"TOTAL: {account.Total:N2} Kz")
            .AppendLine($"Recebido: {account.AmountReceived:N2} Kz")
            .AppendLine($"Troco: {account.ChangeGiven:N2} Kz")
            .ToString();
    }

    void ShowToast(string message) =>
        PosMessageBox.Show(this, message, "POS Gourmet", MessageBoxButtons.OK, MessageBoxIcon.Information);

    private static string PrintConfirmation(string message, PosPrintResult result)
    {
        if (result.UsedCrystalReports)
        {
            return message + "\nFormato: Crystal Reports.";
        }

        // The TXT message adds a fallback note only when a reason is set, and the file path only
        // when one is present.
        var reason = string.IsNullOrWhiteSpace(result.FallbackReason)
            ? string.Empty
            : "\nO Crystal não ficou disponível; foi utilizado TXT.";
        var file = string.IsNullOrWhiteSpace(result.TextFilePath)
            ? string.Empty
            : "\nFicheiro: " + result.TextFilePath;
        return message + "\nFormato: TXT." + reason + file;
    }

    /// <summary>
    /// Subscribes the handler on the control and, recursively, on all its descendants, copying the
    /// parent's cursor to each child. A click on an inner label or image then acts like a click on
    /// the container.
    /// </summary>
    static void WireClick(Control control, EventHandler handler)
    {
        control.Click += handler;
        foreach (Control child in control.Controls)
        {
            child.Cursor = control.Cursor;
            WireClick(child, handler);
        }
    }

    private async Task InitializeMenusAsync()
    {
        // An empty placeholder menu is selected before the first catalog read finishes.
        _service.SelectProductMenu(new Core.Domain.ProductMenu
        {
            Name = "A carregar menu…",
            ProductIds = new HashSet<int>()
        });
        Core.Domain.ProductMenuCatalog? initialCatalog;
        using (PosWaitOverlay.Show(this, "A carregar o menu deste posto…"))
        {
            initialCatalog = await RefreshMenusAsync();
        }
        // The form may have closed during the await, and then nothing more is shown.
        if (IsDisposed) return;
        // The selection dialog appears only for users who can manage the catalog, and only when at
        // least one enabled menu has products.
        if (initialCatalog is not null && _user.CanManageCatalog &&
            initialCatalog.Menus.Any(x => x.Enabled && x.ProductIds.Count > 0))
        {
            using var dialog = new ProductMenuSelectionDialog(
                initialCatalog, _selectedMenuId);
            if (ModalMask.ShowDialog(dialog, this) == DialogResult.OK)
            {
                try
                {
                    using (PosWaitOverlay.Show(this, "A escolher o menu deste posto…"))
                    {
                        // The choice is stored off the UI thread, then menus are re-read so the
                        // new menu takes effect here.
                        await Task.Run(() =>
                            _menuStore.SelectPost(dialog.SelectedMenuId, _user));
                        await RefreshMenusAsync();
                    }
                }
                catch (Exception exception)
                {
                    PosMessageBox.Show(this, exception.Message,
                        "Menu deste posto", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        _menuTimer.Tick += async (_, _) =>
        {
            // Ticks are skipped while the form is disabled, unfocused, already refreshing, or
            // during a product gesture.
            if (!Enabled || !ContainsFocus || _refreshingMenus ||
                _productGesturePressed) return;
            var catalog = await RefreshMenusAsync();
            // Publishing runs only when the catalog's online revision is ahead of the published
            // one and the 60-second wait has passed. The online manager must also be enabled and
            // use the direct API.
            if (IsDisposed || catalog is null ||
                catalog.OnlineRevision <= catalog.PublishedOnlineRevision ||
                DateTime.UtcNow < _nextMenuPublicationAt ||
                _onlineOrderManager?.UsesDirectApi != true ||
                !_onlineOrderManager.Enabled) return;
            // The next allowed time is set before publishing, so a failed publish also waits 60
            // seconds before another try.
            _nextMenuPublicationAt = DateTime.UtcNow.AddSeconds(60);
            try { await PublishMenuOnlineAsync(); }
            catch (Exception exception)
            {
                AppDiagnostics.Log(exception, "Publicação pendente do menu online");
            }
        };
        _menuTimer.Start();
    }

    private async Task<Core.Domain.ProductMenuCatalog?> RefreshMenusAsync()
    {
        // A call that arrives while a refresh is running returns null at once. The finally block
        // always clears the flag.
        if (_refreshingMenus) return null;
        _refreshingMenus = true;
        try
        {
            // Reading the catalog and this post's menu id runs on a pool thread, and the rest
            // continues on the form's context.
            var loaded = await Task.Run(() =>
            {
                var itemCatalog = _menuStore.Read();
                var menuId = _menuStore.ReadPostMenuId();
                return (itemCatalog, menu: itemCatalog.Resolve(menuId), menuId);
            });
            if (IsDisposed) return null;
            _selectedMenuId = loaded.menuId;
            // The signature holds the id, name and sorted product ids, so menu 3 "Bar" with
            // products 9 and 2 gives "3|Bar|2,9". A null menu gives "GENERAL". Only a changed
            // signature resets family, subfamily and filter and re-renders.
            var signature = loaded.menu is null ? "GENERAL" :
                $"{loaded.menu.Id}|{loaded.menu.Name}|{string.Join(",", loaded.menu.ProductIds.OrderBy(x => x))}";
            if (signature != _menuSignature)
            {
                _service.SelectProductMenu(loaded.menu);
                _menuSignature = signature;
                _familyId = null;
                _subFamilyId = null;
                _productSelectorFilter = ProductSelectorFilter.All;
                RefreshOperationalHeader();
                if (HasOrderContext)
                {
                    RenderFamilies();
                    RenderSubFamilies();
                    RenderProducts();
                }
            }
            // A successful read clears the warning flag, so the next failure shows its dialog
            // again.
            _menuReadWarning = false;
            return loaded.itemCatalog;
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Leitura dos menus");
            if (IsDisposed) return null;
            // On failure an empty "Menu indisponível" menu is selected. The signature is cleared
            // so the next successful read counts as a change and reapplies the menu.
            _service.SelectProductMenu(new Core.Domain.ProductMenu
            {
                Name = "Menu indisponível",
                ProductIds = new HashSet<int>()
            });
            _menuSignature = string.Empty;
            RefreshOperationalHeader();
            if (HasOrderContext)
            {
                RenderFamilies();
                RenderSubFamilies();
                RenderProducts();
            }
            // Only the first of a run of consecutive failures shows a dialog, so repeated timer
            // ticks do not stack warnings.
            if (!_menuReadWarning)
            {
                _menuReadWarning = true;
                PosMessageBox.Show(this, exception.Message,
                    "Não foi possível carregar o menu", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            return null;
        }
        finally
        {
            _refreshingMenus = false;
        }
    }

    private async Task OpenMenuManagementAsync()
    {
        if (!_user.CanManageCatalog) return;
        try
        {
            IReadOnlyList<Core.Domain.Product> items;
            using (PosWaitOverlay.Show(this, "A carregar os artigos para os menus…"))
            {
                // Items come from the online manager's catalog source when it exists and returns a
                // list, otherwise from the service's products.
                items = await Task.Run<IReadOnlyList<Core.Domain.Product>>(
                    () => _onlineOrderManager?.MenuCatalogSource?.Invoke()
                        ?? _service.Products);
            }
            if (IsDisposed) return;
            using var form = new ProductMenuManagementForm(
                _menuStore,
                _user,
                items,
                _onlineOrderManager is null ? null : PublishMenuOnlineAsync);
            ModalMask.ShowDialog(form, this);
            // Menus are re-read after the form closes, so edits made there apply to this post.
            await RefreshMenusAsync();
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Abrir gestor de menus");
            PosMessageBox.Show(this, exception.Message, "Menus",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// Throws when online access is not set up. Otherwise it publishes the products, the rooms and
    /// the tables of every room.
    /// </summary>
    private Task PublishMenuOnlineAsync()
    {
        if (_onlineOrderManager is null)
        {
            throw new InvalidOperationException(
                "Configure o acesso online para publicar o menu.");
        }
        return _onlineOrderManager.PublishCatalogAsync(_service.Products,
            _service.Rooms,
            _service.Rooms.SelectMany(room => _service.GetTables(room.Id)).Select(x => x.Table));
    }

    /// <summary>
    /// Width is the text width plus horizontal padding plus 16, never below the minimum. For 80 px
    /// of text, padding 10 and minimum 100, the result is 106.
    /// </summary>
    internal static int MeasureButtonWidth(Button button, int minimum) =>
        Math.Max(minimum, TextRenderer.MeasureText(button.Text, button.Font).Width +
            button.Padding.Horizontal + 16);

    /// <summary>
    /// Height of the text word-wrapped to the given width, plus 2 pixels.
    /// </summary>
    private static int MeasureLabelHeight(Label label, int textWidth) =>
        TextRenderer.MeasureText(label.Text, label.Font,
            new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak).Height +
            2;

    /// <summary>
    /// Holds the failure count and the ids of tables that changed; Empty is a shared result with no
    /// failures and no tables.
    /// </summary>
    sealed record WaiterOrderImportResult(
        int Failures, IReadOnlyList<int> ChangedTableIds)
    {
        public static readonly WaiterOrderImportResult Empty =
            new(0, Array.Empty<int>());
    }

    /// <summary>
    /// Panel that can take keyboard focus and draws a focus rectangle while it has focus.
    /// </summary>
    private class FocusablePanel : Panel
    {
        public FocusablePanel()
        {
            SetStyle(ControlStyles.Selectable, true);
            SetStyle(ControlStyles.UserPaint, true);
            TabStop = true;
        }

        /// <summary>
        /// Enter, Space, Apps and F10 count as input keys, so they reach the panel's own key
        /// handling instead of being used for form navigation.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Enter:
                case Keys.Space:
                case Keys.Apps:
                case Keys.F10:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            // Repainting on focus changes makes the focus rectangle appear and disappear.
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Focused)
            {
                // The rectangle is drawn after the base painting so it sits on top of the panel's
                // content.
                ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle, Theme.Text, BackColor);
            }
        }
    }
}
