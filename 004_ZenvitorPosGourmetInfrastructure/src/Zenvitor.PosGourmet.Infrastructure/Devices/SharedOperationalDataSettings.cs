/*
 * Stores one JSON file per company that says whether accounts are shared and under which folder,
 * kept under a settings root that an environment variable can override. Save normalizes the folder
 * and writes through a temporary file. Read accepts a file only when its schema version and
 * company id match, normalizes the folder again and turns sharing off when no folder is left.
 * ReadSharedRoot reduces this to null for no usable file, empty for sharing off, or the folder
 * path.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class SharedOperationalDataSettings
{
    public int SchemaVersion { get; set; } = 1;
    public int CompanyId { get; set; }
    public bool ShareAccounts { get; set; }
    public string SharedRoot { get; set; } = string.Empty;
}

public static class SharedOperationalDataSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static SharedOperationalDataSettings? Read(int companyId)
    {
        var path = SettingsPath(companyId);
        if (!File.Exists(path)) return null;
        try
        {
            var settings = JsonSerializer.Deserialize<SharedOperationalDataSettings>(File.ReadAllText(path), JsonOptions);
            // A file written for another company or another schema version is treated as absent,
            // not as an error.
            if (settings is null || settings.SchemaVersion != 1 || settings.CompanyId != companyId) return null;
            settings.SharedRoot = NormalizeRoot(settings.SharedRoot);
            settings.ShareAccounts = settings.ShareAccounts && !string.IsNullOrWhiteSpace(settings.SharedRoot);
            return settings;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"A configuração das contas partilhadas da empresa {companyId} é inválida.", ex);
        }
    }

    public static void Save(int companyId, bool shareAccounts, string sharedRoot)
    {
        if (companyId < 0) throw new ArgumentOutOfRangeException(nameof(companyId));
        // When sharing is off, the given folder is discarded, so the file then records an empty
        // root.
        var normalized = shareAccounts ? NormalizeRoot(sharedRoot) : string.Empty;
        if (shareAccounts && string.IsNullOrWhiteSpace(normalized))
            throw new InvalidDataException("Seleccione uma pasta de rede para partilhar as contas.");
        var path = SettingsPath(companyId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a .tmp file and moving it over the target with overwrite means the settings file
        // is replaced only once the full JSON is on disk.
        var temporary = path + ".tmp";
        var settings = new SharedOperationalDataSettings { CompanyId = companyId, ShareAccounts = shareAccounts, SharedRoot = normalized };
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporary, path, true);
    }

    public static string? ReadSharedRoot(int companyId)
    {
        var settings = Read(companyId);
        return settings?.ShareAccounts == true ? settings.SharedRoot : settings is null ? null : string.Empty;
    }

    public static string SettingsPath(int companyId) => Path.Combine(RootPath(), $"operational-data-{companyId}.json");

    private static string RootPath()
    {
        var configured = Environment.GetEnvironmentVariable("ZENVITOR_POS_SETTINGS_ROOT");
        // Without the override, the file lives under the user's local application data; an
        // override is trimmed, its environment variables are expanded, and a relative value
        // resolves against the current directory.
        var root = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "POS Gourmet CSharp", "config")
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured.Trim()));
        return root;
    }

    private static string NormalizeRoot(string value) => string.IsNullOrWhiteSpace(value)
        ? string.Empty
        : Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.Trim()));
}
