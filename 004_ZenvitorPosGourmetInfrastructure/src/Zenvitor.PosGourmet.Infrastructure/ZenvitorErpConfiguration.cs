/*
 * Reads a company's settings from the per-user registry keys the ERP writes and maps them onto
 * ZenvitorErpConfiguration. It also reads the company the POS chose, which is kept in a JSON file.
 * A company is loaded through LoadConfigured with that saved choice, through LoadActive (the ERP's
 * current company, else the lowest-numbered configured one), or through Load with an explicit id.
 * ReadConfiguredCompanies lists only companies that have a database path, the same condition Load
 * enforces. Text, Int and Ids turn missing keys or values into empty strings, fallbacks or empty
 * sets, so only a positive id and the database path are mandatory.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ZenvitorErpCompany(int Id, string Name)
{
    /// <summary>
    /// A blank name shows the id alone, as "Empresa 7"; otherwise the id follows the name in
    /// parentheses.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"Empresa {Id}" : $"{Name} ({Id})";
}

/// <summary>
/// Configuração de uma empresa do Zenvitor ERP. O ERP guarda-a com SaveSetting do VB6 em
/// HKCU\Software\VB and VBA Program Settings\ZenvitorERP - {empresa}\{secção}; a empresa activa do ERP
/// fica em ZenvitorERP\CONFIG\EMPRESA. O POS guarda à parte a empresa que escolheu (PosCompanyConfigurationPath).
/// </summary>
public sealed class ZenvitorErpConfiguration
{
    private const string SettingsRoot = "Software\\VB and VBA Program Settings";
    private const string CompanyKeyPrefix = "ZenvitorERP - ";

    public int CompanyId { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DatabasePath { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// These defaults match the fallbacks Load uses when the POS subkey lacks the value.
    /// </summary>
    public int WarehouseId { get; set; } = 1;
    public int ProductLimit { get; set; } = 5000;
    public string ProductImagesDirectory { get; set; } = string.Empty;
    public string ProductImageExtension { get; set; } = ".jpg";
    /// <summary>
    /// Filled by Ids; an empty set means the value was absent or held no usable number.
    /// </summary>
    public HashSet<int> IncludedFamilies { get; set; } = new();
    public HashSet<int> ExcludedFamilies { get; set; } = new();
    public HashSet<int> IncludedSubFamilies { get; set; } = new();
    public HashSet<int> ExcludedSubFamilies { get; set; } = new();
    public List<int> SalesDocumentTypeIds { get; set; } = new();
    public bool HideProductsWithoutStock { get; set; }
    public bool HotelManagementEnabled { get; set; }
    public int DefaultProductTypeId { get; set; }
    public int DefaultProductCategoryId { get; set; }
    public int CreditNoteDocumentTypeId { get; set; }
    public int CashRefundDocumentTypeId { get; set; }
    public int ReceiptDocumentTypeId { get; set; }

    /// <summary>Ficheiro com a chave privada de assinatura fiscal da empresa (XML RSAKeyValue).</summary>
    public string FiscalSigningKeyPath { get; set; } = string.Empty;

    /// <summary>Ficheiro onde o POS guarda a empresa escolhida neste posto.</summary>
    public static string PosCompanyConfigurationPath
    {
        get
        {
            // When set, the environment variable replaces the local application data folder; it is
            // trimmed, its environment references are expanded and it is made absolute. The file
            // name is the same either way.
            var configured = Environment.GetEnvironmentVariable("ZENVITOR_POS_SETTINGS_ROOT");
            var root = string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "POS Gourmet CSharp", "config")
                : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured.Trim()));
            return Path.Combine(root, "pos-company.json");
        }
    }

    public static ZenvitorErpCompany? ReadPosCompanyConfiguration()
    {
        var path = PosCompanyConfigurationPath;
        // A missing file means no choice yet and returns null. A JSON null or an id of zero or
        // less throws InvalidDataException, and so does unparsable JSON, whose message includes
        // the path.
        if (!File.Exists(path)) return null;
        try
        {
            var company = JsonSerializer.Deserialize<ZenvitorErpCompany>(File.ReadAllText(path));
            return company is { Id: > 0 } ? company : throw new InvalidDataException("A empresa configurada no POS não é válida.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("A configuração da empresa do POS está danificada: " + path, exception);
        }
    }

    /// <summary>Empresa aberta por último no Zenvitor ERP neste utilizador do Windows.</summary>
    public static ZenvitorErpConfiguration LoadActive()
    {
        using var key = Registry.CurrentUser.OpenSubKey(SettingsRoot + "\\ZenvitorERP\\CONFIG");
        // The ERP's active company is used when EMPRESA parses as a positive integer. The name is
        // passed empty, so Load reads NOME.
        if (int.TryParse(Convert.ToString(key?.GetValue("EMPRESA"))?.Trim(), out var companyId) && companyId > 0)
            return Load(companyId, string.Empty);
        // Otherwise the first configured company is taken, which is the lowest id because the list
        // is sorted; with none, this throws.
        var first = ReadConfiguredCompanies().FirstOrDefault()
            ?? throw new InvalidOperationException("Não existe nenhuma empresa do Zenvitor ERP configurada neste posto.");
        return Load(first.Id, first.Name);
    }

    public static ZenvitorErpConfiguration LoadConfigured(ZenvitorErpCompany company)
        => Load(company.Id, company.Name);

    public static IReadOnlyList<ZenvitorErpCompany> ReadConfiguredCompanies()
    {
        using var root = Registry.CurrentUser.OpenSubKey(SettingsRoot);
        if (root is null) return Array.Empty<ZenvitorErpCompany>();
        var companies = new List<ZenvitorErpCompany>();
        foreach (var name in root.GetSubKeyNames())
        {
            // Only subkeys named with the prefix, in any case, followed by a positive integer
            // count: "ZenvitorERP - 12" gives id 12, while "ZenvitorERP" itself does not match.
            if (!name.StartsWith(CompanyKeyPrefix, StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(name.Substring(CompanyKeyPrefix.Length).Trim(), out var id) || id <= 0)
                continue;
            using var paths = root.OpenSubKey(name + "\\PATHS");
            // Companies without a database path are skipped, so any listed company passes Load's
            // database check.
            if (string.IsNullOrWhiteSpace(Convert.ToString(paths?.GetValue("BD")))) continue;
            using var config = root.OpenSubKey(name + "\\CONFIG");
            companies.Add(new ZenvitorErpCompany(id, Convert.ToString(config?.GetValue("NOME"))?.Trim() ?? string.Empty));
        }
        return companies.OrderBy(x => x.Id).ToList();
    }

    public static ZenvitorErpConfiguration Load(int companyId, string companyName)
    {
        // A non-positive id is rejected before any registry access.
        if (companyId <= 0) throw new ArgumentOutOfRangeException(nameof(companyId), "Seleccione uma empresa do Zenvitor ERP.");
        var appRoot = $"{SettingsRoot}\\{CompanyKeyPrefix}{companyId}";
        // Any of the three subkeys may be absent; the helpers accept a null key and yield their
        // defaults.
        using var paths = Registry.CurrentUser.OpenSubKey(appRoot + "\\PATHS");
        using var config = Registry.CurrentUser.OpenSubKey(appRoot + "\\CONFIG");
        using var pos = Registry.CurrentUser.OpenSubKey(appRoot + "\\POS");
        var databasePath = Text(paths, "BD");
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new InvalidOperationException($"A empresa {companyId} não tem base de dados configurada no Zenvitor ERP.");
        // A non-blank name from the caller takes precedence over the registry NOME value.
        var name = string.IsNullOrWhiteSpace(companyName) ? Text(config, "NOME") : companyName.Trim();
        return new ZenvitorErpConfiguration
        {
            CompanyId = companyId,
            CompanyName = name,
            DisplayName = new ZenvitorErpCompany(companyId, name).DisplayName,
            DatabasePath = databasePath,
            UserName = Text(config, "UTILIZADOR_BD"),
            Password = Text(config, "PASSWORD_BD"),
            WarehouseId = Int(pos, "ARMAZEM", 1),
            ProductLimit = Int(pos, "LIMITE_ARTIGOS", 5000),
            ProductImagesDirectory = Text(paths, "IMAGENS"),
            ProductImageExtension = Text(pos, "EXTENSAO_IMAGENS") is { Length: > 0 } extension ? extension : ".jpg",
            IncludedFamilies = Ids(pos, "FAMILIAS"),
            ExcludedFamilies = Ids(pos, "FAMILIAS_EXCLUIDAS"),
            IncludedSubFamilies = Ids(pos, "SUBFAMILIAS"),
            ExcludedSubFamilies = Ids(pos, "SUBFAMILIAS_EXCLUIDAS"),
            SalesDocumentTypeIds = Ids(pos, "DOCUMENTOS").ToList(),
            HideProductsWithoutStock = Int(pos, "OCULTAR_SEM_STOCK", 0) != 0,
            HotelManagementEnabled = Int(config, "HOTELARIA", 0) != 0,
            DefaultProductTypeId = Int(pos, "TIPO_ARTIGO", 0),
            DefaultProductCategoryId = Int(pos, "CATEGORIA_ARTIGO", 0),
            CreditNoteDocumentTypeId = Int(pos, "DOCNOTACREDITO", 0),
            CashRefundDocumentTypeId = Int(pos, "DOCDEVOLUCAO", 0),
            ReceiptDocumentTypeId = Int(pos, "DOCRECIBO", 0),
            FiscalSigningKeyPath = Text(paths, "CHAVE_ASSINATURA")
        };
    }

    /// <summary>
    /// A missing key or value gives an empty string; present values are trimmed.
    /// </summary>
    private static string Text(RegistryKey? key, string name) => Convert.ToString(key?.GetValue(name))?.Trim() ?? string.Empty;

    /// <summary>
    /// Empty or non-numeric values give the fallback.
    /// </summary>
    private static int Int(RegistryKey? key, string name, int fallback)
        => int.TryParse(Text(key, name), out var value) ? value : fallback;

    /// <summary>
    /// Splits on semicolons, commas and spaces and discards unparsable entries and zeros: "3; 5,x 0
    /// 3" gives {3, 5}. Negative numbers are kept.
    /// </summary>
    private static HashSet<int> Ids(RegistryKey? key, string name)
        => Text(key, name).Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.TryParse(value, out var id) ? id : 0).Where(id => id != 0).ToHashSet();
}
