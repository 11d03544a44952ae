/*
 * Publishes and reads a per-company, per-warehouse product catalogue as two JSON files: a data
 * file and a manifest holding the data file's SHA-256 hash. Publish validates the snapshot, then
 * writes the data file first and the manifest second, each through a temp file and a move. Read
 * checks that the manifest matches the requested company and warehouse and rehashes the data file.
 * It deserializes and validates the data only when the hash and the generation time both agree. A
 * data file that does not match its manifest therefore raises InvalidDataException instead of
 * yielding a mixed catalogue.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record PosCatalogSnapshot(int SchemaVersion, string CompanyId, int WarehouseId, DateTime GeneratedAtUtc, IReadOnlyList<Product> Products);
public sealed record PosCatalogManifest(int SchemaVersion, string CompanyId, int WarehouseId, DateTime GeneratedAtUtc, string Sha256);

public static class PosCatalogSnapshotStore
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The company id is trimmed and upper-cased before hashing, so " abc " and "ABC" share files.
    /// For warehouse 3 the key is the first 24 hex characters of the hash, then "-3".
    /// </summary>
    public static string Key(string companyId, int warehouseId) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(companyId.Trim().ToUpperInvariant()))).Substring(0, 24) + "-" + warehouseId;
    public static string DataPath(string root, string companyId, int warehouseId) => Path.Combine(root, "catalog-" + Key(companyId, warehouseId) + ".json");
    public static string ManifestPath(string root, string companyId, int warehouseId) => Path.Combine(root, "catalog-" + Key(companyId, warehouseId) + ".manifest.json");

    public static PosCatalogManifest Publish(string root, PosCatalogSnapshot snapshot)
    {
        Validate(snapshot, snapshot.CompanyId, snapshot.WarehouseId);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, Json);
        // The hash covers the exact bytes written, so Read can compare it without serializing
        // again.
        var manifest = new PosCatalogManifest(1, snapshot.CompanyId, snapshot.WarehouseId, snapshot.GeneratedAtUtc, Convert.ToHexString(SHA256.HashData(bytes)));
        Directory.CreateDirectory(root);
        // The data is written before the manifest. A reader between the two writes sees the old
        // manifest's hash, which no longer matches the new data, so the read fails.
        AtomicWrite(DataPath(root, snapshot.CompanyId, snapshot.WarehouseId), bytes);
        AtomicWrite(ManifestPath(root, snapshot.CompanyId, snapshot.WarehouseId), JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
        return manifest;
    }

    public static PosCatalogManifest ReadManifest(string root, string companyId, int warehouseId)
    {
        var manifest = JsonSerializer.Deserialize<PosCatalogManifest>(File.ReadAllBytes(ManifestPath(root, companyId, warehouseId)), Json) ?? throw new InvalidDataException("Manifesto do catálogo vazio.");
        // 64 is the length of a SHA-256 hash in hex.
        if (manifest.SchemaVersion != 1 || !SameCompany(manifest.CompanyId, companyId) || manifest.WarehouseId != warehouseId || manifest.Sha256?.Length != 64)
            throw new InvalidDataException("Catálogo de outra empresa/armazém ou versão incompatível.");
        return manifest;
    }

    public static PosCatalogSnapshot Read(string root, string companyId, int warehouseId, PosCatalogManifest? manifest = null)
    {
        // A manifest the caller has already read can be passed in and reused. It is re-checked for
        // schema, company and warehouse here, but not for hash length.
        manifest ??= ReadManifest(root, companyId, warehouseId);
        if (manifest.SchemaVersion != 1 || !SameCompany(manifest.CompanyId, companyId) || manifest.WarehouseId != warehouseId) throw new InvalidDataException("Manifesto de outra empresa/armazém.");
        var bytes = File.ReadAllBytes(DataPath(root, companyId, warehouseId));
        // The hex comparison ignores case, so a lower-case hash in the manifest still matches.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Publicação de catálogo incompleta ou alterada; conservar a última leitura válida.");
        var snapshot = JsonSerializer.Deserialize<PosCatalogSnapshot>(bytes, Json) ?? throw new InvalidDataException("Catálogo vazio.");
        Validate(snapshot, companyId, warehouseId);
        // A matching generation time confirms that the data belongs to this manifest's
        // publication.
        if (snapshot.GeneratedAtUtc != manifest.GeneratedAtUtc) throw new InvalidDataException("A geração do catálogo não corresponde ao manifesto.");
        return snapshot;
    }

    /// <summary>
    /// The ?. lets a deserialized null company id compare as unequal; the right-hand id must not be
    /// null.
    /// </summary>
    private static bool SameCompany(string left, string right) => string.Equals(left?.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    private static void Validate(PosCatalogSnapshot snapshot, string companyId, int warehouseId)
    {
        // Requires schema 1, a non-blank and matching company, the same warehouse, and a product
        // list. The generation time must be set and no more than five minutes ahead of now. Every
        // product must be non-null with a positive id and a modifiers list, and no two products
        // may share an id.
        if (snapshot.SchemaVersion != 1 || string.IsNullOrWhiteSpace(companyId) || !SameCompany(snapshot.CompanyId, companyId) || snapshot.WarehouseId != warehouseId || snapshot.Products is null || snapshot.GeneratedAtUtc == default || snapshot.GeneratedAtUtc > DateTime.UtcNow.AddMinutes(5) || snapshot.Products.Any(p => p is null || p.Id <= 0 || p.Modifiers is null) || snapshot.Products.Select(p => p.Id).Distinct().Count() != snapshot.Products.Count) throw new InvalidDataException("Snapshot do catálogo inválido.");
        // An empty catalogue gets its own message pointing to the ERP data.
        if (snapshot.Products.Count == 0) throw new InvalidDataException($"O catálogo do armazém {warehouseId} está vazio. Verifique os artigos activos, famílias POS e lista de preços no ERP.");
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        // The temp file sits beside the target with a unique name, and CreateNew refuses to open
        // an existing file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Flush(true) writes to disk before the move overwrites the target. The finally removes
        // the temp file if the write or the move failed.
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); } File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
