/*
 * Edits several settings objects in place and writes them back only on Save. The constructor reads
 * the ERP POS settings, the optional customer display settings and this company's screen layout;
 * BuildLayout then creates one tab per group, each built by Editor, which reflects over named
 * properties and writes every change straight into the object. The showPrinting and showDevices
 * flags decide which groups appear, the customer-screen tab exists only when display settings were
 * read, and the POS screen tab is always present. Save persists all three and reports through
 * UiLayoutChanged whether the density changed.
 */
using System.Drawing.Printing;
using System.IO.Ports;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Opções do módulo POS guardadas pelo AccessErpPosSettingsManager (documentos e impressoras, comandas, impressão e talão TXT,
/// visor, terminal de pagamento, balança, leitor, pedidos online), o ecrã do cliente e a densidade do ecrã deste posto.
/// </summary>
internal sealed class PosSettingsForm : Form
{
    private readonly AccessErpPosSettingsManager _manager;
    private readonly CustomerDisplaySettingsManager? _displayManager;
    private readonly PosUiLayoutSettingsStore _layoutStore;
    private readonly ErpPosSettings _settings;
    private readonly CustomerDisplaySettings? _display;
    private readonly PosUiLayoutSettings _layout;
    /// <summary>
    /// Copy of the layout values as read, compared in Save to set UiLayoutChanged.
    /// </summary>
    private readonly PosUiLayoutSettings _savedLayout;
    private readonly string[] _printers;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F), Padding = new Point(14, 8) };

    public PosSettingsForm(AccessErpPosSettingsManager manager, CustomerDisplaySettingsManager? displayManager, bool showPrinting, bool showDevices,
        string? initialTab = null, string title = "OPÇÕES DO MÓDULO", int companyId = 0, string dataFile = "")
    {
        _manager = manager;
        _displayManager = displayManager;
        _layoutStore = new PosUiLayoutSettingsStore(companyId);
        _settings = manager.Read();
        _display = displayManager?.Read();
        _layout = _layoutStore.Read();
        _savedLayout = new PosUiLayoutSettings { Mode = _layout.Mode, CustomScalePercent = _layout.CustomScalePercent };
        // If printers cannot be listed, the error is logged and the printer combos offer no
        // entries, though a name can still be typed.
        try { _printers = PrinterSettings.InstalledPrinters.Cast<string>().ToArray(); }
        catch (Exception exception) { AppDiagnostics.Log(exception, "Listar impressoras"); _printers = []; }
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(1120, 760);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        BuildLayout(title, showPrinting, showDevices, companyId, dataFile);
        // initialTab is matched against tab titles ignoring case; null or an unknown title leaves
        // the first tab selected.
        var initial = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(page => page.Text.Equals(initialTab, StringComparison.OrdinalIgnoreCase));
        if (initial is not null) _tabs.SelectedTab = initial;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    /// <summary>
    /// True only after a successful Save that changed Mode or CustomScalePercent.
    /// </summary>
    public bool UiLayoutChanged { get; private set; }

    private void BuildLayout(string title, bool showPrinting, bool showDevices, int companyId, string dataFile)
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = title, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 16F, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 48); close.Dock = DockStyle.Right; close.Width = 116; close.Click += (_, _) => Close();
        header.Controls.Add(close);

        if (showPrinting)
        {
            // Bound to the settings' document list itself, so the editor shown beside it changes
            // the selected entry in place.
            var documents = new ListBox { Dock = DockStyle.Left, Width = 330, IntegralHeight = false, Font = new Font("Segoe UI", 11F), DisplayMember = nameof(ErpDocumentPrintSetting.DisplayName), DataSource = _settings.Documents };
            var documentHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 0, 0) };
            // Replaces the right-hand editor with one for the selected document; with no selection
            // the area stays empty.
            void ShowDocument()
            {
                documentHost.Controls.Clear();
                if (documents.SelectedItem is ErpDocumentPrintSetting document)
                    documentHost.Controls.Add(Editor(document, ("Printer", "Impressora"), ("ReportFile", "Relatório Crystal"), ("Copies", "Cópias"), ("Preview", "Pré-visualizar antes de imprimir")));
            }
            documents.SelectedIndexChanged += (_, _) => ShowDocument();
            var general = Editor(_settings, ("SalesDocumentId", "Documento de venda (ID)"), ("ReturnDocumentId", "Documento de devolução (ID)"), ("ReceiptDocumentId", "Recibo (ID)"),
                ("RemovedLinesDocumentId", "Linhas removidas (ID)"), ("ConsultationPrinter", "Impressora de consulta"));
            // Five editor rows of 46 pixels plus 12 of slack: 5 × 46 + 12 = 242.
            general.Dock = DockStyle.Top; general.Height = 5 * 46 + 12;
            // Docking runs from the last control added, so the general block spans the top, the
            // list takes the left below it and the document editor fills the rest.
            Page("DOCUMENTOS", documentHost, documents, general);
            // Run once so the editor for the initial selection is present before any selection
            // change.
            ShowDocument();

            var commands = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            foreach (var command in _settings.Commands)
            {
                // Each group fits three 46-pixel rows plus 40 for caption and padding, 178 pixels,
                // and its row adds an 8-pixel gap.
                var group = new GroupBox { Text = $"COMANDA {command.Slot}", Dock = DockStyle.Fill, Height = 3 * 46 + 40, Padding = new Padding(10) };
                group.Controls.Add(Editor(command, ("Printer", "Impressora"), ("ReportFile", "Relatório Crystal"), ("Filter", "Filtro")));
                commands.RowStyles.Add(new RowStyle(SizeType.Absolute, group.Height + 8));
                commands.Controls.Add(group);
            }
            Page("COMANDAS", commands);

            // The designer changes the printing settings in memory; its result is stored only when
            // the options are saved.
            var design = Theme.Button("DESENHAR TALÃO TXT", Theme.Blue, 52); design.Dock = DockStyle.Bottom; design.Click += (_, _) => DesignTicket();
            Page("IMPRESSÃO", Editor(_settings.Printing, ("Format", "Formato de impressão"), ("TextPaperWidthMillimeters", "Largura do papel (mm)"), ("LogoEnabled", "Imprimir logótipo"),
                ("LogoFilePath", "Ficheiro do logótipo"), ("KeepTextFiles", "Guardar ficheiros TXT"), ("FallbackToText", "Usar TXT se o Crystal falhar"), ("TextOutputDirectory", "Pasta dos ficheiros TXT"),
                ("ReportsDirectory", "Pasta dos relatórios"), ("ConsultationReportFile", "Relatório de consulta"), ("ShiftReportFile", "Relatório de turno"),
                ("CurrentAccountReportFile", "Relatório de conta corrente")), design);
        }
        if (showDevices)
        {
            // Serial port fields shared by the display, scale and scanner tabs through the spreads
            // below.
            var serial = new (string, string)[] { ("PortName", "Porta série"), ("BaudRate", "Velocidade (baud)"), ("Parity", "Paridade"), ("DataBits", "Bits de dados"), ("StopBits", "Bits de paragem") };
            Page("VISOR", Editor(_settings.LineDisplay, [("Enabled", "Visor de cliente activo"), .. serial, ("Handshake", "Controlo de fluxo"), ("Columns", "Colunas"), ("Rows", "Linhas"),
                ("Protocol", "Protocolo"), ("Encoding", "Codificação"), ("TimeoutMilliseconds", "Tempo limite (ms)")]));
            Page("TERMINAL", Editor(_settings.PaymentTerminal, ("Enabled", "Terminal de pagamento activo"), ("Provider", "Fornecedor"), ("BaseUrl", "Endereço do serviço"), ("ApiKey", "Chave de acesso"),
                ("TerminalId", "Identificação do terminal"), ("PaymentLedgerCodes", "Rubricas de pagamento"), ("TimeoutSeconds", "Tempo limite (s)"), ("PollIntervalMilliseconds", "Intervalo de consulta (ms)")));
            Page("BALANÇA", Editor(_settings.Scale, [("Enabled", "Balança activa"), .. serial, ("Protocol", "Protocolo"), ("RequestCommand", "Comando de pedido"), ("TimeoutMilliseconds", "Tempo limite (ms)")]));
            Page("LEITOR", Editor(_settings.Scanner, [("Enabled", "Leitor série activo"), .. serial, ("Handshake", "Controlo de fluxo"), ("Terminator", "Terminador"), ("PrefixToRemove", "Prefixo a remover"),
                ("MinimumLength", "Comprimento mínimo"), ("MaximumLength", "Comprimento máximo")]));
            Page("ONLINE", Editor(_settings.OnlineOrdering, ("Enabled", "Pedidos online activos"), ("ApiBaseUrl", "Endereço da API"), ("MenuBaseUrl", "Endereço do menu"), ("EmployeeMenuBaseUrl", "Endereço do menu do empregado"),
                ("ApiKey", "Chave da API"), ("PollSeconds", "Consulta (segundos)"), ("ExchangeDirectory", "Pasta de permuta"), ("DeviceId", "Identificação do dispositivo")));
        }
        if (_display is not null)
        {
            // The monitor picker starts on the screen the display manager resolves for the current
            // settings.
            var monitors = new MonitorArrangementControl { Dock = DockStyle.Fill, SelectedDeviceName = _displayManager!.ResolveScreen(_display).DeviceName };
            monitors.SelectedScreenChanged += (_, _) =>
            {
                // Copies the chosen screen's device name and full bounds into the display
                // settings, so position and size follow the monitor.
                var screen = Screen.AllScreens.First(x => x.DeviceName == monitors.SelectedDeviceName);
                _display.ScreenDeviceName = screen.DeviceName;
                (_display.X, _display.Y, _display.Width, _display.Height) = (screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height);
            };
            var options = Editor(_display, ("Enabled", "Ecrã do cliente activo"), ("FullScreen", "Ecrã inteiro"), ("AlwaysOnTop", "Sempre visível"), ("AdvertisingEnabled", "Mostrar publicidade"),
                ("AdvertisingIntervalSeconds", "Intervalo da publicidade (s)"), ("AdvertisingRandomOrder", "Ordem aleatória"));
            // Six rows: 6 × 46 + 12 = 288 pixels, docked under the monitor picker.
            options.Dock = DockStyle.Bottom; options.Height = 6 * 46 + 12;
            Page("ECRÃ CLIENTE", monitors, options);
        }
        var info = Theme.Label($"Posto: {PosWorkstationIdentity.CurrentOperationalWorkstation}   •   Empresa {companyId}\nFicheiro de dados: {dataFile}", 9.5F, color: Theme.Muted);
        info.Dock = DockStyle.Bottom; info.Height = 60; info.AutoSize = false;
        Page("ECRÃ DO POS", Editor(_layout, ("Mode", "Densidade do ecrã"), ("CustomScalePercent", $"Escala personalizada ({PosUiLayout.MinimumCustomScale}–{PosUiLayout.MaximumCustomScale}%)")), info);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(18, 10, 18, 10), BackColor = Theme.Surface };
        var save = Theme.Button("GRAVAR OPÇÕES", Theme.Orange, 54); save.Dock = DockStyle.Right; save.Width = 230; save.Click += (_, _) => Save();
        var cancel = Theme.Button("CANCELAR", Theme.Red, 54); cancel.Dock = DockStyle.Right; cancel.Width = 170; cancel.Click += (_, _) => Close();
        footer.Controls.Add(cancel); footer.Controls.Add(save);
        // Added before footer and header so those dock first and the tabs fill the space between
        // them.
        Controls.Add(_tabs); Controls.Add(footer); Controls.Add(header);
    }

    private TabPage Page(string title, params Control[] controls)
    {
        // AutoScroll lets tall editors scroll inside the page.
        var page = new TabPage(title) { Padding = new Padding(16), AutoScroll = true };
        foreach (var control in controls) page.Controls.Add(control);
        _tabs.TabPages.Add(page);
        return page;
    }

    /// <summary>Campos editáveis de <paramref name="target"/>: cada alteração é escrita logo na propriedade.</summary>
    private Control Editor(object target, params (string Property, string Label)[] fields)
    {
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (name, text) in fields)
        {
            // An unknown property name fails while the form is being built, not when saving.
            var property = target.GetType().GetProperty(name) ?? throw new InvalidOperationException($"Opção desconhecida: {name}.");
            var value = property.GetValue(target);
            Control input;
            // The input is chosen by property type first, then by name; a bool becomes a check box
            // carrying the label text itself, so the left label is left blank.
            if (property.PropertyType == typeof(bool))
            {
                var check = new CheckBox { Text = text, Checked = (bool)value! };
                check.CheckedChanged += (_, _) => property.SetValue(target, check.Checked);
                input = check;
            }
            else if (property.PropertyType == typeof(int))
            {
                // The range is ±1,000,000; an int outside it makes this assignment throw.
                var number = new NumericUpDown { Minimum = -1000000, Maximum = 1000000, Value = (int)value! };
                number.ValueChanged += (_, _) => property.SetValue(target, (int)number.Value);
                input = number;
            }
            else if (property.PropertyType.IsEnum)
            {
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                // Every value of the enum is listed, and the selected value is written back as
                // that enum value.
                combo.Items.AddRange(Enum.GetValues(property.PropertyType).Cast<object>().ToArray());
                combo.SelectedItem = value;
                combo.SelectedIndexChanged += (_, _) => property.SetValue(target, combo.SelectedItem);
                input = combo;
            }
            else if (name.EndsWith("Printer", StringComparison.Ordinal) || name == "PortName")
            {
                // Properties whose name ends in Printer, or PortName, get an editable list of
                // installed printers or serial ports; the typed text is trimmed before it is
                // stored.
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Text = Convert.ToString(value) ?? string.Empty };
                combo.Items.AddRange(name == "PortName" ? SerialPort.GetPortNames() : _printers);
                combo.TextChanged += (_, _) => property.SetValue(target, combo.Text.Trim());
                input = combo;
            }
            else
            {
                // Every other property receives the raw text, so it must be a string property for
                // SetValue to accept it.
                var box = new TextBox { Text = Convert.ToString(value) ?? string.Empty };
                box.TextChanged += (_, _) => property.SetValue(target, box.Text);
                input = box;
            }
            input.Dock = DockStyle.Fill; input.Margin = new Padding(0, 6, 0, 6); input.Font = new Font("Segoe UI", 11F);
            var label = Theme.Label(property.PropertyType == typeof(bool) ? string.Empty : text, 10F, FontStyle.Bold, Theme.Muted);
            label.Dock = DockStyle.Fill; label.AutoSize = false; label.TextAlign = ContentAlignment.MiddleLeft;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            table.Controls.Add(label); table.Controls.Add(input);
        }
        // The final percent row takes the leftover height so the 46-pixel rows stay packed at the
        // top.
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.RowCount = table.RowStyles.Count;
        return table;
    }

    private void DesignTicket()
    {
        var printing = _settings.Printing;
        // The designer starts from the current JSON layout, paper width and logo options.
        using var designer = new TextTicketDesignerForm(printing.SalesTicketLayoutJson, printing.TextPaperWidthMillimeters, printing.LogoEnabled, printing.LogoFilePath);
        if (ModalMask.ShowDialog(designer, this) != DialogResult.OK) return;
        // Layout and paper width are copied back only when the designer returns OK.
        printing.SalesTicketLayoutJson = designer.LayoutJson;
        printing.TextPaperWidthMillimeters = designer.SelectedPaperWidthMillimeters;
        PosMessageBox.Show(this, "O desenho do talão será gravado com as opções.", "Talão TXT", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Save()
    {
        try
        {
            using (PosWaitOverlay.Show(this, "A gravar as opções do módulo…"))
            {
                // Written in this order; an exception stops at that point, so stores earlier in
                // the sequence keep their new values while the form stays open for another try.
                _manager.Save(_settings);
                if (_display is not null) _displayManager!.Save(_display);
                _layoutStore.Save(_layout);
            }
            // Computed only after every store succeeded; e.g. changing Mode while keeping the
            // scale sets it true.
            UiLayoutChanged = _layout.Mode != _savedLayout.Mode || _layout.CustomScalePercent != _savedLayout.CustomScalePercent;
            // Only this path sets DialogResult; Cancelar, Fechar and Escape close without it.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Gravar opções do módulo");
            PosMessageBox.Show(this, exception.Message, "Opções do módulo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
