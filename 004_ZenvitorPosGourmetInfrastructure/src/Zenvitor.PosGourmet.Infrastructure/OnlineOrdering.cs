/*
 * Holds the HTTP guard and the on-disk exchange store for online ordering. OnlineApiRequestControl
 * is shared per endpoint and key: it runs one request at a time, turns failed responses into
 * OnlineApiRequestException, and blocks further calls until a backoff time has passed.
 * OnlineOrderExchangeStore keeps slots, orders and outbox items in one JSON file per company.
 * Every read or write of that file goes through an in-process lock, then a named mutex, then an
 * exclusive lock file. Update rewrites the whole file through a temporary file.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// RequestSent is false only when the call was refused locally during a backoff window, so nothing
/// reached the API; network failures and error responses set it true.
/// </summary>
public sealed class OnlineApiRequestException(
    string message,
    HttpStatusCode? status,
    string code,
    DateTimeOffset? retryAt = null,
    bool requestSent = true) : HttpRequestException(message, null)
{
    public HttpStatusCode? StatusCode { get; } = status;
    public string ErrorCode { get; } = code;
    public DateTimeOffset? RetryAt { get; } = retryAt;
    public bool RequestSent { get; } = requestSent;
}

internal sealed class OnlineApiRequestControl
{
    /// <summary>
    /// Keyed by a SHA-256 hex digest, so every caller that uses the same endpoint and key shares
    /// one backoff state within the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, OnlineApiRequestControl> Shared = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private DateTimeOffset _retryAt;
    private int _failures;
    private string _diagnostic = "";
    private HttpStatusCode? _status;
    private string _code = "";

    internal static OnlineApiRequestControl For(string endpoint, string credential)
    {
        var signature = endpoint.Trim().TrimEnd('/').ToUpperInvariant() + "\n" + credential.Trim();
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature)));
        return Shared.GetOrAdd(key, _ => new());
    }

    internal string Diagnostic { get { lock (_sync) return _diagnostic; } }

    /// <summary>
    /// Reads under _sync because SendAsync updates the backoff fields under the same lock.
    /// </summary>
    internal void EnsureAllowed(DateTimeOffset now)
    {
        lock (_sync)
            if (now < _retryAt) throw new OnlineApiRequestException(
                _diagnostic, _status, _code, _retryAt, false);
    }

    /// <summary>
    /// The gate allows only one request at a time per control. The check against the backoff window
    /// runs after the wait, so a call queued behind a failing request is refused without being
    /// sent.
    /// </summary>
    internal async Task<HttpResponseMessage> SendAsync(
        Func<Task<HttpResponseMessage>> send, string operation,
        Func<DateTimeOffset> clock, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureAllowed(clock());
            HttpResponseMessage response;
            // A TaskCanceledException is treated as a network failure only when the caller's token
            // was not cancelled, which covers a client timeout; caller cancellation propagates
            // with no backoff.
            try { response = await send().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException
                                       || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                lock (_sync)
                {
                    // BackoffSeconds increments _failures, so repeated network errors wait 5, 10,
                    // 20, 40, 80 and then 160 seconds.
                    _retryAt = clock().AddSeconds(BackoffSeconds(5));
                    _status = null;
                    _code = "NETWORK_UNAVAILABLE";
                    _diagnostic = "Não foi possível contactar a API. "
                                  + "Nova tentativa permitida a partir de "
                                  + $"{_retryAt.ToLocalTime():HH:mm:ss}.";
                }
                throw new OnlineApiRequestException(_diagnostic, null, _code, _retryAt, true);
            }
            // && binds tighter than ||, so a 404 counts as success only for the "cancel-slot"
            // operation. Success clears all failure state and hands the response to the caller,
            // which must dispose it.
            if (response.IsSuccessStatusCode || operation == "cancel-slot"
                && response.StatusCode == HttpStatusCode.NotFound)
            {
                lock (_sync) { _failures = 0; _retryAt = default; _diagnostic = ""; _status = null; _code = ""; }
                return response;
            }
            var status = response.StatusCode;
            string code;
            try { code = await ReadKnownCodeAsync(response, cancellationToken).ConfigureAwait(false); }
            catch { response.Dispose(); throw; }
            var now = clock();
            DateTimeOffset? retryAt = null;
            lock (_sync)
            {
                // Only 429 and 5xx use the growing backoff and raise _failures. 401 and 403 wait a
                // fixed 60 s, 409 waits 30 s, and any other status leaves retryAt null, so the
                // next call is allowed at once.
                var backoff = status == (HttpStatusCode)429 ? BackoffSeconds(15)
                    : (int)status >= 500 ? BackoffSeconds(5)
                    : status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? 60
                    : status == HttpStatusCode.Conflict ? 30 : 0;
                if (backoff > 0) retryAt = now.AddSeconds(backoff);
                if (status == (HttpStatusCode)429)
                {
                    // Retry-After may hold an absolute date or a delta. The later of the header
                    // time and the computed backoff wins: with a 15 s backoff and Retry-After of
                    // 120 s, the wait is 120 s.
                    var headerDate = response.Headers.RetryAfter?.Date
                        ?? (response.Headers.RetryAfter?.Delta is { } delta
                            ? now.Add(delta) : default(DateTimeOffset?));
                    if (headerDate > now && (retryAt is null || headerDate > retryAt)) retryAt = headerDate;
                }
                // Resetting to default, the minimum value, lets EnsureAllowed pass immediately for
                // statuses with no backoff.
                _retryAt = retryAt ?? default;
                _status = status;
                _code = code;
                _diagnostic = Describe(status, code, operation) + (retryAt is null
                    ? "" : $" Nova tentativa permitida a partir de {retryAt.Value.ToLocalTime():HH:mm:ss}.");
            }
            response.Dispose();
            throw new OnlineApiRequestException(Diagnostic, status, code, retryAt, true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The post-increment uses the old failure count, and the shift is capped at 2^5: with initial
    /// 15 the waits are 15, 30, 60, 120, 240, then 300 from the cap.
    /// </summary>
    private int BackoffSeconds(int initial)
        => Math.Min(300, initial * (1 << Math.Min(5, _failures++)));

    /// <summary>
    /// Arms are checked in order. A 409 for "catalog" gets its own message before the generic 409
    /// message, and the catalog code is considered only for other statuses.
    /// </summary>
    private static string Describe(HttpStatusCode status, string code, string operation) => status switch
    {
        (HttpStatusCode)429 => "HTTP 429: a API limitou os pedidos. O POS suspendeu temporariamente as chamadas; não volte a gerar QR durante a espera.",
        HttpStatusCode.Conflict when operation == "catalog" =>
            "HTTP 409: a identidade licenciada enviada difere da empresa já confirmada online. "
            + "Verifique se a chave pertence à empresa fiscal seleccionada em Configuração > "
            + "Pedidos online > Ligar ao portal e obter token. Não altere manualmente o número "
            + "do token nem abra outro turno para resolver este conflito.",
        HttpStatusCode.Conflict => "HTTP 409: o registo online foi alterado. Actualize os pedidos antes de confirmar novamente.",
        _ when code == "CATALOG_NOT_PUBLISHED" => "CATALOG_NOT_PUBLISHED: a API indicou explicitamente que falta publicar o catálogo.",
        _ => OnlineOrderManager.DescribeQrHttpFailure((int)status)
    };

    private static async Task<string> ReadKnownCodeAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.Content is null) return "";
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // One byte more than the 4096 limit is read, so a larger body shows as count 4097 and
            // is rejected without being parsed.
            var bytes = new byte[4097];
            var count = 0;
            while (count < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(count), cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                count += read;
            }
            if (count > 4096) return "";
            using var document = JsonDocument.Parse(bytes.AsMemory(0, count));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String)
            {
                var value = code.GetString();
                // Both catalog codes map to the one value Describe checks. Any other code,
                // non-object JSON, or malformed body yields "".
                if (value is "CATALOG_NOT_PUBLISHED" or "CATALOG_NOT_FOUND") return "CATALOG_NOT_PUBLISHED";
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }
        return "";
    }
}

public sealed class OnlineOrderingSetting
{
    public bool Enabled { get; set; } = true;
    public string ApiBaseUrl { get; set; } = "https://pedidos.example/api/v1/";
    public string MenuBaseUrl { get; set; } = "https://pedidos.example/menu/";
    public string EmployeeMenuBaseUrl { get; set; } = "https://pedidos.example/pos-mini/";
    public string ApiKey { get; set; } = string.Empty;
    /// <summary>
    /// Default polling interval in seconds.
    /// </summary>
    public int PollSeconds { get; set; } = 20;
    /// <summary>Pasta de permuta entre os dois processos locais. Quando está vazia usa
    /// ProgramData; em rede RDP/Terminal Server todas as sessões exigem esta pasta comum.</summary>
    public string ExchangeDirectory { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
}

public sealed record OnlineApiHealthCheck(
    OnlineApiHealthState State, bool HasKey, string Message, int? StatusCode = null)
{
    /// <summary>
    /// Only the Healthy state counts as healthy, whatever HasKey or StatusCode hold.
    /// </summary>
    public bool IsHealthy => State == OnlineApiHealthState.Healthy;
}

/// <summary>
/// Serialised as a whole into the exchange file. Update passes one instance to its callback and
/// writes back whatever the callback changed.
/// </summary>
public sealed class OnlineOrderSyncState
{
    public List<OnlineOrderSlot> Slots { get; set; } = [];
    public List<OnlineOrder> Orders { get; set; } = [];
    public List<OnlineOrderOutboxItem> Outbox { get; set; } = [];
}

public sealed class OnlineOrderOutboxItem
{
    /// <summary>
    /// A fresh 32-character hex id per item; deserialisation overwrites it with the stored value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Operation { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int Attempts { get; set; }
    public string LastError { get; set; } = string.Empty;
}

/// <summary>Estado partilhado entre o Posto de Venda e o Sincronizador. O ficheiro
/// identifica explicitamente a empresa fiscal. A escrita é atómica e protegida pelo
/// mesmo lock local dos processos.</summary>
public sealed class OnlineOrderExchangeStore
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names, and enums are written as strings, so
    /// the file stays readable by both processes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The name carries "Local\", so on Windows the mutex is visible only within one session. The
    /// lock file in WithProcessLock coordinates across sessions or machines that share the
    /// directory.
    /// </summary>
    private readonly Mutex _processMutex;
    private readonly object _gate = new();

    public OnlineOrderExchangeStore(int companyId, string? directory = null)
    {
        // A pasta partilhada permanece configurável para terminais entre sessões/máquinas.
        var chosen = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Zenvitor", "POS Gourmet", "Online")
            : Environment.ExpandEnvironmentVariables(directory.Trim());
        // Creates the directory, including an expanded custom path, so the first Update can write
        // without a missing-folder error.
        Directory.CreateDirectory(chosen);
        FilePath = Path.Combine(chosen, $"empresa-{companyId}-online.json");
        // The digest comes from the upper-cased full path and is truncated to 24 hex characters,
        // so stores that differ only in path case share a mutex.
        var digest = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(FilePath.ToUpperInvariant()))).Substring(0, 24);
        // O caminho identifica inequivocamente a caixa e a empresa.
        _processMutex = new Mutex(false, @"Local\ZenvitorPosOnline-" + digest);
    }

    public string FilePath { get; }

    public OnlineOrderSyncState Read()
    {
        // The monitor serialises threads that use this instance; WithProcessLock then serialises
        // against other instances and processes.
        lock (_gate) return WithProcessLock(ReadUnlocked);
    }

    public T Update<T>(Func<OnlineOrderSyncState, T> action)
    {
        lock (_gate)
            return WithProcessLock(() =>
            {
                // Read, callback and write all run under both locks, so no other writer can slip
                // in between. If the callback throws, the file is not touched.
                var state = ReadUnlocked();
                var result = action(state);
                // The process id and a Guid keep the temporary names of concurrent writers apart.
                // Replace or Move swaps in a complete file, so readers never see a half-written
                // one.
                var temporary = FilePath + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(state, JsonOptions));
                if (File.Exists(FilePath))
                    File.Replace(temporary, FilePath, null, ignoreMetadataErrors: true);
                else File.Move(temporary, FilePath);
                return result;
            });
    }

    private OnlineOrderSyncState ReadUnlocked()
    {
        // A missing file reads as an empty state rather than an error.
        if (!File.Exists(FilePath)) return new();
        // IOException is retried after 40, 80 and 120 ms. On the fourth attempt the filter is
        // false, so that exception propagates. A JsonException is not retried.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                return JsonSerializer.Deserialize<OnlineOrderSyncState>(File.ReadAllText(FilePath), JsonOptions)
                     ?? new OnlineOrderSyncState();
            }
            catch (IOException) when (attempt < 3) { Thread.Sleep(40 * (attempt + 1)); }
        }
        throw new IOException("Não foi possível ler a caixa de pedidos online: " + FilePath);
    }

    private T WithProcessLock<T>(Func<T> action)
    {
        var mutexOwned = false;
        FileStream? locked = null;
        try
        {
            // An abandoned mutex means its owner died while holding it. Ownership then passes to
            // this thread, so the wait counts as acquired.
            try { mutexOwned = _processMutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { mutexOwned = true; }
            if (!mutexOwned) throw new IOException("O Sincronizador está a actualizar os pedidos online. Tente novamente.");
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // The ".lock" file is opened with no sharing and byte 0 is locked, retrying every 50
            // ms for up to 5 s. The file is left on disk and is reused on the next open.
            while (locked is null && DateTime.UtcNow < deadline)
            {
                try
                {
                    locked = new FileStream(FilePath + ".lock", FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                    locked.Lock(0, 1); // Mono keeps FileShare within one process: the other process meets this lock
                }
                catch (IOException) { locked?.Dispose(); locked = null; Thread.Sleep(50); }
            }
            if (locked is null) throw new IOException("O Sincronizador está a actualizar os pedidos online. Tente novamente.");
            return action();
        }
        finally
        {
            // The file lock is released before the mutex, and the mutex is released only if it was
            // acquired, because releasing an unowned mutex throws.
            locked?.Dispose();
            if (mutexOwned) _processMutex.ReleaseMutex();
        }
    }
}
