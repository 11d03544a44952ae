/*
 * Runs the cash shifts of this workstation. The left column sets the workstation's register type,
 * opens a shift with an opening balance and closes the selected one with the counted cash; the
 * right column searches shifts and shows the chosen one as text. Most actions run through Execute,
 * which shows a wait overlay and turns an exception into a logged warning, so the methods refuse
 * an action by throwing. _selected, filled by ShowShift, is the state that Describe,
 * UpdateButtons, closing, auditing and sending all read.
 */
using System.Text;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Gestão de turnos (SUB_UNIDADES_CAIXAS) do posto: abrir, pesquisar, usar e fechar turnos, tipo de caixa do posto
/// e auditoria financeira do turno (AccessErpFinancialAuditor).
/// </summary>
internal sealed class ShiftManagementForm : Form
{
    private readonly AccessErpOperationsManager _operations;
    private readonly ErpUserSession _user;
    private readonly ZenvitorWhatsAppService? _whatsAppService;
    private readonly AccessErpFinancialAuditor? _auditor;
    private readonly OnlineOrderManager? _onlineOrders;
    /// <summary>
    /// A null map allows opening and closing and never asks for a blind close, because every check
    /// compares against true or false explicitly.
    /// </summary>
    private readonly ErpPosPermissionMap? _permissions;
    private readonly PosService _service;
    private readonly ComboBox _registerType = Combo();
    private readonly NumericUpDown _openingBalance = Money();
    private readonly NumericUpDown _physicalCash = Money();
    private readonly DateTimePicker _from = Date();
    private readonly DateTimePicker _to = Date();
    private readonly ComboBox _status = Combo();
    private readonly ComboBox _searchRegister = Combo();
    private readonly TextBox _search = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F), PlaceholderText = "Turno, caixa, operador…" };
    private readonly DataGridView _shifts = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
    private readonly TextBox _details = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10.5F) };
    private readonly Button _open = Theme.Button("ABRIR TURNO", Theme.Green, 52);
    private readonly Button _close = Theme.Button("FECHAR TURNO", Theme.Red, 52);
    private readonly Button _use = Theme.Button("USAR PARA VENDAS", Theme.Blue, 48);
    private readonly Button _audit = Theme.Button("AUDITORIA FINANCEIRA", Theme.NavySoft, 48);
    private readonly Button _whatsApp = Theme.Button("ENVIAR WHATSAPP", Theme.Green, 48);
    /// <summary>
    /// Shift shown in the details pane. It is null when none is selected, or when no shift is open
    /// at load.
    /// </summary>
    private ErpShiftSummary? _selected;

    public ShiftManagementForm(AccessErpOperationsManager operations, ErpUserSession user, ZenvitorWhatsAppService? whatsAppService,
        AccessErpPosSettingsManager? settingsManager, OnlineOrderManager? onlineOrders, ErpPosPermissionMap? permissions, PosService service)
    {
        _operations = operations; _user = user; _whatsAppService = whatsAppService; _onlineOrders = onlineOrders; _permissions = permissions; _service = service;
        // The auditor exists only when a settings manager is given; without it the audit button
        // stays disabled.
        _auditor = settingsManager is null ? null : new AccessErpFinancialAuditor(settingsManager.Configuration);
        Text = "Gestão de turnos";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Starts full size on the primary screen, falling back to 1366×768 when none is reported.
        // On Shown it takes the owner's bounds instead.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        // The search range defaults to the last seven days, up to today.
        _from.Value = DateTime.Today.AddDays(-7); _to.Value = DateTime.Today;
        // Each choice stores the filter enum as an int, which SearchShifts casts back.
        _status.DataSource = new[] { new Choice((int)ErpShiftStatusFilter.All, "Todos"), new Choice((int)ErpShiftStatusFilter.Open, "Abertos"), new Choice((int)ErpShiftStatusFilter.Closed, "Fechados") };
        _status.DisplayMember = nameof(Choice.Name);
        BuildLayout();
        Shown += (_, _) => { Bounds = Owner?.Bounds ?? Bounds; Execute(LoadAll); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new Padding(24, 11, 20, 11) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "GESTÃO DE TURNOS", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 17F, FontStyle.Bold) });
        var exit = Theme.Button("FECHAR", Theme.Red, 48); exit.Dock = DockStyle.Right; exit.Width = 120; exit.Click += (_, _) => Close();
        header.Controls.Add(exit);

        var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(18, 12, 12, 12) };
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170)); left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Only users of level 2 or above may save the workstation zone.
        var saveZone = Theme.Button("GRAVAR ZONA DO POSTO", Theme.NavySoft, 44); saveZone.Enabled = _user.Level >= 2;
        saveZone.Click += (_, _) => Execute(() => { _operations.SaveWorkstationCashRegisterType(_user, SelectedId(_registerType)); Info("A zona (tipo de caixa) deste posto foi gravada."); });
        _open.Click += (_, _) => Execute(OpenShift);
        _close.Click += (_, _) => Execute(CloseShift);
        // Each pair fills one 58-pixel row, with the caption in the first column and the control
        // in the second. A bare Label as the control marks a section title, which is drawn larger
        // and in the text colour.
        foreach (var (title, control) in new (string, Control)[] { ("ABRIR TURNO", new Label()), ("Tipo de caixa", _registerType), ("", saveZone), ("Saldo inicial", _openingBalance), ("", _open),
                     ("FECHAR TURNO", new Label()), ("Numerário contado", _physicalCash), ("", _close) })
        {
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            var label = Theme.Label(title, control is Label ? 12F : 9.5F, FontStyle.Bold, control is Label ? Theme.Text : Theme.Muted);
            label.Dock = DockStyle.Fill; label.AutoSize = false; label.TextAlign = ContentAlignment.MiddleLeft;
            control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 6, 0, 6);
            left.Controls.Add(label); left.Controls.Add(control);
        }
        // The final percentage row absorbs the spare height, so the fixed rows stay at the top.
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        left.RowCount = left.RowStyles.Count;

        var criteria = new TableLayoutPanel { Dock = DockStyle.Top, Height = 56, ColumnCount = 6, Padding = new Padding(0, 4, 0, 6) };
        // There are four fixed columns for the dates, status and register, a fill column for the
        // text and a fixed column for the button. The six controls below fill them in order.
        foreach (var width in new[] { 150, 150, 130, 190 }) criteria.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        criteria.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); criteria.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        var search = Theme.Button("PESQUISAR", Theme.Blue, 44); search.Dock = DockStyle.Fill; search.Click += (_, _) => Execute(SearchShifts);
        foreach (var control in new Control[] { _from, _to, _status, _searchRegister, _search, search }) { control.Margin = new Padding(0, 2, 6, 2); criteria.Controls.Add(control); }
        // Enter runs the search, and SuppressKeyPress stops the key from going further.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Execute(SearchShifts); } };
        // The id comparison skips reloading when the current row is already the shown shift. A
        // rebind that lands on another row loads that shift instead.
        _shifts.SelectionChanged += (_, _) => { if (_shifts.CurrentRow?.DataBoundItem is ErpShiftSearchItem item && item.Id != _selected?.Id) Execute(() => ShowShift(item.Id)); };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        foreach (var button in new[] { _use, _audit, _whatsApp }) { button.Width = 230; actions.Controls.Add(button); }
        // Marks the selected shift as the one used for sales here, then rereads it so the details
        // and the buttons reflect the change.
        _use.Click += (_, _) => Execute(() => { if (_selected is null) return; _operations.UseShiftForSales(_user, _selected.Id); ShowShift(_selected.Id); Info($"O turno {_selected.Id} passou a ser usado para faturação neste posto."); });
        _audit.Click += (_, _) => Execute(AuditShift);
        // Not wrapped in Execute, because SendByWhatsApp catches its own errors.
        _whatsApp.Click += (_, _) => SendByWhatsApp();
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(12, 12, 18, 12) };
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 60)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        right.Controls.Add(criteria, 0, 0); right.Controls.Add(_shifts, 0, 1); right.Controls.Add(actions, 0, 2); right.Controls.Add(_details, 0, 3);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
        body.Controls.Add(left, 0, 0); body.Controls.Add(right, 1, 0);
        Controls.Add(body); Controls.Add(header);
    }

    private void LoadAll()
    {
        // Each register type is labelled by its name, with the description appended after a dash
        // when it is not blank.
        var types = _operations.ReadCashRegisterTypes().Select(x => new Choice(x.Id, string.IsNullOrWhiteSpace(x.Description) ? x.Name : $"{x.Name} — {x.Description}")).ToList();
        var zone = _operations.ReadWorkstationCashRegisterTypeId();
        _registerType.DataSource = types; _registerType.DisplayMember = nameof(Choice.Name);
        // Preselects the workstation's saved type, or else the first one. With no types nothing is
        // selected, and SelectedId then gives 0.
        _registerType.SelectedItem = types.FirstOrDefault(x => x.Id == zone) ?? types.FirstOrDefault();
        // Choice 0 stands for all registers; SearchShifts turns it into no register filter.
        _searchRegister.DataSource = new[] { new Choice(0, "Todas as caixas") }.Concat(types).ToList(); _searchRegister.DisplayMember = nameof(Choice.Name);
        SearchShifts();
        // Once the search is done, the shift open for sales is shown. If there is none, the
        // selection is cleared and the buttons are recomputed.
        var current = _operations.ReadOpenShiftForSales();
        if (current is not null) ShowShift(current.Id);
        else { _selected = null; _details.Text = "Não existe um turno aberto para faturação neste posto."; UpdateButtons(); }
    }

    private void SearchShifts()
    {
        // The dates are cut to whole days. The register id is passed only when it is above 0, so
        // the all-registers choice, or no selection, gives null.
        var criteria = new ErpShiftSearchCriteria(_from.Value.Date, _to.Value.Date, _search.Text.Trim(), SelectedId(_searchRegister) is > 0 and var id ? id : null, (ErpShiftStatusFilter)SelectedId(_status));
        _shifts.DataSource = _operations.SearchShifts(_user, criteria).ToList();
        // The grid generates a column for each property of the result items. All of them are
        // hidden, then only these seven are shown, titled and formatted; a name with no matching
        // column is skipped.
        foreach (DataGridViewColumn column in _shifts.Columns) column.Visible = false;
        foreach (var (name, title, format) in new[] { ("Id", "Turno", ""), ("RegisterName", "Caixa", ""), ("OpenedAt", "Abertura", "dd/MM/yyyy HH:mm"), ("ClosedAt", "Fecho", "dd/MM/yyyy HH:mm"), ("Operator", "Operador", ""), ("Workstation", "Posto", ""), ("Status", "Estado", "") })
            if (_shifts.Columns[name] is { } column) { column.Visible = true; column.HeaderText = title; column.DefaultCellStyle.Format = format; column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; }
    }

    private void ShowShift(int id)
    {
        // Rereads the shift instead of using the grid row, so the summary and the payments are
        // current.
        _selected = _operations.ReadShift(id);
        _details.Text = Describe(_selected, _operations.ReadShiftPayments(id));
        UpdateButtons();
    }

    private string Describe(ErpShiftSummary s, IReadOnlyList<ErpShiftPayment> payments)
    {
        // A blind close applies only to an open shift, and only when the permission map asks for
        // it.
        var blind = !s.Closed && _permissions?.RequiresBlindShiftClose == true;
        var text = new StringBuilder()
            .AppendLine($"TURNO {s.Id}  •  {s.RegisterName}  •  {(s.Closed ? "FECHADO" : "ABERTO")}")
            .AppendLine($"Posto: {s.Workstation}   Operador: {s.Operator}")
            .AppendLine($"Abertura: {s.OpenedAt:dd/MM/yyyy HH:mm}" + (s.ClosedAt is { } closed ? $"   Fecho: {closed:dd/MM/yyyy HH:mm}" : string.Empty))
            .AppendLine(new string('-', 60))
            .AppendLine($"Saldo inicial:        {s.OpeningBalance,18:N2} Kz")
            .AppendLine($"Documentos:           {s.Documents,18:N0}")
            .AppendLine($"Contas por finalizar: {s.OpenAccounts,18:N0}");
        // Under a blind close the text stops before any totals, so sales, cash and payments stay
        // hidden until the shift is closed.
        if (blind) return text.AppendLine().AppendLine("Fecho cego: os totais esperados só são apresentados depois do fecho.").ToString();
        text.AppendLine($"Vendas:               {s.SalesTotal,18:N2} Kz")
            .AppendLine($"Recebido:             {s.ReceivedTotal,18:N2} Kz")
            .AppendLine($"Numerário:            {s.CashTotal,18:N2} Kz")
            .AppendLine($"Artigos vendidos:     {s.Items,18:N2}");
        // Counted cash and the difference are shown only for a closed shift.
        if (s.Closed) text.AppendLine($"Numerário contado:    {s.PhysicalCash,18:N2} Kz").AppendLine($"Diferença:            {s.CashDifference,18:N2} Kz");
        text.AppendLine(new string('-', 60)).AppendLine("PAGAMENTOS");
        // Methods are left-aligned in 36 characters and totals right-aligned in 18, so the columns
        // line up in the Consolas box.
        foreach (var payment in payments) text.AppendLine($"  {payment.Method,-36}{payment.Total,18:N2} Kz");
        return text.ToString();
    }

    private void UpdateButtons()
    {
        var open = _selected is { Closed: false };
        // Opening is allowed only while the workstation has no shift open for sales, whatever is
        // selected.
        _open.Enabled = _permissions?.CanOpenShift != false && _operations.ReadOpenShiftIdForSales() is null;
        // The null-forgiving access runs only when open is true, because && stops at a false
        // value.
        _close.Enabled = open && _permissions?.CanCloseShift != false && _operations.CanCloseShift(_user, _selected!);
        _use.Enabled = open;
        // Audit and WhatsApp follow the same rule as Describe: under a blind close, an open shift
        // can be neither audited nor sent.
        _audit.Enabled = _selected is not null && _auditor is not null && (_selected.Closed || _permissions?.RequiresBlindShiftClose != true);
        _whatsApp.Enabled = _selected is not null && _whatsAppService is not null && (_selected.Closed || _permissions?.RequiresBlindShiftClose != true);
    }

    private void OpenShift()
    {
        var shift = _operations.OpenShift(_user, SelectedId(_registerType), _openingBalance.Value);
        SearchShifts();
        ShowShift(shift.Id);
        Info($"Turno {shift.Id} aberto em {shift.RegisterName}.");
    }

    private void CloseShift()
    {
        if (_selected is not { Closed: false } shift) return;
        var local = _service.GetAllOpenAccounts().Count(account => account.ShiftId == shift.Id);
        var online = _onlineOrders?.ReadPendingOrders(shift.Id).Count ?? 0;
        // Pending work adds the open accounts the shift reports, the local open accounts tagged
        // with its id and its pending online orders. For example, 1 + 2 + 3 gives 6, which leads
        // to the checks below.
        var pending = shift.OpenAccounts + local + online;
        var allowOpenAccounts = false;
        if (pending > 0)
        {
            // Users below level 2 are refused; Execute shows the exception as a warning and
            // nothing is closed.
            if (_user.Level < 2) throw new InvalidOperationException("Existem pedidos ou contas por finalizar. É necessária autorização para fechar o turno.");
            // Yes lets the close go ahead and tells CloseShift to accept the open accounts; No
            // stops here.
            allowOpenAccounts = PosMessageBox.Show(this, $"O turno {shift.Id} tem {shift.OpenAccounts + local:N0} conta(s) e {online:N0} pedido(s) online por finalizar.\n\nFechar o turno mesmo assim?",
                "Fechar turno", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            if (!allowOpenAccounts) return;
        }
        else if (PosMessageBox.Show(this, $"Fechar o turno {shift.Id} com {_physicalCash.Value:N2} Kz de numerário contado?", "Fechar turno", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // allowOpenAccounts is still false when nothing was pending.
        var closed = _operations.CloseShift(_user, shift.Id, _physicalCash.Value, allowOpenAccounts);
        SearchShifts();
        ShowShift(closed.Id);
        // Expected cash is the opening balance plus the cash total of the returned summary. For
        // example, 10 000 + 45 000 gives 55 000 Kz, shown beside the counted amount.
        Info($"Turno {closed.Id} fechado.\n\nNumerário esperado: {closed.OpeningBalance + closed.CashTotal:N2} Kz\nContado: {closed.PhysicalCash:N2} Kz\nDiferença: {closed.CashDifference:N2} Kz");
    }

    private void AuditShift()
    {
        if (_auditor is null || _selected is null) return;
        var audit = _auditor.AuditShift(_selected.Id);
        // Starts from the normal description, so the shift summary comes before the audit table.
        var text = new StringBuilder(Describe(_selected, _operations.ReadShiftPayments(_selected.Id)))
            .AppendLine(new string('=', 60)).AppendLine($"AUDITORIA FINANCEIRA DO TURNO {audit.ShiftId}")
            .AppendLine($"{"Tipo",-22}{"Emit.",7}{"Anul.",7}{"Bruto",12}{"Efeito",12}");
        foreach (var d in audit.Documents) text.AppendLine($"{d.Type,-22}{d.Issued,7:N0}{d.Cancelled,7:N0}{d.GrossTotal,12:N2}{d.SalesEffect,12:N2}");
        text.AppendLine($"Documentos emitidos: {audit.IssuedDocuments:N0}   anulados: {audit.CancelledDocuments:N0}")
            .AppendLine($"Vendas:                {audit.SalesTotal,18:N2} Kz")
            .AppendLine($"Recebido (efectivo):   {audit.EffectiveReceivedTotal,18:N2} Kz")
            .AppendLine($"Numerário:             {audit.CashTotal,18:N2} Kz")
            .AppendLine($"Pedidos pendentes:     {audit.PendingOrders,6:N0}  {audit.PendingOrdersTotal,11:N2} Kz")
            .AppendLine($"Pedidos a zero:        {audit.ZeroOrdersOpen,6:N0} abertos  {audit.ZeroOrdersClosed:N0} fechados")
            .AppendLine($"Linhas removidas:      {audit.RemovedLines,6:N0}  {audit.RemovedLinesTotal,11:N2} Kz");
        // Replaces the details pane. The WhatsApp dialog sends _details.Text, so a send made after
        // an audit includes the audit table.
        _details.Text = text.ToString();
    }

    private void SendByWhatsApp()
    {
        if (_selected is null || _whatsAppService is null) return;
        try
        {
            // Suggests the first WhatsApp contact of the user's sub-unit, or an empty number when
            // there is none.
            var phone = _operations.ReadCompanyWhatsAppContacts(_user.SubUnitId).FirstOrDefault() ?? string.Empty;
            using var dialog = new WhatsAppSendDialog(_whatsAppService, $"Enviar resumo do turno {_selected.Id}", _details.Text, phone);
            ModalMask.ShowDialog(dialog, this);
        }
        catch (Exception exception) { PosMessageBox.Show(this, exception.Message, "Turnos", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void Execute(Action action)
    {
        try
        {
            // The overlay is disposed when the try block ends, before the catch shows the error.
            using var wait = PosWaitOverlay.Show(this, "A processar o turno…");
            // The wait cursor is reset in finally, whether the action succeeds or throws.
            UseWaitCursor = true;
            action();
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Gestão de turnos");
            PosMessageBox.Show(this, exception.Message, "Turnos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }

    private void Info(string message) => PosMessageBox.Show(this, message, "Turnos", MessageBoxButtons.OK, MessageBoxIcon.Information);
    /// <summary>
    /// Returns 0 when nothing is selected or the item is not a Choice.
    /// </summary>
    private static int SelectedId(ComboBox combo) => (combo.SelectedItem as Choice)?.Id ?? 0;
    private static ComboBox Combo() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F) };
    private static DateTimePicker Date() => new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", Font = new Font("Segoe UI", 11F) };
    /// <summary>
    /// Allows two decimals up to 999 999 999; the minimum stays at the NumericUpDown default of 0.
    /// </summary>
    private static NumericUpDown Money() => new() { DecimalPlaces = 2, Maximum = 999999999, ThousandsSeparator = true, Font = new Font("Segoe UI Semibold", 14F) };

    /// <summary>
    /// Id-and-name item for the combo boxes; Name is the displayed member.
    /// </summary>
    private sealed record Choice(int Id, string Name);
}
