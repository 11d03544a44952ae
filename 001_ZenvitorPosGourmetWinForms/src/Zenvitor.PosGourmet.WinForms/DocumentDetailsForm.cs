/*
 * Shows one ERP document, found by id, in a borderless dialog: a header with its status and
 * number, a metadata line, the total, and a grid of its lines. It also offers seven actions:
 * reprint, WhatsApp, credit note, cancel, deliveries, receipt and customer change. The constructor
 * only stores the optional collaborators and builds the layout. LoadDocument runs when the form is
 * first shown. It fills the labels and grid, caches the result in _details, and enables each
 * button only when its collaborator is present, the user and permission map allow it, and the
 * document's state fits. Action handlers that change the document call LoadDocument again, so the
 * view and the button states reflect the new state.
 */
using Zenvitor.PosGourmet.Infrastructure;
using System.Text;
using System.Linq;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class DocumentDetailsForm : Form
{
    private readonly AccessErpReportReader _reader;
    private readonly int _documentId;
    private readonly ZenvitorWhatsAppService? _whatsAppService;
    private readonly AccessErpCreditNoteManager? _creditNoteManager;
    private readonly ErpUserSession? _user;
    private readonly AccessErpPosSettingsManager? _settingsManager;
    private readonly AccessErpDocumentOperationsManager? _documentOperationsManager;
    private readonly AccessErpCustomerManager? _customerManager;
    private readonly AccessErpPosPermissionReader? _permissionReader;
    private readonly ErpPosPermissionMap? _permissions;
    /// <summary>
    /// Stays null until the first successful load. SendByWhatsApp, PrintDocument, CancelDocument
    /// and ChangeCustomer return early while it is null.
    /// </summary>
    private ErpDocumentDetails? _details;
    /// <summary>
    /// Unlike the other collaborators, this is set after construction. It must be assigned before
    /// the form is shown, because the receipt button's Enabled state is decided inside
    /// LoadDocument.
    /// </summary>
    public AccessErpFiscalDocumentWriter? FiscalDocumentWriter { get; set; }

    private readonly Label _title = Theme.Label("DOCUMENTO", 17f, FontStyle.Bold, Color.White);
    private readonly Label _metadata = Theme.Label(string.Empty, 10f, FontStyle.Regular, Theme.Muted);
    private readonly Label _total = Theme.Label("—", 22f, FontStyle.Bold, Theme.Text);
    private readonly DataGridView _lines = Grid();
    /// <summary>
    /// All seven action buttons start disabled in BuildLayout. Only LoadDocument turns them on.
    /// </summary>
    private readonly Button _whatsApp = Theme.Button("WHATSAPP", Theme.Green, 44);
    private readonly Button _creditNote = Theme.Button("NOTA DE CRÉDITO", Theme.Orange, 44);
    private readonly Button _print = Theme.Button("IMPRIMIR", Theme.Blue, 44);
    private readonly Button _delivery = Theme.Button("ENTREGAS", Theme.NavySoft, 44);
    private readonly Button _customer = Theme.Button("ALTERAR CLIENTE", Theme.NavySoft, 44);
    private readonly Button _receipt = Theme.Button("EMITIR RECIBO", Theme.Green, 44);
    private readonly Button _cancelDocument = Theme.Button("ANULAR", Theme.Red, 44);

    public DocumentDetailsForm(
        AccessErpReportReader reader,
        int documentId,
        ZenvitorWhatsAppService? whatsAppService = null,
        AccessErpCreditNoteManager? creditNoteManager = null,
        ErpUserSession? user = null,
        AccessErpPosSettingsManager? settingsManager = null,
        AccessErpDocumentOperationsManager? documentOperationsManager = null,
        AccessErpCustomerManager? customerManager = null,
        AccessErpPosPermissionReader? permissionReader = null,
        ErpPosPermissionMap? permissions = null)
    {
        _reader = reader;
        _documentId = documentId;
        _whatsAppService = whatsAppService;
        _creditNoteManager = creditNoteManager;
        _user = user;
        _settingsManager = settingsManager;
        _documentOperationsManager = documentOperationsManager;
        _customerManager = customerManager;
        _permissionReader = permissionReader;
        _permissions = permissions;
        Text = "Consulta de documento — Zenvitor ERP"; FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Background; Font = new Font("Segoe UI", 10f);
        // KeyPreview lets the form see Escape before a focused child control such as the grid, so
        // Escape always closes the dialog.
        Size = ResponsiveLayout.DialogSize(1040, 690); KeyPreview = true;
        BuildLayout();
        // Loading waits for Shown so the wait overlay and any error box have a visible owner. On
        // failure, LoadDocument closes the form itself.
        Shown += (_, _) => LoadDocument();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private void BuildLayout()
    {
        Panel header = new()
        {
            Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy,
            Padding = new Padding(24, 11, 18, 11)
        };
        _title.Dock = DockStyle.Fill; _title.AutoSize = false; _title.TextAlign = ContentAlignment.MiddleLeft;
        Button close = Theme.Button("FECHAR", Theme.Red, 44); close.Dock = DockStyle.Right; close.Width = 112;
        close.Click += (_, _) => Close();
        // WinForms docks the last-added control first. So the Right-docked close button takes its
        // 112 pixels, and the Fill title takes what is left.
        header.Controls.Add(_title); header.Controls.Add(close);

        TableLayoutPanel actions = new()
        {
            Dock = DockStyle.Top, Height = 68, ColumnCount = 7, RowCount = 1,
            Padding = new Padding(18, 8, 18, 8), BackColor = Theme.Background
        };
        // Seven equal columns, each 100/7 ≈ 14.285714 percent, one per action button.
        for (int index = 0; index < 7; index++)
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.285714f));
        Button[] buttons = { _print, _whatsApp, _creditNote, _cancelDocument, _delivery, _receipt, _customer };
        foreach (Button button in buttons)
        {
            button.Dock = DockStyle.Fill; button.Margin = new Padding(4); button.Enabled = false;
        }
        // The print button is created as "IMPRIMIR", but this form only reprints existing
        // documents, so its caption is replaced here.
        _print.Text = "REIMPRIMIR";
        _print.Click += (_, _) => PrintDocument();
        _whatsApp.Click += (_, _) => SendByWhatsApp();
        _creditNote.Click += (_, _) => CreateCreditNote();
        _delivery.Click += (_, _) => ManageDeliveries();
        _customer.Click += (_, _) => ChangeCustomer();
        _receipt.Click += (_, _) => IssueReceipt();
        _cancelDocument.Click += (_, _) => CancelDocument();
        // Column index follows the array order: reprint is leftmost and change customer is
        // rightmost.
        for (int index = 0; index < buttons.Length; index++) actions.Controls.Add(buttons[index], index, 0);

        Panel subheader = new()
        {
            Dock = DockStyle.Top, Height = 112, BackColor = Theme.Surface,
            Padding = new Padding(24, 15, 24, 13)
        };
        _metadata.Dock = DockStyle.Fill; _metadata.AutoSize = false;
        _total.Dock = DockStyle.Right; _total.Width = 230; _total.AutoSize = false;
        _total.TextAlign = ContentAlignment.MiddleRight;
        subheader.Controls.Add(_metadata); subheader.Controls.Add(_total);

        Panel content = new() { Dock = DockStyle.Fill, Padding = new Padding(18), BackColor = Theme.Background };
        content.Controls.Add(_lines);
        // Because the last-added control docks first, the header docks at the top, then the
        // subheader, then the action bar beneath it. Content fills the remaining space.
        Controls.Add(content); Controls.Add(actions); Controls.Add(subheader); Controls.Add(header);
    }

    /// <summary>
    /// Runs on first show and again after every action that changes the document. Any exception
    /// shows a warning and closes the whole form, including a failure during a reload after an
    /// action.
    /// </summary>
    private void LoadDocument()
    {
        try
        {
            using PosWaitOverlay wait = PosWaitOverlay.Show(this, "A carregar o documento…");
            UseWaitCursor = true;
            // The view permission check runs only when both a permission reader and a user are
            // supplied. A denial surfaces as an exception and is handled by the catch below.
            if (_permissionReader != null && _user != null)
                _permissionReader.RequireDocumentAction(_documentId, _user, "view");
            ErpDocumentDetails details = _reader.ReadDocument(_documentId);
            _details = details;
            ErpDocumentReport document = details.Header;
            _title.Text = (document.Cancelled ? "DOCUMENTO ANULADO" : "DOCUMENTO EMITIDO") + "  •  " + document.Number;
            _metadata.Text = $"{document.Type}\nData: {document.Date:dd/MM/yyyy}   •   Cliente: {Blank(document.Customer)}   •   Operador: {Blank(document.Operator)}";
            _total.Text = $"{document.Total:N2} Kz";
            _total.ForeColor = document.Cancelled ? Theme.Red : Theme.Text;
            // Binding to a list makes the grid auto-generate one column per public property. The
            // Header calls must therefore come after this assignment, since they look the columns
            // up by property name.
            _lines.DataSource = details.Lines.ToList();
            Header("Code", "Código", 120); Header("Description", "Artigo", 380, true);
            Header("Quantity", "Quantidade", 120, false, "N3", true);
            Header("Unit", "UN", 70); Header("Total", "Total", 150, false, "#,##0.00 'Kz'", true);
            Header("Removed", "Removida", 90);
            // Removed lines stay visible for audit, drawn in red. The grid already marks them in
            // its Removed column.
            foreach (DataGridViewRow row in _lines.Rows)
                if (row.DataBoundItem is ErpDocumentLine line && line.Removed)
                    row.DefaultCellStyle.ForeColor = Theme.Red;

            _whatsApp.Enabled = _whatsAppService != null
                && Allowed(GourmetPosFunction.SendByWhatsApp, document.DocumentType);
            _print.Enabled = _settingsManager != null
                && Allowed(GourmetPosFunction.ReprintDocument, document.DocumentType);
            // With no permission map, the null-conditional call yields null, so the fallback
            // Allowed runs. Allowed also returns true when the map is null, so only the manager,
            // user, cancellation, credit-note rule and at least one non-removed line decide the
            // result.
            _creditNote.Enabled = _creditNoteManager != null
                && _user != null
                && !document.Cancelled
                && ErpFinancialRules.RequiresCreditNoteForCorrection(document.SaftInvoiceType)
                && details.Lines.Any(x => !x.Removed)
                && (_permissions?.AllowsCreditNote(
                        document.DocumentType,
                        document.RequiresSettlement)
                    ?? Allowed(GourmetPosFunction.ReturnDocument, document.DocumentType));
            // Direct cancellation and credit notes are gated by separate ErpFinancialRules checks
            // on the SAF-T invoice type. For a given type, either button may be enabled
            // independently of the other.
            _cancelDocument.Enabled = _documentOperationsManager != null
                && _user != null
                && !document.Cancelled
                && ErpFinancialRules.AllowsDirectCancellation(document.SaftInvoiceType)
                && Allowed(GourmetPosFunction.CancelDocument, document.DocumentType);
            _delivery.Enabled = _documentOperationsManager != null
                && _user != null
                && !document.Cancelled
                && Allowed(GourmetPosFunction.DeliverOrder, document.DocumentType);
            // If _user is null, the lifted comparison _user?.Level >= 2 is false, so no extra null
            // check is needed for the level test.
            _customer.Enabled = _documentOperationsManager != null
                && _customerManager != null
                && _user?.Level >= 2
                && !document.Cancelled
                && Allowed(GourmetPosFunction.ChangeCustomer, document.DocumentType);
            // The 0.009 threshold ignores sub-cent remainders. For example, a total of 100.00 with
            // 99.995 paid leaves 0.005 and keeps the button off, while 99.99 paid leaves 0.01 and
            // enables it. A receipt also needs a real customer id, and the document must not
            // itself be a settlement document.
            _receipt.Enabled = FiscalDocumentWriter != null
                && _user != null
                && !document.Cancelled
                && !document.IsSettlementDocument
                && document.CustomerId > 0
                && document.Total - document.TotalPaid > 0.009m
                && Allowed(GourmetPosFunction.IssueReceipt, document.DocumentType);
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Consulta de documento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        }
        finally { UseWaitCursor = false; }
    }

    private void CreateCreditNote()
    {
        if (_creditNoteManager == null || _user == null) return;
        try
        {
            UseWaitCursor = true;
            ErpCreditNotePreparation preparation;
            using (PosWaitOverlay.Show(this, "A preparar os dados da Nota de Crédito…"))
                preparation = _creditNoteManager.ReadPreparation(_documentId, _user);
            // The wait cursor is cleared before the dialog opens so the modal form does not
            // inherit it. The finally block clears it again if preparation throws.
            UseWaitCursor = false;
            using var returnForm = new CreditNoteDialog(_creditNoteManager, preparation, _user);
            // The document is reloaded only when the dialog reports OK. Cancelling leaves the
            // current view untouched.
            if (ModalMask.ShowDialog(returnForm, this) != DialogResult.OK) return;
            LoadDocument();
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Nota de Crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }


    private void SendByWhatsApp()
    {
        if (_details == null || _whatsAppService == null) return;
        // Sending is checked against the "email" document action, not a WhatsApp-specific one. A
        // denial shows its own message and stops here.
        if (!Require("email", "enviar este documento por WhatsApp")) return;
        ErpDocumentReport document = _details.Header;
        // Without a settings manager, a default settings object is used. Then the company tax id,
        // fiscal unit and version come from its defaults.
        ErpPosSettings settings = _settingsManager?.Read() ?? new ErpPosSettings();
        StringBuilder message = new();
        message.AppendLine(document.Cancelled ? "DOCUMENTO ANULADO" : "DOCUMENTO DE VENDA")
            .AppendLine($"Documento: {document.Number}")
            .AppendLine($"Tipo: {document.Type}")
            .AppendLine($"Data: {document.Date:dd/MM/yyyy HH:mm}")
            .AppendLine($"Cliente: {Blank(document.Customer)}")
            .AppendLine($"NIF: {Blank(document.CustomerTaxId)}")
            .AppendLine($"Operador: {Blank(document.Operator)}").AppendLine().AppendLine("ARTIGOS");
        // Every line is listed, removed ones included with a marker, matching what the grid shows.
        foreach (ErpDocumentLine line in _details.Lines)
        {
            string status = line.Removed ? " [REMOVIDO]" : string.Empty;
            message.AppendLine($"• {line.Quantity:N3} {line.Unit}  {line.Description} — {line.Total:N2} Kz{status}");
        }
        // Only non-removed lines feed the tax summary, grouped by tax type and rate and sorted by
        // rate. For example, two 14 percent lines of the same type with bases 100 and 50 produce
        // one row with base 150.00 and their summed tax.
        var taxGroups = _details.Lines.Where(x => !x.Removed)
            .GroupBy(x => new { x.TaxTypeId, TaxRate = x.TaxRate })
            .OrderBy(x => x.Key.TaxRate).ToList();
        if (taxGroups.Count > 0)
        {
            message.AppendLine().AppendLine("RESUMO DE IMPOSTOS");
            foreach (var group in taxGroups)
            {
                message.AppendLine($"IVA {group.Key.TaxRate:N2}%  Base {group.Sum(x => x.TaxBase):N2}  Imposto {group.Sum(x => x.TaxAmount):N2} Kz");
            }
        }
        if (_details.Payments.Count > 0)
        {
            message.AppendLine().AppendLine("PAGAMENTOS");
            foreach (ErpDocumentPayment payment in _details.Payments)
                message.AppendLine($"{payment.Method}: {payment.Amount:N2} Kz");
            // Change is printed only inside the payments section and only when positive.
            if (_details.Change > 0) message.AppendLine($"Troco: {_details.Change:N2} Kz");
        }
        message.AppendLine().AppendLine($"TOTAL: {document.Total:N2} Kz");
        // A document without its own fiscal unit (id 0 or less) falls back to the unit in the POS
        // settings.
        int fiscalUnitId = document.FiscalUnitId > 0 ? document.FiscalUnitId : settings.FiscalUnitId;
        string qrPayload = FiscalDocumentQrCode.BuildPayload(
            settings.CompanyTaxId, fiscalUnitId, document.Number);
        // The QR payload is appended only when BuildPayload returns non-blank text.
        if (!string.IsNullOrWhiteSpace(qrPayload))
            message.AppendLine($"Consultar documento: {qrPayload}");
        string legalText = ZenvitorLegalPrintText.Build(
            document.SaftSourceDocument, document.FiscalHash, settings.ErpVersion);
        if (!string.IsNullOrWhiteSpace(legalText)) message.AppendLine(legalText);
        if (document.OriginDocumentId > 0)
            message.AppendLine($"Documento origem: #{document.OriginDocumentId}");
        using WhatsAppSendDialog dialog = new(
            _whatsAppService, "Enviar " + document.Number + " por WhatsApp",
            message.ToString().TrimEnd(), document.CustomerPhone);
        // The dialog result is ignored, and the document is not reloaded, because sending does not
        // change it.
        ModalMask.ShowDialog(dialog, this);
    }

    private void ManageDeliveries()
    {
        if (_documentOperationsManager == null || _user == null) return;
        try
        {
            ErpDeliveryPreparation preparation;
            using (PosWaitOverlay.Show(this, "A preparar as entregas do documento…"))
                preparation = _documentOperationsManager.ReadDeliveryPreparation(_documentId, _user);
            using DeliveryManagementForm form = new(
                _documentOperationsManager, preparation, _user, _whatsAppService, _settingsManager);
            ModalMask.ShowDialog(form, this);
            // The document is reloaded whatever the delivery form returned, since deliveries may
            // have changed even if the user closed it without OK.
            LoadDocument();
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Entregas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void CancelDocument()
    {
        if (_documentOperationsManager == null || _user == null || _details == null) return;
        ErpDocumentReport document = _details.Header;
        // Cancellation is permanent, so an explicit Yes is required before any call is made.
        if (PosMessageBox.Show(
                this,
                "Anular definitivamente o documento " + document.Number + "?\n\nOs movimentos de liquidação e de stock ligados serão anulados. Esta operação fica registada na auditoria.",
                "Anular documento",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        try
        {
            ErpDocumentCancellationResult result;
            using (PosWaitOverlay.Show(this, "A validar permissões e anular o documento…"))
                result = _documentOperationsManager.CancelDocument(
                    _documentId,
                    document.LastModified ?? DateTime.MinValue,
                    "Anulado no POS por " + _user.DisplayName,
                    _user);
            PosMessageBox.Show(this,
                $"Documento {result.DocumentNumber} anulado.\n\nLiquidações anuladas: {result.SettlementsCancelled}\nMovimentos de stock revertidos: {result.StockMovementsRemoved}",
                "Documento anulado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The reload shows the "ANULADO" title and red total, and the cancelled flag then
            // disables every state-dependent button.
            LoadDocument();
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Anular documento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ChangeCustomer()
    {
        if (_documentOperationsManager == null || _customerManager == null
            || _user == null || _details == null) return;
        try
        {
            using CustomerSelectionDialog selection = new(
                _customerManager, _settingsManager);
            // The method stops if the dialog is not confirmed with OK or no customer was picked.
            if (ModalMask.ShowDialog(selection, this) != DialogResult.OK
                || selection.SelectedCustomer == null) return;
            ErpCustomer customer = selection.SelectedCustomer;
            if (PosMessageBox.Show(
                    this,
                    $"Alterar o cliente do documento {_details.Header.Number} para:\n\n{customer.Name}\nNIF: {customer.TaxId}?",
                    "Alterar cliente do documento",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes) return;
            // As in cancellation, the loaded LastModified stamp goes with the request. The form
            // reloads only after the call returns without throwing.
            using (PosWaitOverlay.Show(this, "A actualizar o cliente e registar a auditoria…"))
                _documentOperationsManager.ChangeDocumentCustomer(
                    _documentId,
                    customer,
                    _details.Header.LastModified ?? DateTime.MinValue,
                    _user);
            LoadDocument();
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Cliente do documento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void IssueReceipt()
    {
        if (FiscalDocumentWriter == null || _user == null) return;
        try
        {
            ErpCurrentAccountReceiptPreparation preparation;
            using (PosWaitOverlay.Show(this, "A preparar o recibo de conta corrente…"))
                preparation = FiscalDocumentWriter.ReadCurrentAccountReceiptPreparation(_documentId, _user);
            using CurrentAccountReceiptDialog dialog = new(FiscalDocumentWriter, preparation, _user);
            // A non-OK result or a null Result both mean nothing was issued, so nothing is shown
            // or reloaded.
            if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.Result == null)
                return;
            ErpCurrentAccountReceiptResult result = dialog.Result;
            PosMessageBox.Show(this,
                $"Recibo {result.DocumentNumber} emitido e ligado ao documento origem {_details?.Header.Number}.",
                "Recibo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            LoadDocument();
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Recibo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    private void PrintDocument()
    {
        if (_details == null || _settingsManager == null) return;
        try
        {
            // The reprint permission check runs inside the try, so any failure in the check is
            // reported as a print warning.
            if (!Require("reprint", "reimprimir este documento")) return;
            PosPrintResult result;
            using (PosWaitOverlay.Show(this, "A preparar a impressão do documento…"))
                result = ErpDocumentPrinter.Print(_details, _settingsManager.Read());
            string format = result.UsedCrystalReports ? "Crystal Reports" : "TXT";
            // The file line is added only when the printer reports a text file path.
            string file = string.IsNullOrWhiteSpace(result.TextFilePath) ? string.Empty : "\n\nFicheiro: " + result.TextFilePath;
            PosMessageBox.Show(this, "Documento enviado para a impressora.\n\nFormato: " + format + file, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, ex.Message, "Impressão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Returns silently when the grid did not generate a column with this property name, so a
    /// missing property leaves the grid usable. Numeric columns get number alignment, and all
    /// others get text alignment.
    /// </summary>
    private void Header(string name, string text, int width, bool fill = false, string? format = null, bool numeric = false)
    {
        DataGridViewColumn? c = _lines.Columns[name]; if (c == null) return;
        c.HeaderText = text; c.Width = width;
        if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        if (format != null) c.DefaultCellStyle.Format = format;
        if (numeric) Theme.AlignNumber(c); else Theme.AlignText(c);
    }

    /// <summary>
    /// Null, empty and whitespace-only values all display as "Não indicado".
    /// </summary>
    private static string Blank(string? value) => string.IsNullOrWhiteSpace(value) ? "Não indicado" : value;


    /// <summary>
    /// With no permission map, every function is allowed for every document type. Then only the
    /// other conditions in LoadDocument restrict the buttons.
    /// </summary>
    private bool Allowed(GourmetPosFunction function, string documentType)
        => _permissions == null || _permissions.Allows(function, documentType);

    /// <summary>
    /// Returns true without checking when no reader or no user is supplied. Otherwise any exception
    /// from RequireDocumentAction counts as a denial, its message is shown after the description,
    /// and false is returned.
    /// </summary>
    private bool Require(string action, string description)
    {
        if (_permissionReader == null || _user == null) return true;
        try
        {
            _permissionReader.RequireDocumentAction(_documentId, _user, action);
            return true;
        }
        catch (Exception ex)
        {
            PosMessageBox.Show(this, "Não tem permissão para " + description + ".\n\n" + ex.Message,
                "Permissões", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// AutoGenerateColumns must stay true: LoadDocument relies on bound properties creating the
    /// named columns that Header then styles.
    /// </summary>
    private static DataGridView Grid() => new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Theme.Surface,
        BorderStyle = BorderStyle.None, AutoGenerateColumns = true, EnableHeadersVisualStyles = false,
        ColumnHeadersHeight = 44, RowTemplate = { Height = 40 },
        ColumnHeadersDefaultCellStyle = { BackColor = Theme.Navy, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5f) },
        DefaultCellStyle = { BackColor = Theme.Surface, ForeColor = Theme.Text, SelectionBackColor = Theme.Selection, SelectionForeColor = Theme.Text }
    };
}
