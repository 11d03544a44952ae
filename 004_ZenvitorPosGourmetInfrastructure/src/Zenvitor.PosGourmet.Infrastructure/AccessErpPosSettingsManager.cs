/*
 * Loads and stores the point-of-sale settings of an ERP installation and reads a weight from a
 * serial scale. The settings live partly in per-user registry keys under one company-specific
 * branch and partly in document-type rows of an Access database reached over ODBC. Read opens
 * every registry subkey it needs and lets static Read helpers turn raw values into setting objects
 * with fallbacks and clamps. It then adds the license identity, the fiscal unit and the document
 * list from the database. Save reverses this: each Save helper creates or opens its subkey and
 * writes strings, and the database updates run last in one transaction. Missing registry keys or
 * unparsable registry values fall back to defaults instead of failing.
 */
using System.Globalization;
using System.IO.Ports;
using System.Data.Odbc;
using System.Text;
using System.Text.RegularExpressions;
using Zenvitor.PosGourmet.Core;
using Microsoft.Win32;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Holds only the configuration; every call reopens registry keys or database connections, so
/// nothing is cached between calls.
/// </summary>
public sealed class AccessErpPosSettingsManager
{
    private const string SettingsRoot = "Software\\VB and VBA Program Settings";
    private readonly ZenvitorErpConfiguration _configuration;
    /// <summary>
    /// This is the current-user branch that Visual Basic's GetSetting and SaveSetting use, with
    /// CompanyId keeping each company's values apart; a different CompanyId points every read and
    /// write at another subtree.
    /// </summary>
    private string AppRoot => $"{SettingsRoot}\\ZenvitorERP - {_configuration.CompanyId}";

    public AccessErpPosSettingsManager(ZenvitorErpConfiguration configuration)
    {
        _configuration = configuration;
    }

    public ZenvitorErpConfiguration Configuration => _configuration;

    /// <summary>
    /// OpenSubKey yields null when the key is absent, and the static overload then returns all
    /// defaults.
    /// </summary>
    public SerialLineDisplaySetting ReadLineDisplay()
    {
        using var legacy = Registry.CurrentUser.OpenSubKey(AppRoot + "\\LINE_DISPLAY");
        return ReadLineDisplay(legacy);
    }

    /// <summary>
    /// A missing key or value reads as 1, so printing the log is on unless 0 was stored explicitly.
    /// </summary>
    public bool ReadPrintAccountOperationLog()
    {
        using var pos = Registry.CurrentUser.OpenSubKey(AppRoot + "\\POS");
        return Int(pos?.GetValue("PRINT_ACCOUNT_OPERATION_LOG"), 1) != 0;
    }

    /// <summary>
    /// CreateSubKey creates the POS key if absent and opens it writable; the flag is stored as the
    /// string "1" or "0", the same form Int parses back.
    /// </summary>
    public void SavePrintAccountOperationLog(bool enabled)
    {
        using var pos = Registry.CurrentUser.CreateSubKey(AppRoot + "\\POS", true)!;
        pos.SetValue("PRINT_ACCOUNT_OPERATION_LOG", enabled ? "1" : "0");
    }

    /// <summary>
    /// Each OpenSubKey may return null, which is why every lookup below goes through ?. and a
    /// fallback. All nine keys stay open until the method returns because the helpers read them
    /// inside the object initializer.
    /// </summary>
    public ErpPosSettings Read()
    {
        using var pos = Registry.CurrentUser.OpenSubKey(AppRoot + "\\POS");
        using var scale = Registry.CurrentUser.OpenSubKey(AppRoot + "\\BALANCA");
        using var scanner = Registry.CurrentUser.OpenSubKey(AppRoot + "\\BARCODE_SCANNER");
        using var lineDisplay = Registry.CurrentUser.OpenSubKey(AppRoot + "\\LINE_DISPLAY");
        using var payment = Registry.CurrentUser.OpenSubKey(AppRoot + "\\PAYMENT_TERMINAL");
        using var onlineOrdering = Registry.CurrentUser.OpenSubKey(AppRoot + "\\POS_ONLINE");
        using var printing = Registry.CurrentUser.OpenSubKey(AppRoot + "\\POS_PRINTING");
        using var erpPaths = Registry.CurrentUser.OpenSubKey(AppRoot + "\\PATHS");
        using var config = Registry.CurrentUser.OpenSubKey(AppRoot + "\\CONFIG");
        ErpLicenseValidationResult license = new AccessErpLicenseValidator(_configuration).Read();
        // Company name and tax id are copied only when the license reports a trusted identity and
        // are otherwise empty, while the hash is copied either way. Document ids fall back to
        // fixed numbers when absent or not numeric, e.g. a missing DOCUMENTO gives 5.
        ErpPosSettings settings = new()
        {
            CompanyName = license.IdentityTrusted ? license.ClientName : string.Empty,
            CompanyTaxId = license.IdentityTrusted ? license.TaxPayer : string.Empty,
            LicenseHash = license.LicenseHash,
            LicenseIdentityVerified = license.IdentityTrusted,
            ErpVersion = Text(config?.GetValue("VERSAO")),
            SalesDocumentId = Int(pos?.GetValue("DOCUMENTO"), 5),
            ReturnDocumentId = Int(pos?.GetValue("DOCDEVOLUCAO"), 55),
            ReceiptDocumentId = Int(pos?.GetValue("DOCRECIBO"), -5),
            RemovedLinesDocumentId = Int(pos?.GetValue("DOC_LINHAS_REMOVIDAS"), -101),
            ConsultationPrinter = Text(pos?.GetValue("PRINT4")),
            Scale = ReadScale(scale),
            Scanner = ReadScanner(scanner),
            LineDisplay = ReadLineDisplay(lineDisplay),
            PaymentTerminal = ReadPaymentTerminal(payment),
            OnlineOrdering = ReadOnlineOrdering(onlineOrdering),
            Printing = ReadPrinting(printing, pos, erpPaths)
        };
        // Only the unit id of the fiscal lookup is kept; a failed ODBC query or no matching row
        // leaves FiscalUnitId at 0.
        var fiscal = ReadFiscalIdentity();
        settings.FiscalUnitId = fiscal.UnitId;
        // Command slots 1 to 4 map to value suffixes 0 to 3, so slot 1 reads PRINT0, PRINTFile0
        // and PRINTFileFiltro0. Suffix 4 holds the consultation printer and report, which are read
        // separately.
        for (int slot = 1; slot <= 4; slot++)
            settings.Commands.Add(new CommandPrintSetting
            {
                Slot = slot,
                Printer = Text(pos?.GetValue($"PRINT{slot - 1}")),
                ReportFile = Text(pos?.GetValue($"PRINTFile{slot - 1}")),
                Filter = Text(pos?.GetValue($"PRINTFileFiltro{slot - 1}"))
            });
        // Unlike ReadFiscalIdentity, database errors here are not caught, so an unreachable
        // database makes the whole Read throw.
        settings.Documents = ReadDocuments();
        return settings;
    }

    /// <summary>
    /// The POS key is written inside its own using block, so it is closed before SavePrinting opens
    /// the same key again. Registry writes finish before SaveDocuments, so a database failure
    /// leaves the registry already updated.
    /// </summary>
    public void Save(ErpPosSettings settings)
    {
        using (var pos = Registry.CurrentUser.CreateSubKey(AppRoot + "\\POS", true)!)
        {
            pos.SetValue("DOCUMENTO", settings.SalesDocumentId.ToString());
            pos.SetValue("DOCDEVOLUCAO", settings.ReturnDocumentId.ToString());
            pos.SetValue("DOCRECIBO", settings.ReceiptDocumentId.ToString());
            pos.SetValue("DOC_LINHAS_REMOVIDAS", settings.RemovedLinesDocumentId.ToString());
            // RegistryKey.SetValue rejects null, so null strings are written as empty; Read later
            // returns them as empty strings.
            pos.SetValue("PRINT4", settings.ConsultationPrinter ?? string.Empty);
            foreach (var setting in settings.Commands)
            {
                // Mirrors Read: slot n is stored under suffix n-1.
                int index = setting.Slot - 1;
                pos.SetValue($"PRINT{index}", setting.Printer ?? string.Empty);
                pos.SetValue($"PRINTFile{index}", setting.ReportFile ?? string.Empty);
                pos.SetValue($"PRINTFileFiltro{index}", setting.Filter ?? string.Empty);
            }
        }
        SaveScale(settings.Scale);
        SaveScanner(settings.Scanner);
        SaveLineDisplay(settings.LineDisplay);
        SavePaymentTerminal(settings.PaymentTerminal);
        SaveOnlineOrdering(settings.OnlineOrdering);
        SavePrinting(settings.Printing);
        SaveDocuments(settings.Documents);
    }

    /// <summary>
    /// Blank URLs fall back to built-in defaults through Default. PollSeconds is clamped to 5..300,
    /// so a stored 2 reads as 5 and 900 reads as 300. Enabled defaults to on when missing.
    /// </summary>
    private static OnlineOrderingSetting ReadOnlineOrdering(RegistryKey? key) => new()
    {
        Enabled = Int(key?.GetValue("Enabled"), 1) != 0,
        ApiBaseUrl = Default(Text(key?.GetValue("ApiBaseUrl")), "https://orders.example/api/v1/"),
        MenuBaseUrl = Default(Text(key?.GetValue("MenuBaseUrl")), "https://orders.example/menu/"),
        EmployeeMenuBaseUrl = Default(Text(key?.GetValue("EmployeeMenuBaseUrl")), "https://orders.example/pos-mini/"),
        ApiKey = Text(key?.GetValue("ApiKey")),
        PollSeconds = Math.Clamp(Int(key?.GetValue("PollSeconds"), 20), 5, 300),
        ExchangeDirectory = Text(key?.GetValue("ExchangeDirectory")),
        DeviceId = Text(key?.GetValue("DeviceId"))
    };

    /// <summary>
    /// PollSeconds is clamped again before writing so the stored value matches what
    /// ReadOnlineOrdering returns. Empty URLs are written as empty and become defaults only on the
    /// next read.
    /// </summary>
    private void SaveOnlineOrdering(OnlineOrderingSetting setting)
    {
        using var key = Registry.CurrentUser.CreateSubKey(AppRoot + "\\POS_ONLINE", true)!;
        key.SetValue("Enabled", setting.Enabled ? "1" : "0");
        key.SetValue("ApiBaseUrl", setting.ApiBaseUrl ?? string.Empty);
        key.SetValue("MenuBaseUrl", setting.MenuBaseUrl ?? string.Empty);
        key.SetValue("EmployeeMenuBaseUrl", setting.EmployeeMenuBaseUrl ?? string.Empty);
        key.SetValue("ApiKey", setting.ApiKey ?? string.Empty);
        key.SetValue("PollSeconds", Math.Clamp(setting.PollSeconds, 5, 300).ToString());
        key.SetValue("ExchangeDirectory", setting.ExchangeDirectory ?? string.Empty);
        key.SetValue("DeviceId", setting.DeviceId ?? string.Empty);
    }

    /// <summary>
    /// Public entry points for just the online ordering key; they share the private read and write
    /// code that Read and Save use.
    /// </summary>
    public void SaveOnlineOrderingSetting(OnlineOrderingSetting setting) => SaveOnlineOrdering(setting);

    public OnlineOrderingSetting ReadOnlineOrderingSetting()
    {
        using var key = Registry.CurrentUser.OpenSubKey(AppRoot + "\\POS_ONLINE");
        return ReadOnlineOrdering(key);
    }

    /// <summary>
    /// Format is parsed case-insensitively and falls back to Text. TextColumns is derived from the
    /// stored paper width instead of the stored TextColumns value, so the two cannot disagree: 72
    /// gives 39 columns, and an unsupported 100 is normalized to 80 and gives 42. The reports
    /// directory comes from PATHS and the consultation report from POS suffix 4, so all three keys
    /// are needed. The logo is off when missing.
    /// </summary>
    private static PosPrintSettings ReadPrinting(RegistryKey? key, RegistryKey? pos, RegistryKey? paths) => new()
    {
        Format = Enum.TryParse<PosPrintFormat>(Text(key?.GetValue("Format")), true, out var format) ? format : PosPrintFormat.Text,
        TextPaperWidthMillimeters = NormalizePaperWidth(Int(key?.GetValue("TextPaperWidthMillimeters"), 80)),
        TextColumns = ColumnsForPaperWidth(Int(key?.GetValue("TextPaperWidthMillimeters"), 80)),
        KeepTextFiles = Int(key?.GetValue("KeepTextFiles"), 1) != 0,
        FallbackToText = Int(key?.GetValue("FallbackToText"), 1) != 0,
        TextOutputDirectory = Text(key?.GetValue("TextOutputDirectory")),
        ReportsDirectory = Text(paths?.GetValue("RPT")),
        ConsultationReportFile = Text(pos?.GetValue("PRINTFile4")),
        ConsultationFilter = Text(pos?.GetValue("PRINTFileFiltro4")),
        ShiftReportFile = Text(key?.GetValue("ShiftReportFile")),
        CurrentAccountReportFile = Text(key?.GetValue("CurrentAccountReportFile")),
        SalesTicketLayoutJson = Text(key?.GetValue("SalesTicketLayoutJson")),
        LogoEnabled = Int(key?.GetValue("LogoEnabled"), 0) != 0,
        LogoFilePath = Text(key?.GetValue("LogoFilePath"))
    };

    /// <summary>
    /// The setting is split across two keys: most values go to POS_PRINTING, while the consultation
    /// report and filter go to POS under suffix 4, where ReadPrinting expects them. The first key
    /// is disposed by its using block before the POS key opens.
    /// </summary>
    public void SavePrinting(PosPrintSettings setting)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(AppRoot + "\\POS_PRINTING", true)!)
        {
            key.SetValue("Format", setting.Format.ToString());
            // Width and columns are both normalized here, so an unsupported width is stored as 80
            // with 42 columns.
            key.SetValue("TextPaperWidthMillimeters", NormalizePaperWidth(setting.TextPaperWidthMillimeters).ToString());
            key.SetValue("TextColumns", ColumnsForPaperWidth(setting.TextPaperWidthMillimeters).ToString());
            key.SetValue("KeepTextFiles", setting.KeepTextFiles ? "1" : "0");
            key.SetValue("FallbackToText", setting.FallbackToText ? "1" : "0");
            key.SetValue("TextOutputDirectory", setting.TextOutputDirectory ?? string.Empty);
            key.SetValue("ShiftReportFile", setting.ShiftReportFile ?? string.Empty);
            key.SetValue("CurrentAccountReportFile", setting.CurrentAccountReportFile ?? string.Empty);
            key.SetValue("SalesTicketLayoutJson", setting.SalesTicketLayoutJson ?? string.Empty);
            key.SetValue("LogoEnabled", setting.LogoEnabled ? "1" : "0");
            key.SetValue("LogoFilePath", setting.LogoFilePath ?? string.Empty);
        }
        using var pos = Registry.CurrentUser.CreateSubKey(AppRoot + "\\POS", true)!;
        pos.SetValue("PRINTFile4", setting.ConsultationReportFile ?? string.Empty);
        pos.SetValue("PRINTFileFiltro4", setting.ConsultationFilter ?? string.Empty);
    }

    /// <summary>
    /// Normalizes first, so 78, 80 and any unsupported width share 42 columns; only 52 and 72 give
    /// fewer.
    /// </summary>
    public static int ColumnsForPaperWidth(int millimeters) => NormalizePaperWidth(millimeters) switch
    {
        52 => 28,
        72 => 39,
        _ => 42
    };

    /// <summary>
    /// Only four widths are kept; anything else, such as 58 or a negative number, becomes 80.
    /// </summary>
    private static int NormalizePaperWidth(int millimeters) => millimeters switch
    {
        52 => 52,
        72 => 72,
        78 => 78,
        _ => 80
    };

    /// <summary>
    /// Opens the port for one exchange: it optionally sends a request, reads one line and extracts
    /// a number from it. Throws InvalidOperationException when no port is set, when nothing arrives
    /// in time, or when the reply has no number. Errors from opening the port propagate unchanged.
    /// </summary>
    public decimal ReadScaleWeight(ScaleSerialSetting settings)
    {
        if (string.IsNullOrWhiteSpace(settings.PortName)) throw new InvalidOperationException("Seleccione a porta COM da balança.");
        // The timeout is clamped to 200..10000 ms and serves both as the per-character read
        // timeout and, below, as the total time allowed for the reply.
        using var port = new SerialPort(settings.PortName, settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits)
        {
            ReadTimeout = Math.Clamp(settings.TimeoutMilliseconds, 200, 10_000),
            WriteTimeout = Math.Clamp(settings.TimeoutMilliseconds, 200, 10_000),
            NewLine = "\r\n"
        };
        port.Open();
        // Request commands are stored with escaped line endings, so the two-character sequences
        // backslash-r and backslash-n are replaced by real CR and LF before sending.
        if (!string.IsNullOrEmpty(settings.RequestCommand)) port.Write(settings.RequestCommand.Replace("\\r", "\r").Replace("\\n", "\n"));
        var text = new StringBuilder();
        var started = DateTime.UtcNow;
        // The deadline limits the total wait even when characters keep arriving without a line
        // end; ReadChar can also block up to ReadTimeout, and its TimeoutException ends the loop.
        while (DateTime.UtcNow < started.AddMilliseconds(port.ReadTimeout))
        {
            try
            {
                char value = (char)port.ReadChar();
                // Line breaks before any data are skipped, so a reply that starts with CR LF is
                // not taken as empty; the first break after data ends the line.
                if (value is '\r' or '\n' && text.Length > 0) break;
                if (value is not ('\r' or '\n')) text.Append(value);
            }
            catch (TimeoutException) { break; }
        }
        string raw = text.ToString().Trim();
        if (raw.Length == 0) throw new InvalidOperationException("A balança não respondeu dentro do tempo configurado.");
        // Protocol-specific words and units are blanked out first, and the regex then takes the
        // first signed number, accepting a point or comma as decimal separator. Example: the
        // Toledo reply ST,GS,+001.250kg normalizes to blanks, commas and +001.250, which parses as
        // 1.250.
        string normalized = NormalizeScaleResponse(raw, settings.Protocol);
        var match = Regex.Match(normalized, @"[-+]?\d+(?:[\.,]\d+)?");
        if (!match.Success || !decimal.TryParse(match.Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal weight))
            throw new InvalidOperationException("A resposta da balança não contém um peso válido: " + raw);
        // The gram check runs on the original reply: a digit followed by G and no further letter
        // means grams, so 1250 g becomes 1.25. In 1.25 KG the K sits between digit and G, so no
        // division happens.
        string upper = raw.ToUpperInvariant();
        if (Regex.IsMatch(upper, @"\d\s*G(?![A-Z])")) weight /= 1000m;
        // Rounded to three decimals, with midpoints away from zero.
        return Math.Round(weight, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Each listed token is replaced, case-insensitively, by a space rather than nothing, so digits
    /// on either side of a token cannot merge into one number ("12kg34" gives "12 34"). A protocol
    /// without a branch leaves the reply unchanged. The single letters in the Dibal and Datecs
    /// patterns remove that letter anywhere in the reply.
    /// </summary>
    internal static string NormalizeScaleResponse(string raw, ScaleSerialProtocol protocol) => protocol switch
    {
        ScaleSerialProtocol.Toledo => Regex.Replace(raw, @"(?i)(ST|US|GS|NT|kg|g)", " "),
        ScaleSerialProtocol.Filizola => Regex.Replace(raw, @"(?i)(PESO|LIQ|BRU|kg|g)", " "),
        ScaleSerialProtocol.Dibal => Regex.Replace(raw, @"(?i)(S|W|kg|g)", " "),
        ScaleSerialProtocol.Datecs => Regex.Replace(raw, @"(?i)(W|NET|kg|g)", " "),
        _ => raw
    };

    /// <summary>
    /// Reads every document type ordered by TIPO over a read-only connection. Through Value, DBNull
    /// columns become null, so text fields come out empty, a missing ID becomes 0, and missing
    /// copies become 1. Copies is raised to at least 1 even when stored as 0 or negative.
    /// </summary>
    private List<ErpDocumentPrintSetting> ReadDocuments()
    {
        using var connection = OpenConnection(true);
        using var command = new OdbcCommand("SELECT ID,TIPO,DESCRICAO,IMPRESSORA,FicheiroPOS,NrCOPIAS,Visualizar,SAFTSourceDocuments FROM FACTURAS_TIPO ORDER BY TIPO", connection) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader();
        var documents = new List<ErpDocumentPrintSetting>();
        while (reader.Read())
            documents.Add(new ErpDocumentPrintSetting
            {
                Id = Convert.ToInt32(Value(reader, "ID") ?? 0),
                Type = Convert.ToString(Value(reader, "TIPO"))?.Trim() ?? string.Empty,
                Description = Convert.ToString(Value(reader, "DESCRICAO"))?.Trim() ?? string.Empty,
                Printer = Convert.ToString(Value(reader, "IMPRESSORA"))?.Trim() ?? string.Empty,
                ReportFile = Convert.ToString(Value(reader, "FicheiroPOS"))?.Trim() ?? string.Empty,
                Copies = Math.Max(1, Convert.ToInt32(Value(reader, "NrCOPIAS") ?? 1)),
                Preview = Bool(Value(reader, "Visualizar")),
                SaftSourceDocument = Convert.ToString(Value(reader, "SAFTSourceDocuments"))?.Trim() ?? string.Empty
            });
        return documents;
    }

    /// <summary>
    /// Looks up the sub-unit whose ID equals the configured warehouse id and returns its parent
    /// unit's NIF and id. The LEFT JOIN keeps the row when no unit matches, which gives an empty
    /// NIF. No row, or any OdbcException, gives an empty tax id and 0.
    /// </summary>
    private (string TaxId, int UnitId) ReadFiscalIdentity()
    {
        try
        {
            using var connection = OpenConnection(true);
            using var command = new OdbcCommand("""
                SELECT TOP 1 U.NIF, S.UNIDADE_ID
                FROM SUB_UNIDADES AS S LEFT JOIN UNIDADES AS U ON U.ID=S.UNIDADE_ID
                WHERE S.ID=?
                """, connection) { CommandTimeout = 15 };
            Add(command, OdbcType.Int, _configuration.WarehouseId);
            using var reader = command.ExecuteReader();
            return reader.Read()
                ? (Convert.ToString(Value(reader, "NIF"))?.Trim() ?? string.Empty, Convert.ToInt32(Value(reader, "UNIDADE_ID") ?? 0))
                : (string.Empty, 0);
        }
        catch (OdbcException) { return (string.Empty, 0); }
    }

    /// <summary>
    /// Opens a writable connection and runs one UPDATE per document inside a single transaction.
    /// Commit is reached only when every update succeeded. Only printer, report file, copies and
    /// preview are written; type, description and the SAF-T source document column stay as they
    /// are. Rows are matched by ID, so a document whose ID matches no row changes nothing.
    /// </summary>
    private void SaveDocuments(IEnumerable<ErpDocumentPrintSetting> documents)
    {
        using var connection = OpenConnection(false);
        using var transaction = connection.BeginTransaction();
        foreach (var document in documents)
        {
            using var command = new OdbcCommand("UPDATE FACTURAS_TIPO SET IMPRESSORA=?,FicheiroPOS=?,NrCOPIAS=?,Visualizar=? WHERE ID=?", connection, transaction);
            // Parameters are positional question marks, so the Add calls must follow the
            // placeholder order in the SQL, with ID last for the WHERE clause.
            Add(command, OdbcType.VarChar, document.Printer, 255);
            Add(command, OdbcType.VarChar, document.ReportFile, 255);
            Add(command, OdbcType.Int, Math.Max(1, document.Copies));
            Add(command, OdbcType.Bit, document.Preview);
            Add(command, OdbcType.Int, document.Id);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Serial parameters are packed into one comma-separated Settings string in the order baud,
    /// parity, data bits, stop bits; 19200,E,7,2 gives 19200 baud, even parity, 7 data bits and two
    /// stop bits. A missing string splits into one empty entry, so the values fall back to 9600
    /// baud, no parity, 8 data bits and one stop bit. Baud and data bits are not clamped here.
    /// </summary>
    private static ScaleSerialSetting ReadScale(RegistryKey? key)
    {
        string[] settings = Text(key?.GetValue("Settings")).Split(',').Select(entry => entry.Trim()).ToArray();
        return new ScaleSerialSetting
        {
            Enabled = Int(key?.GetValue("ENABLED"), 0) != 0,
            PortName = Text(key?.GetValue("NOME")),
            BaudRate = settings.Length > 0 && int.TryParse(settings[0], out int baud) ? baud : 9600,
            Parity = settings.Length > 1 ? ParseParity(settings[1]) : Parity.None,
            DataBits = settings.Length > 2 && int.TryParse(settings[2], out int bits) ? bits : 8,
            StopBits = settings.Length > 3 && settings[3] == "2" ? StopBits.Two : StopBits.One,
            RequestCommand = Text(key?.GetValue("RequestCommand")),
            TimeoutMilliseconds = Math.Clamp(Int(key?.GetValue("TimeoutMs"), 1500), 200, 10000),
            Protocol = Enum.TryParse<ScaleSerialProtocol>(Text(key?.GetValue("Protocol")), true, out var protocol) ? protocol : ScaleSerialProtocol.Standard
        };
    }

    /// <summary>
    /// Writes the same packed Settings form that ReadScale parses, with a one-letter parity code.
    /// OPOS is always stored as 0, and the timeout is written unclamped and clamped on the next
    /// read.
    /// </summary>
    private void SaveScale(ScaleSerialSetting scale)
    {
        using var key = Registry.CurrentUser.CreateSubKey(AppRoot + "\\BALANCA", true)!;
        key.SetValue("ENABLED", scale.Enabled ? "1" : "0");
        key.SetValue("OPOS", "0");
        key.SetValue("NOME", scale.PortName ?? string.Empty);
        key.SetValue("Settings", $"{scale.BaudRate},{ParityCode(scale.Parity)},{scale.DataBits},{(scale.StopBits == StopBits.Two ? 2 : 1)}");
        key.SetValue("RequestCommand", scale.RequestCommand ?? string.Empty);
        key.SetValue("TimeoutMs", scale.TimeoutMilliseconds.ToString());
        key.SetValue("Protocol", scale.Protocol.ToString());
    }

    /// <summary>
    /// Every numeric value is clamped into a range, so a stored data-bits value of 9 reads as 8. A
    /// missing or empty terminator defaults to the two-character escape backslash-r, not an actual
    /// carriage return.
    /// </summary>
    private static ScannerSerialSetting ReadScanner(RegistryKey? key) => new()
    {
        Enabled = Int(key?.GetValue("Enabled"), 0) != 0,
        PortName = Text(key?.GetValue("PortName")),
        BaudRate = Math.Clamp(Int(key?.GetValue("BaudRate"), 9600), 300, 921600),
        Parity = ParseParity(Text(key?.GetValue("Parity"))),
        DataBits = Math.Clamp(Int(key?.GetValue("DataBits"), 8), 5, 8),
        StopBits = Text(key?.GetValue("StopBits")) == "2" ? StopBits.Two : StopBits.One,
        Handshake = Enum.TryParse<Handshake>(Text(key?.GetValue("Handshake")), true, out var handshake) ? handshake : Handshake.None,
        Terminator = Text(key?.GetValue("Terminator")) is { Length: > 0 } terminator ? terminator : "\\r",
        PrefixToRemove = Text(key?.GetValue("PrefixToRemove")),
        MinimumLength = Math.Clamp(Int(key?.GetValue("MinimumLength"), 3), 1, 128),
        MaximumLength = Math.Clamp(Int(key?.GetValue("MaximumLength"), 128), 1, 4096)
    };

    /// <summary>
    /// Applies the same clamps as ReadScanner before writing, so the numeric values read back
    /// exactly as stored.
    /// </summary>
    private void SaveScanner(ScannerSerialSetting setting)
    {
        using var key = Registry.CurrentUser.CreateSubKey(AppRoot + "\\BARCODE_SCANNER", true)!;
        key.SetValue("Enabled", setting.Enabled ? "1" : "0");
        key.SetValue("PortName", setting.PortName ?? string.Empty);
        key.SetValue("BaudRate", Math.Clamp(setting.BaudRate, 300, 921600).ToString());
        key.SetValue("Parity", ParityCode(setting.Parity));
        key.SetValue("DataBits", Math.Clamp(setting.DataBits, 5, 8).ToString());
        key.SetValue("StopBits", setting.StopBits == StopBits.Two ? "2" : "1");
        key.SetValue("Handshake", setting.Handshake.ToString());
        key.SetValue("Terminator", string.IsNullOrEmpty(setting.Terminator) ? "\\r" : setting.Terminator);
        key.SetValue("PrefixToRemove", setting.PrefixToRemove ?? string.Empty);
        key.SetValue("MinimumLength", Math.Clamp(setting.MinimumLength, 1, 128).ToString());
        key.SetValue("MaximumLength", Math.Clamp(setting.MaximumLength, 1, 4096).ToString());
    }

    /// <summary>
    /// Same serial fields as the scanner plus display geometry: columns are clamped to 8..80, rows
    /// to 1..4 and timeout to 200..10000 ms. Unknown protocol or encoding names fall back to the
    /// defaults shown.
    /// </summary>
    private static SerialLineDisplaySetting ReadLineDisplay(RegistryKey? key) => new()
    {
        Enabled = Int(key?.GetValue("ENABLED"), 0) != 0,
        PortName = Text(key?.GetValue("PortName")),
        BaudRate = Math.Clamp(Int(key?.GetValue("BaudRate"), 9600), 300, 921600),
        Parity = ParseParity(Text(key?.GetValue("Parity"))),
        DataBits = Math.Clamp(Int(key?.GetValue("DataBits"), 8), 5, 8),
        StopBits = Text(key?.GetValue("StopBits")) == "2" ? StopBits.Two : StopBits.One,
        Handshake = Enum.TryParse<Handshake>(Text(key?.GetValue("Handshake")), true, out var handshake) ? handshake : Handshake.None,
        Columns = Math.Clamp(Int(key?.GetValue("Columns"), 20), 8, 80),
        Rows = Math.Clamp(Int(key?.GetValue("Rows"), 2), 1, 4),
        TimeoutMilliseconds = Math.Clamp(Int(key?.GetValue("TimeoutMs"), 1500), 200, 10000),
        Protocol = Enum.TryParse<LineDisplayProtocol>(Text(key?.GetValue("Protocol")), true, out var protocol) ? protocol : LineDisplayProtocol.PosD111,
        Encoding = Enum.TryParse<LineDisplayEncoding>(Text(key?.GetValue("Encoding")), true, out var encoding) ? encoding : LineDisplayEncoding.Epson
    };

    /// <summary>
    /// Values are written as given without clamping, so the limits apply only when ReadLineDisplay
    /// reads them back: 120 columns is stored but reads as 80.
    /// </summary>
    private void SaveLineDisplay(SerialLineDisplaySetting setting)
    {
        using var key = Registry.CurrentUser.CreateSubKey(AppRoot + "\\LINE_DISPLAY", true)!;
        key.SetValue("ENABLED", setting.Enabled ? "1" : "0");
        key.SetValue("PortName", setting.PortName ?? string.Empty);
        key.SetValue("BaudRate", setting.BaudRate.ToString());
        key.SetValue("Parity", ParityCode(setting.Parity));
        key.SetValue("DataBits", setting.DataBits.ToString());
        key.SetValue("StopBits", setting.StopBits == StopBits.Two ? "2" : "1");
        key.SetValue("Handshake", setting.Handshake.ToString());
        key.SetValue("Columns", setting.Columns.ToString());
        key.SetValue("Rows", setting.Rows.ToString());
        key.SetValue("TimeoutMs", setting.TimeoutMilliseconds.ToString());
        key.SetValue("Protocol", setting.Protocol.ToString());
        key.SetValue("Encoding", setting.Encoding.ToString());
    }

    /// <summary>
    /// Text values fall back to defaults only when missing or blank after trimming. Timeout is
    /// clamped to 10..600 seconds and the poll interval to 250..10000 ms.
    /// </summary>
    private static PaymentTerminalSetting ReadPaymentTerminal(RegistryKey? key) => new()
    {
        Enabled = Int(key?.GetValue("ENABLED"), 0) != 0,
        Provider = Text(key?.GetValue("Provider")) is { Length: > 0 } provider ? provider : "Ingenico ECR",
        BaseUrl = Text(key?.GetValue("BaseUrl")),
        ApiKey = Text(key?.GetValue("ApiKey")),
        TerminalId = Text(key?.GetValue("TerminalId")),
        SalePath = Text(key?.GetValue("SalePath")) is { Length: > 0 } salePath ? salePath : "/api/payments",
        StatusPath = Text(key?.GetValue("StatusPath")) is { Length: > 0 } statusPath ? statusPath : "/api/payments/{id}",
        CancelPath = Text(key?.GetValue("CancelPath")) is { Length: > 0 } cancelPath ? cancelPath : "/api/payments/{id}/cancel",
        HealthPath = Text(key?.GetValue("HealthPath")) is { Length: > 0 } healthPath ? healthPath : "/health",
        TimeoutSeconds = Math.Clamp(Int(key?.GetValue("TimeoutSeconds"), 120), 10, 600),
        PollIntervalMilliseconds = Math.Clamp(Int(key?.GetValue("PollIntervalMs"), 1000), 250, 10000),
        PaymentLedgerCodes = Text(key?.GetValue("PaymentLedgerCodes")) is { Length: > 0 } paymentLedgerCodes ? paymentLedgerCodes : "MB"
    };

    /// <summary>
    /// Because ?? is used, only null gets a default; an empty string is stored as empty and becomes
    /// the default only when ReadPaymentTerminal runs next.
    /// </summary>
    private void SavePaymentTerminal(PaymentTerminalSetting setting)
    {
        using var key = Registry.CurrentUser.CreateSubKey(AppRoot + "\\PAYMENT_TERMINAL", true)!;
        key.SetValue("ENABLED", setting.Enabled ? "1" : "0");
        key.SetValue("Provider", setting.Provider ?? "Ingenico ECR");
        key.SetValue("BaseUrl", setting.BaseUrl ?? string.Empty);
        key.SetValue("ApiKey", setting.ApiKey ?? string.Empty);
        key.SetValue("TerminalId", setting.TerminalId ?? string.Empty);
        key.SetValue("SalePath", setting.SalePath ?? "/api/payments");
        key.SetValue("StatusPath", setting.StatusPath ?? "/api/payments/{id}");
        key.SetValue("CancelPath", setting.CancelPath ?? "/api/payments/{id}/cancel");
        key.SetValue("HealthPath", setting.HealthPath ?? "/health");
        key.SetValue("PaymentLedgerCodes", setting.PaymentLedgerCodes ?? "MB");
        key.SetValue("TimeoutSeconds", Math.Clamp(setting.TimeoutSeconds, 10, 600).ToString());
        key.SetValue("PollIntervalMs", Math.Clamp(setting.PollIntervalMilliseconds, 250, 10000).ToString());
    }

    /// <summary>
    /// Reads ask for a read-only connection, and only SaveDocuments asks for a writable one.
    /// </summary>
    private OdbcConnection OpenConnection(bool readOnly) => AccessOdbcConnectionFactory.Open(_configuration, readOnly);
    /// <summary>
    /// Adds a positional parameter; the size is set only when positive, and null becomes DBNull so
    /// the database receives SQL NULL.
    /// </summary>
    private static void Add(OdbcCommand command, OdbcType type, object? value, int size = 0)
    {
        var p = command.Parameters.Add("?", type);
        if (size > 0) p.Size = size;
        p.Value = value ?? DBNull.Value;
    }
    /// <summary>
    /// Maps DBNull to null so callers can use ?? for defaults.
    /// </summary>
    private static object? Value(OdbcDataReader reader, string name) => reader[name] is DBNull ? null : reader[name];
    /// <summary>
    /// Converts any value to trimmed text, with null giving an empty string, so registry values and
    /// columns can be compared against empty directly.
    /// </summary>
    private static string Text(object? value) => Convert.ToString(value)?.Trim() ?? string.Empty;
    private static string Default(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
    /// <summary>
    /// Parses the trimmed text and falls back when it is empty or not an integer: Int(" 12 ", 5)
    /// gives 12, while Int("abc", 5) and Int(null, 5) give 5.
    /// </summary>
    private static int Int(object? value, int fallback = 0) => int.TryParse(Text(value), out int result) ? result : fallback;
    /// <summary>
    /// A real bool passes through; otherwise a nonzero number such as 1 or -1 is true, and null or
    /// non-numeric text is false.
    /// </summary>
    private static bool Bool(object? value) => value is bool flag ? flag : Int(value) != 0;
    /// <summary>
    /// Only exact one-letter codes are recognised after trimming and upper-casing, so e, O or s
    /// work, but Even or an empty string gives None.
    /// </summary>
    private static Parity ParseParity(string value) => value.Trim().ToUpperInvariant() switch
    {
        "E" => Parity.Even,
        "O" => Parity.Odd,
        "M" => Parity.Mark,
        "S" => Parity.Space,
        _ => Parity.None
    };
    /// <summary>
    /// Inverse of ParseParity; None and any other value are written as N, which ParseParity reads
    /// back as None.
    /// </summary>
    private static string ParityCode(Parity value) => value switch
    {
        Parity.Even => "E",
        Parity.Odd => "O",
        Parity.Mark => "M",
        Parity.Space => "S",
        _ => "N"
    };
}
