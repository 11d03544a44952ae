/*
 * Loads an ERP report snapshot for a date range, optionally narrowed to the open shift, and shows
 * it as four KPI cards above one tabbed grid. Each entry in Views describes a tab: how to take its
 * rows from the snapshot, which columns to show, and how to find a document id in a row.
 * LoadReportAsync fills _snapshot and the cards, then RenderRows rebuilds the grid for the active
 * view and search text into _visibleRows. Double-click and printing both work from _visibleRows,
 * so they follow what the grid currently shows, and closing a document dialog triggers a reload.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Dashboard de vendas do POS sobre os relatórios do Zenvitor ERP (AccessErpReportReader):
/// indicadores do período, relatórios por artigo, operador, família, sala, documentos, linhas removidas,
/// contas pendentes e participações; abre a consulta do documento e imprime o relatório visível.
/// </summary>
internal sealed class DashboardForm : Form
{
    /// <summary>
    /// Property is used both as the grid's DataPropertyName and for the reflection lookup in Value,
    /// so it must match a public property name of the row type exactly; Format becomes the cell
    /// format string and Fill lets the column take the leftover width.
    /// </summary>
    private sealed record ReportColumn(string Property, string Header, int Width, string Format = "", bool Fill = false);
    /// <summary>
    /// Rows turns the snapshot into the tab's row list; DocumentId returns the document to open for
    /// a row, and zero or less means the row opens nothing.
    /// </summary>
    private sealed record ReportView(string Title, Func<ErpReportSnapshot, IReadOnlyList<object>> Rows, Func<object, int> DocumentId, ReportColumn[] Columns);

    /// <summary>
    /// Number format with a quoted literal suffix: 1234.5 renders as 1,234.50 Kz, with group and
    /// decimal separators taken from the current culture.
    /// </summary>
    private const string Money = "#,##0.00 'Kz'";
    /// <summary>
    /// Array order is the tab order, and the first entry is the view shown at start. The first four
    /// views return 0 from DocumentId, so their rows never open a document; the others cast the row
    /// to their own record type to read the id.
    /// </summary>
    private static readonly ReportView[] Views =
    [
        new("ARTIGOS", s => s.Products.Cast<object>().ToList(), _ => 0,
            [new("Code", "Código", 110), new("Product", "Artigo", 260, Fill: true), new("Quantity", "Quantidade", 110, "N2"), new("Unit", "UN", 60), new("UnitPrice", "Preço", 120, Money), new("CurrentStock", "Stock", 100, "N2"), new("Total", "Total", 140, Money)]),
        new("OPERADORES", s => s.Operators.Cast<object>().ToList(), _ => 0,
            [new("Operator", "Operador", 260, Fill: true), new("Documents", "Documentos", 120, "N0"), new("Total", "Total", 160, Money)]),
        new("FAMÍLIAS", s => s.Families.Cast<object>().ToList(), _ => 0,
            [new("Family", "Família", 260, Fill: true), new("Quantity", "Quantidade", 120, "N2"), new("Total", "Total", 160, Money)]),
        new("SALAS", s => s.Rooms.Cast<object>().ToList(), _ => 0,
            [new("Room", "Sala", 260, Fill: true), new("Documents", "Documentos", 120, "N0"), new("Total", "Total", 160, Money)]),
        new("DOCUMENTOS", s => s.Documents.Cast<object>().ToList(), row => ((ErpDocumentReport)row).Id,
            [new("Number", "Documento", 170), new("Date", "Data", 130, "dd/MM/yyyy HH:mm"), new("Type", "Tipo", 190), new("Customer", "Cliente", 200, Fill: true), new("Operator", "Operador", 140), new("ReportTotal", "Total", 130, Money), new("State", "Estado", 100)]),
        new("REMOVIDAS", s => s.RemovedLines.Cast<object>().ToList(), row => ((ErpRemovedLineReport)row).DocumentId,
            [new("RemovedAt", "Data", 130, "dd/MM/yyyy HH:mm"), new("Document", "Documento", 150), new("Table", "Mesa", 90), new("Product", "Artigo", 220, Fill: true), new("Quantity", "Quantidade", 100, "N2"), new("Total", "Total", 120, Money), new("RemovedBy", "Removido por", 150)]),
        new("PENDENTES", s => s.PendingAccounts.Cast<object>().ToList(), row => ((ErpPendingAccount)row).Id,
            [new("Number", "Conta", 150), new("Date", "Data", 130, "dd/MM/yyyy HH:mm"), new("Table", "Mesa", 110), new("Customer", "Cliente", 220, Fill: true), new("Total", "Por encerrar", 150, Money)]),
        new("PARTICIPAÇÕES", s => s.Participations.Cast<object>().ToList(), row => ((ErpParticipationReport)row).PrimaryDocumentId,
            [new("PrimaryDocument", "Documento", 160), new("Date", "Data", 110, "dd/MM/yyyy"), new("Customer", "Cliente", 180, Fill: true), new("ParticipationEntity", "Entidade", 180), new("ParticipationAmount", "Participação", 130, Money), new("CustomerAmount", "Cliente paga", 130, Money), new("State", "Estado", 110)])
    ];

    private readonly AccessErpReportReader _reader;
    private readonly ErpUserSession _user;
    /// <summary>
    /// These nullable managers are mostly handed on to DocumentDetailsForm; _operationsManager also
    /// enables the current-shift filter and _settingsManager enables printing.
    /// </summary>
    private readonly ZenvitorWhatsAppService? _whatsAppService;
    private readonly AccessErpCreditNoteManager? _creditNoteManager;
    private readonly AccessErpPosSettingsManager? _settingsManager;
    private readonly AccessErpOperationsManager? _operationsManager;
    private readonly AccessErpDocumentOperationsManager? _documentOperationsManager;
    private readonly AccessErpCustomerManager? _customerManager;
    private readonly AccessErpFiscalDocumentWriter? _fiscalDocumentWriter;
    private readonly AccessErpPosPermissionReader? _permissionReader;
    private readonly ErpPosPermissionMap? _permissions;
    private readonly DashboardVisualTheme _theme = new(Theme.IsDark);
    private readonly DateTimePicker _from = DatePicker();
    private readonly DateTimePicker _to = DatePicker();
    private readonly CheckBox _currentShift = new() { Text = "Só o turno actual", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F) };
    private readonly PosSearchBox _search;
    private readonly PosDashboardGrid _grid;
    private readonly PosKpiCard _sales;
    private readonly PosKpiCard _documents;
    private readonly PosKpiCard _pending;
    private readonly PosKpiCard _removed;
    private readonly List<PosDashboardButton> _tabs = [];
    private readonly Label _status = Theme.Label("", 9.5F, color: Theme.Muted);
    /// <summary>
    /// Null until the first successful load; a failed reload keeps the previous snapshot.
    /// </summary>
    private ErpReportSnapshot? _snapshot;
    private ReportView _view = Views[0];
    /// <summary>
    /// Rows currently bound to the grid after the search filter; grid row indexes map straight onto
    /// this list because the columns are not sortable.
    /// </summary>
    private IReadOnlyList<object> _visibleRows = [];

    public DashboardForm(AccessErpReportReader reader, ErpUserSession user, ZenvitorWhatsAppService? whatsAppService,
        AccessErpCreditNoteManager? creditNoteManager, AccessErpPosSettingsManager? settingsManager,
        AccessErpOperationsManager? operationsManager, AccessErpDocumentOperationsManager? documentOperationsManager,
        AccessErpCustomerManager? customerManager, AccessErpFiscalDocumentWriter? fiscalDocumentWriter,
        AccessErpPosPermissionReader? permissionReader, ErpPosPermissionMap? permissions, PosService service)
    {
        _reader = reader; _user = user; _whatsAppService = whatsAppService; _creditNoteManager = creditNoteManager;
        _settingsManager = settingsManager; _operationsManager = operationsManager; _documentOperationsManager = documentOperationsManager;
        _customerManager = customerManager; _fiscalDocumentWriter = fiscalDocumentWriter; _permissionReader = permissionReader; _permissions = permissions;
        _search = new PosSearchBox(_theme) { Dock = DockStyle.Fill };
        _grid = new PosDashboardGrid(_theme) { AutoGenerateColumns = false };
        _sales = new PosKpiCard("VENDAS DO PERÍODO", _theme.Colors.Brand);
        _documents = new PosKpiCard("DOCUMENTOS", _theme.Colors.Positive);
        _pending = new PosKpiCard("CONTAS PENDENTES", _theme.Warning);
        _removed = new PosKpiCard("LINHAS REMOVIDAS", _theme.Colors.Danger);
        Text = "Dashboard — Zenvitor POS Gourmet";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Fills the primary screen at construction, or 1366×768 when there is none; Shown later
        // snaps the bounds to the owner's.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        BackColor = _theme.Colors.Background;
        ForeColor = _theme.Colors.TextPrimary;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        _from.Value = DateTime.Today; _to.Value = DateTime.Today;
        // Without an operations manager the open shift cannot be found, so the shift filter stays
        // disabled.
        _currentShift.Enabled = operationsManager is not null;
        BuildLayout();
        // Searching re-filters the rows already loaded and never goes back to the ERP.
        _search.TextChanged += (_, _) => RenderRows();
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenDocument(e.RowIndex); };
        // The first load waits for Shown so the wait overlay has a visible form to cover.
        Shown += async (_, _) => { Bounds = Owner?.Bounds ?? Bounds; await LoadReportAsync(); };
        // F5 starts a reload without awaiting it; its errors are still caught inside
        // LoadReportAsync.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); else if (e.KeyCode == Keys.F5) _ = LoadReportAsync(); };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new Padding(24, 11, 20, 11) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "DASHBOARD  •  RELATÓRIOS ERP", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Text, Font = new Font("Segoe UI", 17F, FontStyle.Bold) });
        var close = new PosDashboardButton("FECHAR", _theme, DashboardButtonKind.Danger) { Dock = DockStyle.Right, Width = 120 };
        close.Click += (_, _) => Close();
        header.Controls.Add(close);

        var filters = new TableLayoutPanel { Dock = DockStyle.Top, Height = 66, ColumnCount = 6, Padding = new Padding(18, 12, 18, 8) };
        // Five fixed columns for the two dates, the shift box and two buttons; the sixth, percent
        // column gives the search box all remaining width.
        foreach (var width in new[] { 170, 170, 180, 150, 150 }) filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var refresh = new PosDashboardButton("ACTUALIZAR", _theme, DashboardButtonKind.Primary) { Margin = new Padding(6, 0, 6, 0) };
        refresh.Click += async (_, _) => await LoadReportAsync();
        var print = new PosDashboardButton("IMPRIMIR", _theme) { Margin = new Padding(6, 0, 6, 0), Enabled = _settingsManager is not null };
        print.Click += (_, _) => PrintReport();
        _from.Margin = _to.Margin = new Padding(0, 0, 8, 0);
        filters.Controls.Add(_from, 0, 0); filters.Controls.Add(_to, 1, 0); filters.Controls.Add(_currentShift, 2, 0);
        filters.Controls.Add(refresh, 3, 0); filters.Controls.Add(print, 4, 0); filters.Controls.Add(_search, 5, 0);

        var kpis = new TableLayoutPanel { Dock = DockStyle.Top, Height = 106, ColumnCount = 4, Padding = new Padding(18, 6, 18, 6) };
        var cards = new[] { _sales, _documents, _pending, _removed };
        for (var i = 0; i < cards.Length; i++)
        {
            kpis.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // A 10-pixel gap to the right of every card except the last, so the row ends flush
            // with the padding.
            cards[i].Margin = new Padding(0, 0, i < cards.Length - 1 ? 10 : 0, 0);
            cards[i].ApplyTheme(_theme);
            kpis.Controls.Add(cards[i], i, 0);
        }

        var tabs = new TableLayoutPanel { Dock = DockStyle.Top, Height = 58, ColumnCount = Views.Length, Padding = new Padding(18, 8, 18, 6) };
        foreach (var view in Views)
        {
            // Tabs share the width equally: with eight views each column gets 12.5%.
            tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / Views.Length));
            // Tag keeps the view so SelectView can mark the matching tab active.
            var tab = new PosDashboardButton(view.Title, _theme, DashboardButtonKind.Tab) { Margin = new Padding(0, 0, 6, 0), Active = view == _view, Tag = view };
            tab.Click += (_, _) => SelectView(view);
            _tabs.Add(tab);
            tabs.Controls.Add(tab);
        }

        _status.Dock = DockStyle.Bottom; _status.Height = 30; _status.AutoSize = false; _status.Padding = new Padding(20, 0, 0, 0); _status.TextAlign = ContentAlignment.MiddleLeft;
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 6, 18, 10) };
        content.Controls.Add(_grid);
        // Docking is laid out from the last control added back to the first, so the header ends
        // topmost, then filters, KPIs and tabs, the status bar sits at the bottom and the fill
        // panel takes what is left.
        Controls.Add(content); Controls.Add(_status); Controls.Add(tabs); Controls.Add(kpis); Controls.Add(filters); Controls.Add(header);
    }

    private async Task LoadReportAsync()
    {
        // Checked before any reading: a reversed range shows a warning and leaves the current data
        // untouched.
        if (_to.Value.Date < _from.Value.Date) { PosMessageBox.Show(this, "A data final não pode ser anterior à data inicial.", "Dashboard", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        try
        {
            UseWaitCursor = true;
            using (PosWaitOverlay.Show(this, "A ler os relatórios do Zenvitor ERP…"))
            {
                // Control values are read here on the UI thread because the Task.Run body runs on
                // a worker thread.
                var from = _from.Value.Date; var to = _to.Value.Date; var currentShift = _currentShift.Checked;
                _snapshot = await Task.Run(() =>
                {
                    // With the shift box ticked, a missing manager or a null shift id both raise
                    // this exception, whose message the catch below shows; unticked passes null so
                    // the whole range is read.
                    int? shiftId = currentShift ? _operationsManager?.ReadOpenShiftIdForSales() ?? throw new InvalidOperationException("Não existe um turno aberto neste posto.") : null;
                    return _reader.Read(from, to, shiftId);
                });
            }
            // The cards change only after a successful read; on failure they keep the previous
            // values.
            var summary = _snapshot.Summary;
            _sales.Value = $"{summary.SalesTotal:N2} Kz"; _sales.Detail = $"{_snapshot.From:dd/MM} a {_snapshot.To:dd/MM/yyyy}";
            _documents.Value = summary.DocumentCount.ToString("N0"); _documents.Detail = $"{_snapshot.Documents.Count(x => x.Cancelled):N0} anulado(s)";
            _pending.Value = summary.PendingAccounts.ToString("N0"); _pending.Detail = $"{summary.PendingTotal:N2} Kz por encerrar";
            // Sums Total over every removed line, e.g. lines of 500 and 1,250 show 1,750.00 Kz.
            _removed.Value = _snapshot.RemovedLines.Count.ToString("N0"); _removed.Detail = $"{_snapshot.RemovedLines.Sum(x => x.Total):N2} Kz";
            RenderRows();
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Dashboard");
            PosMessageBox.Show(this, exception.Message, "Dashboard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }

    private void SelectView(ReportView view)
    {
        _view = view;
        // Tag is typed object, so this compares references against the view instances held in
        // Views.
        foreach (var tab in _tabs) tab.Active = tab.Tag == view;
        RenderRows();
    }

    private void RenderRows()
    {
        // Before the first load the view has no rows, but columns and status are still built.
        var all = _snapshot is null ? [] : _view.Rows(_snapshot);
        // A row passes when the search text is found in its column values joined by spaces. That
        // text comes from Convert.ToString, not the column Format, so the Kz suffix and thousand
        // separators shown in the grid are not part of what is searched.
        _visibleRows = all.Where(row => TextSearch.Contains(string.Join(" ", _view.Columns.Select(c => Value(row, c.Property))), _search.Text)).ToList();
        // Unbinds first so the columns can be replaced for a view whose rows are a different type.
        _grid.DataSource = null;
        _grid.Columns.Clear();
        foreach (var column in _view.Columns)
        {
            // NotSortable keeps the displayed order identical to _visibleRows, which OpenDocument
            // relies on when indexing by grid row.
            var gridColumn = new DataGridViewTextBoxColumn { DataPropertyName = column.Property, HeaderText = column.Header, Width = column.Width, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (column.Fill) gridColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (column.Format.Length > 0) gridColumn.DefaultCellStyle.Format = column.Format;
            // Numeric and money columns are right-aligned; date and text columns keep the default
            // alignment.
            if (column.Format is "N0" or "N2" || column.Format == Money) gridColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(gridColumn);
        }
        _grid.DataSource = _visibleRows.ToList();
        // Only the first visible row is probed for a document id to decide on the hint; e.g. 12 of
        // 40 documents shown reads "DOCUMENTOS: 12 registo(s) de 40  •  duplo clique abre o
        // documento".
        var opens = _snapshot is not null && _visibleRows.Count > 0 && _view.DocumentId(_visibleRows[0]) > 0;
        _status.Text = $"{_view.Title}: {_visibleRows.Count:N0} registo(s) de {all.Count:N0}" + (opens ? "  •  duplo clique abre o documento" : string.Empty);
    }

    private void OpenDocument(int rowIndex)
    {
        if (rowIndex >= _visibleRows.Count) return;
        var documentId = _view.DocumentId(_visibleRows[rowIndex]);
        // Rows of views without documents return 0 and open nothing.
        if (documentId <= 0) return;
        using var details = new DocumentDetailsForm(_reader, documentId, _whatsAppService, _creditNoteManager, _user,
            _settingsManager, _documentOperationsManager, _customerManager, _permissionReader, _permissions)
        { FiscalDocumentWriter = _fiscalDocumentWriter };
        // Modal, so the reload below starts only once the details dialog is closed.
        ModalMask.ShowDialog(details, this);
        // Reloads without awaiting so changes made in the details dialog show in the KPIs and
        // grid.
        _ = LoadReportAsync();
    }

    private void PrintReport()
    {
        // Needs the settings to reach the printer and a loaded snapshot; otherwise the click does
        // nothing.
        if (_settingsManager is null || _snapshot is null) return;
        try
        {
            using var wait = PosWaitOverlay.Show(this, "A imprimir o relatório…");
            // Prints only the filtered rows of the active view, with settings read again at each
            // print.
            var result = DashboardReportPrinter.Print(_view.Title, _visibleRows, _snapshot, _settingsManager.Read());
            // The text-file path is mentioned only when Crystal Reports was not used and a file
            // path came back.
            var message = result.UsedCrystalReports || string.IsNullOrWhiteSpace(result.TextFilePath)
                ? "Relatório enviado para a impressora de consulta."
                : "Relatório enviado para a impressora de consulta.\n\nFicheiro: " + result.TextFilePath;
            // A fallback reason means the report went out as text instead; it is appended to the
            // message.
            if (!string.IsNullOrWhiteSpace(result.FallbackReason)) message += "\n\nImpresso em texto: " + result.FallbackReason;
            PosMessageBox.Show(this, message, "Imprimir relatório", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Imprimir relatório do dashboard");
            PosMessageBox.Show(this, exception.Message, "Imprimir relatório", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Reads a property by name through reflection; an unknown name or a null value yields an empty
    /// string.
    /// </summary>
    private static string Value(object row, string property) => Convert.ToString(row.GetType().GetProperty(property)?.GetValue(row)) ?? string.Empty;

    /// <summary>
    /// Each picker shows only the date, and LoadReportAsync uses .Date, so the time part never
    /// matters.
    /// </summary>
    private static DateTimePicker DatePicker() => new() { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", Font = new Font("Segoe UI", 12F) };
}
