/*
 * Shows a full-screen inbox of pending online orders, lets the operator accept or reject each
 * pending line, and posts the accepted lines into a POS account; it also creates and reprints QR
 * or link access slots. On Shown, ReloadAsync reads the open shift, rebuilds the account
 * visibility scope, and refreshes orders from the manager, keeping only the inbox channel. It then
 * loads the destination tables and selects the first order. Selecting an order fills the lines
 * grid and refreshes its stock column. Confirming re-reads the order, rechecks stock, finds or
 * creates the target account, imports the lines and records the decision. The selected order,
 * table, account and scope are shared form state that reloads and selections rebuild, and a
 * successful acceptance exposes the account through AcceptedAccountId and closes with
 * DialogResult.OK.
 */
using System.Net.Http;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Two modes are fixed at construction. With tableless set, the inbox lists Backoffice-channel
/// orders and accepted lines go to a new account on _tablelessTableId. Otherwise it lists
/// QrCode-channel orders and the operator picks a table and an account.
/// </summary>
internal sealed class OnlineOrdersForm : Form
{
    private readonly OnlineOrderManager _manager;
    private readonly PosService _service;
    private readonly AccessErpOperationsManager _operations;
    private readonly AccessErpPosSettingsManager _settingsManager;
    private readonly ZenvitorWhatsAppService? _whatsAppService;
    private readonly ErpUserSession _user;
    private readonly OnlineOrderStockService _stockService;
    /// <summary>
    /// Guards CreateSlotAsync against re-entry: it is set before the first await and cleared in its
    /// finally block, so a second click during slot creation returns at once.
    /// </summary>
    private bool _creatingQr;
    private readonly DataGridView _orders = Grid();
    private readonly DataGridView _lines = Grid();
    private readonly Button _tableSelector = Theme.Button("ESCOLHER SALA / MESA", Theme.NavySoft, 62);
    private readonly Button _accountSelector = Theme.Button("ESCOLHER CONTA", Theme.NavySoft, 62);
    private readonly Label _summary = Theme.Label("Seleccione um pedido", 10F, FontStyle.Bold, Theme.Muted);
    private readonly Label _exchange = Theme.Label(string.Empty, 8.5F, color: Theme.Muted);
    /// <summary>
    /// When true, the destination picker is replaced by a notice and LoadTables is skipped.
    /// </summary>
    private readonly bool _tableless;
    /// <summary>
    /// Table that receives the new account in tableless mode; ConfirmAsync refuses to accept lines
    /// when this is zero or negative.
    /// </summary>
    private readonly int _tablelessTableId;
    private readonly OnlineOrderChannel _employeeChannel;
    /// <summary>
    /// Current order and destination. LoadTables and LoadAccounts rebuild the table and account,
    /// and ConfirmAsync reads them when posting.
    /// </summary>
    private OnlineOrder? _selectedOrder;
    private TableChoice? _selectedTable;
    private AccountChoice? _selectedAccount;
    private List<TableChoice> _tableChoices = [];
    private List<AccountChoice> _accountChoices = [];
    /// <summary>
    /// Register type plus clamped user level, used to filter tables and accounts. It starts with
    /// register type 0 and is rebuilt from the shift on every reload and confirmation.
    /// </summary>
    private AccountVisibilityScope _visibilityScope;
    /// <summary>
    /// Set only after accepted lines were imported and the decision recorded; a caller can read it
    /// once the form closes with DialogResult.OK.
    /// </summary>
    public Guid? AcceptedAccountId { get; private set; }

    /// <summary>
    /// The stock service wraps the given reader, tableless and tablelessTableId choose the mode,
    /// and employeeChannel sets which channel the employee QR button creates (Waiter by default).
    /// </summary>
    public OnlineOrdersForm(
        OnlineOrderManager manager,
        PosService service,
        AccessErpOperationsManager operations,
        AccessErpPosSettingsManager settingsManager,
        ErpUserSession user,
        IOnlineOrderStockReader stockReader,
        ZenvitorWhatsAppService? whatsAppService = null,
        bool tableless = false,
        int tablelessTableId = 0,
        OnlineOrderChannel employeeChannel = OnlineOrderChannel.Waiter)
    {
        _manager = manager;
        _service = service;
        _operations = operations;
        _settingsManager = settingsManager;
        _user = user;
        _stockService = new OnlineOrderStockService(stockReader);
        _whatsAppService = whatsAppService;
        _tableless = tableless;
        _tablelessTableId = tablelessTableId;
        _employeeChannel = employeeChannel;
        // Level is clamped to 0..3, so 5 becomes 3 and -1 becomes 0; register type 0 holds until
        // ReloadAsync reads the shift.
        _visibilityScope = new AccountVisibilityScope(0, Math.Clamp(_user.Level, 0, 3));
        Text = "Pedidos Online";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Falls back to 1366x768 when no primary screen is reported; Shown later resizes the form
        // to the screen it actually opened on.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10F);
        // KeyPreview lets the form see Escape first, so Escape closes it even while a grid has
        // focus.
        KeyPreview = true;
        BuildLayout();
        ConfigureGrids();
        PosFormVisualSystem.Apply(this);
        PosFormVisualSystem.ApplyEditableGrid(_lines); // the decision check boxes
        // Orders are first loaded here, after the form is on screen, not in the constructor.
        // ReloadAsync catches its own errors, so this awaited call does not throw out of the event
        // handler.
        Shown += async (_, _) =>
        {
            Bounds = Screen.FromControl(this).Bounds;
            await ReloadAsync();
        };
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
        };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        var close = Theme.Button("FECHAR", Theme.Red, 50);
        close.Dock = DockStyle.Right;
        close.Width = 120;
        close.Click += (_, _) => Close();
        var reprint = Theme.Button("REIMPRIMIR QR", Theme.NavySoft, 50);
        reprint.Dock = DockStyle.Right;
        reprint.Width = 160;
        // Errors are caught here because this handler awaits ReprintSlotAsync directly, outside
        // the Button helper that catches errors for the footer buttons.
        reprint.Click += async (_, _) =>
        {
            try { await ReprintSlotAsync(); }
            catch (Exception exception)
            { PosMessageBox.Show(this, exception.Message, "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        // The caption says LINK instead of QR in tableless mode; the channel created is
        // _employeeChannel either way.
        var employeeQr = Theme.Button(_tableless ? "LINK EMPREGADO" : "QR EMPREGADO", Theme.Green, 50);
        employeeQr.Dock = DockStyle.Right;
        employeeQr.Width = 170;
        // CreateSlotAsync reports its own errors, so it is awaited without a wrapper.
        employeeQr.Click += async (_, _) => await CreateSlotAsync(_employeeChannel);
        var qr = Theme.Button("QR CLIENTE", Theme.Orange, 50);
        qr.Dock = DockStyle.Right;
        qr.Width = 140;
        qr.Click += async (_, _) => await CreateSlotAsync(OnlineOrderChannel.QrCode);
        var title = new Label { Dock = DockStyle.Fill, Text = "PEDIDOS ONLINE", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 17F, FontStyle.Bold) };
        // Docked controls are laid out from the last added to the first. Close therefore sits at
        // the far right, followed leftwards by reprint, employee QR and customer QR, and the fill
        // title, added first, takes the remaining width.
        header.Controls.Add(title);
        header.Controls.Add(qr);
        header.Controls.Add(employeeQr);
        header.Controls.Add(reprint);
        header.Controls.Add(close);

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(16, 14, 16, 10)
        };
        // The orders list takes 31% of the width and the detail area 69%.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 69F));
        body.Controls.Add(PanelWithTitle("SOLICITAÇÕES PENDENTES", _orders), 0, 0);

        var detail = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(8, 0, 0, 0) };
        // Detail rows: the summary label at 54 px, the lines grid taking all remaining height, and
        // the destination picker or tableless notice at 98 px.
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 98F));
        _summary.Dock = DockStyle.Fill;
        _summary.AutoSize = false;
        _summary.TextAlign = ContentAlignment.MiddleLeft;
        detail.Controls.Add(_summary, 0, 0);
        detail.Controls.Add(_lines, 0, 1);
        detail.Controls.Add(BuildDestination(), 0, 2);
        body.Controls.Add(detail, 1, 0);

        // Footer: status text at 25%, ACTUALIZAR at 15%, then three equal action columns.
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 82, ColumnCount = 5, Padding = new Padding(16, 12, 16, 12), BackColor = Theme.Surface
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
        _exchange.Dock = DockStyle.Fill;
        _exchange.AutoSize = false;
        _exchange.TextAlign = ContentAlignment.MiddleLeft;
        // Initial status text only; ReloadAsync replaces it based on the manager's API diagnostic.
        _exchange.Text = _manager.UsesDirectApi ? "API DIRECTA: activa • Sync SERVER independente" : "SEM TOKEN/API KEY • fila local: " + _manager.ExchangeFilePath;
        _exchange.ForeColor = _manager.UsesDirectApi ? Theme.Green : Theme.Red;
        // These async lambdas bind to the Func<Task> overload of Button, which catches exceptions
        // and shows them, so errors thrown by ConfirmAsync or RejectOrderAsync reach the operator
        // as warnings.
        var refresh = Button("ACTUALIZAR", Theme.Blue, async () => await ReloadAsync());
        var accept = Button("ACEITAR PEDIDO", Theme.NavySoft, async () =>
        {
            // Ticks Accept on every line whose product exists and clears every Reject box. Lines
            // with a read-only Accept cell stay unticked, so this button neither accepts nor
            // rejects them.
            MarkAll(accept: true, reject: false);
            await ConfirmAsync();
        });
        // Rejects all pending lines after a confirmation; the ticked boxes are ignored.
        var reject = Button("REJEITAR PEDIDO", Theme.Red, async () => await RejectOrderAsync());
        // Applies exactly the ticked boxes, so unticked lines stay pending for a later decision.
        var confirm = Button("CONFIRMAR SELECÇÃO", Theme.Green, async () => await ConfirmAsync());
        footer.Controls.Add(_exchange, 0, 0);
        footer.Controls.Add(refresh, 1, 0);
        footer.Controls.Add(accept, 2, 0);
        footer.Controls.Add(reject, 3, 0);
        footer.Controls.Add(confirm, 4, 0);

        // Body is added before footer and header, so it is docked last and fills the space between
        // them.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
    }

    private Control BuildDestination()
    {
        // Tableless mode offers no table or account choice; for accepted lines ConfirmAsync
        // creates a new account on _tablelessTableId.
        if (_tableless)
        {
            var notice = Theme.Label("SEM SALA / MESA  •  As linhas aceites criam uma venda suspensa no POS Mini, pronta para recuperar e fechar.", 10.5F, FontStyle.Bold, Theme.Blue);
            notice.Dock = DockStyle.Fill;
            notice.AutoSize = false;
            notice.TextAlign = ContentAlignment.MiddleLeft;
            notice.Padding = new Padding(14, 8, 14, 8);
            notice.BackColor = Theme.Surface;
            return notice;
        }
        var destination = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 8, 0, 0), BackColor = Theme.Surface
        };
        destination.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        destination.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _tableSelector.Dock = DockStyle.Fill;
        _tableSelector.Margin = new Padding(0);
        _tableSelector.Font = new Font("Segoe UI Semibold", 10.5F);
        _accountSelector.Dock = DockStyle.Fill;
        _accountSelector.Margin = new Padding(0);
        _accountSelector.Font = new Font("Segoe UI Semibold", 10.5F);
        // Subscribed only in table mode; in tableless mode these selector buttons are never placed
        // on the form.
        _tableSelector.Click += (_, _) => ChooseTable();
        _accountSelector.Click += (_, _) => ChooseAccount();
        destination.Controls.Add(Labeled("SALA / MESA DE DESTINO", _tableSelector), 0, 0);
        destination.Controls.Add(Labeled("CONTA", _accountSelector), 1, 0);
        return destination;
    }

    private void ConfigureGrids()
    {
        Configure(_orders);
        Configure(_lines);
        // One order at a time: SelectOrder reads the first selected row's Tag.
        _orders.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _orders.MultiSelect = false;
        _orders.Columns.Add(TextColumn("Created", "Hora", 72));
        _orders.Columns.Add(TextColumn("Customer", "Cliente", 150, true));
        _orders.Columns.Add(Number("Items", "Itens", 58, "N0"));
        _orders.Columns.Add(Number("Total", "Total", 105, "#,##0.00 'Kz'"));
        _orders.SelectionChanged += (_, _) => SelectOrder();
        // A click forces the row to be reselected and calls SelectOrder even when the selection
        // did not change, so re-clicking an order rebuilds its lines and re-reads stock.
        // ClearSelection also raises SelectionChanged, so SelectOrder can run more than once per
        // click.
        _orders.CellClick += (_, e) =>
        {
            // RowIndex is -1 for the header row.
            if (e.RowIndex < 0) return;
            _orders.ClearSelection();
            _orders.Rows[e.RowIndex].Selected = true;
            _orders.CurrentCell = _orders.Rows[e.RowIndex].Cells[0];
            SelectOrder();
        };

        ConfigureLineColumns(_lines);
        // Commits a check box as soon as it becomes dirty, so CellValueChanged, and with it
        // KeepDecisionExclusive, fires on the click instead of when the cell loses focus.
        _lines.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_lines.IsCurrentCellDirty) _lines.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _lines.CellContentClick += (_, _) => _lines.EndEdit(); // Mono: the check box does not mark the cell dirty
        // Also fires for changes made in code, such as MarkAll and the clearing done by
        // KeepDecisionExclusive itself.
        _lines.CellValueChanged += (_, e) => KeepDecisionExclusive(e.RowIndex, e.ColumnIndex);
    }

    private static void ConfigureLineColumns(DataGridView grid)
    {
        // Accept and Reject are the only editable columns; TextColumn and Number create every
        // other column as ReadOnly.
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Accept", HeaderText = "Aceitar", Width = 60 });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Reject", HeaderText = "Rejeitar", Width = 60 });
        grid.Columns.Add(TextColumn("Code", "Código", 70));
        // Description and Notes both fill, splitting the leftover width 62:38.
        var description = TextColumn("Description", "Artigo", 150, true); description.FillWeight = 62F;
        grid.Columns.Add(description);
        grid.Columns.Add(Number("Quantity", "Qtd.", 65, "N2"));
        grid.Columns.Add(TextColumn("Unit", "Unidade", 62));
        // This is a text column because ApplyStockCell stores the state's DisplayText string in
        // it, and SelectOrder first puts a placeholder there.
        var stock = TextColumn("CurrentStock", "Stock atual", 92);
        stock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        stock.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        grid.Columns.Add(stock);
        grid.Columns.Add(Number("UnitPrice", "Preço", 86, "#,##0.00 'Kz'"));
        var notes = TextColumn("Notes", "Observações", 110, true); notes.FillWeight = 38F;
        grid.Columns.Add(notes);
    }

    private async Task ReloadAsync()
    {
        try
        {
            // The overlay is disposed when the try block ends, on success or failure, before any
            // error box appears.
            using var _ = PosWaitOverlay.Show(this, "A actualizar os pedidos online…");
            // The shift read times out after 12 s. A null shift still lets the inbox load: the
            // scope then uses the workstation register type and the refresh gets a null shift id.
            var shiftTask = ReadOpenShiftAsync();
            var shift = await shiftTask;
            _visibilityScope = await BuildVisibilityScopeAsync(shift);
            var orders = await _manager.RefreshAsync(shift?.Id, forceApiCheck: true);
            // Rows are cleared before the filtered list is added, so each reload shows only the
            // latest inbox.
            _orders.Rows.Clear();
            foreach (var order in orders.Where(order => IsInboxChannel(order.Channel, _tableless)))
            {
                // Items counts only Pending lines and Total uses PendingTotal, so a partly decided
                // order shows only what is still open. The order object rides in the row Tag for
                // SelectOrder.
                var row = _orders.Rows.Add(
                    order.CreatedAt.ToLocalTime().ToString("HH:mm"),
                    Blank(order.CustomerName),
                    order.Lines.Count(line => line.Status == OnlineOrderStatus.Pending),
                    order.PendingTotal);
                _orders.Rows[row].Tag = order;
            }
            // Tables are reloaded after the scope is rebuilt, so the destination list matches the
            // current register type and level.
            if (!_tableless) LoadTables();
            // The first order is selected automatically; with no rows the detail area is cleared
            // and shows the empty message.
            if (_orders.Rows.Count > 0)
            {
                _orders.ClearSelection();
                _orders.Rows[0].Selected = true;
                _orders.CurrentCell = _orders.Rows[0].Cells[0];
                SelectOrder();
            }
            else ClearOrder();
            // Any non-blank ApiDiagnostic turns the status red; the full diagnostic text is kept
            // in AccessibleDescription rather than shown.
            _exchange.Text = string.IsNullOrWhiteSpace(_manager.ApiDiagnostic)
                ? _manager.UsesDirectApi ? "API DIRECTA: activa • Sync SERVER independente" : "API não configurada"
                : "API EM ESPERA / ERRO • abra QR para consultar o diagnóstico";
            _exchange.ForeColor = string.IsNullOrWhiteSpace(_manager.ApiDiagnostic) ? Theme.Green : Theme.Red;
            _exchange.AccessibleDescription = _manager.ApiDiagnostic;
        }
        catch (Exception exception)
        {
            PosMessageBox.Show(this, exception.Message, "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Inbox filter: tableless forms list Backoffice orders and table forms list QrCode orders, so
    /// a Waiter-channel order appears in neither.
    /// </summary>
    internal static bool IsInboxChannel(OnlineOrderChannel channel, bool tableless)
        => channel == (tableless ? OnlineOrderChannel.Backoffice : OnlineOrderChannel.QrCode);

    private void SelectOrder()
    {
        // Rows without an OnlineOrder tag give null, which clears the detail area.
        _selectedOrder = _orders.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag).OfType<OnlineOrder>().FirstOrDefault();
        _lines.Rows.Clear();
        if (_selectedOrder is null) { ClearOrder(); return; }
        // The second summary line carries the order notes and is empty when Notes is null or
        // empty.
        _summary.Text = $"PEDIDO {_selectedOrder.Id}  •  {Blank(_selectedOrder.CustomerName)}  •  {_selectedOrder.CreatedAt.ToLocalTime():dd/MM HH:mm}\n{_selectedOrder.Notes}";
        // Only Pending lines are listed, so lines decided earlier cannot be decided again here.
        foreach (var line in _selectedOrder.Lines.Where(line => line.Status == OnlineOrderStatus.Pending))
        {
            // Accept starts ticked only when the product code matches the local catalog. Unmatched
            // lines get a read-only Accept cell and red text, so they can only be rejected or left
            // pending.
            var exists = FindProduct(line) is not null;
            // Values follow the column order from ConfigureLineColumns; the stock cell holds a
            // placeholder until RefreshStockCells runs below.
            var index = _lines.Rows.Add(exists, false, line.ProductCode, line.Description, line.Quantity, line.Unit, "A actualizar…", line.UnitPrice, line.Notes);
            _lines.Rows[index].Tag = line;
            if (!exists)
            {
                _lines.Rows[index].Cells["Accept"].ReadOnly = true;
                _lines.Rows[index].DefaultCellStyle.ForeColor = Theme.Red;
            }
        }
        RefreshStockCells();
    }

    /// <summary>
    /// Validation failures are thrown rather than shown; the Button helper that calls this method
    /// turns them into warnings.
    /// </summary>
    private async Task ConfirmAsync()
    {
        if (_selectedOrder is null) return;
        var accepted = SelectedLineIds("Accept");
        var rejected = SelectedLineIds("Reject");
        if (accepted.Count == 0 && rejected.Count == 0)
        {
            PosMessageBox.Show(this, "Seleccione as linhas a aceitar ou rejeitar.", "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The shift must be open and own the order. Only then is the order re-read at its version
        // and stock rechecked, and only after that are accounts touched.
        var shift = await ReadOpenShiftAsync() ?? throw new InvalidOperationException("Abra um turno antes de aceitar pedidos online.");
        // The scope is refreshed from this shift, so GetVisibleAccount checks an existing account
        // against the current register.
        _visibilityScope = BuildVisibilityScope(shift);
        if (_selectedOrder.ShiftId != shift.Id)
            throw new InvalidOperationException("Este pedido pertence a outro turno e não pode ser lançado.");
        // Lines are imported from this re-read copy; the grid only supplies which line ids were
        // ticked.
        var current = _manager.ReadCurrentOrder(_selectedOrder.Id, _selectedOrder.Version);
        // Declining the stock warning returns before any account is created or any decision is
        // recorded.
        if (accepted.Count > 0 && !ConfirmCurrentStock(current, accepted)) return;
        // The table is captured once and used both for creating the account and for the decision's
        // table id.
        var selectedTable = _selectedTable;
        Account? account = null;
        var createdAccount = false;
        try
        {
            if (accepted.Count > 0)
            {
                if (_tableless)
                {
                    // Tableless acceptance needs a positive internal table id; with the default 0,
                    // accepting fails.
                    if (_tablelessTableId <= 0)
                        throw new InvalidOperationException("O destino interno do POS Mini não está configurado.");
                    account = _service.CreateAccount(_tablelessTableId, false);
                    createdAccount = true;
                }
                else
                {
                    if (selectedTable is null) throw new InvalidOperationException("Seleccione a sala/mesa de destino.");
                    var selectedAccount = _selectedAccount;
                    // An existing account id is fetched through GetVisibleAccount with the current
                    // scope. NOVA CONTA, a null id, creates a new account on the chosen table, and
                    // only that case is flagged for rollback.
                    account = selectedAccount?.AccountId is { } accountId
                        ? _service.GetVisibleAccount(accountId, _visibilityScope)
                        : _service.CreateAccount(selectedTable.Table.Id, false);
                    createdAccount = selectedAccount?.AccountId is null;
                }
                // A document type of 0 means none is set. The document from settings is used when
                // it is among SalesDocumentTypes, otherwise the first listed one.
                if (account.SalesDocumentTypeId == 0)
                {
                    var configuredDocument = _settingsManager.Read().SalesDocumentId;
                    var document = _service.SalesDocumentTypes.FirstOrDefault(d => d.Id == configuredDocument)
                        ?? _service.SalesDocumentTypes.FirstOrDefault();
                    if (document is null) throw new InvalidOperationException("Não existe documento autorizado para lançar este pedido.");
                    _service.SetAccountDocumentType(account.Id, document.Id);
                }
                // Accepted ids match case-insensitively; an accepted id missing from the re-read
                // order is simply not imported.
                var lines = current.Lines
                    .Where(line => accepted.Contains(line.Id, StringComparer.OrdinalIgnoreCase))
                    .Select(line => new OnlineOrderImportLine(
                        current.Id,
                        line.Id,
                        line.ProductCode,
                        line.Quantity,
                        line.Notes,
                        line.ModifierIds))
                    .ToList();
                _service.ImportOnlineOrder(account.Id, lines);
                _service.SetAccountOnlineCustomer(account.Id, current.CustomerName, current.CustomerPhone);
                _service.SetAccountAccessMetadata(account.Id, shift.Id, shift.RegisterTypeId, shift.RegisterName,
                    _user.Id, _user.DisplayName, _user.Level);
            }
            // One decision carries both lists. The table id is 0 in tableless mode or when no
            // table was chosen, and the account id is Guid.Empty when only rejections were made.
            var decision = new OnlineOrderDecision(current.Id, current.Version, accepted, rejected,
                _tableless ? 0 : (selectedTable?.Table.Id ?? 0), account?.Id ?? Guid.Empty,
                _user.Id, _user.DisplayName, DateTime.UtcNow);
            await _manager.RecordDecisionAsync(decision);
            // Any accepted line ends the dialog with OK; a reject-only decision keeps the form
            // open and reloads the inbox.
            if (accepted.Count > 0 && account is not null)
            {
                AcceptedAccountId = account.Id;
                PosMessageBox.Show(this,
                    _tableless
                        ? "Pedido guardado como venda suspensa. Recupere a venda e feche normalmente no POS Mini."
                        : "Pedido lançado na conta. O carrinho será aberto para confirmar e enviar a comanda.", "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            PosMessageBox.Show(this, "Linhas rejeitadas.", "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Information);
            await ReloadAsync();
        }
        catch
        {
            // Rollback only removes an account created by this call that still has no lines, so an
            // account picked from the list is kept. The exception is then rethrown for the Button
            // helper to show.
            if (createdAccount && account is not null && account.Lines.Count == 0)
                _service.RemoveEmptyAccount(account.Id);
            throw;
        }
    }

    /// <summary>
    /// Compares the line's product code with either Code or LegacyKey, ignoring case, and takes the
    /// first catalog product that matches.
    /// </summary>
    private Product? FindProduct(OnlineOrderLine line) => _service.Products.FirstOrDefault(product =>
        product.Code.Equals(line.ProductCode, StringComparison.OrdinalIgnoreCase) ||
        product.LegacyKey.Equals(line.ProductCode, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads stock for the products of the rows now in the lines grid, repaints each stock cell and
    /// returns the states keyed by line id, ignoring case.
    /// </summary>
    private IReadOnlyDictionary<string, OnlineOrderStockState> RefreshStockCells()
    {
        var lines = _lines.Rows.Cast<DataGridViewRow>()
            .Where(row => row.Tag is OnlineOrderLine)
            .Select(row => (Row: row, Line: (OnlineOrderLine)row.Tag!, Product: FindProduct((OnlineOrderLine)row.Tag!)))
            .ToList();
        var products = lines.Select(item => item.Product).OfType<Product>().ToList();
        var refreshedAt = DateTime.UtcNow;
        var current = _stockService.ReadCurrent(products);
        // Only Available states that have a quantity go to the service cache, all stamped with the
        // single time taken before the read.
        _service.RefreshCurrentStock(current.Values
            .Where(state => state.Status == OnlineOrderStockReadStatus.Available && state.Quantity is not null)
            .ToDictionary(state => state.ProductId, state => state.Quantity!.Value), refreshedAt);
        var result = new Dictionary<string, OnlineOrderStockState>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in lines)
        {
            // Lines without a catalog product, or whose product has no entry in the read result,
            // get an Indisponivel state with the catalog-missing message; its product id is 0 when
            // no product was found.
            var state = item.Product is not null && current.TryGetValue(item.Product.Id, out var found)
                ? found
                : new OnlineOrderStockState(item.Product?.Id ?? 0, OnlineOrderStockReadStatus.Indisponivel, null, 0,
                    "O artigo não existe no catálogo local.");
            ApplyStockCell(item.Row, item.Line, state);
            // A later row with the same line id overwrites an earlier one in the result.
            result[item.Line.Id] = state;
        }
        return result;
    }

    private bool ConfirmCurrentStock(OnlineOrder order, IReadOnlyCollection<string> acceptedLineIds)
    {
        // Stock is read again at confirmation, so the check uses values newer than those shown at
        // selection, and the grid is repainted with them.
        var current = RefreshStockCells();
        // An accepted line with no state is not flagged. Flagged lines are those marked
        // Indisponivel or whose state reports IsInsufficient for the requested quantity.
        var attention = order.Lines
            .Where(line => acceptedLineIds.Contains(line.Id, StringComparer.OrdinalIgnoreCase))
            .Select(line => (
                Line: line,
                State: current.GetValueOrDefault(line.Id)))
            .Where(item => item.State is not null && (
                item.State.Status == OnlineOrderStockReadStatus.Indisponivel ||
                item.State.IsInsufficient(item.Line.Quantity)))
            .ToList();
        if (attention.Count == 0) return true;
        // At most six lines are listed: with 8 flagged lines the box shows 6, then "e mais 2
        // artigo(s)".
        var details = string.Join("\n", attention.Take(6).Select(item => item.State!.Status == OnlineOrderStockReadStatus.Indisponivel
            ? $"• {item.Line.Description}: stock indisponível"
            : $"• {item.Line.Description}: pedido {item.Line.Quantity:N2}, stock {item.State!.Quantity:N2}"));
        if (attention.Count > 6) details += $"\n• e mais {attention.Count - 6} artigo(s)";
        // Only Yes lets ConfirmAsync continue; the warning leaves the final choice to the
        // operator.
        return PosMessageBox.Show(this,
            "O stock foi atualizado antes da aceitação e requer atenção:\n\n" + details +
            "\n\nA decisão continua a ser do operador. Aceitar estas linhas mesmo assim?",
            "Revalidação do stock", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    /// <summary>
    /// Each style property is reset first because every RefreshStockCells call paints the same row
    /// again, and colors from an earlier insufficient state would otherwise remain.
    /// </summary>
    internal static void ApplyStockCell(DataGridViewRow row, OnlineOrderLine line, OnlineOrderStockState state)
    {
        var cell = row.Cells["CurrentStock"];
        cell.Value = state.DisplayText;
        cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        cell.Style.BackColor = Color.Empty;
        cell.Style.ForeColor = state.Status == OnlineOrderStockReadStatus.Available ? Color.Empty : Theme.Muted;
        cell.Style.SelectionBackColor = Color.Empty;
        cell.Style.SelectionForeColor = Color.Empty;
        row.ErrorText = string.Empty;
        // An insufficient quantity takes precedence over the status messages below: it paints the
        // cell red and sets the row error text.
        if (state.IsInsufficient(line.Quantity))
        {
            cell.Style.BackColor = Theme.Red;
            cell.Style.ForeColor = Color.White;
            cell.Style.SelectionBackColor = Theme.Red;
            cell.Style.SelectionForeColor = Color.White;
            cell.ToolTipText = $"Stock inferior ao pedido: {state.Quantity:N2} disponível para {line.Quantity:N2} solicitado.";
            row.ErrorText = "Stock inferior à quantidade solicitada; a decisão permanece manual.";
        }
        else if (state.Status == OnlineOrderStockReadStatus.Indisponivel)
            cell.ToolTipText = "Não foi possível consultar o stock atual. A decisão permanece manual.";
        else if (state.Status == OnlineOrderStockReadStatus.NaoControlado)
            cell.ToolTipText = "Este artigo não controla stock.";
        else
            cell.ToolTipText = $"Stock atual do armazém do posto: {state.Quantity:N2}.";
    }

    /// <summary>
    /// After a Yes, rejects every line still Pending in the re-read order, not only the rows shown;
    /// no account or table is involved.
    /// </summary>
    private async Task RejectOrderAsync()
    {
        if (_selectedOrder is null) return;
        if (PosMessageBox.Show(this, "Rejeitar todas as linhas ainda pendentes deste pedido?", "Pedidos online", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var order = _manager.ReadCurrentOrder(_selectedOrder.Id, _selectedOrder.Version);
        var decision = new OnlineOrderDecision(
            order.Id,
            order.Version,
            [],
            order.Lines.Where(line => line.Status == OnlineOrderStatus.Pending).Select(line => line.Id).ToList(),
            0, Guid.Empty, _user.Id, _user.DisplayName, DateTime.UtcNow);
        // Errors here propagate to the Button helper's message box; the inbox is reloaded only
        // after the decision is recorded.
        await _manager.RecordDecisionAsync(decision);
        await ReloadAsync();
    }

    /// <summary>
    /// Checks the shift, lets level 2 or 3 users choose the operator, publishes the catalog and
    /// creates the slot, then shows the QR only if the slot is Active.
    /// </summary>
    private async Task CreateSlotAsync(OnlineOrderChannel channel)
    { if (_creatingQr) return; _creatingQr = true;
        // Names the current step for the error report; the publish callback advances it, so a
        // failure reports where it stopped.
        var phase = "Validar turno e operador";
        try
        {
            var shift = await ReadOpenShiftAsync() ?? throw new InvalidOperationException("Abra um turno antes de gerar o QR.");
            // By default the slot is created for the signed-in user.
            var selectedOperator = new WaiterOperatorChoice(
                _user.Id, _user.LoginName, _user.DisplayName, _user.Level, _user.ProfileName);
            // Operator choice is offered only for Waiter or Backoffice channels and only to users
            // at level 2 or 3; QrCode slots keep the signed-in user.
            if (channel is OnlineOrderChannel.Waiter or OnlineOrderChannel.Backoffice && _user.Level is 2 or 3)
            {
                var operators = _operations.ReadWaiterQrOperators(_user)
                    .Select(candidate => new WaiterOperatorChoice(
                        candidate.Id, candidate.LoginName, candidate.DisplayName, candidate.Level, candidate.ProfileName))
                    .ToList();
                using var dialog = new TouchChoiceDialog<WaiterOperatorChoice>(
                    "ESCOLHER OPERADOR DO QR", operators, operators.FirstOrDefault(candidate => candidate.Id == _user.Id));
                // Cancelling the picker ends creation; the finally block still clears _creatingQr.
                if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.Selected is null) return;
                selectedOperator = dialog.Selected;
            }
            OnlineOrderSlot slot;
            using (PosWaitOverlay.Show(this, "A abrir o QR no POS online…"))
            {
                // The callback publishes the catalog before the manager creates the slot.
                // Tableless forms publish products only; table forms also publish the rooms and
                // all their tables.
                slot = await _manager.CreateSlotAfterPublishingAsync(async () =>
                {
                    phase = "Publicar catálogo";
                    if (_tableless)
                        await _manager.PublishCatalogAsync(_service.Products, null, null);
                    else
                        await _manager.PublishCatalogAsync(_service.Products, _service.Rooms,
                            _service.Rooms.SelectMany(room => _service.GetTables(room.Id)).Select(status => status.Table));
                    phase = "Criar acesso QR";
                }, shift.Id, _operations.CurrentWorkstation, channel,
                    selectedOperator.Id, selectedOperator.DisplayName, selectedOperator.Level);
            }
            // A slot that did not become Active is logged with its delivery diagnostic and is
            // neither shown nor printed.
            if (slot.Status != OnlineSlotStatus.Active)
            {
                var diagnostic = _manager.ReadSlotDeliveryDiagnostic(slot.Id);
                AppDiagnostics.Log(new InvalidOperationException(
                    $"Etapa: Confirmar acesso QR. Posto: {_operations.CurrentWorkstation}. Empresa ERP: {_manager.LocalCompanyId}. CompanyId: {_manager.OperationalCompanyId}. {diagnostic}"),
                    "QR pendente (sem credenciais)");
                PosMessageBox.Show(this,
                    "O QR ficou pendente e ainda não está disponível na Cloud. Não foi impresso para evitar entregar um código inactivo.\n\n" +
                    $"{diagnostic}\n\nAssim que a ligação for restabelecida, use REIMPRIMIR QR.",
                    "QR ainda não disponível", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ShowQr(slot);
        }
        catch (Exception exception)
        {
            // API and validation errors keep their own message, and anything else gets a generic
            // connection message. The step, workstation and company ids are then added before
            // logging and showing.
            var message = exception switch
            {
                OnlineApiRequestException apiFailure => apiFailure.Message,
                InvalidOperationException => exception.Message,
                _ => "Não foi possível concluir a comunicação/leitura necessária. Verifique a ligação e a configuração da empresa."
            };
            var detail = $"Etapa: {phase}\nPosto: {_operations.CurrentWorkstation}\nEmpresa ERP: {_manager.LocalCompanyId} · CompanyId: {_manager.OperationalCompanyId}\n\n{message}";
            AppDiagnostics.Log(new InvalidOperationException(detail), "Diagnóstico de criação QR (sem credenciais)");
            PosMessageBox.Show(this, detail, "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _creatingQr = false; }
    }

    /// <summary>
    /// Lists the open slots for the current shift, or for a null shift id when none is open, and
    /// shows the chosen one again without creating a slot.
    /// </summary>
    private async Task ReprintSlotAsync()
    {
        var shift = await ReadOpenShiftAsync();
        var slots = _manager.ReadOpenSlots(shift?.Id);
        using var dialog = new OnlineSlotSelectionDialog(slots);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.Selected is null) return;
        ShowQr(dialog.Selected);
        await Task.CompletedTask;
    }

    private void ShowQr(OnlineOrderSlot slot)
    {
        // Settings are read fresh for each display; the WhatsApp service may be null.
        using var dialog = new OnlineQrDisplayDialog(slot, _settingsManager.Read(), _whatsAppService);
        ModalMask.ShowDialog(dialog, this);
    }

    /// <summary>
    /// Builds table choices under the current scope, leaving out blocked tables and tables with
    /// restricted accounts, then keeps the previous table if it is still listed or picks the only
    /// one.
    /// </summary>
    private void LoadTables()
    {
        var previousTableId = _selectedTable?.Table.Id;
        _tableChoices = _service.Rooms.SelectMany(room => _service.GetTables(room.Id, _visibilityScope))
            .Where(status => !status.Table.IsBlocked && !status.HasRestrictedAccounts)
            .Select(status => new TableChoice(status.Table)).ToList();
        // Example: a previous table that is now blocked is dropped, and with two tables left
        // nothing is selected.
        _selectedTable = _tableChoices.FirstOrDefault(choice => choice.Table.Id == previousTableId)
            ?? (_tableChoices.Count == 1 ? _tableChoices[0] : null);
        LoadAccounts();
        UpdateDestinationButtons();
    }

    /// <summary>
    /// Resets the account choice on every call. With no table the list stays empty; otherwise NOVA
    /// CONTA comes first and is preselected, followed by the table's open accounts visible in the
    /// scope.
    /// </summary>
    private void LoadAccounts()
    {
        _accountChoices = [];
        _selectedAccount = null;
        if (_selectedTable is null)
        {
            UpdateDestinationButtons();
            return;
        }
        _accountChoices.Add(new AccountChoice(null, "NOVA CONTA"));
        _accountChoices.AddRange(_service.GetOpenAccounts(_selectedTable.Table.Id, _visibilityScope)
            .Select(account => new AccountChoice(
                account.Id,
                $"CONTA #{account.Number:0000}  •  {account.Total:N2} Kz")));
        _selectedAccount = _accountChoices[0];
        UpdateDestinationButtons();
    }

    private void ChooseTable()
    {
        if (_tableChoices.Count == 0)
        {
            PosMessageBox.Show(this, "Não existem mesas disponíveis para receber o pedido.", "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The current table is highlighted; picking a table resets the account to NOVA CONTA
        // through LoadAccounts.
        using var dialog = new TouchChoiceDialog<TableChoice>("ESCOLHER SALA / MESA", _tableChoices, _selectedTable);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.Selected is null) return;
        _selectedTable = dialog.Selected;
        LoadAccounts();
        UpdateDestinationButtons();
    }

    private void ChooseAccount()
    {
        // Does nothing until a table is chosen, because the account list is empty before then.
        if (_accountChoices.Count == 0) return;
        using var dialog = new TouchChoiceDialog<AccountChoice>("ESCOLHER CONTA", _accountChoices, _selectedAccount);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.Selected is null) return;
        _selectedAccount = dialog.Selected;
        UpdateDestinationButtons();
    }

    private void UpdateDestinationButtons()
    {
        _tableSelector.Text = (_selectedTable is null ? "ESCOLHER SALA / MESA" : _selectedTable.ToString()).ToUpperInvariant();
        _accountSelector.Text = (_selectedAccount is null ? "ESCOLHER CONTA" : _selectedAccount.ToString()).ToUpperInvariant();
        // The account button stays disabled until a table is selected.
        _accountSelector.Enabled = _selectedTable is not null;
    }

    /// <summary>
    /// The shift's register type wins; without a shift, the workstation register type is read on
    /// the calling thread.
    /// </summary>
    private AccountVisibilityScope BuildVisibilityScope(ErpShiftSummary? shift) => new(
        shift?.RegisterTypeId ?? _operations.ReadWorkstationCashRegisterTypeId(), Math.Clamp(_user.Level, 0, 3));

    /// <summary>
    /// Async variant used by reload: when there is no shift, the workstation read runs on the
    /// thread pool, off the UI thread.
    /// </summary>
    private async Task<AccountVisibilityScope> BuildVisibilityScopeAsync(ErpShiftSummary? shift)
    {
        if (shift is not null) return BuildVisibilityScope(shift);
        return new AccountVisibilityScope(
            await Task.Run(() => _operations.ReadWorkstationCashRegisterTypeId()),
            Math.Clamp(_user.Level, 0, 3));
    }

    private async Task<ErpShiftSummary?> ReadOpenShiftAsync()
    {
        // The ERP read runs on the thread pool and races a 12-second delay.
        var read = Task.Run(() => _operations.ReadOpenShiftForSales());
        if (await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(12))) != read)
        {
            // On timeout the read keeps running; this continuation observes any later fault so it
            // is not left unobserved.
            _ = read.ContinueWith(task => task.Exception, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnFaulted);
            throw new TimeoutException("A leitura do turno no ERP demorou demasiado. Verifique o caminho da base e se ela está disponível em modo partilhado.");
        }
        // Awaiting the finished task returns its result or rethrows its exception.
        return await read;
    }

    /// <summary>
    /// Convert.ToBoolean treats a null cell value as false, so untouched boxes count as unticked;
    /// each row is expected to carry an OnlineOrderLine Tag.
    /// </summary>
    private List<string> SelectedLineIds(string column) => _lines.Rows.Cast<DataGridViewRow>()
        .Where(row => Convert.ToBoolean(row.Cells[column].Value))
        .Select(row => ((OnlineOrderLine)row.Tag!).Id).ToList();

    /// <summary>
    /// Read-only Accept cells are left as they are, while Reject is set on every row; each change
    /// raises CellValueChanged and so KeepDecisionExclusive.
    /// </summary>
    private void MarkAll(bool accept, bool reject)
    {
        foreach (DataGridViewRow row in _lines.Rows)
        {
            if (!row.Cells["Accept"].ReadOnly) row.Cells["Accept"].Value = accept;
            row.Cells["Reject"].Value = reject;
        }
    }

    /// <summary>
    /// Ticking one box clears the other in the same row, while clearing a box changes nothing. This
    /// keeps a row from being both accepted and rejected.
    /// </summary>
    private void KeepDecisionExclusive(int rowIndex, int columnIndex)
    {
        // Header events pass -1 indexes.
        if (rowIndex < 0 || columnIndex < 0) return;
        var row = _lines.Rows[rowIndex];
        if (_lines.Columns[columnIndex].Name == "Accept" && Convert.ToBoolean(row.Cells["Accept"].Value))
            row.Cells["Reject"].Value = false;
        if (_lines.Columns[columnIndex].Name == "Reject" && Convert.ToBoolean(row.Cells["Reject"].Value))
            row.Cells["Accept"].Value = false;
    }

    private void ClearOrder()
    {
        _selectedOrder = null;
        _lines.Rows.Clear();
        _summary.Text = "SEM PEDIDOS PENDENTES";
    }

    /// <summary>
    /// These choices are records, so TouchChoiceDialog can match the current choice by value, and
    /// ToString supplies each button caption.
    /// </summary>
    private sealed record TableChoice(DiningTable Table)
    {
        public override string ToString() => Table.LocationName;
    }

    /// <summary>
    /// A null AccountId stands for NOVA CONTA, which makes ConfirmAsync create a new account.
    /// </summary>
    private sealed record AccountChoice(Guid? AccountId, string Name)
    {
        public override string ToString() => Name;
    }

    private sealed record WaiterOperatorChoice(int Id, string LoginName, string DisplayName, int Level, string ProfileName)
    {
        public override string ToString()
        {
            // A blank display name and a blank profile both fall back to LoginName. For example,
            // display "X", empty profile, login "x1" and level 2 give "X" over "NÍVEL 2 • x1".
            var name = string.IsNullOrWhiteSpace(DisplayName) ? LoginName : DisplayName;
            var function = string.IsNullOrWhiteSpace(ProfileName) ? LoginName : ProfileName;
            return $"{name}\nNÍVEL {Level}  •  {function}";
        }
    }

    /// <summary>
    /// Modal picker with one large button per choice. A button click stores the choice in Selected
    /// and closes with OK; FECHAR closes without OK, which callers treat as cancel.
    /// </summary>
    private sealed class TouchChoiceDialog<T> : Form where T : class
    {
        private readonly FlowLayoutPanel _choices = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true, Padding = new Padding(18), BackColor = Theme.Background };
        public T? Selected { get; private set; }

        public TouchChoiceDialog(string title, IReadOnlyList<T> choices, T? current)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = ResponsiveLayout.DialogSize(920, 650);
            BackColor = Theme.Background;
            Padding = new Padding(2);
            var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(20, 10, 14, 10) };
            var caption = new Label { Dock = DockStyle.Fill, Text = title, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 16F, FontStyle.Bold) };
            var close = Theme.Button("FECHAR", Theme.Red, 50);
            close.Dock = DockStyle.Right;
            close.Width = 130;
            close.Click += (_, _) => Close();
            header.Controls.Add(caption);
            header.Controls.Add(close);
            foreach (var choice in choices)
            {
                // Either reference or value equality marks the current choice, which is painted
                // orange.
                var selected = ReferenceEquals(choice, current) || Equals(choice, current);
                var button = Theme.Button(choice.ToString()?.ToUpperInvariant() ?? string.Empty, selected ? Theme.Orange : Theme.NavySoft, 82);
                button.Width = 260;
                button.Height = 82;
                button.Margin = new Padding(8);
                button.Font = new Font("Segoe UI Semibold", 11F);
                button.Tag = choice;
                button.Click += (_, _) => { Selected = choice; DialogResult = DialogResult.OK; Close(); };
                _choices.Controls.Add(button);
            }
            Controls.Add(_choices);
            Controls.Add(header);
        }
    }

    /// <summary>
    /// The fill child is added before the top label, so the label docks first and the child takes
    /// the remaining space.
    /// </summary>
    private static Panel PanelWithTitle(string title, Control child)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(8) };
        var label = Theme.Label(title, 10F, FontStyle.Bold, Theme.Text);
        label.Dock = DockStyle.Top;
        label.Height = 36;
        label.AutoSize = false;
        child.Dock = DockStyle.Fill;
        panel.Controls.Add(child);
        panel.Controls.Add(label);
        return panel;
    }

    private static Control Labeled(string title, Control input)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 20, 8, 6) };
        var label = Theme.Label(title, 8.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Top;
        label.Height = 20;
        label.AutoSize = false;
        input.Dock = DockStyle.Fill;
        panel.Controls.Add(input);
        panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// Synchronous overload: exceptions from the action are not caught here.
    /// </summary>
    private static Button Button(string text, Color color, Action action)
    {
        var button = Theme.Button(text, color, 52);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(4);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Async overload used by the footer: the await sits inside try, so failures appear as warnings
    /// owned by the button's form.
    /// </summary>
    private static Button Button(string text, Color color, Func<Task> action)
    {
        var button = Theme.Button(text, color, 52);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(4);
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception exception)
            { PosMessageBox.Show(button.FindForm(), exception.Message, "Pedidos online", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        return button;
    }

    /// <summary>
    /// Grids are created in the field initializers and styled later in ConfigureGrids.
    /// </summary>
    private static DataGridView Grid() => new();

    /// <summary>
    /// Shared styling for both grids: no user row edits, no row headers, fixed 40 px rows and navy
    /// headers; EnableHeadersVisualStyles is off so the header colors take effect.
    /// </summary>
    private static void Configure(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.BackgroundColor = Theme.Surface;
        grid.BorderStyle = BorderStyle.None;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.RowHeadersVisible = false;
        grid.AutoGenerateColumns = false;
        grid.RowTemplate.Height = 40;
        grid.ColumnHeadersHeight = 44;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Theme.Navy, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9F) };
        grid.DefaultCellStyle = new DataGridViewCellStyle { Font = grid.Font, BackColor = Theme.Surface, ForeColor = Theme.Text, SelectionBackColor = Theme.Selection, SelectionForeColor = Theme.Text };
        grid.AlternatingRowsDefaultCellStyle.BackColor = Theme.AlternateRow;
    }

    /// <summary>
    /// Every text column is read-only; fill columns share the spare width by FillWeight.
    /// </summary>
    private static DataGridViewTextBoxColumn TextColumn(string name, string title, int width, bool fill = false)
        => new() { Name = name, HeaderText = title, Width = width, AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None, ReadOnly = true };

    /// <summary>
    /// Right-aligned numbers with a format; for example, 1250 with the Kz format shows as 1,250.00
    /// Kz, using the current culture's separators.
    /// </summary>
    private static DataGridViewTextBoxColumn Number(string name, string title, int width, string format = "N0")
        => new() { Name = name, HeaderText = title, Width = width, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = format } };

    /// <summary>
    /// Blank or whitespace names become "Consumidor online"; other names are trimmed, so "  A1 "
    /// becomes "A1".
    /// </summary>
    private static string Blank(string? value) => string.IsNullOrWhiteSpace(value) ? "Consumidor online" : value.Trim();
}
