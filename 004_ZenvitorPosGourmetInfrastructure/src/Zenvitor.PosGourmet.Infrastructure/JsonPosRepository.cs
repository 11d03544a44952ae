/*
 * Persists the whole PosState as one JSON file and serialises access across processes with an
 * exclusive ".lock" file beside it. Load and Save remember a SHA-256 fingerprint of the file, so
 * Save fails if another writer changed the file since this instance last read or wrote it.
 * UpdateAtomically instead loads, mutates and saves within a single lock hold, so no fingerprint
 * comparison is needed. Static helpers choose the file path from environment variables, a
 * persisted shared root, or a per-user local folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Adapter tecnico de persistencia. Escrita temporaria + Move atomico; em rede o diretorio deve ser
/// acessivel por todos os postos. Nao envia documentos fiscais a AGT.
/// </summary>
public sealed class JsonPosRepository : IPosRepository, IAtomicPosRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly bool _seedDemoData;
    /// <summary>
    /// This is null until the first Load, Save or UpdateAtomically. While it is null, Save performs
    /// no conflict check.
    /// </summary>
    private string? _loadedFingerprint;

    public JsonPosRepository(string? filePath = null, bool seedDemoData = true)
    {
        _filePath = filePath ?? ResolveDefaultPath();
        _seedDemoData = seedDemoData;
    }

    public string FilePath => _filePath;

    /// <summary>
    /// Devolve o ficheiro por empresa.
    /// </summary>
    public static string ResolveCompanyPath(int companyId)
    {
        // Negative ids throw, and zero is accepted.
        if (companyId < 0) throw new ArgumentOutOfRangeException(nameof(companyId));
        // ZENVITOR_POS_DATA takes precedence and names one file. That file is expanded and made
        // absolute, and it is used whatever the company id.
        var explicitFile = Environment.GetEnvironmentVariable("ZENVITOR_POS_DATA");
        if (!string.IsNullOrWhiteSpace(explicitFile))
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(explicitFile.Trim()));

        // A null result means no persisted setting, so resolution continues. A whitespace value
        // means the local path was chosen. Otherwise the file sits in that root, for example
        // "empresa-3-local.json" for company 3.
        var persistedRoot = SharedOperationalDataSettingsStore.ReadSharedRoot(companyId);
        if (persistedRoot != null)
            return string.IsNullOrWhiteSpace(persistedRoot)
                ? LocalCompanyPath(companyId)
                : Path.Combine(persistedRoot, $"empresa-{companyId}-local.json");

        // The shared-root environment variable is consulted only when no persisted setting exists.
        var root = Environment.GetEnvironmentVariable("ZENVITOR_POS_SHARED_ROOT");
        if (!string.IsNullOrWhiteSpace(root))
            return Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(root.Trim())), $"empresa-{companyId}-local.json");
        return LocalCompanyPath(companyId);
    }

    /// <summary>
    /// This follows the same precedence as ResolveCompanyPath. It returns true exactly when that
    /// method would not fall back to LocalCompanyPath.
    /// </summary>
    public static bool IsSharedOperationalPathConfigured(int companyId)
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZENVITOR_POS_DATA"))) return true;
        var persistedRoot = SharedOperationalDataSettingsStore.ReadSharedRoot(companyId);
        return persistedRoot == null
            ? !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZENVITOR_POS_SHARED_ROOT"))
            : !string.IsNullOrWhiteSpace(persistedRoot);
    }

    private static string LocalCompanyPath(int companyId)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenvitor", "POS Gourmet CSharp", $"empresa-{companyId}-local.json");

    public PosState Load()
    {
        using var _ = AcquireOwnership();
        var state = LoadUnsafe();
        // The fingerprint is taken after loading, so it includes the seed file written when none
        // existed.
        _loadedFingerprint = ReadFingerprint();
        return state;
    }

    public void Save(PosState state)
    {
        using var _ = AcquireOwnership();
        var current = ReadFingerprint();
        // If either fingerprint is null (nothing loaded yet, or the file is gone), the save goes
        // ahead unchecked. On a mismatch it throws before writing.
        if (_loadedFingerprint != null && current != null && !string.Equals(_loadedFingerprint, current, StringComparison.Ordinal))
            throw new InvalidOperationException("A conta foi alterada noutro posto. Actualize as contas abertas antes de continuar.");
        SaveUnsafe(state);
        // The fingerprint is refreshed so this instance's next Save does not mistake its own write
        // for another station's change.
        _loadedFingerprint = ReadFingerprint();
    }

    public PosState UpdateAtomically(Func<PosState, bool> mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        using var _ = AcquireOwnership();
        var state = LoadUnsafe();
        // If the mutation returns false, nothing is written. The fingerprint is still refreshed,
        // so a later Save compares against the file as just read.
        if (mutation(state)) SaveUnsafe(state);
        _loadedFingerprint = ReadFingerprint();
        return state;
    }

    private PosState LoadUnsafe()
    {
        // A missing file is created immediately with demo data or an empty state, so it exists
        // after the first load.
        if (!File.Exists(_filePath))
        {
            var seed = _seedDemoData ? DemoData.Create() : new PosState();
            SaveUnsafe(seed);
            return seed;
        }
        var json = File.ReadAllText(_filePath);
        // A JSON literal null falls back to a new state without writing it. Malformed JSON makes
        // JsonSerializer throw.
        return JsonSerializer.Deserialize<PosState>(json, JsonOptions) ?? (_seedDemoData ? DemoData.Create() : new PosState());
    }

    private void SaveUnsafe(PosState state)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var temp = _filePath + ".tmp";
        var json = JsonSerializer.Serialize(state, JsonOptions);
        File.WriteAllText(temp, json);
        // The complete content is written to the temporary file first. The move then replaces the
        // target, so the target is never written in place.
        File.Move(temp, _filePath, overwrite: true);
    }

    private string? ReadFingerprint()
    {
        // Returns null when there is no file. Save treats a null fingerprint as nothing to
        // compare.
        if (!File.Exists(_filePath)) return null;
        using var stream = File.OpenRead(_filePath);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Opening the lock file with FileShare.None acts as a cross-process mutex that lasts until the
    /// returned stream is disposed. IO and access errors are retried every 25 ms for up to 5
    /// seconds. After that, or on any other exception, the error is rethrown as
    /// InvalidOperationException.
    /// </summary>
    private FileStream AcquireOwnership()
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var lockPath = _filePath + ".lock";
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
            catch (UnauthorizedAccessException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("A conta está a ser actualizada por outro processo. Aguarde e tente novamente.", ex);
            }
        }
    }

    /// <summary>
    /// Unlike ResolveCompanyPath, the explicit variable is returned as-is, without trimming,
    /// expansion or making it absolute. Otherwise the default is "pos-data.json" under local
    /// application data.
    /// </summary>
    private static string ResolveDefaultPath()
    {
        var explicitFile = Environment.GetEnvironmentVariable("ZENVITOR_POS_DATA");
        if (!string.IsNullOrWhiteSpace(explicitFile)) return explicitFile;

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenvitor",
            "POS Gourmet CSharp",
            "pos-data.json");
    }
}
