/*
 * Runs the closing of an account or sale: the customer card, the document types the account may be
 * issued as, and the payment entry area with method buttons, keypad and running totals. All
 * payment lines live in one PaymentSettlement, seeded from the account's existing payments. Every
 * change to it, whether an add, a removal, a terminal result or a participation sync, ends in
 * RefreshPaymentList and RefreshSummary, and RefreshSummary decides whether the confirm button is
 * enabled. A card terminal payment is started right after its line is added, then polled until it
 * reaches a final status or times out. Leaving is refused while a terminal line is processing,
 * approved or failed with a transaction id, and Confirm checks the same rules again before it
 * builds Request and closes with DialogResult.OK.
 */
using System.Globalization;
using System.Threading;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Fecho de conta/documento em ecrã cheio com teclado numérico e ligação ao TPA.
/// </summary>
internal sealed class PaymentDialog : Form
{
    /// <summary>
    /// Optional callback that receives the selected document type before a payment is added and
    /// again in Confirm. An exception it throws aborts that action, and the exception's message is
    /// shown by the caller's catch block.
    /// </summary>
    private readonly Action<SalesDocumentType>? _validateStock;

    private readonly Account _account;
    private readonly DiningTable _table;
    private readonly IReadOnlyList<PaymentMethod> _methods;
    private readonly IReadOnlyList<SalesDocumentType> _documentTypes;
    private readonly AccessErpCustomerManager? _customerManager;
    private readonly AccessErpHotelReader? _hotelReader;
    private readonly AccessErpPosSettingsManager? _settingsManager;
    private readonly ZenvitorWhatsAppService? _whatsAppService;
    private readonly ErpUserSession? _user;
    private readonly ErpPosPermissionMap? _permissions;
    private readonly PaymentTerminalSetting _terminalSetting;
    /// <summary>
    /// When false, the receipt checkbox stays disabled for every document, because SelectDocument
    /// combines this flag with the document's ReceiptOptionAvailable.
    /// </summary>
    private readonly bool _supportsSeparateReceipt;
    /// <summary>
    /// Built by PaymentTerminalFactory from the terminal setting and may be null. Null means
    /// AddPaymentAsync skips the terminal step, and removing a terminal line that still holds a
    /// transaction id throws.
    /// </summary>
    private readonly IPaymentTerminal? _paymentTerminal;
    /// <summary>
    /// One token is shared by every start, poll and cancel call. FormClosed cancels it, which ends
    /// a polling loop that is still running.
    /// </summary>
    private readonly CancellationTokenSource _terminalCancellation = new();
    /// <summary>
    /// Single source of truth for the payment lines. The grid rows and the paid, missing and change
    /// labels are always rebuilt from it.
    /// </summary>
    private readonly PaymentSettlement _settlement;
    /// <summary>
    /// Keyed by method id so SelectMethod can toggle the highlight. If two methods share an id,
    /// only the later button stays in the map.
    /// </summary>
    private readonly Dictionary<int, PosPaymentChoiceButton> _methodButtons = new();
    /// <summary>
    /// Rebuilt by RebuildDocumentTypes on every call and keyed by document id for the highlight in
    /// SelectDocument.
    /// </summary>
    private readonly Dictionary<int, PosPaymentChoiceButton> _documentButtons = new();
    private readonly FlowLayoutPanel _documentFlow = new();
    private readonly FlowLayoutPanel _methodFlow = new();
    private readonly TextBox _customerName = new();
    private readonly TextBox _customerTaxId = new();
    private readonly ComboBox _taxCountry = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _customerPhone = new();
    private readonly CheckBox _nonItemized = new();
    private readonly CheckBox _whatsApp = new();
    private readonly CheckBox _receipt = new();
    private readonly NumericUpDown _amount = new();
    private readonly BindingSource _paymentSource = new();
    private readonly PosPaymentGrid _paymentList;
    private readonly Label _paid = SummaryLabel();
    private readonly Label _missing = SummaryLabel();
    private readonly Label _change = SummaryLabel();
    private readonly Label _message = Theme.Label(string.Empty, 10F, FontStyle.Bold, Theme.Muted);
    private readonly Label _customerBalance = Theme.Label("SALDO  —", 9F, FontStyle.Bold, Theme.Muted);
    private readonly Label _customerPoints = Theme.Label("PONTOS  —", 9F, FontStyle.Bold, Theme.Muted);
    private readonly Label _hotelContext = Theme.Label(string.Empty, 9F, FontStyle.Bold, Theme.Green);
    private readonly Button _confirm;
    /// <summary>
    /// A value of 0 or less means no ERP customer is identified. It gates the statement buttons,
    /// the narrowed document list and Confirm's check for documents whose RequiresSettlement is
    /// false.
    /// </summary>
    private int _customerId;
    private PaymentMethod? _selectedMethod;
    private SalesDocumentType? _selectedDocument;
    private ErpHotelStay? _selectedHotelStay;
    /// <summary>
    /// Raw keypad buffer holding digits and at most one comma. C, EXACTO and a successful add empty
    /// it, so the next digit starts a new number.
    /// </summary>
    private string _typedAmount = string.Empty;
    /// <summary>
    /// The signature and the time of the last added payment together drop a repeated identical add
    /// that arrives within 1.5 seconds.
    /// </summary>
    private string _lastPaymentSignature = string.Empty;
    private DateTime _lastPaymentAt = DateTime.MinValue;
    /// <summary>
    /// True while a start request or a cancel from RemoveSelectedPaymentAsync is awaited.
    /// AddPaymentAsync and RemoveSelectedPaymentAsync throw while it is set. The polling phase does
    /// not set it.
    /// </summary>
    private bool _terminalBusy;
    /// <summary>
    /// Set by Confirm to reject re-entry while a close is being built. It is reset only when
    /// validation fails, and RefreshSummary keeps confirm disabled while it is set.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Empty means a table account. Text here switches the titles to the sale wording and replaces
    /// the table and account part of the header.
    /// </summary>
    private readonly string _accountContextLabel;
    private readonly PaymentVisualThemeManager _visualTheme;
    private PaymentVisualPalette _visualPalette;
    private readonly TableLayoutPanel _rootLayout;
    private readonly TableLayoutPanel _bodyLayout;

    /// <summary>
    /// Assigned only when Confirm passes every check, immediately before the dialog closes with OK.
    /// </summary>
    public CloseAccountRequest Request { get; private set; }

    /// <summary>
    /// Swaps the palette and reapplies it to every registered control. RefreshSummary then runs
    /// again because the message colour is taken from the palette on each refresh rather than
    /// through registration.
    /// </summary>
    internal void ApplyVisualPalette(PaymentVisualPalette palette)
    {
        _visualPalette = palette;
        _visualTheme.Apply(this, palette);
        RefreshSummary();
    }

    /// <summary>
    /// Stores the services, any of which may be null, builds the settlement and the layout, then
    /// loads the stored customer and selects the default document and method. Each optional service
    /// that is missing disables its buttons or makes its action return early.
    /// </summary>
    public PaymentDialog(Account account, DiningTable table, IReadOnlyList<SalesDocumentType> documentTypes, IReadOnlyList<PaymentMethod> methods, AccessErpCustomerManager? customerManager = null, AccessErpHotelReader? hotelReader = null, PaymentTerminalSetting? terminalSetting = null, AccessErpPosSettingsManager? settingsManager = null, bool supportsSeparateReceipt = false, ZenvitorWhatsAppService? whatsAppService = null, ErpUserSession? user = null, ErpPosPermissionMap? permissions = null, string accountContextLabel = "", PaymentVisualPalette? visualPalette = null, Action<SalesDocumentType>? validateStock = null)
    {
        _validateStock = validateStock;
        _account = account;
        _table = table;
        _documentTypes = documentTypes;
        // An empty method list is replaced by one built-in method with id 1, so _methods[0]
        // further down always exists.
        _methods = methods.Count == 0 ? new[] { new PaymentMethod { Id = 1, Type = "Numerário", LedgerCode = "NU", SupportsReceipts = true } } : methods;
        _customerManager = customerManager;
        _hotelReader = hotelReader;
        _settingsManager = settingsManager;
        _whatsAppService = whatsAppService;
        _user = user;
        _permissions = permissions;
        _accountContextLabel = accountContextLabel.Trim();
        // Without an explicit palette, the default one is chosen for the current light or dark
        // theme.
        _visualPalette = visualPalette ?? PaymentVisualPalette.Zenvitor(Theme.IsDark);
        _visualTheme = new PaymentVisualThemeManager(_visualPalette);
        // The grid receives a getter rather than the palette itself, so palettes applied later
        // through ApplyVisualPalette are picked up.
        _paymentList = new PosPaymentGrid(() => _visualPalette);
        // Created here, before the layout is built, because BuildFooter and RebuildDocumentTypes
        // already set properties on it.
        _confirm = new PosPaymentCommandButton("FECHAR CONTA") { Height = 52 };
        if (!string.IsNullOrWhiteSpace(_accountContextLabel))
        {
            _confirm.Text = "FECHAR VENDA";
        }
        _supportsSeparateReceipt = supportsSeparateReceipt;
        _terminalSetting = terminalSetting ?? new PaymentTerminalSetting();
        _paymentTerminal = PaymentTerminalFactory.Create(_terminalSetting);
        _customerId = account.CustomerId;
        // The account's payments are copied into new PaymentLine objects, so adding, removing or
        // updating lines in this dialog works on these copies and not on account.Payments.
        _settlement = new PaymentSettlement
        {
            DocumentTotal = account.Total,
            Payments = account.Payments.Select(payment => new PaymentLine
            {
                MethodId = payment.MethodId,
                MethodName = payment.MethodName,
                LedgerCode = payment.LedgerCode,
                Amount = payment.Amount,
                AllowsChange = payment.AllowsChange,
                IsPoints = payment.IsPoints,
                PointsQuantity = payment.PointsQuantity,
                TerminalTransactionId = payment.TerminalTransactionId,
                TerminalProvider = payment.TerminalProvider,
                TerminalApprovalCode = payment.TerminalApprovalCode,
                TerminalStatus = payment.TerminalStatus,
                IsParticipation = payment.IsParticipation,
                ParticipationEntityId = payment.ParticipationEntityId,
                ParticipationExternalCode = payment.ParticipationExternalCode,
                ParticipationAuthorizationCode = payment.ParticipationAuthorizationCode,
                DestinationAccountId = payment.DestinationAccountId
            }).ToList()
        };
        _taxCountry.DataSource = TaxIdCountry.Supported.ToList();
        _taxCountry.DisplayMember = nameof(TaxIdCountry.Name);
        _taxCountry.ValueMember = nameof(TaxIdCountry.Code);
        // A blank stored country defaults to "AO".
        _taxCountry.SelectedValue = string.IsNullOrWhiteSpace(account.CustomerTaxCountryCode) ? "AO" : account.CustomerTaxCountryCode;
        // When the stored code matches no supported country, the combo is left with no selection
        // and the default is applied instead.
        if (_taxCountry.SelectedIndex < 0)
        {
            _taxCountry.SelectedValue = "AO";
        }
        Text = string.IsNullOrWhiteSpace(_accountContextLabel) ? "Fecho de conta" : "Fecho de venda";
        WindowState = FormWindowState.Normal;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // The first placement uses the screen under the cursor. The Shown handler moves the form
        // onto its owner afterwards.
        Bounds = Screen.FromPoint(Cursor.Position).Bounds;
        BackColor = Theme.Background;
        Font = new("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        // KeyPreview lets Escape reach the form's handler even when a text box or button has
        // focus, and Escape takes the same path as the VOLTAR button.
        KeyPreview = true;
        KeyDown += async (_, e) => { if (e.KeyCode == Keys.Escape) await TryLeaveAsync(); };
        Shown += (_, _) =>
        {
            // O diálogo pode ser aberto a partir do carrinho ainda posicionado na
            // mesa; reposiciona-o em relação ao proprietário depois da apresentação.
            Bounds = Owner?.Bounds ?? Screen.FromControl(this).Bounds;
            // The layout is recomputed at the final size, and then the hotel prompt runs once if
            // the initially selected document needs a stay.
            AdjustResponsiveLayout();
            PromptHotelForSelectedPc();
        };
        SizeChanged += (_, _) => AdjustResponsiveLayout();
        // Blocks any close while a terminal payment is unresolved. Only a close that carries
        // DialogResult.OK skips this check.
        FormClosing += PreventUnsafeTerminalExit;
        FormClosed += (_, _) =>
        {
            // The token is cancelled before it is disposed, so awaited terminal calls end with
            // OperationCanceledException, which the filtered catch blocks in
            // ProcessTerminalPaymentAsync stop on.
            _terminalCancellation.Cancel();
            _terminalCancellation.Dispose();
            _paymentTerminal?.Dispose();
        };
        // Header and footer rows have fixed heights and the body takes the rest.
        // AdjustResponsiveLayout later shrinks both fixed heights on small screens.
        _rootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new(16) };
        _rootLayout.RowStyles.Add(new(SizeType.Absolute, 74));
        _rootLayout.RowStyles.Add(new(SizeType.Percent, 100));
        _rootLayout.RowStyles.Add(new(SizeType.Absolute, 66));
        _rootLayout.Controls.Add(BuildHeader(), 0, 0);
        _bodyLayout = BuildBody();
        _rootLayout.Controls.Add(_bodyLayout, 0, 1);
        _rootLayout.Controls.Add(BuildFooter(), 0, 2);
        Controls.Add(_rootLayout);
        // The document list depends on the tax id text, so every edit rebuilds it. The handler is
        // attached after TaxIdField has set the initial text, so that assignment does not trigger
        // it.
        _customerTaxId.TextChanged += (_, _) => RebuildDocumentTypes();
        // If the stored customer cannot be read, the id drops to 0. The name and tax id typed from
        // the account stay, but the customer counts as unidentified.
        if (_customerManager is not null && _customerId > 0)
        {
            try { ApplyCustomer(_customerManager.Read(_customerId)); }
            catch { _customerId = 0; }
        }
        // The order matters. The rebuild selects a document and inserts any participation line, so
        // the missing amount is final before SelectMethod copies it into the amount box.
        RebuildDocumentTypes();
        SelectMethod(_methods[0]);
        RefreshSummary();
        // The theme is applied only after every control has been registered during the build
        // above.
        _visualTheme.Apply(this);
        RefreshSummary();
        AdjustResponsiveLayout();
    }

    private Control BuildHeader()
    {
        // For example, table "5" with account number 42 gives "Mesa 5  •  Conta #0042". A context
        // label replaces the table part.
        string documentContext = string.IsNullOrWhiteSpace(_accountContextLabel)
            ? $"Mesa {_table.Name}  •  Conta #{_account.Number:0000}"
            : $"{_accountContextLabel} #{_account.Number:0000}";
        var header = new PosPaymentHeader(
            string.IsNullOrWhiteSpace(_accountContextLabel) ? "FECHO DE CONTA" : "FECHO DE VENDA",
            $"{documentContext}  •  {_account.Lines.Count(x => !x.IsRemoved)} linha(s)",
            $"TOTAL  {_account.Total:N2} Kz");
        _visualTheme.Register(header, PaymentVisualRole.BackgroundAlt);
        return header;
    }

    /// <summary>
    /// Three columns: customer and options at 25%, document types at 20% and payments at 55%.
    /// AdjustResponsiveLayout finds the payments column by its position (2, 0) to drop its right
    /// margin.
    /// </summary>
    private TableLayoutPanel BuildBody()
    {
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new(0, 12, 0, 8),
            Margin = Padding.Empty
        };
        body.ColumnStyles.Add(new(SizeType.Percent, 25));
        body.ColumnStyles.Add(new(SizeType.Percent, 20));
        body.ColumnStyles.Add(new(SizeType.Percent, 55));
        body.Controls.Add(BuildCustomerAndOptions(), 0, 0);
        body.Controls.Add(BuildDocumentTypes(), 1, 0);
        body.Controls.Add(BuildPayments(), 2, 0);
        return body;
    }

    private Control BuildCustomerAndOptions()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new(0, 0, 12, 0) };
        panel.RowStyles.Add(new(SizeType.Percent, 68));
        panel.RowStyles.Add(new(SizeType.Percent, 32));

        var customer = new PosPaymentCardPanel("ENTIDADE / CLIENTE");
        var customerStack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1, Margin = Padding.Empty };
        // Row 0 is a fixed 48 pixels for the search button. Rows 1 to 3 take 24% each and rows 4
        // and 5 take 14% each, which adds up to 100%.
        for (var row = 0; row < 6; row++)
        {
            customerStack.RowStyles.Add(row == 0 ? new RowStyle(SizeType.Absolute, 48) : new RowStyle(SizeType.Percent, row < 4 ? 24 : 14));
        }

        var searchCustomer = new PosPaymentCommandButton("PESQUISAR / LISTA DE CLIENTES") { Dock = DockStyle.Fill, Enabled = _customerManager is not null };
        searchCustomer.Click += (_, _) => SelectCustomer();
        customerStack.Controls.Add(searchCustomer, 0, 0);
        searchCustomer.Image = PaymentEmbeddedIcon.TryGet("customer", _visualPalette.TextSecondary, 18);
        searchCustomer.TextImageRelation = TextImageRelation.ImageBeforeText;
        _visualTheme.Register(searchCustomer, PaymentVisualRole.Surface);
        customerStack.Controls.Add(Field("Nome", _customerName, _account.CustomerName), 0, 1);
        var validateCustomer = new PosPaymentCommandButton("VALIDAR") { Enabled = _customerManager is not null };
        validateCustomer.Click += async (_, _) => await ValidateTaxIdAsync();
        _visualTheme.Register(validateCustomer, PaymentVisualRole.Primary);
        // The initial tax id goes through the same NormalizeTaxId call that Confirm applies when
        // it builds Request.
        var taxIdValue = PosCustomerDefaults.NormalizeTaxId(_account.CustomerId, _account.CustomerName, _account.CustomerTaxId);
        var taxPanel = TaxIdField(_taxCountry, _customerTaxId, taxIdValue, validateCustomer);
        customerStack.Controls.Add(taxPanel, 0, 2);
        customerStack.Controls.Add(Field("Telefone / WhatsApp", _customerPhone, _account.CustomerPhone), 0, 3);

        var balanceRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        balanceRow.ColumnStyles.Add(new(SizeType.Percent, 50));
        balanceRow.ColumnStyles.Add(new(SizeType.Percent, 50));
        _customerBalance.Dock = DockStyle.Fill;
        _customerBalance.AutoSize = false;
        _customerBalance.TextAlign = ContentAlignment.MiddleLeft;
        _customerPoints.Dock = DockStyle.Fill;
        _customerPoints.AutoSize = false;
        _customerPoints.TextAlign = ContentAlignment.MiddleRight;
        balanceRow.Controls.Add(_customerBalance, 0, 0);
        balanceRow.Controls.Add(_customerPoints, 1, 0);
        customerStack.Controls.Add(balanceRow, 0, 4);

        var customerMaintenanceRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        customerMaintenanceRow.ColumnStyles.Add(new(SizeType.Percent, 50));
        customerMaintenanceRow.ColumnStyles.Add(new(SizeType.Percent, 50));
        // Named so that ApplyCustomer can find it through FindControl and change its enabled state
        // when the customer changes.
        var printStatementButton = new PosPaymentCommandButton("IMPRIMIR C/C") { Dock = DockStyle.Fill, Enabled = _customerManager is not null && _customerId > 0, Name = "printStatement" };
        printStatementButton.Click += (_, _) => PrintCustomerStatement();
        printStatementButton.Image = PaymentEmbeddedIcon.TryGet("printer", _visualPalette.TextSecondary, 17);
        printStatementButton.TextImageRelation = TextImageRelation.ImageBeforeText;
        // Sending also needs the WhatsApp service, so this button stays disabled whenever that
        // service is null.
        var sendStatementButton = new PosPaymentCommandButton("WHATSAPP C/C") { Dock = DockStyle.Fill, Enabled = _customerManager is not null && _whatsAppService is not null && _customerId > 0, Name = "sendStatement" };
        sendStatementButton.Click += (_, _) => SendCustomerStatement();
        _visualTheme.Register(printStatementButton, PaymentVisualRole.Surface);
        _visualTheme.Register(sendStatementButton, PaymentVisualRole.Surface);
        customerMaintenanceRow.Controls.Add(printStatementButton, 0, 0);
        customerMaintenanceRow.Controls.Add(sendStatementButton, 1, 0);
        customerStack.Controls.Add(customerMaintenanceRow, 0, 5);

        customer.Content.Controls.Add(customerStack);

        var options = new PosPaymentCardPanel("DOCUMENTO");
        var optionStack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(2, 0, 0, 0) };
        ConfigureCheck(_nonItemized, "Impressão não discriminada");
        ConfigureCheck(_whatsApp, "Enviar por WhatsApp");
        // The text says whether a separate receipt can be issued here. The enabled state is set
        // per document in SelectDocument.
        ConfigureCheck(_receipt, _supportsSeparateReceipt ? "Emitir recibo se for FT" : "Recibo de FT: emitir no Zenvitor ERP");
        optionStack.Controls.AddRange(new Control[] { _nonItemized, _whatsApp, _receipt });
        options.Content.Controls.Add(optionStack);

        panel.Controls.Add(customer, 0, 0);
        panel.Controls.Add(options, 0, 1);
        return panel;
    }

    /// <summary>
    /// Cancelling the picker, or closing it with no customer chosen, leaves the current customer
    /// untouched.
    /// </summary>
    private void SelectCustomer()
    {
        if (_customerManager is null) return;
        using var dialog = new CustomerSelectionDialog(_customerManager, _settingsManager, _whatsAppService, _user, _permissions);
        if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.SelectedCustomer is null) return;
        ApplyCustomer(dialog.SelectedCustomer);
    }

    /// <summary>
    /// Applies every field from the ERP record. The id is assigned first so that the rebuild
    /// triggered by the tax id text already sees it.
    /// </summary>
    private void ApplyCustomer(ErpCustomer customer)
    {
        _customerId = customer.Id;
        _customerName.Text = customer.Name;
        _customerTaxId.Text = customer.TaxId;
        _customerPhone.Text = customer.Phone;
        _customerBalance.Text = $"SALDO  {customer.Balance:N2} Kz";
        _customerPoints.Text = $"PONTOS  {customer.Points:N2}";
        // Each statement button is looked up by name and enabled for any positive id. Sending also
        // requires the WhatsApp service.
        if (FindControl<Button>(this, "printStatement") is { } printStatement) printStatement.Enabled = _customerId > 0;
        if (FindControl<Button>(this, "sendStatement") is { } sendStatement) sendStatement.Enabled = _customerId > 0 && _whatsAppService is not null;
        // TextChanged does not fire when the tax id text is unchanged, so this explicit call
        // covers a customer change where the tax id stays the same.
        RebuildDocumentTypes();
    }

    /// <summary>
    /// Validates the typed tax id for the selected country, using "AO" when none is selected. An
    /// invalid result shows its message and stops. A valid id that already belongs to an ERP
    /// customer adopts that customer. Otherwise the customer becomes unidentified and the returned
    /// data fills the fields. Any exception is shown as a warning, and the wait cursor is cleared
    /// in finally.
    /// </summary>
    private async Task ValidateTaxIdAsync()
    {
        if (_customerManager is null) return;
        try
        {
            using (PosWaitOverlay.Show(this, "A validar a identificação fiscal…"))
            {
                UseWaitCursor = true;
                var country = _taxCountry.SelectedItem as TaxIdCountry;
                var result = await _customerManager.ValidateTaxIdAsync(country?.Code ?? "AO", _customerTaxId.Text);
                if (!result.Valid)
                {
                    PosMessageBox.Show(this, result.Message, "Validação do NIF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var existing = _customerManager.FindByTaxId(result.TaxId);
                if (existing is not null)
                {
                    ApplyCustomer(existing);
                }
                else
                {
                    // A valid tax id with no ERP customer still leaves the id at 0, so only
                    // documents with RequiresSettlement stay available.
                    _customerId = 0;
                    // A blank name or the placeholder "---" keeps the name already typed. A blank
                    // phone keeps the current phone.
                    if (!string.IsNullOrWhiteSpace(result.Name) && result.Name != "---") _customerName.Text = result.Name;
                    _customerTaxId.Text = result.TaxId;
                    if (!string.IsNullOrWhiteSpace(result.Phone)) _customerPhone.Text = result.Phone;
                    _customerBalance.Text = "SALDO  —";
                    _customerPoints.Text = "PONTOS  —";
                    RebuildDocumentTypes();
                }
                // The returned name goes on its own line under the result message when one was
                // given.
                var detail = string.IsNullOrWhiteSpace(result.Name) ? string.Empty : "\n" + result.Name;
                PosMessageBox.Show(this, $"{result.Message}{detail}\nIdentificação fiscal: {result.TaxId}\nEstado: {result.TaxStatus}", "Validação fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception exception)
        {
            PosMessageBox.Show(this, exception.Message, "Validação do NIF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Reads the customer's current account and prints it with the POS settings, or with default
    /// settings when no settings manager exists. The overlay covers only the read and the print.
    /// The result message names the output path that was used.
    /// </summary>
    private void PrintCustomerStatement()
    {
        if (_customerManager is null || _customerId <= 0) return;
        try
        {
            UseWaitCursor = true;
            PosPrintResult print;
            using (PosWaitOverlay.Show(this, "A preparar a conta corrente…"))
            {
                print = CustomerCurrentAccountPrinter.Print(_customerManager.ReadCurrentAccount(_customerId), _settingsManager?.Read() ?? new());
            }
            var method = print.UsedCrystalReports ? "Crystal Reports" : "TXT formatado";
            PosMessageBox.Show(this, $"Conta corrente enviada para a impressora em {method}.", "Cliente", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            PosMessageBox.Show(this, exception.Message, "Conta corrente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Reads the current account, renders it with the text template and opens the WhatsApp send
    /// dialog. The phone comes from the statement, falling back to the phone field when the
    /// statement's phone is blank. Errors are shown as warnings.
    /// </summary>
    private void SendCustomerStatement()
    {
        if (_customerManager is null || _whatsAppService is null || _customerId <= 0) return;
        try
        {
            ErpCustomerStatement statement;
            using (PosWaitOverlay.Show(this, "A preparar a conta corrente…"))
            {
                statement = _customerManager.ReadCurrentAccount(_customerId);
            }
            var settings = _settingsManager?.Read() ?? new();
            var text = PosTextTemplates.CurrentAccount(statement, settings);
            using var whatsApp = new WhatsAppSendDialog(_whatsAppService, "Enviar conta corrente de " + statement.Customer.Name, text, string.IsNullOrWhiteSpace(statement.Customer.Phone) ? _customerPhone.Text : statement.Customer.Phone);
            ModalMask.ShowDialog(whatsApp, this);
        }
        catch (Exception exception)
        {
            PosMessageBox.Show(this, exception.Message, "Conta corrente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The hotel label is docked at the bottom under the scrolling list of document buttons.
    /// Resizing the list keeps every button at the full list width.
    /// </summary>
    private Control BuildDocumentTypes()
    {
        var panel = new PosPaymentCardPanel("TIPO DE DOCUMENTO") { Margin = new(0, 0, 12, 0) };
        _documentFlow.Dock = DockStyle.Fill;
        _documentFlow.AutoScroll = true;
        _documentFlow.FlowDirection = FlowDirection.TopDown;
        _documentFlow.WrapContents = false;
        _documentFlow.Padding = Padding.Empty;
        _documentFlow.Resize += (_, _) => ResizeDocumentButtons();
        _hotelContext.Dock = DockStyle.Bottom;
        _hotelContext.Height = 46;
        _hotelContext.AutoSize = false;
        _hotelContext.Padding = new(10, 4, 8, 4);
        _hotelContext.TextAlign = ContentAlignment.MiddleLeft;
        panel.Content.Controls.Add(_documentFlow);
        panel.Content.Controls.Add(_hotelContext);
        // _customerId already holds the account's customer at this point, so the first list shown
        // already applies the identified-customer filter.
        RebuildDocumentTypes();
        return panel;
    }

    /// <summary>
    /// Shows only the allowed document types. With a participation, only types set up for its
    /// document type id remain. Without an identified customer, meaning a positive id and non-blank
    /// tax id text, only types with RequiresSettlement remain. For example, with id 0, a type that
    /// has RequiresSettlement stays and one without it is hidden.
    /// </summary>
    private void RebuildDocumentTypes()
    {
        // Returns without work once the flow panel has been disposed.
        if (_documentFlow.IsDisposed) return;
        var customerIdentified = _customerId > 0 && !string.IsNullOrWhiteSpace(_customerTaxId.Text);
        IEnumerable<SalesDocumentType> candidates = _account.Participation is { } participation
            ? _documentTypes.Where(document => document.HandlesParticipation && document.ParticipationDocumentTypeId == participation.DocumentTypeId)
            : _documentTypes;
        IReadOnlyList<SalesDocumentType> available = (customerIdentified ? candidates : candidates.Where(x => x.RequiresSettlement)).ToList();
        // The current choice is preferred, then the account's stored type. If neither is in the
        // new list, the first available type is used.
        var selectedId = _selectedDocument?.Id ?? _account.SalesDocumentTypeId;
        _documentFlow.SuspendLayout();
        _documentFlow.Controls.Clear();
        _documentButtons.Clear();
        foreach (var document in available)
        {
            var button = new PosPaymentChoiceButton($"{document.Abbreviation}\n{document.Description}")
            {
                Height = 68,
                Margin = new(0, 0, 0, 8)
            };
            button.Tag = document;
            button.Click += (_, _) => SelectDocument(document, true);
            _documentButtons[document.Id] = button;
            _documentFlow.Controls.Add(button);
            _visualTheme.Register(button, PaymentVisualRole.Surface);
        }
        // With no allowed types, the message names the cause in this order: no types at all, a
        // participation with no matching type, or a missing identified customer.
        if (available.Count == 0)
        {
            var text = _documentTypes.Count == 0
                ? "SEM PERMISSÃO PARA EMITIR DOCUMENTOS"
                : _account.Participation is not null
                    ? "NENHUM DOCUMENTO PERMITIDO ESTÁ CONFIGURADO PARA ESTA COMPARTICIPAÇÃO"
                    : "IDENTIFIQUE UM CLIENTE ERP COM NIF PARA UTILIZAR OS OUTROS DOCUMENTOS";
            var empty = new Label { Text = text, AutoSize = false, Height = 90, TextAlign = ContentAlignment.MiddleCenter, Font = new("Segoe UI Semibold", 9F) };
            _documentFlow.Controls.Add(empty);
            _visualTheme.Register(empty, PaymentVisualRole.Danger);
            _selectedDocument = null;
            // Confirming is impossible with no document, so the button is disabled here directly.
            _confirm.Enabled = false;
        }
        else
        {
            // SelectDocument is called without the hotel prompt, so rebuilding never opens the
            // stay picker. If SelectDocument refuses the choice, it shows its warning and the
            // previous selection stays.
            var selected = available.FirstOrDefault(x => x.Id == selectedId) ?? available[0];
            SelectDocument(selected); // RefreshSummary decides whether the account can be closed
        }
        ResizeDocumentButtons();
        _documentFlow.ResumeLayout();
    }

    /// <summary>
    /// Each button takes the list's client width minus 4, with a minimum of 140. For example, a
    /// width of 300 gives 296.
    /// </summary>
    private void ResizeDocumentButtons()
    {
        foreach (Control control in _documentFlow.Controls)
        {
            control.Width = Math.Max(140, _documentFlow.ClientSize.Width - 4);
        }
    }

    /// <summary>
    /// Four rows: the method buttons at a fixed 98, the payment list and amount box at 48%, the
    /// keypad at 52%, and the totals at a fixed 90.
    /// </summary>
    private Control BuildPayments()
    {
        var panel = new PosPaymentCardPanel("MODALIDADES DE PAGAMENTO");
        var stack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Margin = Padding.Empty };
        stack.RowStyles.Add(new(SizeType.Absolute, 98));
        stack.RowStyles.Add(new(SizeType.Percent, 48));
        stack.RowStyles.Add(new(SizeType.Percent, 52));
        stack.RowStyles.Add(new(SizeType.Absolute, 90));
        _methodFlow.Dock = DockStyle.Fill;
        _methodFlow.AutoScroll = true;
        _methodFlow.WrapContents = true;
        _methodFlow.FlowDirection = FlowDirection.LeftToRight;
        _methodFlow.Padding = new(0, 4, 0, 4);
        _methodFlow.Resize += (_, _) => ResizePaymentMethodButtons();
        foreach (var method in _methods)
        {
            var button = new PosPaymentChoiceButton(method.DisplayName)
            {
                Width = 150,
                Height = 52,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new(6, 0, 6, 0),
                Margin = new(0, 0, 8, 6),
                AutoEllipsis = true,
                AccessibleName = "Modalidade de pagamento: " + method.DisplayName,
                AccessibleDescription = method.AllowsChange ? "Seleccionar modalidade. Permite troco." : "Seleccionar modalidade. Não permite troco."
            };
            button.Tag = method;
            button.Click += (_, _) => SelectMethod(method);
            _methodButtons[method.Id] = button;
            _methodFlow.Controls.Add(button);
            _visualTheme.Register(button, PaymentVisualRole.Surface);
        }
        ResizePaymentMethodButtons();
        stack.Controls.Add(_methodFlow, 0, 0);

        var entry = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        entry.ColumnStyles.Add(new(SizeType.Percent, 44));
        entry.ColumnStyles.Add(new(SizeType.Percent, 56));
        entry.Controls.Add(BuildPaymentList(), 0, 0);
        entry.Controls.Add(BuildNumericEntry(), 1, 0);
        stack.Controls.Add(entry, 0, 1);
        stack.Controls.Add(BuildKeypad(), 0, 2);
        stack.Controls.Add(BuildSummary(), 0, 3);
        panel.Content.Controls.Add(stack);
        return panel;
    }

    /// <summary>
    /// Computes one width shared by every method button. For example, a client width of 700 with no
    /// padding and a 17-pixel scrollbar gives inner 683. 683 / 156 = 4 columns, clamped to 3 when
    /// there are 3 methods, so usable = 683 − 16 = 667 and each button is 222.
    /// AdjustResponsiveLayout sets these widths with its own formula, so whichever runs last
    /// decides.
    /// </summary>
    private void ResizePaymentMethodButtons()
    {
        if (_methodFlow.IsDisposed || _methodFlow.ClientSize.Width <= 0) return;
        var inner = Math.Max(180, _methodFlow.ClientSize.Width - _methodFlow.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
        const int gap = 8;
        // There are never more than four columns or more columns than methods, and always at least
        // one.
        var columns = Math.Clamp(inner / 156, 1, Math.Min(4, Math.Max(1, _methods.Count)));
        var usable = inner - gap * (columns - 1);
        var width = Math.Max(120, usable / columns);
        foreach (var button in _methodButtons.Values) button.Width = width;
    }

    /// <summary>
    /// A read-only grid bound to _paymentSource, whose rows are PaymentDisplayRow records rebuilt
    /// by RefreshPaymentList. Exceptions from the remove button's action are shown as warnings
    /// rather than propagated.
    /// </summary>
    private Control BuildPaymentList()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new(0, 0, 8, 0) };
        _paymentList.Dock = DockStyle.Fill;
        _paymentList.AutoGenerateColumns = false;
        _paymentList.AllowUserToAddRows = false;
        _paymentList.AllowUserToDeleteRows = false;
        _paymentList.AllowUserToResizeRows = false;
        _paymentList.ReadOnly = true;
        _paymentList.MultiSelect = false;
        _paymentList.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _paymentList.RowHeadersVisible = false;
        _paymentList.BorderStyle = BorderStyle.None;
        _paymentList.ColumnHeadersHeight = 38;
        _paymentList.RowTemplate.Height = 42;
        _paymentList.Font = new("Segoe UI", 10.5F);
        _paymentList.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PaymentDisplayRow.Method), HeaderText = "Modalidade", FillWeight = 38, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        // Amounts are formatted with the current culture's separators, for example 12500 is shown
        // as 12,500.00 Kz.
        _paymentList.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PaymentDisplayRow.Amount), HeaderText = "Valor", Width = 132, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,##0.00 'Kz'" } });
        _paymentList.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PaymentDisplayRow.Detail), HeaderText = "Detalhe", FillWeight = 45, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _paymentList.DataSource = _paymentSource;
        var removeLine = new PosPaymentCommandButton("REMOVER PAGAMENTO") { Height = 40 };
        removeLine.Dock = DockStyle.Bottom;
        _visualTheme.Register(removeLine, PaymentVisualRole.Danger);
        removeLine.Click += async (_, _) =>
        {
            try { await RemoveSelectedPaymentAsync(); }
            catch (Exception exception) { PosMessageBox.Show(this, exception.Message, "Pagamento", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        // Docking lays out the controls added last first, so the bottom button takes its strip
        // before the grid fills the rest.
        panel.Controls.Add(_paymentList);
        panel.Controls.Add(removeLine);
        return panel;
    }

    /// <summary>
    /// Holds the amount box, limited to two decimals and 1,000,000,000, between a caption at the
    /// top and the method info label that fills the rest. The reverse add order stacks the caption
    /// above the box.
    /// </summary>
    private Control BuildNumericEntry()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new(8, 4, 4, 4) };
        var caption = new Label { Text = "Valor recebido", Font = new("Segoe UI Semibold", 10F) };
        caption.Dock = DockStyle.Top;
        _amount.Dock = DockStyle.Top;
        _amount.Height = 54;
        _amount.Font = new("Segoe UI", 20F, FontStyle.Bold);
        _amount.TextAlign = HorizontalAlignment.Right;
        _amount.DecimalPlaces = 2;
        _amount.ThousandsSeparator = true;
        _amount.Maximum = 1_000_000_000;
        _amount.Margin = new(0, 10, 0, 0);
        // Every change of amount refreshes the method info, so a points method shows the converted
        // point count as the operator types.
        _amount.ValueChanged += (_, _) => { if (_selectedMethod is not null) UpdateMethodMessage(); };
        var methodInfo = new Label { Name = "methodInfo", Dock = DockStyle.Fill, Padding = new(0, 14, 0, 0), Font = new("Segoe UI", 9F) };
        panel.Controls.Add(methodInfo);
        panel.Controls.Add(_amount);
        panel.Controls.Add(caption);
        _visualTheme.Register(caption, PaymentVisualRole.Secondary);
        _visualTheme.Register(methodInfo, PaymentVisualRole.Secondary);
        return panel;
    }

    /// <summary>
    /// Builds a 4 × 4 keypad. The APAGAR key passes "⌫" to HandleKeyAsync, and every other key
    /// passes its own text, so the handler never sees "APAGAR".
    /// </summary>
    private Control BuildKeypad()
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4, Padding = new(0, 6, 0, 4) };
        for (var i = 0; i < 4; i++)
        {
            grid.ColumnStyles.Add(new(SizeType.Percent, 25));
            grid.RowStyles.Add(new(SizeType.Percent, 25));
        }
        var keys = new[,]
        {
            { "7", "8", "9", "C" },
            { "4", "5", "6", "APAGAR" },
            { "1", "2", "3", "00" },
            { "0", ",", "EXACTO", "ADICIONAR" }
        };
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
            {
                var key = keys[row, column];
                var label = key == "APAGAR" ? "⌫" : key;
                // ADICIONAR is styled as primary, EXACTO as secondary, C and APAGAR as danger, and
                // the digit keys as surface.
                var role = key == "ADICIONAR" ? PaymentKeyRole.Primary : key == "EXACTO" ? PaymentKeyRole.Secondary : key == "C" || key == "APAGAR" ? PaymentKeyRole.Danger : PaymentKeyRole.Surface;
                var button = new PosPaymentNumericButton(key, role);
                if (key == "APAGAR")
                {
                    button.Image = PaymentEmbeddedIcon.TryGet("delete", Color.White, 17);
                    button.TextImageRelation = TextImageRelation.ImageBeforeText;
                    button.ImageAlign = ContentAlignment.MiddleCenter;
                }
                button.Dock = DockStyle.Fill;
                button.Margin = new(3);
                button.Click += async (_, _) => await HandleKeyAsync(label == "⌫" ? "⌫" : key);
                grid.Controls.Add(button, column, row);
                _visualTheme.Register(button, PaymentVisualRole.Surface);
            }
        }
        return grid;
    }

    /// <summary>
    /// Paid, missing and change sit side by side in the top row. The status message spans all three
    /// columns below them.
    /// </summary>
    private Control BuildSummary()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new(12, 8, 12, 4), Margin = Padding.Empty };
        for (var i = 0; i < 3; i++) panel.ColumnStyles.Add(new(SizeType.Percent, 33.33F));
        panel.RowStyles.Add(new(SizeType.Percent, 62));
        panel.RowStyles.Add(new(SizeType.Percent, 38));
        panel.Controls.Add(_paid, 0, 0);
        panel.Controls.Add(_missing, 1, 0);
        panel.Controls.Add(_change, 2, 0);
        _message.Dock = DockStyle.Fill;
        _message.TextAlign = ContentAlignment.MiddleCenter;
        panel.SetColumnSpan(_message, 3);
        panel.Controls.Add(_message, 0, 1);
        _visualTheme.Register(panel, PaymentVisualRole.BackgroundAlt);
        return panel;
    }

    /// <summary>
    /// VOLTAR is on the left at 190 pixels and confirm is on the right at 270, with an empty middle
    /// column between them. VOLTAR goes through TryLeaveAsync, just like Escape.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(0, 8, 0, 0), Margin = Padding.Empty, ColumnCount = 3, RowCount = 1 };
        footer.RowStyles.Add(new(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new(SizeType.Absolute, 190));
        footer.ColumnStyles.Add(new(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new(SizeType.Absolute, 270));
        var back = new PosPaymentCommandButton("VOLTAR") { Dock = DockStyle.Fill, Margin = Padding.Empty };
        back.Click += async (_, _) => await TryLeaveAsync();
        _confirm.Dock = DockStyle.Fill;
        _confirm.Margin = Padding.Empty;
        _confirm.Click += (_, _) => Confirm();
        footer.Controls.Add(back, 0, 0);
        footer.Controls.Add(_confirm, 2, 0);
        _visualTheme.Register(back, PaymentVisualRole.Surface);
        _visualTheme.Register(_confirm, PaymentVisualRole.Primary);
        return footer;
    }

    /// <summary>
    /// Makes a document current after two refusals. A participation account accepts only a type set
    /// up for its document type id. A type that takes no payment is refused while non-participation
    /// payments exist. On acceptance it re-creates the participation line, moves the highlight,
    /// sets the receipt option and refreshes the hotel text and totals. Only button clicks pass
    /// promptHotel.
    /// </summary>
    private void SelectDocument(SalesDocumentType document, bool promptHotel = false)
    {
        if (_account.Participation is not null
            && (!document.HandlesParticipation || document.ParticipationDocumentTypeId != _account.Participation.DocumentTypeId))
        {
            PosMessageBox.Show(this, "Este documento não está configurado para a entidade/documento de comparticipação seleccionado.", "Tipo de documento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Participation lines are excluded because SynchronizeParticipationPayment removes and
        // re-creates them for whichever document is chosen.
        if (!document.PaymentRequired && _settlement.Payments.Any(payment => !payment.IsParticipation))
        {
            PosMessageBox.Show(this, "Remova os pagamentos antes de seleccionar este documento. A liquidação e o recibo devem ser emitidos no Zenvitor ERP.", "Tipo de documento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _selectedDocument = document;
        SynchronizeParticipationPayment(document);
        foreach (var pair in _documentButtons) pair.Value.Selected = pair.Key == document.Id;
        _receipt.Enabled = _supportsSeparateReceipt && document.ReceiptOptionAvailable;
        // The checkbox is unchecked when disabled, so a choice made for an earlier document does
        // not reach Request.
        if (!_receipt.Enabled) _receipt.Checked = false;
        UpdateHotelContext();
        RefreshSummary();
        if (promptHotel) PromptHotelForSelectedPc();
    }

    /// <summary>
    /// Asks for a hotel stay only when the hotel reader is enabled, the document's SaftInvoiceType
    /// is "PC" (ignoring case) and no stay has been chosen yet, so a stay is picked at most once.
    /// The stay's CustomerId is used when positive, otherwise its GuestId. Errors are shown as
    /// warnings.
    /// </summary>
    private void PromptHotelForSelectedPc()
    {
        if (_hotelReader?.Enabled != true || _selectedDocument is null
            || !_selectedDocument.SaftInvoiceType.Equals("PC", StringComparison.OrdinalIgnoreCase)
            || _selectedHotelStay is not null)
        {
            return;
        }
        try
        {
            using (PosWaitOverlay.Show(this, "A consultar hóspedes e quartos…"))
            {
                // The wait cursor covers only the construction of the picker and is cleared before
                // the picker is shown modally.
                UseWaitCursor = true;
                using var dialog = new HotelStaySelectionDialog(_hotelReader);
                UseWaitCursor = false;
                if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.SelectedStay is null)
                {
                    // Cancelling leaves no stay, so RefreshSummary keeps confirm disabled with the
                    // stay message for such documents.
                    RefreshSummary();
                    return;
                }
                _selectedHotelStay = dialog.SelectedStay;
                var identifiedCustomerId = _selectedHotelStay.CustomerId > 0 ? _selectedHotelStay.CustomerId : _selectedHotelStay.GuestId;
                if (_customerManager is not null && identifiedCustomerId > 0)
                {
                    try { ApplyCustomer(_customerManager.Read(identifiedCustomerId)); }
                    catch
                    {
                        // When the ERP record cannot be read, the id and the name still come from
                        // the stay, with the guest name used when the customer name is blank. The
                        // tax id text is left as it was.
                        _customerId = identifiedCustomerId;
                        _customerName.Text = string.IsNullOrWhiteSpace(_selectedHotelStay.CustomerName) ? _selectedHotelStay.GuestName : _selectedHotelStay.CustomerName;
                    }
                }
                UpdateHotelContext();
                RefreshSummary();
            }
        }
        catch (Exception exception)
        {
            PosMessageBox.Show(this, exception.Message, "Gestão Hoteleira", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// The label is blank whenever no stay is needed. Otherwise it asks for a stay or shows the
    /// room, the guest and the reservation room id of the chosen one.
    /// </summary>
    private void UpdateHotelContext()
    {
        if (_hotelReader?.Enabled != true || _selectedDocument is null || !_selectedDocument.SaftInvoiceType.Equals("PC", StringComparison.OrdinalIgnoreCase))
        {
            _hotelContext.Text = string.Empty;
            return;
        }
        _hotelContext.Text = _selectedHotelStay is null
            ? "PC: seleccione o hóspede / quarto"
            : $"QUARTO {_selectedHotelStay.RoomNumber}  •  {_selectedHotelStay.GuestName}  •  FÓLIO {_selectedHotelStay.ReservationRoomId}";
    }

    /// <summary>
    /// Highlights the chosen method and preloads the amount with what is still missing, so one
    /// ADICIONAR settles the rest with that method.
    /// </summary>
    private void SelectMethod(PaymentMethod method)
    {
        _selectedMethod = method;
        foreach (var pair in _methodButtons) pair.Value.Selected = pair.Key == method.Id;
        SetAmount(_settlement.Missing);
        UpdateMethodMessage();
    }

    /// <summary>
    /// Adds the amount box value with the selected method. The checks run in order: stock, method,
    /// whether the document takes payment, and terminal busy. A repeated identical add within 1.5
    /// seconds is dropped. The keypad and totals are then reset, and the terminal starts when the
    /// method matches the terminal setting. Exceptions propagate to HandleKeyAsync, which shows
    /// them.
    /// </summary>
    private async Task AddPaymentAsync()
    {
        // Antes de qualquer pagamento ser registado: valida a simulação de stock.
        if (_selectedDocument is not null) _validateStock?.Invoke(_selectedDocument);
        if (_selectedMethod is null) throw new InvalidOperationException("Seleccione o modo de pagamento.");
        if (_selectedDocument is not null && !_selectedDocument.PaymentRequired)
        {
            throw new InvalidOperationException("Este documento é emitido sem liquidação no POS. O recebimento e o recibo devem ser emitidos no Zenvitor ERP.");
        }
        if (_terminalBusy) throw new InvalidOperationException("Aguarde a resposta do terminal de pagamento.");
        var value = _amount.Value;
        // applied only feeds the signature. For a method without change it caps the value at the
        // missing amount, for example 1200 typed with 1000 missing gives 1000. Add still receives
        // the typed value.
        var applied = !_selectedMethod.AllowsChange && value > _settlement.Missing ? _settlement.Missing : value;
        var signature = $"{_selectedMethod.Id}|{applied:0.0000}|{_settlement.Missing:0.0000}";
        // The signature is the method id, the applied amount and the current missing amount to
        // four decimals. A match within 1.5 seconds of the last add returns without adding.
        if (signature == _lastPaymentSignature && DateTime.Now - _lastPaymentAt < TimeSpan.FromMilliseconds(1500)) return;
        // The returned line is the object the terminal step updates, so status changes show up in
        // the settlement directly.
        var line = _settlement.Add(_selectedMethod, value);
        _lastPaymentSignature = signature;
        _lastPaymentAt = DateTime.Now;
        _typedAmount = string.Empty;
        // The amount resets to 0 after an add, unlike SelectMethod and a removal, which preload
        // the missing amount.
        SetAmount(0);
        RefreshPaymentList();
        RefreshSummary();
        // The terminal runs only after the new line is already in the grid and totals, so the
        // operator sees it marked as processing.
        if (_paymentTerminal is not null && _terminalSetting.Matches(_selectedMethod))
        {
            await ProcessTerminalPaymentAsync(line);
        }
    }

    /// <summary>
    /// Removes the selected grid line. It is refused while a terminal call is in flight and for the
    /// automatic participation line. A terminal line that is processing, approved or failed and has
    /// a transaction id must first be cancelled on the terminal and confirmed as Canceled,
    /// otherwise an exception is thrown and the line stays. Other lines are removed directly.
    /// </summary>
    private async Task RemoveSelectedPaymentAsync()
    {
        if (_terminalBusy) throw new InvalidOperationException("Aguarde a comunicação em curso com o terminal.");
        if (_paymentList.CurrentRow?.DataBoundItem is not PaymentDisplayRow row) return;
        var line = row.Source;
        // A comparticipação é uma liquidação automática ligada à entidade e não pode
        // ser removida separadamente. Remover a entidade no carrinho recalcula ambos.
        if (line.IsParticipation)
        {
            throw new InvalidOperationException("A liquidação da comparticipação é automática. Remova ou altere a comparticipação no carrinho.");
        }
        if (line.IsTerminalPayment
            && line.TerminalStatus is TerminalPaymentStatus.Processing or TerminalPaymentStatus.Approved or TerminalPaymentStatus.Failed
            && !string.IsNullOrWhiteSpace(line.TerminalTransactionId))
        {
            if (_paymentTerminal is null) throw new InvalidOperationException("Não existe uma referência válida para cancelar este pagamento no terminal.");
            _terminalBusy = true;
            try
            {
                // The overlay stays up until the end of the try block, which includes the status
                // update.
                using var wait = PosWaitOverlay.Show(this, "A cancelar o pagamento no terminal…");
                var cancellation = await _paymentTerminal.CancelPaymentAsync(line.TerminalTransactionId, _terminalCancellation.Token);
                if (cancellation.Status != TerminalPaymentStatus.Canceled) throw new InvalidOperationException("O terminal não confirmou o cancelamento do pagamento.");
                line.TerminalStatus = TerminalPaymentStatus.Canceled;
            }
            finally { _terminalBusy = false; }
        }
        _settlement.Payments.Remove(line);
        RefreshPaymentList();
        RefreshSummary();
        // The amount box is preloaded with the new missing amount after the removal.
        SetAmount(_settlement.Missing);
    }

    /// <summary>
    /// Runs in two phases under one overlay. StartPaymentAsync sends the amount and a reference,
    /// then GetPaymentAsync polls while the status stays Processing. Every result is written onto
    /// the line, and the grid and totals are refreshed after each step.
    /// </summary>
    private async Task ProcessTerminalPaymentAsync(PaymentLine line)
    {
        if (_paymentTerminal is null) return;
        var wait = PosWaitOverlay.Show(this, "A aguardar confirmação do terminal de pagamento…");
        try
        {
            line.TerminalProvider = _paymentTerminal.ProviderName;
            // Processing is set before the request, so RefreshSummary disables confirm and
            // TryLeaveAsync asks before leaving while the terminal is waiting.
            line.TerminalStatus = TerminalPaymentStatus.Processing;
            RefreshPaymentList();
            RefreshSummary();
            _terminalBusy = true;
            try
            {
                // The reference is "POS-", the account number padded to four digits, "-", and the
                // local time down to the second.
                var reference = $"POS-{_account.Number:0000}-{DateTime.Now:yyyyMMddHHmmss}";
                var result = await _paymentTerminal.StartPaymentAsync(line.Amount, reference, _terminalCancellation.Token);
                ApplyTerminalResult(line, result);
            }
            catch (OperationCanceledException) when (_terminalCancellation.IsCancellationRequested)
            {
                // A cancellation raised by closing the form returns here. The inner finally still
                // runs and the polling phase is skipped.
                return;
            }
            catch (Exception exception)
            {
                // A failure here records no result. The line therefore holds no transaction id,
                // unless it already carried one, and can be removed without a terminal cancel.
                line.TerminalStatus = TerminalPaymentStatus.Failed;
                PosMessageBox.Show(this, exception.Message, "Terminal de pagamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _terminalBusy = false;
                RefreshPaymentList();
                RefreshSummary();
            }

            // The timeout is clamped to between 10 and 600 seconds, so a setting of 5 waits 10
            // seconds. Polling also stops once the line leaves the settlement or the token is
            // cancelled.
            var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(_terminalSetting.TimeoutSeconds, 10, 600));
            while (line.TerminalStatus == TerminalPaymentStatus.Processing && DateTime.UtcNow < deadline && _settlement.Payments.Contains(line) && !_terminalCancellation.IsCancellationRequested)
            {
                try
                {
                    // The poll interval is clamped to between 250 ms and 10 s. The delay ends
                    // early when the form closes.
                    await Task.Delay(Math.Clamp(_terminalSetting.PollIntervalMilliseconds, 250, 10000), _terminalCancellation.Token);
                    // The line is checked again after the delay, because
                    // RemoveSelectedPaymentAsync can remove or cancel it while polling waits;
                    // _terminalBusy is not set during this phase.
                    if (!_settlement.Payments.Contains(line) || line.TerminalStatus != TerminalPaymentStatus.Processing) break;
                    // Polling uses the transaction id written by the start result.
                    var result = await _paymentTerminal.GetPaymentAsync(line.TerminalTransactionId!, _terminalCancellation.Token);
                    ApplyTerminalResult(line, result);
                    RefreshPaymentList();
                    RefreshSummary();
                }
                catch (OperationCanceledException) when (_terminalCancellation.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    line.TerminalStatus = TerminalPaymentStatus.Failed;
                    PosMessageBox.Show(this, exception.Message, "Terminal de pagamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                }
            }
            // A line still processing after the loop has timed out and is marked Failed. If it
            // holds a transaction id, it now counts as uncertain and must be removed, with a
            // confirmed terminal cancel, before the account can close.
            if (line.TerminalStatus == TerminalPaymentStatus.Processing)
            {
                line.TerminalStatus = TerminalPaymentStatus.Failed;
                PosMessageBox.Show(this, "O terminal não confirmou o pagamento dentro do tempo configurado. Consulte o terminal antes de repetir a operação.", "Terminal de pagamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshPaymentList();
            RefreshSummary();
        }
        finally
        {
            wait.Dispose();
        }
    }

    /// <summary>
    /// Overwrites all three terminal fields on every call, including with whatever empty values the
    /// result carries.
    /// </summary>
    private static void ApplyTerminalResult(PaymentLine line, TerminalPaymentResult result)
    {
        line.TerminalTransactionId = result.TransactionId;
        line.TerminalStatus = result.Status;
        line.TerminalApprovalCode = result.ApprovalCode;
    }

    /// <summary>
    /// Leaves only when no terminal payment is unresolved. An approved line, or a failed line with
    /// a transaction id, refuses outright. Processing lines need a Yes and are then cancelled on
    /// the terminal when they have an id; any cancel error stops and the dialog stays open. Lines
    /// without an id are simply marked cancelled and removed. The close itself passes through
    /// PreventUnsafeTerminalExit again.
    /// </summary>
    private async Task TryLeaveAsync()
    {
        if (_settlement.Payments.Where(x => x.TerminalStatus == TerminalPaymentStatus.Approved || (x.TerminalStatus == TerminalPaymentStatus.Failed && !string.IsNullOrWhiteSpace(x.TerminalTransactionId))).ToList() is { Count: > 0 } uncertain)
        {
            PosMessageBox.Show(this, "Existe um pagamento aprovado ou de estado incerto no terminal. Feche a conta ou remova o pagamento para confirmar o cancelamento no terminal antes de voltar.", "Pagamento no terminal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var pending = _settlement.Payments.Where(x => x.TerminalStatus == TerminalPaymentStatus.Processing).ToList();
        if (pending.Count > 0)
        {
            if (PosMessageBox.Show(this, "Existe um pagamento pendente no terminal. Cancelar a operação e voltar?", "Terminal de pagamento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            foreach (var line in pending)
            {
                if (_paymentTerminal is not null && !string.IsNullOrWhiteSpace(line.TerminalTransactionId))
                {
                    try
                    {
                        var cancellation = await _paymentTerminal.CancelPaymentAsync(line.TerminalTransactionId!, _terminalCancellation.Token);
                        if (cancellation.Status != TerminalPaymentStatus.Canceled) throw new InvalidOperationException("O terminal não confirmou o cancelamento do pagamento.");
                    }
                    catch (Exception exception)
                    {
                        PosMessageBox.Show(this, exception.Message, "Terminal de pagamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                line.TerminalStatus = TerminalPaymentStatus.Canceled;
                _settlement.Payments.Remove(line);
            }
        }
        // Cancel tells the caller that nothing was issued. Only processing lines were removed from
        // the settlement.
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// Guards every close that does not carry DialogResult.OK, including those that do not go
    /// through TryLeaveAsync. A close from Confirm skips the check.
    /// </summary>
    private void PreventUnsafeTerminalExit(object? sender, FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK) return;
        if (_settlement.Payments.Any(x => x.TerminalStatus == TerminalPaymentStatus.Processing || x.TerminalStatus == TerminalPaymentStatus.Approved || (x.TerminalStatus == TerminalPaymentStatus.Failed && !string.IsNullOrWhiteSpace(x.TerminalTransactionId))))
        {
            e.Cancel = true;
            PosMessageBox.Show(this, "Não é possível sair enquanto existir um pagamento pendente ou aprovado no terminal.", "Terminal de pagamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Rebuilds the grid rows from the settlement. The detail column uses the first matching case:
    /// participation, terminal status, points quantity, change allowed, and finally the ledger
    /// code.
    /// </summary>
    private void RefreshPaymentList()
    {
        var rows = new List<PaymentDisplayRow>();
        foreach (var payment in _settlement.Payments)
        {
            var detail = payment.IsParticipation
                ? $"RESPONSABILIDADE · {payment.ParticipationExternalCode}".TrimEnd(' ', '·')
                : payment.IsTerminalPayment
                    ? payment.TerminalStatus switch { TerminalPaymentStatus.Processing => "TERMINAL: A AGUARDAR", TerminalPaymentStatus.Approved => $"TERMINAL: APROVADO {payment.TerminalApprovalCode}".Trim(), TerminalPaymentStatus.Declined => "TERMINAL: RECUSADO", TerminalPaymentStatus.Canceled => "TERMINAL: CANCELADO", _ => "TERMINAL: ERRO" }
                    : payment.IsPoints
                    ? $"{payment.PointsQuantity:N2} pontos"
                    : payment.AllowsChange
                        ? "permite troco"
                        : payment.LedgerCode;
            rows.Add(new(payment.MethodName, payment.Amount, detail, payment));
        }
        _paymentSource.Position = 0; // Mono rebinds at the old position: past the end of a shorter list it throws
        _paymentSource.DataSource = rows;
        _paymentList.ClearSelection();
    }

    /// <summary>
    /// Updates the three totals and decides whether confirm is enabled. It needs no close in
    /// progress, a selected document, no processing or uncertain terminal line, a stay when the
    /// hotel rule applies, and a settled account when the document takes payment. The message
    /// reports the first unmet condition in that same order, for example "Ainda falta: 250,00 Kz".
    /// </summary>
    private void RefreshSummary()
    {
        _paid.Text = $"PAGO\n{_settlement.TotalReceived:N2} Kz";
        _missing.Text = $"POR PAGAR\n{_settlement.Missing:N2} Kz";
        _change.Text = $"TROCO\n{_settlement.Change:N2} Kz";
        // With no document selected, settlement is treated as required.
        var requiresSettlement = _selectedDocument?.PaymentRequired ?? true;
        var hotelStayRequired = _hotelReader?.Enabled == true && _selectedDocument?.SaftInvoiceType.Equals("PC", StringComparison.OrdinalIgnoreCase) == true;
        var terminalBusy = _settlement.Payments.Any(x => x.TerminalStatus == TerminalPaymentStatus.Processing);
        var terminalUncertain = _settlement.Payments.Any(x => x.TerminalStatus == TerminalPaymentStatus.Failed && !string.IsNullOrWhiteSpace(x.TerminalTransactionId));
        _confirm.Enabled = !_closing
            && _selectedDocument is not null
            && !terminalBusy
            && !terminalUncertain
            && (!hotelStayRequired || _selectedHotelStay is not null)
            && (!requiresSettlement || _settlement.IsSettled);
        if (_selectedDocument is null) _message.Text = "Seleccione um documento permitido para concluir o fecho.";
        else if (hotelStayRequired && _selectedHotelStay is null) _message.Text = "Seleccione o hóspede/quarto para emitir PC.";
        else if (terminalBusy) _message.Text = "A aguardar confirmação do terminal de pagamento.";
        else if (terminalUncertain) _message.Text = "Estado do terminal incerto: remova o pagamento para confirmar o cancelamento.";
        else if (!requiresSettlement)
        {
            _message.Text = "Este tipo de documento não exige liquidação imediata.";
        }
        else if (!_settlement.IsSettled) _message.Text = $"Ainda falta: {_settlement.Missing:N2} Kz";
        else if (_settlement.Change > 0) _message.Text = $"Documento saldado. Troco: {_settlement.Change:N2} Kz";
        else _message.Text = "Documento saldado.";
        // The message is shown in the palette's positive colour when settled or when no settlement
        // is needed, and in muted text otherwise.
        _message.ForeColor = _settlement.IsSettled || !requiresSettlement ? _visualPalette.Positive : _visualPalette.TextMuted;
    }

    /// <summary>
    /// Shows the method's detail text. A points method adds the conversion, for example 1500 Kz at
    /// 0.1 points per unit is 150 points. A method that allows change adds a note saying so.
    /// </summary>
    private void UpdateMethodMessage()
    {
        if (FindControl<Label>(this, "methodInfo") is not { } info || _selectedMethod is null) return;
        var detail = _selectedMethod.Detail;
        if (_selectedMethod.IsPoints)
        {
            var points = _amount.Value * _selectedMethod.PointsPerCurrencyUnit;
            detail += $"\n{_amount.Value:N2} Kz = {points:N2} pontos";
        }
        else if (_selectedMethod.AllowsChange)
        {
            detail += "\nEsta modalidade permite troco.";
        }
        info.Text = detail;
    }

    /// <summary>
    /// Keeps exactly one participation line, placed first, built from the account's participation
    /// and the current document's method, ledger code and destination account. Without a
    /// participation, all such lines are removed. A method id of 0 on the document falls back to 1.
    /// </summary>
    private void SynchronizeParticipationPayment(SalesDocumentType document)
    {
        _settlement.Payments.RemoveAll(payment => payment.IsParticipation);
        var participation = _account.Participation;
        if (participation is null) { RefreshPaymentList(); return; }
        _settlement.Payments.Insert(0, new PaymentLine
        {
            MethodId = document.ParticipationPaymentMethodId == 0 ? 1 : document.ParticipationPaymentMethodId,
            MethodName = "Comparticipação · " + participation.EntityName,
            LedgerCode = document.ParticipationLedgerCode,
            Amount = participation.Amount,
            IsParticipation = true,
            ParticipationEntityId = participation.EntityId,
            ParticipationExternalCode = participation.ExternalCode,
            ParticipationAuthorizationCode = participation.AuthorizationCode,
            DestinationAccountId = document.ParticipationDestinationAccountId
        });
        RefreshPaymentList();
    }

    /// <summary>
    /// Checks the close in order: a document is selected, stock passes, no terminal line is
    /// processing or uncertain, documents without RequiresSettlement have an identified customer,
    /// the hotel stay is present when required, the settlement validates, and WhatsApp has a phone.
    /// It then builds Request and closes with OK. Any failure clears _closing and shows the
    /// message.
    /// </summary>
    private void Confirm()
    {
        if (_closing) return;
        _closing = true;
        _confirm.Enabled = false;
        try
        {
            if (_selectedDocument is null) throw new InvalidOperationException("Seleccione o tipo de documento.");
            _validateStock?.Invoke(_selectedDocument);
            if (_settlement.Payments.Any(x => x.TerminalStatus == TerminalPaymentStatus.Processing))
            {
                throw new InvalidOperationException("Aguarde a confirmação do terminal antes de fechar a conta.");
            }
            if (_settlement.Payments.Any(x => x.TerminalStatus == TerminalPaymentStatus.Failed && !string.IsNullOrWhiteSpace(x.TerminalTransactionId)))
            {
                throw new InvalidOperationException("O terminal devolveu um estado incerto. Remova o pagamento e confirme o cancelamento antes de fechar a conta.");
            }
            // This mirrors the filter in RebuildDocumentTypes. A document without
            // RequiresSettlement needs a positive customer id and non-blank tax id text.
            if (!_selectedDocument.RequiresSettlement && (_customerId <= 0 || string.IsNullOrWhiteSpace(_customerTaxId.Text)))
            {
                throw new InvalidOperationException("Este documento exige um cliente ERP identificado, com ID e NIF válidos.");
            }
            if (_hotelReader?.Enabled == true && _selectedDocument.SaftInvoiceType.Equals("PC", StringComparison.OrdinalIgnoreCase) && _selectedHotelStay is null)
            {
                throw new InvalidOperationException("Seleccione o hóspede/quarto para emitir PC.");
            }
            // The settlement applies its own rules for whether payment is required. An exception
            // it throws lands in the catch below.
            _settlement.Validate(_selectedDocument.PaymentRequired);
            if (_whatsApp.Checked && string.IsNullOrWhiteSpace(_customerPhone.Text)) throw new InvalidOperationException("Informe o telefone do cliente para enviar por WhatsApp.");
            Request = new()
            {
                CustomerId = _customerId,
                SalesDocumentTypeId = _selectedDocument.Id,
                CustomerName = string.IsNullOrWhiteSpace(_customerName.Text) ? "Consumidor final" : _customerName.Text.Trim(),
                CustomerTaxId = PosCustomerDefaults.NormalizeTaxId(_customerId, _customerName.Text, _customerTaxId.Text),
                CustomerTaxCountryCode = (_taxCountry.SelectedItem as TaxIdCountry)?.Code ?? "AO",
                CustomerPhone = _customerPhone.Text.Trim(),
                NonItemizedPrint = _nonItemized.Checked,
                SendByWhatsApp = _whatsApp.Checked,
                IssueReceiptAfterInvoice = _receipt.Checked,
                HotelReservationRoomId = _selectedHotelStay?.ReservationRoomId ?? 0,
                HotelGuestId = _selectedHotelStay?.GuestId ?? 0,
                HotelGuestName = _selectedHotelStay?.GuestName ?? string.Empty,
                HotelRoomNumber = _selectedHotelStay?.RoomNumber ?? string.Empty,
                Settlement = _settlement
            };
            // DialogResult is set before Close so that PreventUnsafeTerminalExit lets the close
            // through.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            // Clearing _closing lets RefreshSummary re-enable confirm according to the current
            // state.
            _closing = false; RefreshSummary();
            PosMessageBox.Show(this, exception.Message, "Fecho de conta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Edits the keypad buffer and mirrors it into the amount box. C clears it, ⌫ drops the last
    /// character, EXACTO loads the missing amount, ADICIONAR adds the payment, a comma is accepted
    /// once, and every other key, including "00", is appended. Exceptions, including those from
    /// AddPaymentAsync, are shown as warnings.
    /// </summary>
    private async Task HandleKeyAsync(string key)
    {
        try
        {
            switch (key)
            {
                case "C":
                    _typedAmount = string.Empty; SetAmount(0); return;
                case "⌫":
                    if (_typedAmount.Length > 0) _typedAmount = _typedAmount[..^1]; break;
                case "EXACTO":
                    _typedAmount = string.Empty; SetAmount(_settlement.Missing); return;
                case "ADICIONAR":
                    await AddPaymentAsync(); return;
                case ",":
                    // A second separator is ignored. A comma typed into an empty buffer becomes
                    // "0,".
                    if (!_typedAmount.Contains('.') && !_typedAmount.Contains(',')) _typedAmount += _typedAmount.Length == 0 ? "0," : ",";
                    break;
                default:
                    _typedAmount += key;
                    break;
            }
            // The comma is swapped for the current culture's decimal separator before parsing. For
            // example, "12,5" in a culture that uses '.' parses as 12.5.
            if (decimal.TryParse(_typedAmount.Replace(',', CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0]), NumberStyles.Number, CultureInfo.CurrentCulture, out var entered))
            {
                SetAmount(entered);
            }
            else if (_typedAmount.Length == 0)
            {
                SetAmount(0);
            }
        }
        catch (Exception exception)
        {
            PosMessageBox.Show(this, exception.Message, "Pagamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Rounds with Money.Round and then clamps to the box range, which is 0 to 1,000,000,000 since
    /// no minimum is set. For example, 2,000,000,000 becomes 1,000,000,000 and a negative value
    /// becomes 0. The assignment raises ValueChanged, which refreshes the method info.
    /// </summary>
    private void SetAmount(decimal value)
    {
        _amount.Value = Math.Clamp(Money.Round(value), _amount.Minimum, _amount.Maximum);
    }

    /// <summary>
    /// Switches between compact and normal sizes. Compact applies when the client area is at most
    /// 1366 wide or at most 768 high, so 1366 × 768 is compact. It sets padding, header and footer
    /// heights, column gaps, button sizes and grid row heights.
    /// </summary>
    private void AdjustResponsiveLayout()
    {
        // Returns until both layout panels exist.
        if (_rootLayout is null || _bodyLayout is null) return;
        var compact = ClientSize.Width <= 1366 || ClientSize.Height <= 768;
        var outer = compact ? 8 : 16;
        var columnGap = compact ? 6 : 12;
        _rootLayout.Padding = new(outer);
        _rootLayout.RowStyles[0].Height = compact ? 60 : 74;
        _rootLayout.RowStyles[2].Height = compact ? 60 : 66;
        _bodyLayout.Padding = new(0, columnGap, 0, compact ? 4 : 8);
        foreach (Control control in _bodyLayout.Controls)
        {
            // Every body column gets a right gap except the payments column at position (2, 0).
            control.Margin = control == _bodyLayout.GetControlFromPosition(2, 0) ? Padding.Empty : new(0, 0, columnGap, 0);
        }
        foreach (var button in _documentButtons.Values) button.Height = compact ? 54 : 68;
        var methodCount = Math.Max(1, _methodButtons.Count);
        foreach (var button in _methodButtons.Values)
        {
            var available = Math.Max(0, _methodFlow.ClientSize.Width - 8 - methodCount * (compact ? 6 : 8));
            // In compact mode with at most six methods, the width is shared evenly, with a minimum
            // of 96. For example, 600 wide with four methods gives 600 − 8 − 24 = 568, which is
            // 142 each. Otherwise every button is 142.
            button.Width = compact && methodCount <= 6 ? Math.Max(96, available / methodCount) : 142;
            button.Height = compact ? 44 : 52;
            button.Margin = new(0, 0, compact ? 6 : 8, 4);
        }
        _paymentList.ColumnHeadersHeight = compact ? 34 : 38;
        _paymentList.RowTemplate.Height = compact ? 36 : 42;
        // RowTemplate affects only rows created later, so existing rows are resized one by one.
        foreach (DataGridViewRow paymentRow in _paymentList.Rows) paymentRow.Height = _paymentList.RowTemplate.Height;
        ResizeDocumentButtons();
    }

    /// <summary>
    /// Depth-first search that returns the first control of type T with the given name in child
    /// order, or null when none matches.
    /// </summary>
    private static T? FindControl<T>(Control root, string name) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T typed && child.Name == name) return typed;
            if (FindControl<T>(child, name) is { } found) return found;
        }
        return null;
    }

    private static GroupBox Card(string title) => new() { Text = title, Dock = DockStyle.Fill, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = new("Segoe UI Semibold", 10F), Margin = new(0, 0, 0, 8), Padding = new(8) };

    /// <summary>
    /// The caption takes the given row and the input takes the next one, so the panel needs two
    /// free rows.
    /// </summary>
    private static void AddField(TableLayoutPanel panel, string caption, TextBox input, int row, string value)
    {
        var label = Theme.Label(caption, 8.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Fill;
        input.Text = value; input.Dock = DockStyle.Fill; input.Font = new("Segoe UI", 11F);
        panel.Controls.Add(label, 0, row); panel.Controls.Add(input, 0, row + 1);
    }

    /// <summary>
    /// The input is added before the label because docking lays out the controls added last first.
    /// The label therefore takes the top 18 pixels and the input fills the rest.
    /// </summary>
    private static Panel Field(string caption, TextBox input, string value)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new(0, 18, 0, 0) };
        var label = Theme.Label(caption, 8.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Top; label.Height = 18; label.AutoSize = false;
        input.Text = value; input.Dock = DockStyle.Fill; input.Font = new("Segoe UI", 10.5F);
        panel.Controls.Add(input);
        panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// The country combo gets 34% and the tax id box 66% of the width left after the fixed 62-pixel
    /// validate button. The caption sits above the row through the same reverse docking order as
    /// Field.
    /// </summary>
    private static Panel TaxIdField(ComboBox country, TextBox input, string value, Button validate)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new(0, 18, 0, 0) };
        var label = Theme.Label("País / identificação fiscal", 8.5F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Top; label.Height = 18; label.AutoSize = false;
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        row.ColumnStyles.Add(new(SizeType.Percent, 34));
        row.ColumnStyles.Add(new(SizeType.Percent, 66));
        row.ColumnStyles.Add(new(SizeType.Absolute, 62));
        country.Dock = DockStyle.Fill; country.Font = new("Segoe UI", 9F); country.Margin = new(0, 0, 5, 0);
        input.Text = value; input.Dock = DockStyle.Fill; input.Font = new("Segoe UI", 10.5F);
        input.Margin = Padding.Empty;
        validate.Dock = DockStyle.Fill; validate.Font = new("Segoe UI Semibold", 7.5F); validate.Margin = new(4, 0, 0, 0);
        row.Controls.Add(country, 0, 0); row.Controls.Add(input, 1, 0); row.Controls.Add(validate, 2, 0);
        panel.Controls.Add(row); panel.Controls.Add(label);
        return panel;
    }

    private static void ConfigureCheck(CheckBox check, string text)
    {
        // Every option checkbox gets the same fixed 280 × 42 size, so the top-down flow stacks
        // them evenly.
        check.Text = text; check.AutoSize = false; check.Size = new(280, 42); check.Font = new("Segoe UI", 10F); check.ForeColor = Theme.Text;
    }

    /// <summary>
    /// Static because it is called from field initialisers, which run before the constructor body.
    /// </summary>
    private static Label SummaryLabel() => new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Font = new("Segoe UI", 12F, FontStyle.Bold), ForeColor = Theme.Text };
    /// <summary>
    /// Source keeps the settlement line itself, so RemoveSelectedPaymentAsync can remove that exact
    /// line from the selected grid row.
    /// </summary>
    private sealed record PaymentDisplayRow(string Method, decimal Amount, string Detail, PaymentLine Source);
}
