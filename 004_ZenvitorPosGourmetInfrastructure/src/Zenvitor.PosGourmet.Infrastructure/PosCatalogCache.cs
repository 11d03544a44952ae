/*
 * Maintains a per-company catalogue of products that is built from an Access database through
 * ODBC, stored under a shared folder and mirrored on each POS. The exporter reads each warehouse
 * of the matching fiscal unit and publishes one snapshot per warehouse, with image paths made
 * relative to the image folder. The snapshot client loads its local copy, then polls the shared
 * folder's manifest hash every five seconds and copies each newer generation locally before
 * exposing it. The filter turns a shared product list into one installation's catalogue and
 * resolves image paths against that installation's image folder. A JSON settings file, kept beside
 * the shared operational data settings, holds the folder and the maximum age.
 */
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Local handling settings for the Sync-published shared catalogue.</summary>
public sealed record PosCatalogCacheSettings(bool Enabled, string Directory, int MaxAgeSeconds = 120);

/// <summary>Stores local handling of the Sync-published shared catalogue.</summary>
public static class PosCatalogCacheSettingsStore
{
    public static string SettingsPath(int companyId) =>
        Path.Combine(Path.GetDirectoryName(SharedOperationalDataSettingsStore.SettingsPath(companyId))!, $"catalog-cache-{companyId}.json");

    /// <summary>
    /// A missing file, or JSON that deserializes to null, yields disabled settings with an empty
    /// folder and 120 seconds.
    /// </summary>
    public static PosCatalogCacheSettings Read(int companyId) =>
        File.Exists(SettingsPath(companyId))
            ? System.Text.Json.JsonSerializer.Deserialize<PosCatalogCacheSettings>(File.ReadAllText(SettingsPath(companyId))) ?? new(false, "", 120)
            : new(false, "", 120);

    public static void Save(int companyId, PosCatalogCacheSettings settings)
    {
        // Validation runs before normalisation, so a folder of only spaces is rejected while the
        // cache is enabled but accepted and stored as "" when it is disabled.
        if (settings.Enabled && string.IsNullOrWhiteSpace(settings.Directory))
            throw new InvalidOperationException("Seleccione a pasta do catálogo publicada pelo Sync.");
        // Trims the folder, expands environment variables and makes it absolute. It also clamps
        // the age, so 10 is stored as 30 and 7200 as 3600.
        settings = settings with { Directory = string.IsNullOrWhiteSpace(settings.Directory) ? "" : Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.Directory.Trim())), MaxAgeSeconds = Math.Clamp(settings.MaxAgeSeconds, 30, 3600) };
        var path = SettingsPath(companyId); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a uniquely named temporary file first and then moves it over the target, so a
        // reader never sees a half-written settings file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(settings));
        File.Move(temporaryPath, path, true);
    }
}

/// <summary>Consumes catalogue generations published by the Sync and keeps a local cached copy.</summary>
public sealed class PosCatalogSnapshotClient : IDisposable
{
    private readonly string _sharedRoot, _localRoot, _companyId; private readonly int _warehouseId, _maxAgeSeconds;
    /// <summary>
    /// _gate guards _current, _hash and _lastError, because the polling task and UI callers touch
    /// them concurrently.
    /// </summary>
    private PosCatalogSnapshot? _current; private string? _lastError; private Task? _poll; private readonly CancellationTokenSource _stop = new(); private readonly object _gate = new();
    /// <summary>
    /// The manifest hash of the snapshot held in _current; Refresh skips any download whose
    /// manifest carries the same hash.
    /// </summary>
    private string _hash = "";

    public PosCatalogSnapshotClient(string sharedRoot, string localRoot, string companyId, int warehouseId, int maxAgeSeconds)
    { _sharedRoot = sharedRoot; _localRoot = localRoot; _companyId = companyId; _warehouseId = warehouseId; _maxAgeSeconds = maxAgeSeconds; }
    public PosCatalogSnapshot? Current { get { lock (_gate) return _current; } }
    /// <summary>
    /// A snapshot is stale when its generation time is older than the maximum age. With 120
    /// seconds, a snapshot generated at 10:00:00 becomes stale at 10:02:01.
    /// </summary>
    public bool IsStale => Current is not { } current || DateTime.UtcNow - current.GeneratedAtUtc > TimeSpan.FromSeconds(_maxAgeSeconds);
    /// <summary>
    /// The suffix shows stale first, then live data when the last refresh succeeded, and otherwise
    /// the cached copy kept after a failed refresh.
    /// </summary>
    public string Status => Current is not { } current ? "CATÁLOGO · À ESPERA DO SYNC" : $"CATÁLOGO {current.GeneratedAtUtc.ToLocalTime():HH:mm:ss}{(IsStale ? " · DESACTUALIZADO" : LastError is null ? " · SYNC" : " · CACHE LOCAL")}";
    public string? LastError { get { lock (_gate) return _lastError; } }

    public void Start()
    {
        try
        {
            // Loads the local copy first so the POS has a catalogue even when the shared folder is
            // unreachable. Read errors here are ignored and leave _current null.
            var cached = PosCatalogSnapshotStore.Read(_localRoot, _companyId, _warehouseId, null);
            Accept(cached, PosCatalogSnapshotStore.ReadManifest(_localRoot, _companyId, _warehouseId).Sha256);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        // One synchronous refresh runs before polling begins, so Current reflects the shared
        // folder as soon as Start returns whenever that folder is readable.
        Refresh();
        _poll = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                // Cancelling _stop ends the pending delay with OperationCanceledException, which
                // exits the loop.
                try { await Task.Delay(5000, _stop.Token); Refresh(); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>
    /// Returns true only when a new generation was accepted. It returns false when nothing changed
    /// or when the refresh failed.
    /// </summary>
    public bool Refresh()
    {
        try
        {
            var manifest = PosCatalogSnapshotStore.ReadManifest(_sharedRoot, _companyId, _warehouseId);
            // An unchanged manifest hash also clears any earlier error, because the shared folder
            // is readable again.
            lock (_gate) if (manifest.Sha256 == _hash) { _lastError = null; return false; }
            var next = PosCatalogSnapshotStore.Read(_sharedRoot, _companyId, _warehouseId, manifest);
            // Refuses a generation older than the one held, so the cache never moves backwards.
            lock (_gate) if (_current is { } current && next.GeneratedAtUtc < current.GeneratedAtUtc) throw new InvalidDataException("O Sync publicou uma geração anterior à cache local.");
            // The local copy is written before acceptance, so the next Start loads this
            // generation.
            PosCatalogSnapshotStore.Publish(_localRoot, next);
            Accept(next, manifest.Sha256); return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // InvalidDataException messages are shown to the user as they are; other I/O errors
            // get a generic hint. _current is left unchanged.
            lock (_gate) _lastError = exception is InvalidDataException ? exception.Message : "Não foi possível actualizar o catálogo do Sync. Verifique a pasta configurada e o serviço no servidor.";
            return false;
        }
    }
    private void Accept(PosCatalogSnapshot next, string hash) { lock (_gate) { _current = next; _hash = hash; _lastError = null; } }
    public void Dispose() => _stop.Cancel();
}

/// <summary>Reads ERP Access and publishes one snapshot per warehouse of the given company.</summary>
public static class PosCatalogSnapshotExporter
{
    public static void Export(string connectionString, string companyId, string root, string imageDirectory, Action<int>? published = null, Action<int>? skippedEmpty = null)
    {
        var builder = new OdbcConnectionStringBuilder(connectionString); var databasePath = Convert.ToString(builder["Dbq"]) ?? throw new InvalidDataException("Base ERP não configurada.");
        using var connection = AccessOdbcConnectionFactory.Open(databasePath, builder.TryGetValue("Uid", out var user) ? Convert.ToString(user) ?? "" : "", builder.TryGetValue("Pwd", out var password) ? Convert.ToString(password) ?? "" : "", true);
        // Matches rows whose NIF and ID form "NIF-ID" equal to companyId, comparing
        // case-insensitively. A NIF of " 500 " with ID 7 gives "500-7". If several rows match, the
        // last one read wins.
        int unit = 0; using (var command = new OdbcCommand("SELECT ID,NIF FROM UNIDADES", connection)) using (var reader = command.ExecuteReader()) while (reader.Read()) if (string.Equals($"{Convert.ToString(reader["NIF"])?.Trim()}-{reader["ID"]}", companyId.Trim(), StringComparison.OrdinalIgnoreCase)) unit = Convert.ToInt32(reader["ID"]);
        // No matching row leaves unit at 0, and the export stops before anything is published.
        if (unit == 0) throw new InvalidDataException("CompanyId do snapshot não corresponde à entidade fiscal ERP.");
        var warehouseIds = new List<int>();
        using (var command = new OdbcCommand("SELECT ID FROM SUB_UNIDADES WHERE UNIDADE_ID=? ORDER BY ID", connection)) { command.Parameters.Add("@unit", OdbcType.Int).Value = unit; using var reader = command.ExecuteReader(); while (reader.Read()) warehouseIds.Add(Convert.ToInt32(reader[0])); }
        // A warehouse with no products is reported through skippedEmpty and gets no snapshot.
        // Otherwise image paths are stored relative to imageDirectory, so each POS can resolve
        // them against its own image folder.
        foreach (var warehouseId in warehouseIds) { using AccessErpCatalogReader reader = new(new() { DatabasePath = databasePath, UserName = builder.TryGetValue("Uid", out var u) ? Convert.ToString(u) ?? "" : "", Password = builder.TryGetValue("Pwd", out var p) ? Convert.ToString(p) ?? "" : "", WarehouseId = warehouseId, ProductLimit = 1_000_000, ProductImagesDirectory = imageDirectory }, null, false); var imageProducts = reader.ReadSharedProducts(); if (imageProducts.Count == 0) { skippedEmpty?.Invoke(warehouseId); continue; } foreach (var product in imageProducts.Where(product => !string.IsNullOrWhiteSpace(product.ImagePath) && !string.IsNullOrWhiteSpace(imageDirectory))) product.ImagePath = Path.GetRelativePath(imageDirectory, product.ImagePath!); PosCatalogSnapshotStore.Publish(root, new(1, companyId, warehouseId, DateTime.UtcNow, imageProducts)); published?.Invoke(warehouseId); }
    }
}

/// <summary>Rebuilds an installation-specific catalogue from the shared products.</summary>
public static class PosCatalogSnapshotFilter
{
    /// <summary>
    /// Keeps products that are visible and in stock, unless stock may be ignored or the product
    /// doesn't control stock. It then applies the family and subfamily filters and the product
    /// limit.
    /// </summary>
    public static IReadOnlyList<Product> Apply(IReadOnlyList<Product> products, ZenvitorErpConfiguration configuration, ISet<int>? visibleFamilies, bool canIgnoreStock)
    {
        var source = products.Where(p => (visibleFamilies is null || visibleFamilies.Contains(p.FamilyId)) && (!configuration.HideProductsWithoutStock || canIgnoreStock || !p.ControlsStock || p.Stock > 0)).ToList();
        // An empty include list means every family or subfamily is allowed, and exclusions still
        // apply. Take cuts the result to ProductLimit in source order.
        var result = source.Where(p => (configuration.IncludedFamilies.Count == 0 || configuration.IncludedFamilies.Contains(p.FamilyId)) && !configuration.ExcludedFamilies.Contains(p.FamilyId) && (configuration.IncludedSubFamilies.Count == 0 || configuration.IncludedSubFamilies.Contains(p.SubFamilyId)) && !configuration.ExcludedSubFamilies.Contains(p.SubFamilyId)).Take(configuration.ProductLimit).ToList();
        var ids = result.Select(p => p.Id).ToHashSet();
        // Adds products that have modifiers even when the family filters or the limit dropped
        // them. With a limit of 50 and 80 matches, a modifier-bearing product in an excluded
        // family is still appended after the first 50. ids.Add stops duplicates.
        result.AddRange(source.Where(p => p.Modifiers.Count > 0 && ids.Add(p.Id)));
        // The JSON round-trip creates new Product objects, so rewriting ImagePath below leaves the
        // caller's list untouched.
        var copies = System.Text.Json.JsonSerializer.Deserialize<List<Product>>(System.Text.Json.JsonSerializer.Serialize(result))!;
        foreach (Product product in copies) if (!string.IsNullOrWhiteSpace(product.ImagePath) && !Path.IsPathRooted(product.ImagePath)) product.ImagePath = Path.GetFullPath(Path.Combine(configuration.ProductImagesDirectory, product.ImagePath));
        return copies;
    }
}
