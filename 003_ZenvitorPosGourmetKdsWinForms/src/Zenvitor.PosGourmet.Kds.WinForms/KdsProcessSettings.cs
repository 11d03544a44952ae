using System.Text.Json;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.Kds.WinForms;

/// <summary>Coluna de estado do quadro de processo.</summary>
public sealed record KdsProcessColumn(string Status, string Title);

/// <summary>Modo do quadro (grelha ou processo) e colunas do processo, guardados por empresa neste posto.</summary>
public sealed class KdsProcessSettings {
    public static readonly IReadOnlyList<KdsProcessColumn> Available = new[] {
        new KdsProcessColumn("PENDENTE", "Pendente"),
        new KdsProcessColumn("PREPARACAO", "Preparação"),
        new KdsProcessColumn("PRONTO", "Pronto"),
        new KdsProcessColumn("ENTREGUE", "Entregue"),
        new KdsProcessColumn("CONCLUIDO", "Concluído"),
        new KdsProcessColumn("CANCELADO", "Cancelado"),
    };

    public bool ProcessMode { get; set; }
    public List<string> Columns { get; set; } = DefaultColumns();

    public KdsProcessColumn Describe(string status)
        => Available.FirstOrDefault(column => column.Status == LegacyKdsRepository.NormalizeStatus(status)) ?? new KdsProcessColumn(status, status);

    public static KdsProcessSettings Load(int companyId) {
        var path = SettingsPath(companyId);
        if (!File.Exists(path))
            return new KdsProcessSettings();
        KdsProcessSettings settings;
        try {
            settings = JsonSerializer.Deserialize<KdsProcessSettings>(File.ReadAllText(path)) ?? new KdsProcessSettings();
        }
        catch (JsonException) {
            return new KdsProcessSettings();
        }
        settings.Columns = (settings.Columns ?? new List<string>()).Select(LegacyKdsRepository.NormalizeStatus)
            .Where(status => Available.Any(column => column.Status == status)).Distinct().ToList();
        if (settings.Columns.Count == 0)
            settings.Columns = DefaultColumns();
        return settings;
    }

    public void Save(int companyId) {
        var path = SettingsPath(companyId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Junto das restantes definições do POS neste posto (ZENVITOR_POS_SETTINGS_ROOT ou LocalApplicationData).
    private static string SettingsPath(int companyId)
        => Path.Combine(Path.GetDirectoryName(ZenvitorErpConfiguration.PosCompanyConfigurationPath)!, $"kds-process-{companyId}.json");

    private static List<string> DefaultColumns() => new() { "PENDENTE", "PREPARACAO", "PRONTO", "ENTREGUE" };
}
