/*
 * Builds the main form's two-row header: an identity row with the brand, an operational context, a
 * clock and the operator, and a row of function buttons. Each button opens a modal form through
 * `ModalMask`, then re-reads or re-renders whatever that form may have changed. Two timers keep
 * the ONLINE and Reservas buttons up to date. Each refresh is guarded by its own flag, so ticks
 * never overlap. `ReloadOnlineConnectionAsync` waits on that flag before it swaps and disposes the
 * online order manager. The open shift is read off the UI thread with a 12-second limit.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Stores the panel in `_headerPanel` and returns it. It configures the shared label fields
    /// `_brandLabel` and `_operationalContextLabel`, and wires every header button.
    /// </summary>
    private Control BuildHeader()
    {
        _headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = _uiLayout.HeaderHeight,
            BackColor = Theme.Navy,
            Padding = new Padding(0, 6, ProductCardHorizontalMargin, 6)
        };
        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Theme.Navy
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 0 is a fixed 44 px for the identity row; row 1 takes the rest of the height for the
        // buttons.
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var identityRow = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Navy };
        _brandLabel.Text = "ZENVITOR";
        _brandLabel.Dock = DockStyle.Left;
        _brandLabel.Width = SidebarWidth();
        _brandLabel.Padding = new Padding(28, 0, 0, 0);
        _brandLabel.TextAlign = ContentAlignment.MiddleLeft;
        _brandLabel.Font = new Font("Segoe UI", 18, FontStyle.Bold);
        _brandLabel.ForeColor = Theme.IsDark ? Color.White : Theme.Text;
        _operationalContextLabel.Dock = DockStyle.Fill;
        _operationalContextLabel.TextAlign = ContentAlignment.MiddleCenter;
        _operationalContextLabel.Font = new Font("Segoe UI Semibold", 8.5f);
        _operationalContextLabel.ForeColor = Theme.IsDark
            ? Color.FromArgb(207, 219, 231)
            : Theme.Text;
        _operationalContextLabel.AutoEllipsis = true;
        _operationalContextLabel.AutoSize = false;
        // The operational header text is recomputed whenever the identity row changes size.
        identityRow.ClientSizeChanged += (_, _) => RefreshOperationalHeader();
        var clock = new Label
        {
            Dock = DockStyle.Right,
            Width = 145,
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI Semibold", 9),
            Name = "HeaderClock",
            ForeColor = Theme.IsDark ? Color.White : Theme.Text
        };
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) => clock.Text = DateTime.Now.ToString("dd MMM yyyy  •  HH:mm");
        timer.Start();
        // Set once before the first tick so the clock is not empty for the first second. The
        // format shows minutes, so the text visibly changes once a minute.
        clock.Text = DateTime.Now.ToString("dd MMM yyyy  •  HH:mm");
        var person = new Label {
            Dock = DockStyle.Right,
            Width = 140,
            Text = $"{_user.DisplayName}\n{_user.DisplayRole}",
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI Semibold", 8.5f),
            Name = "HeaderOperator",
            ForeColor = Theme.IsDark ? Color.White : Theme.Text};
        var kdsButton = HeaderButton("KDS", Theme.Orange, 74);
        kdsButton.Click += (_, _) => { using var view = new KdsForm(_service); ModalMask.ShowDialog(view, this); };
        _onlineOrdersButton = HeaderButton("ONLINE", Theme.Green, 104);
        _onlineOrdersButton.Enabled = true;
        _onlineOrdersButton.AccessibleName = "ONLINE";
        _onlineOrdersButton.AccessibleDescription = "Abrir a gestão de pedidos online e consultar o diagnóstico de configuração.";
        _onlineOrdersButton.Click += (_, _) =>
        {
            try
            {
                // With no permission object, `?.Allows` gives null, which is not `true`, so access
                // is refused.
                if (_permissions?.Allows(GourmetPosFunction.AcceptOnlineOrder, _onlineOrderDocumentType) != true)
                {
                    throw new InvalidOperationException($"O perfil «{_user.ProfileName}» não tem a permissão de aceitar pedidos online (DocTipo;{(string.IsNullOrWhiteSpace(_onlineOrderDocumentType) ? "não determinado" : _onlineOrderDocumentType)};add;%).");
                }
                // All four services are needed to build `OnlineOrdersForm`.
                if (_onlineOrderManager is null || _operationsManager is null || _settingsManager is null || _onlineOrderStockReader is null)
                {
                    throw new InvalidOperationException("A configuração dos pedidos online não foi carregada neste posto.");
                }
                using var view = new OnlineOrdersForm(
                    _onlineOrderManager,
                    _service,
                    _operationsManager,
                    _settingsManager,
                    _user,
                    _onlineOrderStockReader,
                    _whatsAppService);
                ModalMask.ShowDialog(view, this);
                // After the dialog closes: an accepted order opens its account; otherwise the cart
                // is redrawn when an order is open, or the tables are shown. The badge is
                // refreshed afterwards.
                RenderRooms();
                if (view.AcceptedAccountId is { } acceptedAccountId)
                {
                    ShowAccount(acceptedAccountId);
                }
                else if (HasOrderContext)
                {
                    RenderCart();
                }
                else
                {
                    ShowTables();
                }
                RefreshOnlineOrderBadgeAsync();
            }
            catch (Exception exception)
            {
                // Any failure is logged. The detail returned by the log, when not blank, is added
                // to the message.
                var detail = AppDiagnostics.Log(exception, "Abrir pedidos online");
                var suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : $"\n\nDetalhes técnicos: {detail}";
                PosMessageBox.Show(this, $"Não foi possível abrir os pedidos online.\n\n{exception.Message}{suffix}", "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var dashboardButton = HeaderButton("DASHBOARD", Theme.Blue, 128);
        // With no permission object, `?.CanViewShiftMovements` is null and `null != false` is
        // true, so only the user's report flag decides.
        dashboardButton.Enabled = _user.CanAccessReports && _permissions?.CanViewShiftMovements != false;
        dashboardButton.Click += (_, _) =>
        {
            if (_reportReader is null) { PosMessageBox.Show(this, "Os relatórios ERP não estão disponíveis no modo de demonstração.", "Dashboard", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using var view = new DashboardForm(_reportReader, _user, _whatsAppService, _creditNoteManager, _settingsManager, _operationsManager, _documentOperationsManager, _customerManager, _fiscalDocumentWriter, _permissionReader, _permissions, _service);
            ModalMask.ShowDialog(view, this);
        };
        var productsButton = HeaderButton("ARTIGOS", Theme.Green, 94);
        var menusButton = HeaderButton("MENUS", Theme.NavySoft, 82);
        menusButton.Name = "ProductMenusButton";
        menusButton.Enabled = _user.CanManageCatalog;
        menusButton.Click += async (_, _) => await OpenMenuManagementAsync();
        // Without a permission object, the catalog management flag is used instead of the article
        // "view" permission.
        productsButton.Enabled = _productManager is not null
            && (_permissions?.AllowsArticle("view") ?? _user.CanManageCatalog);
        productsButton.Click += (_, _) =>
        {
            if (_productManager is null || _catalogReader is null) return;
            using var form = new ProductManagementForm(_productManager, _user, _permissions);
            ModalMask.ShowDialog(form, this);
            // The catalog is only re-read when the product form reports a change.
            if (!form.Changed) return;
            using var wait = PosWaitOverlay.Show(this, "A actualizar o catálogo de artigos…");
            UseWaitCursor = true;
            try
            {
                _service.ReplaceProducts(_catalogReader.Read().Products);
                RefreshCustomerDisplay();
                // Filters are reset because the selected family or subfamily may no longer exist
                // in the reloaded catalog.
                _productSelectorFilter = ProductSelectorFilter.All;
                _familyId = null;
                _subFamilyId = null;
                if (HasOrderContext)
                {
                    RenderFamilies();
                    RenderSubFamilies();
                    RenderProducts();
                }
            }
            finally
            {
                UseWaitCursor = false;
            }
        };
        var roomsButton = HeaderButton("SALAS", Theme.NavySoft, 82);
        roomsButton.Enabled = _user.CanManageCatalog
            && _operationsManager is not null;
        roomsButton.Click += (_, _) =>
        {
            if (_operationsManager is null || _catalogReader is null) return;
            using var form = new RoomTableManagementForm(
                _operationsManager,
                tableId =>
                {
                    _service.RefreshOperationalState();
                    return _service.GetOpenAccounts(tableId).Count > 0;
                });
            ModalMask.ShowDialog(form, this);
            if (!form.Changed) return;
            using var wait = PosWaitOverlay.Show(this, "A actualizar salas e mesas…");
            UseWaitCursor = true;
            try
            {
                var catalog = _catalogReader.Read();
                _service.ReplaceRoomsAndTables(catalog.Rooms, catalog.Tables);
                _service.ReplaceProducts(catalog.Products);
                // Goes back to the first room, or 0 when there are none, and drops the open
                // account and the product filters.
                _roomId = _service.Rooms.FirstOrDefault()?.Id ?? 0;
                _accountId = null; _productSelectorFilter = ProductSelectorFilter.All; _familyId = null; _subFamilyId = null;
                RefreshCustomerDisplay();
                RenderRooms(); ShowTables();
            }
            finally
            {
                UseWaitCursor = false;
            }
        };
        var shiftButton = HeaderButton("TURNO", Theme.Orange, 88);
        // With no permission object, the button is enabled whenever the operations manager exists.
        shiftButton.Enabled = _operationsManager is not null
            && (_permissions is null
                || _permissions.CanOpenShift
                || _permissions.CanCloseShift
                || _permissions.CanViewShiftMovements);
        shiftButton.Click += (_, _) =>
        {
            if (_operationsManager is null) return;
            using var form = new ShiftManagementForm(_operationsManager, _user, _whatsAppService, _settingsManager, _onlineOrderManager, _permissions, _service);
            ModalMask.ShowDialog(form, this);
            // Closing or opening a shift may change which accounts may be seen. If the current
            // account is no longer visible, the view returns to the tables.
            RefreshAccountVisibilityContext();
            if (_accountId is not null && !_service.CanViewAccount(_service.GetAccount(_accountId.Value), _accountVisibilityScope))
            {
                ShowTables();
                return;
            }
            if (!HasOrderContext) ShowTables();
        };
        var configButton = HeaderButton("CONFIG.", Theme.NavySoft, 92);
        configButton.Enabled = _user.CanManageCatalog && _settingsManager is not null;
        configButton.Click += async (_, _) =>
        {
            if (_settingsManager is null) return;
            using var form = new PosSettingsForm(_settingsManager, _customerDisplaySettingsManager, true, true, null, "OPÇÕES DO MÓDULO", _companyId, _dataFile);
            ModalMask.ShowDialog(form, this);
            // Display, scanner and customer display are reloaded after every close of the settings
            // form. The layout is only rebuilt when the form reports a change.
            _lineDisplayController?.Reload();
            StartBarcodeScanner();
            RefreshCustomerDisplay();
            if (form.UiLayoutChanged) ReloadUiLayout(true);
            try
            {
                // Errors are shown here rather than thrown, since an async event handler has no
                // caller that could catch them.
                await ReloadOnlineConnectionAsync();
            }
            catch (Exception exception)
            {
                PosMessageBox.Show(this, exception.Message, "Ligação dos pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var themeButton = HeaderButton(Theme.IsDark ? "☀" : "☾", Theme.NavySoft, 54);
        themeButton.AccessibleName = $"Activar modo {Theme.ModeLabel.ToLowerInvariant()}";
        themeButton.Click += (_, _) => Theme.ToggleAndRestart(this);

        // WinForms docks the last-added control first. The brand takes the left, the operator
        // takes the far right with the clock beside it, and the context label fills the middle.
        identityRow.Controls.Add(_operationalContextLabel);
        identityRow.Controls.Add(clock);
        identityRow.Controls.Add(person);
        identityRow.Controls.Add(_brandLabel);
        var functionsRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoScroll = false,
            BackColor = Theme.Navy,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        // With right-to-left flow the first control sits at the right edge. DASHBOARD is rightmost
        // and ONLINE is leftmost.
        functionsRow.Controls.AddRange(new Control[] { dashboardButton, productsButton, menusButton, roomsButton, shiftButton, configButton, themeButton, kdsButton, _onlineOrdersButton! });
        shell.Controls.Add(identityRow, 0, 0);
        shell.Controls.Add(functionsRow, 0, 1);
        _headerPanel.Controls.Add(shell);
        RefreshOperationalHeader();
        return _headerPanel;
    }

    private void StartOnlineOrderPolling()
    {
        if (_onlineOrderManager?.Enabled != true || _onlineOrdersButton is null) return;
        // The interval is in milliseconds; `PollSeconds` of 15 gives 15000.
        _onlineOrderTimer = new System.Windows.Forms.Timer { Interval = _onlineOrderManager.PollSeconds * 1000 };
        _onlineOrderTimer.Tick += async (_, _) => await RefreshOnlineOrderBadgeAsync();
        _onlineOrderTimer.Start();
        RefreshOnlineOrderBadgeAsync();
    }

    private async Task ReloadOnlineConnectionAsync()
    {
        if (_settingsManager is null || _onlineOrderManager is null) return;
        var settings = _settingsManager.ReadOnlineOrderingSetting();
        // Nothing is done when the current manager already uses these settings.
        if (_onlineOrderManager.UsesSettings(settings)) return;
        // The timer is stopped, then the method waits up to 35 s, checking every 100 ms, for any
        // refresh in progress to end. This keeps the old manager from being disposed while it is
        // in use. If a refresh is still running at the deadline, it throws and the timer stays
        // stopped.
        _onlineOrderTimer?.Stop();
        using var wait = PosWaitOverlay.Show(this, "A aplicar a nova ligação dos pedidos online…");
        var deadline = DateTime.UtcNow.AddSeconds(35);
        while (_refreshingOnlineOrders && DateTime.UtcNow < deadline) await Task.Delay(100);
        if (_refreshingOnlineOrders)
            throw new InvalidOperationException("A autorização foi guardada, mas ainda há uma operação online em curso. Feche e volte a abrir o POS para carregar a ligação nova. A consulta automática antiga foi suspensa.");
        // The new manager is built from the old one before the old one is disposed, and the field
        // already points to the new manager by then.
        var previous = _onlineOrderManager;
        _onlineOrderManager = previous.WithSettings(settings);
        previous.Dispose();
        // Reuses an existing timer with the new interval, or starts polling when none existed and
        // the new connection is enabled.
        if (_onlineOrderTimer is not null)
        {
            _onlineOrderTimer.Interval = _onlineOrderManager.PollSeconds * 1000;
            if (_onlineOrderManager.Enabled) _onlineOrderTimer.Start();
        }
        else if (_onlineOrderManager.Enabled)
        {
            StartOnlineOrderPolling();
        }
        if (_onlineOrderManager.Enabled) await RefreshOnlineOrderBadgeAsync();
    }

    private void StartReservationPolling()
    {
        // Only one reservation timer is ever created; it ticks every 30 s.
        if (_reservationReader is null || _reservationTimer is not null) return;
        _reservationTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
        _reservationTimer.Tick += async (_, _) => await RefreshReservationButtonAsync();
        _reservationTimer.Start();
        RefreshReservationButtonAsync();
    }

    private async Task RefreshReservationButtonAsync()
    {
        // The flag skips a tick while a read is still running. `IsDisposed` skips work once the
        // form is closed.
        if (_refreshingReservations || _reservationReader is null || IsDisposed) return;
        _refreshingReservations = true;
        try
        {
            var now = DateTime.Now;
            // The read runs on the thread pool; the form is checked again before the button is
            // touched.
            var reservations = await Task.Run(() => _reservationReader.ReadReservations());
            if (IsDisposed) return;
            // Counts against the time captured before the read.
            var count = reservations.Count(reservation => reservation.RequiresFutureAttention(now));
            _reservationsButton.Text = count > 0 ? $"Reservas ({count:N0})" : "Reservas";
            _reservationsButton.BackColor = count > 0 ? Theme.Orange : Theme.Blue;
            _reservationsButton.ForeColor = Color.White;
            _reservationsButton.AccessibleName = _reservationsButton.Text;
            _reservationsButton.AccessibleDescription = count > 0
                ? $"Existem {count:N0} reservas futuras pendentes ou confirmadas. Abre a gestão geral de reservas."
                : "Não existem reservas futuras pendentes ou confirmadas. Abre a gestão geral de reservas.";
            // Reset after a success so that the next failure is logged again. Only the first
            // failure in a run of failures reaches the log.
            _reservationReadFailureLogged = false;
        }
        catch (Exception exception)
        {
            _reservationsButton.Text = "Reservas";
            _reservationsButton.BackColor = Theme.Blue;
            _reservationsButton.ForeColor = Color.White;
            _reservationsButton.AccessibleName = "Reservas";
            _reservationsButton.AccessibleDescription = "O contador de reservas não está disponível. Abre a gestão para consultar o erro.";
            if (!_reservationReadFailureLogged)
            {
                AppDiagnostics.Log(exception, "Actualização do indicador de reservas");
                _reservationReadFailureLogged = true;
            }
        }
        finally
        {
            _refreshingReservations = false;
        }
    }

    private async Task RefreshOnlineOrderBadgeAsync()
    {
        if (_refreshingOnlineOrders || _onlineOrderManager is null || _onlineOrdersButton is null || _operationsManager is null) return;
        _refreshingOnlineOrders = true;
        try
        {
            // A null shift means no open shift. Waiter orders are then not imported, and pending
            // orders are read with a null shift id.
            var shift = await ReadOnlineShiftAsync(_operationsManager);
            var orders = await _onlineOrderManager.RefreshAsync(shift?.Id);
            var waiterImport = shift is null
                ? WaiterOrderImportResult.Empty
                : await ImportWaiterOrdersAsync(orders.Where(order => order.Channel == OnlineOrderChannel.WaiterApp).ToList(), shift);
            var pendingCount = _onlineOrderManager.ReadPendingOrders(shift?.Id).Count(order => order.Channel == OnlineOrderChannel.Online);
            // Import failures take priority, as in "ONLINE (!2)"; otherwise the pending count is
            // shown, as in "ONLINE (3)". A non-blank API diagnostic below overrides both with
            // "ONLINE (!)".
            _onlineOrdersButton.Text = waiterImport.Failures > 0
                ? $"ONLINE (!{waiterImport.Failures})"
                : pendingCount == 0 ? "ONLINE" : $"ONLINE ({pendingCount})";
            _onlineOrdersButton.BackColor = pendingCount == 0 && waiterImport.Failures == 0 ? Theme.Green : Theme.Orange;
            if (!string.IsNullOrWhiteSpace(_onlineOrderManager.ApiDiagnostic))
            {
                _onlineOrdersButton.Text = "ONLINE (!)";
                _onlineOrdersButton.BackColor = Theme.Orange;
                _onlineOrdersButton.AccessibleDescription = _onlineOrderManager.ApiDiagnostic;
            }
            else
            {
                _onlineOrdersButton.AccessibleDescription = "Abrir a gestão de pedidos online.";
            }
            // Passes on the tables changed by the waiter import.
            RegisterOnlineTableChanges(waiterImport.ChangedTableIds);
        }
        catch (Exception exception)
        {
            // Failures are only logged; the button keeps its last text.
            AppDiagnostics.Log(exception, "Actualização automática do indicador de pedidos online");
        }
        finally
        {
            _refreshingOnlineOrders = false;
        }
    }

    private static async Task<ErpShiftSummary?> ReadOnlineShiftAsync(AccessErpOperationsManager operations)
    {
        // The ERP read runs on the thread pool and races a 12-second delay. On timeout the read
        // keeps running and this method throws.
        var read = Task.Run(() => operations.ReadOpenShiftForSales());
        var completed = await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(12)));
        if (completed != read)
        {
            // Observa o trabalho interrompido para que uma excepção tardia não
            // fique sem observador caso o ficheiro ERP voltar a responder depois.
            _ = read.ContinueWith(
                static task => task.Exception,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            throw new TimeoutException("A leitura do turno no ERP demorou demasiado. Verifique o caminho da base e se ela está disponível em modo partilhado.");
        }
        return await read;
    }
}
