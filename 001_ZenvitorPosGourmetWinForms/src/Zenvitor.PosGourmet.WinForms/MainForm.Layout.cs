/*
 * Imports mobile waiter orders into table accounts, makes the affected table cards flash for a
 * limited number of timer ticks, and builds the three-column body of the main form: rooms sidebar,
 * product workspace and cart. The import loop returns the tables it changed, and
 * RegisterOnlineTableChanges sets a tick count for each of them in _onlineTableAlertTicks. That
 * dictionary is shared by the start, tick, apply and acknowledge methods, which only act on cards
 * currently shown in _content. The layout builders create the panels, wire resize and gesture
 * handlers, and keep fonts and toolbar arrangement in step with the active UI profile.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Handles each order on its own: a failing order is logged and counted, and the loop moves on
    /// to the next one. The result carries the failure count and the distinct ids of tables that
    /// received at least one imported line.
    /// </summary>
    private async Task<WaiterOrderImportResult> ImportWaiterOrdersAsync(
        IReadOnlyList<OnlineOrder> orders,
        ErpShiftSummary shift)
    {
        // With no online manager or no orders there is nothing to import, so the shared empty
        // result is returned.
        if (_onlineOrderManager is null || orders.Count == 0)
        {
            return WaiterOrderImportResult.Empty;
        }

        var failures = 0;
        // A set, so a table hit by several orders in one batch is reported once.
        var changedTableIds = new HashSet<int>();
        foreach (var order in orders)
        {
            // Declared outside the try so the catch block can roll back an account it created for
            // this order.
            Account? account = null;
            var createdAccount = false;
            try
            {
                // Orders from another shift, or without a positive table id, are rejected by
                // throwing, which sends them through the same failure path as any other error.
                if (order.ShiftId != shift.Id || order.TableId <= 0)
                {
                    throw new InvalidOperationException("O pedido móvel não pertence ao turno ou não identifica a mesa.");
                }

                var table = _service.GetTable(order.TableId);
                // A table that is now blocked, or that no longer belongs to the order's room, also
                // fails the order.
                if (table.RoomId != order.RoomId || table.IsBlocked)
                {
                    throw new InvalidOperationException($"A mesa {order.RoomName} - {order.TableName} deixou de estar disponível.");
                }

                // The operator level is clamped to 0..3 before the visibility scope is built, so a
                // level of 5 is treated as 3 and -1 as 0.
                var scope = new AccountVisibilityScope(shift.RegisterTypeId, Math.Clamp(order.OperatorLevel, 0, 3));
                var openAccounts = _service.GetOpenAccounts(table.Id, scope);
                // Prefers an open account that already holds a line from an online order of the
                // same slot. If none matches, a table with exactly one open account reuses it.
                // With two or more unrelated accounts, or none, a new account is created.
                account = openAccounts.FirstOrDefault(candidate => candidate.Lines
                    .Any(line => !string.IsNullOrWhiteSpace(line.OnlineOrderId)
                                 && _onlineOrderManager.IsOrderFromSlot(line.OnlineOrderId!, order.SlotId)));
                account ??= openAccounts.Count == 1 ? openAccounts[0] : null;
                if (account is null)
                {
                    account = _service.CreateAccount(table.Id, false);
                    createdAccount = true;
                }

                // The shift, register and operator details are stamped on the account before any
                // lines are imported. A blank operator name falls back to the generic waiter
                // label, here and in the other two places below.
                _service.SetAccountAccessMetadata(
                    account.Id,
                    shift.Id,
                    shift.RegisterTypeId,
                    shift.RegisterName,
                    order.OperatorId,
                    string.IsNullOrWhiteSpace(order.OperatorName) ? "Empregado de mesa" : order.OperatorName,
                    order.OperatorLevel);

                // Only lines still pending at the restaurant are imported. Lines in any other
                // status are left alone.
                var importLines = order.Lines
                    .Where(line => line.Status == OnlineOrderStatus.PendingRestaurant)
                    .Select(line => new OnlineOrderImportLine(
                        order.Id,
                        line.Id,
                        line.ProductCode,
                        line.Quantity,
                        line.Notes,
                        line.ModifierIds))
                    .ToList();
                var import = _service.ImportOnlineOrder(account.Id, importLines);
                // Printing and sending only happen when the import actually added lines. Only then
                // is the table recorded as changed.
                if (import.ImportedLines > 0)
                {
                    changedTableIds.Add(table.Id);
                    // Takes the lines that are neither removed nor sent, before SendOrder is
                    // called, so the kitchen ticket lists what this send covers. Printing is
                    // skipped when there are no settings or no such lines.
                    var kitchenLines = account.Lines.Where(line => !line.IsRemoved && !line.IsSent).ToList();
                    if (_settingsManager is not null && kitchenLines.Count > 0)
                    {
                        CommandOrderPrinter.Print(
                            account,
                            table,
                            kitchenLines,
                            _settingsManager.Read(),
                            string.IsNullOrWhiteSpace(order.OperatorName) ? "Empregado de mesa" : order.OperatorName);
                    }

                    _service.SendOrder(account.Id);
                }

                // Every pending line is reported as accepted and none as rejected, using the
                // order's version. This happens even when the import added no lines.
                var acceptedLineIds = order.Lines
                    .Where(line => line.Status == OnlineOrderStatus.PendingRestaurant)
                    .Select(line => line.Id)
                    .ToList();
                await _onlineOrderManager.RecordDecisionAsync(
                    new OnlineOrderDecision(
                        order.Id,
                        order.Version,
                        acceptedLineIds,
                        Array.Empty<string>(),
                        table.Id,
                        account.Id,
                        order.OperatorId,
                        string.IsNullOrWhiteSpace(order.OperatorName) ? "Empregado de mesa" : order.OperatorName,
                        DateTime.UtcNow),
                    CancellationToken.None);
            }
            catch (Exception exception)
            {
                // Only an account created in this iteration, and still holding no lines, is
                // removed. An existing account, or one that already has lines, is kept.
                failures++;
                if (createdAccount && account is not null && account.Lines.Count == 0)
                {
                    _service.RemoveEmptyAccount(account.Id);
                }

                AppDiagnostics.Log(exception, "Importação automática do pedido móvel " + order.Id);
            }
        }

        return new WaiterOrderImportResult(failures, changedTableIds.ToList());
    }

    /// <summary>
    /// Each distinct table gets a full OnlineTableAlertFlashTicks count, so a table that is already
    /// flashing starts its count again. An empty input causes no redraw.
    /// </summary>
    private void RegisterOnlineTableChanges(IEnumerable<int> tableIds)
    {
        var needsRedraw = false;
        foreach (var tableId in tableIds.Distinct())
        {
            _onlineTableAlertTicks[tableId] = OnlineTableAlertFlashTicks;
            needsRedraw = true;
        }

        if (!needsRedraw)
        {
            return;
        }

        RenderRooms();
        // The table grid is only re-shown when no order is being edited, so an open order screen
        // is not replaced.
        if (!HasOrderContext)
        {
            ShowTables();
        }
    }

    /// <summary>
    /// Resetting the phase to false and applying it draws the cards in their normal colors first.
    /// The first timer tick then switches them to the alert colors. The timer is created once and
    /// reused, and it is stopped when no alerting card is on screen.
    /// </summary>
    private void StartVisibleOnlineTableAlerts()
    {
        var visibleAlertIds = VisibleOnlineTableAlertIds();
        if (visibleAlertIds.Count == 0)
        {
            _onlineTableAlertTimer?.Stop();
            return;
        }

        _onlineTableAlertTimer ??= CreateOnlineTableAlertTimer();
        _onlineTableAlertPhase = false;
        ApplyOnlineTableAlertPhase(visibleAlertIds);
        _onlineTableAlertTimer.Start();
    }

    private System.Windows.Forms.Timer CreateOnlineTableAlertTimer()
    {
        // Each 450 ms tick flips the phase, so one full on/off flash takes two ticks.
        var timer = new System.Windows.Forms.Timer { Interval = 450 };
        timer.Tick += (_, _) => TickOnlineTableAlerts();
        return timer;
    }

    /// <summary>
    /// Only cards currently on screen lose ticks, so tables in a room that is not shown keep their
    /// remaining count. For example, a table with 3 ticks left goes to 2 and then 1, and on the
    /// next tick it is removed from the dictionary.
    /// </summary>
    private void TickOnlineTableAlerts()
    {
        var visibleAlertIds = VisibleOnlineTableAlertIds();
        if (visibleAlertIds.Count == 0)
        {
            _onlineTableAlertTimer?.Stop();
            return;
        }

        _onlineTableAlertPhase = !_onlineTableAlertPhase;
        ApplyOnlineTableAlertPhase(visibleAlertIds);

        // Expired ids are collected first and removed after the loop, so the dictionary is not
        // changed while its entries are being read.
        var expiredTableIds = new List<int>();
        foreach (var tableId in visibleAlertIds)
        {
            if (!_onlineTableAlertTicks.TryGetValue(tableId, out var remainingTicks))
            {
                continue;
            }

            remainingTicks--;
            if (remainingTicks <= 0)
            {
                expiredTableIds.Add(tableId);
            }
            else
            {
                _onlineTableAlertTicks[tableId] = remainingTicks;
            }
        }

        if (expiredTableIds.Count == 0)
        {
            return;
        }

        foreach (var tableId in expiredTableIds)
        {
            _ = _onlineTableAlertTicks.Remove(tableId);
        }

        // A redraw is only needed when at least one alert ended, to restore the card's normal
        // look.
        RenderRooms();
        if (!HasOrderContext)
        {
            ShowTables();
        }
    }

    /// <summary>
    /// Table cards are recognised by their control name and an int Tag holding the table id. Only
    /// ids with remaining alert ticks are returned, each id once.
    /// </summary>
    private List<int> VisibleOnlineTableAlertIds()
    {
        return _content.Controls.Cast<Control>()
            .Where(control => control.Name == TableCardControlName
                              && control.Tag is int tableId
                              && _onlineTableAlertTicks.ContainsKey(tableId))
            .Select(control => (int)control.Tag!)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// In the alert phase a card gets the alert background and a red accent. Otherwise it gets the
    /// surface color and an orange accent. The accent is searched for through all nested child
    /// controls.
    /// </summary>
    private void ApplyOnlineTableAlertPhase(IReadOnlyCollection<int> visibleIds)
    {
        var visible = visibleIds.ToHashSet();
        foreach (Control control in _content.Controls)
        {
            if (control.Name != TableCardControlName
                || control.Tag is not int tableId
                || !visible.Contains(tableId))
            {
                continue;
            }

            control.BackColor = _onlineTableAlertPhase
                ? OnlineTableAlertBackColor()
                : Theme.Surface;
            if (control.Controls.Find(TableCardAccentControlName, true).FirstOrDefault() is { } accent)
            {
                accent.BackColor = _onlineTableAlertPhase ? Theme.Red : Theme.Orange;
            }
        }
    }

    private void AcknowledgeOnlineTableAlert(int tableId)
    {
        // Remove returns false for a table that was not alerting, which skips the redraw.
        if (!_onlineTableAlertTicks.Remove(tableId))
        {
            return;
        }

        RenderRooms();
        // The timer is stopped once no visible card is alerting. Alerts on tables that are not
        // shown keep their ticks.
        if (VisibleOnlineTableAlertIds().Count == 0)
        {
            _onlineTableAlertTimer?.Stop();
        }
    }

    /// <summary>
    /// Chooses a dark or light alert background to match the current theme.
    /// </summary>
    private static Color OnlineTableAlertBackColor()
    {
        return Theme.IsDark
            ? Color.FromArgb(72, 43, 31)
            : Color.FromArgb(255, 237, 222);
    }

    /// <summary>
    /// The unscaled width is stored per button in _headerButtonBaseWidths, next to the scaled width
    /// that is applied now.
    /// </summary>
    private Button HeaderButton(string text, Color color, int width)
    {
        var button = Theme.Button(text, color, _uiLayout.HeaderButtonHeight);
        button.Width = HeaderButtonWidth(button, width);
        button.Height = _uiLayout.HeaderButtonHeight;
        button.Margin = new Padding(0, 2, 6, 2);
        _headerButtonBaseWidths[button] = width;
        return button;
    }

    /// <summary>
    /// Takes the larger of the scaled base width and the text width plus padding plus 20 px, so the
    /// label always fits. For example, text measuring 80 px with 10 px of horizontal padding needs
    /// at least 110 px.
    /// </summary>
    private int HeaderButtonWidth(Button button, int baseWidth)
    {
        return Math.Max(
            _uiLayout.ScaleWidth(baseWidth, Math.Min(baseWidth, 54)),
            TextRenderer.MeasureText(button.Text, button.Font).Width + button.Padding.Horizontal + 20);
    }

    /// <summary>
    /// Three columns: a sidebar of computed width, a workspace taking the remaining percentage, and
    /// a cart of fixed layout width. On resize only the sidebar column and the brand label are
    /// recomputed.
    /// </summary>
    private Control BuildBody()
    {
        _bodyLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            ColumnCount = 3,
            RowCount = 1
        };
        var body = _bodyLayout;
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SidebarWidth()));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _uiLayout.CartWidth));
        body.ClientSizeChanged += (_, _) =>
        {
            body.ColumnStyles[0].Width = SidebarWidth();
            _brandLabel.Width = SidebarWidth();
        };

        body.Controls.Add(BuildRoomsSidebar(), 0, 0);
        body.Controls.Add(BuildWorkspace(), 1, 0);
        body.Controls.Add(BuildCart(), 2, 0);
        return body;
    }

    /// <summary>
    /// Fill controls are added before the Top and Bottom ones because WinForms docks later-added
    /// controls first. The title and the session strip therefore claim their edges, and the room
    /// and family lists share the space that is left.
    /// </summary>
    private Control BuildRoomsSidebar()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Surface,
            Padding = new Padding(_uiLayout.ScaleWidth(ProductCardHorizontalMargin, 10))
        };
        _roomsPanel = panel;

        _sidebarTitle = Theme.Label("SALAS", 10, FontStyle.Bold, Theme.Muted);
        _sidebarTitle.Dock = DockStyle.Top;
        _sidebarTitle.Height = 36;
        _sidebarTitle.AutoSize = false;
        _sidebarTitle.TextAlign = ContentAlignment.MiddleLeft;

        _roomList.Dock = DockStyle.Fill;
        _roomList.FlowDirection = FlowDirection.TopDown;
        _roomList.WrapContents = false;
        _roomList.AutoScroll = true;
        _roomList.ClientSizeChanged += (_, _) => ResizeRoomButtons();

        panel.Controls.Add(_roomList);
        // The family list is configured and hidden in BuildWorkspace, but it lives here, in the
        // same fill area as the room list.
        panel.Controls.Add(_familyList);
        panel.Controls.Add(_sidebarTitle);

        var dataSource = new Label
        {
            Text = _dataSourceLabel,
            Dock = DockStyle.Fill,
            ForeColor = Theme.Muted,
            Font = new Font("Segoe UI", 8.5f),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };
        // Clicking the data source label shows the full data file path in a message box.
        dataSource.Click += (_, _) => PosMessageBox.Show(this, _dataFile, "Ficheiro de dados", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Three fixed rows, top to bottom: data source label, change-operator button and exit
        // button.
        _roomsSession = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = _uiLayout.ScaleHeight(176, 146),
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0, 6, 0, 0),
            BackColor = Theme.Surface
        };
        var session = _roomsSession;
        session.RowStyles.Add(new RowStyle(SizeType.Absolute, _uiLayout.ScaleHeight(54, 44)));
        session.RowStyles.Add(new RowStyle(SizeType.Absolute, _uiLayout.ScaleHeight(58, 48)));
        session.RowStyles.Add(new RowStyle(SizeType.Absolute, _uiLayout.ScaleHeight(58, 48)));

        var changeButton = Theme.Button("TROCAR OPERADOR", Theme.NavySoft, 52);
        changeButton.Dock = DockStyle.Fill;
        changeButton.Margin = new Padding(0, 3, 0, 3);
        changeButton.Click += (_, _) => Logout();
        var exitButton = Theme.Button("SAIR", Theme.Red, 52);
        exitButton.Dock = DockStyle.Fill;
        exitButton.Margin = new Padding(0, 3, 0, 0);
        exitButton.Click += (_, _) => ExitApplication();
        session.Controls.Add(dataSource, 0, 0);
        session.Controls.Add(changeButton, 0, 1);
        session.Controls.Add(exitButton, 0, 2);
        panel.Controls.Add(session);

        return panel;
    }


    private void ExitApplication()
    {
        // Closes only after the user confirms. LogoutRequested is left unset, unlike in Logout.
        if (PosMessageBox.Show(this, "Deseja sair do POS Gourmet?", "Sair", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            Close();
        }
    }

    private void Logout()
    {
        // The flag is set before Close, so code reading it after the form closes can tell a logout
        // from an exit.
        LogoutRequested = true;
        Close();
    }

    private Control BuildWorkspace()
    {
        var workspace = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            Padding = new Padding(_uiLayout.WorkspacePadding)
        };
        _workspacePanel = workspace;

        // Horizontal scrolling is switched off, so cards wrap and only scroll vertically.
        _content.Dock = DockStyle.Fill;
        _content.AutoScroll = true;
        _content.WrapContents = true;
        _content.Padding = new Padding(0, 8, 0, 8);
        _content.BackColor = Theme.Background;
        _content.HorizontalScroll.Enabled = false;
        _content.HorizontalScroll.Visible = false;
        // The content panel holds one kind of card at a time, so the type of its first child
        // decides which resize routine runs.
        _content.ClientSizeChanged += (_, _) =>
        {
            if (_content.Controls.Count == 0)
            {
                return;
            }

            var currentType = _content.Controls[0].GetType();
            if (currentType == typeof(ProductTile))
            {
                ResizeProductTiles();
            }
            else if (currentType == typeof(Button))
            {
                ResizeCategoryButtons();
            }
            else if (currentType == typeof(TableCard))
            {
                ResizeTableCards();
            }
        };
        // On layout, only product tiles and category buttons are refitted. Table cards are
        // refitted on client size changes.
        _content.Layout += (_, _) =>
        {
            if (_content.Controls.Count == 0)
            {
                return;
            }

            var currentType = _content.Controls[0].GetType();
            if (currentType == typeof(ProductTile))
            {
                ResizeProductTiles();
            }
            else if (currentType == typeof(Button))
            {
                ResizeCategoryButtons();
            }
        };
        _content.MouseMove += ProductGestureMouseMove;
        _content.MouseUp += ProductGestureMouseUp;

        _familyList.Dock = DockStyle.Fill;
        _familyList.FlowDirection = FlowDirection.TopDown;
        _familyList.WrapContents = false;
        _familyList.AutoScroll = true;
        _familyList.Padding = new Padding(0, 5, 0, 3);
        _familyList.BackColor = Theme.Surface;
        _familyList.Visible = false;
        _familyList.ClientSizeChanged += (_, _) => ResizeParentCategoryButtons();
        // When mouse capture changes, every family button is reset to the soft border color and
        // the list is repainted.
        _familyList.MouseCaptureChanged += (_, _) =>
        {
            _familyList.Controls.OfType<Button>().ToList().ForEach(item => item.BackColor = Theme.BorderSoft);
            _familyList.Invalidate();
        };
        // The family list, sub-family strip and content panel share the same gesture move and up
        // handlers.
        _familyList.MouseMove += ProductGestureMouseMove;
        _familyList.MouseUp += ProductGestureMouseUp;

        _subFamilyList.Dock = DockStyle.Top;
        _subFamilyList.Height = _uiLayout.SubFamilyStripHeight;
        _subFamilyList.WrapContents = false;
        _subFamilyList.AutoScroll = true;
        _subFamilyList.Padding = new Padding(0, 3, 0, 3);
        _subFamilyList.BackColor = Color.FromArgb(235, 240, 245);
        _subFamilyList.Visible = false;
        _subFamilyList.MouseMove += ProductGestureMouseMove;
        _subFamilyList.MouseUp += ProductGestureMouseUp;

        Panel? toolbar = null;
        toolbar = new Panel { Dock = DockStyle.Top, Height = _uiLayout.ToolbarHeight, BackColor = Theme.Background };
        // Both title fonts are disposed together when the toolbar is disposed.
        var titleFont = _pageTitle.Font;
        var compactTitleFont = new Font(titleFont.FontFamily, 14, titleFont.Style);
        toolbar.Disposed += (_, _) =>
        {
            titleFont.Dispose();
            compactTitleFont.Dispose();
        };

        _pageTitle.AutoSize = false;
        _pageTitle.AutoEllipsis = true;

        _pageSubtitle.AutoSize = false;

        _search.Font = new Font("Segoe UI", 11);
        _search.PlaceholderText = "Pesquisar artigo ou código...";
        _search.BorderStyle = BorderStyle.FixedSingle;

        _openAccountsButton.Font = new Font("Segoe UI Semibold", 9);

        _reservationsButton.Font = new Font("Segoe UI Semibold", 9.5f);
        _reservationsButton.ForeColor = Color.White;
        _reservationsButton.AccessibleName = "Reservas";
        _reservationsButton.AccessibleDescription = "Abre a gestão geral de reservas de mesas.";
        _reservationsButton.Click += OpenReservationsFromToolbar;

        toolbar.Controls.AddRange(new Control[] { _pageTitle, _pageSubtitle, _openAccountsButton, _backButton, _search, _reservationsButton });
        var arrangingToolbar = false;

        // The arrangingToolbar flag stops a nested call when changing sizes or positions raises
        // layout events that lead back here.
        void arrangeToolbar()
        {
            if (arrangingToolbar || toolbar is null)
            {
                return;
            }

            arrangingToolbar = true;
            try
            {
                var compact = _uiLayout.Profile == PosUiProfile.Compact;
                toolbar.Height = _uiLayout.ToolbarHeight;
                _pageTitle.Font = compact ? compactTitleFont : titleFont;
                // Hidden buttons still get a fixed width.
                if (!_backButton.Visible)
                {
                    _backButton.Width = 50;
                }

                if (!_openAccountsButton.Visible)
                {
                    _openAccountsButton.Width = 52;
                }

                var actionGap = _uiLayout.ScaleWidth(12, 8);
                _reservationsButton.Width = HeaderButtonWidth(_reservationsButton, _uiLayout.ReservationButtonWidth);
                _reservationsButton.Height = _uiLayout.ToolbarButtonHeight;
                _reservationsButton.Left = Math.Max(
                    _pageTitle.Right + actionGap,
                    toolbar.ClientSize.Width - _reservationsButton.Width - actionGap);
                _reservationsButton.Top = _uiLayout.ScaleY(10, compensation: compact ? 3 : 5);

                var backWidth = _backButton.Visible ? _backButton.Width : 0;
                var openWidth = _openAccountsButton.Visible ? _openAccountsButton.Width : 0;
                // Counts the widths of the visible buttons, each followed by a gap. For example,
                // back 50, open 52, reservations 120 and gap 12 give 258. In a 900 px toolbar the
                // search box may then take up to 642 px, capped by MaximumSearchWidth.
                var occupiedWidth = backWidth + (backWidth > 0 ? actionGap : 0)
                                    + openWidth + (openWidth > 0 ? actionGap : 0)
                                    + _reservationsButton.Width + actionGap;
                var searchWidth = Math.Min(_uiLayout.MaximumSearchWidth, toolbar.ClientSize.Width - occupiedWidth);
                // The title takes what the search box and reservations button leave, minus three
                // gaps, but never less than MinimumTitleWidth.
                _pageTitle.Width = Math.Max(_uiLayout.MinimumTitleWidth, toolbar.ClientSize.Width - searchWidth - _reservationsButton.Width - (actionGap * 3));

                if (_backButton.Visible)
                {
                    _backButton.Height = _uiLayout.ToolbarButtonHeight;
                    _backButton.Left = _uiLayout.ScaleX(16);
                    _backButton.Top = _uiLayout.ScaleY(10, compensation: compact ? 3 : 5);
                }

                if (_openAccountsButton.Visible)
                {
                    _openAccountsButton.Height = _uiLayout.ToolbarButtonHeight;
                    _openAccountsButton.Left = _backButton.Visible
                        ? _backButton.Right + actionGap
                        : _uiLayout.ScaleX(16);
                    _openAccountsButton.Top = _uiLayout.ScaleY(10, compensation: compact ? 3 : 5);
                }

                // The search box sits left of the reservations button, never further left than
                // MinimumSearchLeft.
                _search.Left = Math.Max(_uiLayout.MinimumSearchLeft, _reservationsButton.Left - searchWidth - actionGap);
                _search.Top = _uiLayout.ScaleY(12, 2, compact ? 3 : 5);
                _search.Width = searchWidth;
                _pageTitle.Top = _uiLayout.ScaleY(6, compensation: compact ? 3 : 5);
                _pageSubtitle.Top = _uiLayout.ScaleY(31, 26, compact ? 5 : 7);
                _pageSubtitle.Hide();
            }
            finally
            {
                arrangingToolbar = false;
            }
        }

        // Resizing the toolbar, changing the reservations text, and calls through
        // _syncWorkspaceToolbar all re-run the adaptive arrangement. It is also run once here.
        var toolbarLayout = new AdaptiveToolbarLayout(this, toolbar, titleFont, compactTitleFont);
        toolbar.ClientSizeChanged += (_, _) =>
        {
            toolbarLayout.Arrange();
        };
        _reservationsButton.TextChanged += (_, _) => toolbarLayout.Arrange();
        _syncWorkspaceToolbar = toolbarLayout.Arrange;
        toolbarLayout.Arrange();

        // The content panel is added first and the toolbar last, so the toolbar docks at the very
        // top, the sub-family strip goes below it, and the content fills the rest.
        workspace.Controls.Add(_content);
        workspace.Controls.Add(_subFamilyList);
        workspace.Controls.Add(toolbar);

        return workspace;
    }

    // The workspace tells its cards apart by type to fit them to the new width.
    private sealed class ProductTile : Panel
    {
    }

    /// <summary>
    /// A distinct type, so the content resize handlers can recognise a grid of table cards.
    /// </summary>
    private sealed class TableCard : FocusablePanel
    {
    }

    private void ResizeProductTiles() => ResizeContentCards();

    private void ResizeTableCards() => ResizeContentCards();

    /// <summary>
    /// Each button's width is set only when it differs, so buttons that already have the right
    /// width are not assigned again from inside the Layout handler.
    /// </summary>
    private void ResizeCategoryButtons()
    {
        var width = CalculateProductCardWidth();
        foreach (var button in _content.Controls.OfType<Button>())
            if (button.Width != width) button.Width = width;
    }

    private void ResizeParentCategoryButtons() => ResizeFamilyButtons();
}
