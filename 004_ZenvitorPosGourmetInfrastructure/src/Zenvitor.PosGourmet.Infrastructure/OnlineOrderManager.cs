/*
 * Manages one company's online orders and QR slots against a local exchange store and, when a key
 * and an absolute http or https base URL are set, a remote API. Every store read replaces the
 * volatile _snapshot, and every write goes through _store.Update, whose returned state becomes the
 * new snapshot; without direct API, writes also queue outbox items. With direct API, each HTTP
 * call goes through SendAsync, which wraps the request in the request control for that URL and key
 * and adds bearer and device headers. The health result is cached in _health until a forced
 * refresh. Settings are fixed per instance, so changing them means building a new manager with
 * WithSettings.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Pedidos online de uma empresa. Os pedidos e os QR vêm da caixa de permuta partilhada com o
/// Sincronizador; as decisões e os QR sem credenciais seguem pela fila (Outbox) dessa caixa. Com token/API key,
/// o POS chama directamente a API (estado, criação do QR e publicação do catálogo).</summary>
public sealed class OnlineOrderManager : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; nulls are left out when
    /// writing and enums travel as names. The same options serve request bodies, outbox payloads
    /// and response parsing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ZenvitorErpConfiguration _configuration;
    private readonly OnlineOrderingSetting _setting;
    private readonly OnlineOrderExchangeStore _store;
    /// <summary>
    /// _http and _control are set together and only for a valid absolute http or https URL;
    /// otherwise both stay null and UsesDirectApi is false.
    /// </summary>
    private readonly HttpClient? _http;
    private readonly OnlineApiRequestControl? _control;
    private OnlineApiHealthCheck? _health;
    /// <summary>
    /// Volatile so a snapshot swapped in on a thread-pool thread is seen by callers on other
    /// threads; it holds whatever state was last read or written.
    /// </summary>
    private volatile OnlineOrderSyncState _snapshot = new();

    public OnlineOrderManager(ZenvitorErpConfiguration configuration, OnlineOrderingSetting setting)
    {
        _configuration = configuration;
        _setting = setting;
        _store = new OnlineOrderExchangeStore(configuration.CompanyId, setting.ExchangeDirectory);
        var baseUrl = (setting.ApiBaseUrl ?? string.Empty).Trim();
        // The trailing slash makes relative paths such as "slots" resolve under the base path:
        // with base "api" the path resolves to "api/slots", while without the slash the last
        // segment would be replaced.
        if (!baseUrl.EndsWith("/", StringComparison.Ordinal)) baseUrl += "/";
        // An empty setting becomes "/", which is not absolute, so no client is created.
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var apiUri)
            && (apiUri.Scheme == Uri.UriSchemeHttps || apiUri.Scheme == Uri.UriSchemeHttp))
        {
            _http = new HttpClient { BaseAddress = apiUri, Timeout = TimeSpan.FromSeconds(20) };
            _control = OnlineApiRequestControl.For(apiUri.AbsoluteUri, setting.ApiKey ?? string.Empty);
        }
    }

    public bool Enabled => _setting.Enabled;
    /// <summary>
    /// Keeps the poll interval within 5 to 300 seconds, e.g. 2 becomes 5 and 600 becomes 300.
    /// </summary>
    public int PollSeconds => Math.Clamp(_setting.PollSeconds, 5, 300);
    public string ExchangeFilePath => _store.FilePath;
    public int LocalCompanyId => _configuration.CompanyId;

    /// <summary>Empresa online: a do token do portal (cpo1.{empresa}.{segredo}); sem token, a empresa do ERP.</summary>
    public string OperationalCompanyId
    {
        get
        {
            // The key counts only if it splits into exactly three dot-separated parts, the first
            // is cpo1 and the middle parses as a positive int, e.g. middle 42 gives "42"; a middle
            // of 0 or a two-part key falls back to the ERP company id.
            var parts = (_setting.ApiKey ?? string.Empty).Trim().Split('.');
            return parts.Length == 3 && parts[0] == "cpo1" && int.TryParse(parts[1], out var online) && online > 0
                ? online.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : _configuration.CompanyId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Requires all three conditions: ordering enabled, an HTTP client built from the URL, and a
    /// non-blank key.
    /// </summary>
    public bool UsesDirectApi => _setting.Enabled && _http is not null && !string.IsNullOrWhiteSpace(_setting.ApiKey);

    public ProductMenuStore? Menus { get; set; }
    public Func<IReadOnlyList<Product>>? MenuCatalogSource { get; set; }

    /// <summary>Último erro/espera da API (vazio quando a API responde ou não está configurada).</summary>
    public string ApiDiagnostic
    {
        get
        {
            var waiting = _control?.Diagnostic ?? string.Empty;
            if (UsesDirectApi && !string.IsNullOrWhiteSpace(waiting)) return waiting;
            // A waiting message from the request control wins only in direct mode; otherwise a
            // message is shown only for an unhealthy check that had a key.
            return _health is { IsHealthy: false, HasKey: true } health ? health.Message : string.Empty;
        }
    }

    /// <summary>
    /// Each string is trimmed and compared case-sensitively, with null equal to empty, so " x" and
    /// "x" count as the same.
    /// </summary>
    public bool UsesSettings(OnlineOrderingSetting setting)
        => setting.Enabled == _setting.Enabled && setting.PollSeconds == _setting.PollSeconds
           && Same(setting.ApiBaseUrl, _setting.ApiBaseUrl) && Same(setting.MenuBaseUrl, _setting.MenuBaseUrl)
           && Same(setting.EmployeeMenuBaseUrl, _setting.EmployeeMenuBaseUrl) && Same(setting.ApiKey, _setting.ApiKey)
           && Same(setting.ExchangeDirectory, _setting.ExchangeDirectory) && Same(setting.DeviceId, _setting.DeviceId);

    /// <summary>
    /// Builds a fresh store, client and request control from the new settings and carries over only
    /// the two menu hooks; this instance is not disposed here.
    /// </summary>
    public OnlineOrderManager WithSettings(OnlineOrderingSetting setting)
        => new(_configuration, setting) { Menus = Menus, MenuCatalogSource = MenuCatalogSource };

    /// <summary>Lê a caixa de permuta e, com API directa, confirma o estado da API.</summary>
    public async Task<IReadOnlyList<OnlineOrder>> RefreshAsync(
        int? shiftId, bool forceApiCheck = false, CancellationToken cancellationToken = default)
    {
        // Health is checked on the first direct-mode refresh or when forced, and otherwise reused;
        // leaving direct mode clears it so a stale result cannot feed ApiDiagnostic.
        if (UsesDirectApi && (forceApiCheck || _health is null)) _health = await CheckHealthAsync(cancellationToken).ConfigureAwait(false);
        else if (!UsesDirectApi) _health = null;
        // ReadState updates _snapshot as a side effect, and the next line filters that refreshed
        // snapshot.
        await Task.Run(ReadState, cancellationToken).ConfigureAwait(false);
        return ReadPendingOrders(_snapshot, shiftId);
    }

    public IReadOnlyList<OnlineOrder> ReadPendingOrders(int? shiftId) => ReadPendingOrders(ReadState(), shiftId);

    /// <summary>
    /// Only active slots are returned, newest first; a null shiftId returns them for every shift.
    /// </summary>
    public IReadOnlyList<OnlineOrderSlot> ReadOpenSlots(int? shiftId) => ReadState().Slots
        .Where(slot => slot.Status == OnlineSlotStatus.Active && (shiftId is null || slot.ShiftId == shiftId))
        .OrderByDescending(slot => slot.CreatedAt).ToList();

    /// <summary>Relê o pedido antes de o lançar: recusa-o se outro posto ou o cliente o alterou.</summary>
    public OnlineOrder ReadCurrentOrder(string orderId, int version)
    {
        // Ids match after trimming and ignoring case.
        var order = ReadState().Orders.FirstOrDefault(candidate => SameId(candidate.Id, orderId))
            ?? throw new InvalidOperationException("O pedido online já não existe na caixa local. Actualize a lista.");
        // Both a version change and a non-pending status reject the order, so an order that was
        // just decided also fails here.
        if (order.Version != version || order.Status != OnlineOrderStatus.Pending)
            throw new InvalidOperationException("O pedido online foi alterado ou já foi tratado noutro posto. Actualize os pedidos antes de confirmar novamente.");
        return order;
    }

    public bool IsOrderFromSlot(string orderId, string slotId)
    {
        if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(slotId)) return false;
        // The cached snapshot is checked first, and the store is re-read only when the id is
        // absent there, so a snapshot entry answers even if the store has since changed.
        var order = _snapshot.Orders.FirstOrDefault(candidate => SameId(candidate.Id, orderId))
            ?? ReadState().Orders.FirstOrDefault(candidate => SameId(candidate.Id, orderId));
        return order is not null && SameId(order.SlotId, slotId);
    }

    /// <summary>Marca as linhas decididas na caixa local e deixa a decisão na fila do Sincronizador.</summary>
    public async Task RecordDecisionAsync(OnlineOrderDecision decision, CancellationToken cancellationToken = default)
    {
        // All checks and edits run inside _store.Update. If the lambda throws, the await throws
        // too and _snapshot is not replaced.
        _snapshot = await Task.Run(() => _store.Update(state =>
        {
            var order = state.Orders.FirstOrDefault(candidate => SameId(candidate.Id, decision.OrderId))
                ?? throw new InvalidOperationException("O pedido online já não existe na caixa local. Actualize a lista.");
            if (order.Version != decision.ExpectedVersion)
                throw new InvalidOperationException("O pedido online foi alterado entretanto. Actualize os pedidos antes de confirmar novamente.");
            foreach (var line in order.Lines)
            {
                // Line ids match ignoring case. A line listed in neither list is left untouched,
                // and a line listed in both becomes Accepted because accepted is checked first.
                var accepted = decision.AcceptedLineIds.Contains(line.Id, StringComparer.OrdinalIgnoreCase);
                var rejected = decision.RejectedLineIds.Contains(line.Id, StringComparer.OrdinalIgnoreCase);
                if (!accepted && !rejected) continue;
                // Deciding a line that is no longer pending throws and aborts the whole update,
                // including lines already changed earlier in the loop.
                if (line.Status != OnlineOrderStatus.Pending)
                    throw new InvalidOperationException($"A linha «{line.Description}» já foi decidida. Actualize os pedidos.");
                line.Status = accepted ? OnlineOrderStatus.Accepted : OnlineOrderStatus.Rejected;
            }
            // The order's status settles only once no line is pending; one accepted and two
            // rejected lines give Accepted, all rejected give Rejected, and with any pending line
            // the order stays Pending.
            if (order.Lines.All(line => line.Status != OnlineOrderStatus.Pending))
                order.Status = order.Lines.Any(line => line.Status == OnlineOrderStatus.Accepted)
                    ? OnlineOrderStatus.Accepted : OnlineOrderStatus.Rejected;
            // The version is bumped even if no line matched, so a later ReadCurrentOrder with the
            // old version fails.
            order.Version++;
            order.UpdatedAt = DateTime.UtcNow;
            // Each call queues one outbox item carrying the whole decision as JSON.
            state.Outbox.Add(new OnlineOrderOutboxItem
            {
                Operation = "decision",
                EntityId = order.Id,
                PayloadJson = JsonSerializer.Serialize(decision, Json)
            });
            return state;
        }), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Com API directa publica o catálogo (publish) e cria o QR online; sem token/API key o QR
    /// fica pendente na fila do Sincronizador.</summary>
    public async Task<OnlineOrderSlot> CreateSlotAfterPublishingAsync(
        Func<Task> publish, int shiftId, string workstation, OnlineOrderChannel channel,
        int operatorId, string operatorName, int operatorLevel, CancellationToken cancellationToken = default)
    {
        if (!Enabled) throw new InvalidOperationException("Os pedidos online estão desactivados nesta empresa.");
        // Zero and negative shift ids are both refused.
        if (shiftId <= 0) throw new InvalidOperationException("Abra um turno antes de gerar o QR.");
        var slot = new OnlineOrderSlot
        {
            ShiftId = shiftId,
            CompanyId = OperationalCompanyId,
            Channel = channel,
            Workstation = workstation ?? string.Empty,
            OperatorId = operatorId,
            OperatorName = operatorName ?? string.Empty,
            OperatorLevel = operatorLevel,
            Status = OnlineSlotStatus.Pending
        };
        // Built before any API call so a queued slot already has a URL; it uses CompanyUid when
        // non-blank and CompanyId otherwise.
        slot.PublicUrl = BuildPublicUrl(slot);
        // Without direct API the slot stays Pending and is stored together with a create-slot
        // outbox item in one update.
        if (!UsesDirectApi)
        {
            _snapshot = await Task.Run(() => _store.Update(state =>
            {
                state.Slots.Add(slot);
                state.Outbox.Add(new OnlineOrderOutboxItem
                {
                    Operation = "create-slot",
                    EntityId = slot.Id,
                    PayloadJson = JsonSerializer.Serialize(slot, Json)
                });
                return state;
            }), cancellationToken).ConfigureAwait(false);
            return slot;
        }

        // Publishing runs first; if it throws, nothing is sent or stored for this slot.
        await publish().ConfigureAwait(false);
        using (var response = await SendAsync(HttpMethod.Post, "slots", slot, "slot", cancellationToken).ConfigureAwait(false))
        {
            var created = await ReadJsonAsync<OnlineOrderSlot>(response, cancellationToken).ConfigureAwait(false);
            // A response with no body leaves created null, so the slot becomes Active; company ids
            // and the URL from the server replace local values only when non-blank.
            slot.Status = created?.Status ?? OnlineSlotStatus.Active;
            if (!string.IsNullOrWhiteSpace(created?.CompanyId)) slot.CompanyId = created!.CompanyId;
            if (!string.IsNullOrWhiteSpace(created?.CompanyUid)) slot.CompanyUid = created!.CompanyUid;
            // The URL is rebuilt after a possible CompanyUid change, so it uses the server's
            // installation id.
            slot.PublicUrl = string.IsNullOrWhiteSpace(created?.PublicUrl) ? BuildPublicUrl(slot) : created!.PublicUrl;
            if (created is { Version: > 0 }) slot.Version = created.Version;
            slot.UpdatedAt = DateTime.UtcNow;
        }
        // Any slot with the same id is removed before adding, so the store keeps a single entry
        // per slot.
        _snapshot = await Task.Run(() => _store.Update(state =>
        {
            state.Slots.RemoveAll(candidate => SameId(candidate.Id, slot.Id));
            state.Slots.Add(slot);
            return state;
        }), cancellationToken).ConfigureAwait(false);
        return slot;
    }

    /// <summary>Explica porque um QR ainda não está activo (fila local, tentativas e último erro).</summary>
    public string ReadSlotDeliveryDiagnostic(string slotId)
    {
        var state = ReadState();
        var slot = state.Slots.FirstOrDefault(candidate => SameId(candidate.Id, slotId));
        if (slot is null) return "O QR não existe na caixa local de pedidos online.";
        if (slot.Status == OnlineSlotStatus.Active) return "O QR está activo.";
        if (slot.Status == OnlineSlotStatus.Closed) return "O QR foi fechado.";
        // Only a create-slot item for this slot explains a pending QR; with no such item, the slot
        // is neither active nor closed and is taken to be registered by the API.
        var queued = state.Outbox.FirstOrDefault(item => item.Operation == "create-slot" && SameId(item.EntityId, slotId));
        var text = queued is null
            ? "A API registou o QR, mas ainda não o activou."
            : $"O QR aguarda o envio pelo Sincronizador desde {queued.CreatedAt.ToLocalTime():HH:mm:ss} ({queued.Attempts} tentativa(s))."
              + (string.IsNullOrWhiteSpace(queued.LastError) ? string.Empty : " Último erro: " + queued.LastError);
        if (!UsesDirectApi) text += " Este posto não tem token/API key dos pedidos online.";
        // The API diagnostic is appended only when it has text, e.g. a waiting message or a failed
        // health check.
        return string.IsNullOrWhiteSpace(ApiDiagnostic) ? text : text + " " + ApiDiagnostic;
    }

    /// <summary>Publica na API os artigos do menu online (ou todos, sem menu), as salas e as mesas.</summary>
    public async Task PublishCatalogAsync(
        IEnumerable<Product> products, IEnumerable<Room>? rooms, IEnumerable<DiningTable>? tables,
        CancellationToken cancellationToken = default)
    {
        // Fails before any catalog data is read.
        if (!UsesDirectApi)
            throw new InvalidOperationException("Configure o token/API key dos pedidos online para publicar o catálogo.");
        // When MenuCatalogSource is set, it replaces the products argument entirely and runs on
        // the thread pool.
        var source = MenuCatalogSource is { } readCatalog
            ? await Task.Run(readCatalog, cancellationToken).ConfigureAwait(false)
            : products.ToList();
        // Null rooms or tables give null lists, which the JSON options leave out of the payload;
        // blocked tables are never published.
        var roomList = rooms?.Select(room => new CatalogRoom(room.Id, room.Name)).ToList();
        var tableList = tables?.Where(table => !table.IsBlocked)
            .Select(table => new CatalogTable(table.Id, table.RoomId, table.Name, table.Seats)).ToList();
        // Builds and sends one catalog for the given items and menu; the menu id and name are null
        // when no menu applies.
        async Task Publish(IReadOnlyList<Product> items, ProductMenu? menu)
        {
            // Availability needs the product available and either no stock control or stock above
            // 0, e.g. stock 0 with stock control gives false.
            var body = new CatalogPayload(OperationalCompanyId, _setting.DeviceId ?? string.Empty, DateTime.UtcNow,
                menu?.Id, menu?.Name,
                items.Select(product => new CatalogProduct(
                    product.Id, product.Code, product.Name, product.SecondaryName, product.FamilyId, product.FamilyName,
                    product.SubFamilyId, product.SubFamilyName, product.Unit, product.GrossPrice, product.VatRate,
                    product.IsAvailable && (!product.ControlsStock || product.Stock > 0m),
                    product.Modifiers.Select(modifier => new CatalogModifier(
                        modifier.Id, modifier.Code, modifier.Description, modifier.GrossPrice, modifier.IsOptional)).ToList()))
                    .ToList(),
                roomList, tableList);
            // The response is only disposed; success or failure handling rests with SendAsync.
            using var response = await SendAsync(HttpMethod.Put, "catalog", body, "catalog", cancellationToken).ConfigureAwait(false);
        }
        // Without a menu store everything in source is sent once with no menu; otherwise the menu
        // store drives the call with its online products and the resolved online menu.
        if (Menus is null) await Publish(source, null).ConfigureAwait(false);
        else await Menus.PublishOnlineAsync(
            catalog => Publish(catalog.OnlineProducts(source), catalog.Resolve(catalog.OnlineMenuId)),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Case order matters: 504 hits the 408-or-504 arm before &gt;= 500, so only other 5xx codes
    /// give the unavailable text, and 2xx to 4xx codes not listed fall to the generic text.
    /// </summary>
    public static string DescribeQrHttpFailure(int status) => status switch
    {
        400 or 422 => $"HTTP {status}: a API recusou os dados enviados. Verifique o catálogo publicado e a configuração da empresa.",
        401 => "HTTP 401: o token/API key dos pedidos online não é válido. Use Configuração > Pedidos online > Ligar ao portal e obter token.",
        403 => "HTTP 403: o token não autoriza esta empresa ou este posto nos pedidos online.",
        404 => "HTTP 404: o endereço da API dos pedidos online não foi encontrado. Verifique o endereço da API configurado.",
        408 or 504 => $"HTTP {status}: a API dos pedidos online não respondeu a tempo. Tente novamente.",
        >= 500 => $"HTTP {status}: a API dos pedidos online está indisponível. Tente novamente dentro de alguns minutos.",
        _ => $"HTTP {status}: a API dos pedidos online recusou o pedido."
    };

    /// <summary>
    /// Only the HTTP client is disposed.
    /// </summary>
    public void Dispose() => _http?.Dispose();

    /// <summary>
    /// Any response SendAsync returns counts as healthy. A request exception with 401 or 403 gives
    /// Unauthorized, any other status Unavailable, and other exception types propagate.
    /// </summary>
    private async Task<OnlineApiHealthCheck> CheckHealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "health", null, "health", cancellationToken).ConfigureAwait(false);
            return new(OnlineApiHealthState.Healthy, true, "API dos pedidos online disponível.", (int)response.StatusCode);
        }
        catch (OnlineApiRequestException exception)
        {
            var state = exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? OnlineApiHealthState.Unauthorized : OnlineApiHealthState.Unavailable;
            return new(state, true, exception.Message, (int?)exception.StatusCode);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, object? body, string operation, CancellationToken cancellationToken)
    {
        // The guard also backs the null-forgiving uses below, since direct mode implies _http, and
        // with it _control, was created.
        if (!UsesDirectApi) throw new InvalidOperationException("Configure o token/API key dos pedidos online neste posto.");
        return await _control!.SendAsync(async () =>
        {
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _setting.ApiKey.Trim());
            if (!string.IsNullOrWhiteSpace(_setting.DeviceId)) request.Headers.TryAddWithoutValidation("X-Device-Id", _setting.DeviceId.Trim());
            // The runtime type is passed so the private records serialise all their properties,
            // not just those of object.
            if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            return await _http!.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }, operation, () => DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        var text = response.Content is null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // An empty or whitespace body gives null; malformed JSON becomes an
        // InvalidOperationException keeping the parser error as inner exception.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonSerializer.Deserialize<T>(text, Json); }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("A API dos pedidos online devolveu uma resposta inválida.", exception);
        }
    }

    private OnlineOrderSyncState ReadState() => _snapshot = _store.Read();

    /// <summary>
    /// An order counts as pending only if it and at least one of its lines are pending; results are
    /// oldest first.
    /// </summary>
    private static IReadOnlyList<OnlineOrder> ReadPendingOrders(OnlineOrderSyncState state, int? shiftId) => state.Orders
        .Where(order => order.Status == OnlineOrderStatus.Pending
                        && order.Lines.Any(line => line.Status == OnlineOrderStatus.Pending)
                        && (shiftId is null || order.ShiftId == shiftId))
        .OrderBy(order => order.CreatedAt).ToList();

    private string BuildPublicUrl(OnlineOrderSlot slot)
    {
        // The QrCode channel uses MenuBaseUrl and every other channel the employee URL; a blank
        // root gives a relative result such as "7/abc" for installation 7 and token abc.
        var root = (slot.Channel == OnlineOrderChannel.QrCode ? _setting.MenuBaseUrl : _setting.EmployeeMenuBaseUrl)?.Trim() ?? string.Empty;
        if (root.Length > 0 && !root.EndsWith("/", StringComparison.Ordinal)) root += "/";
        var installation = string.IsNullOrWhiteSpace(slot.CompanyUid) ? slot.CompanyId : slot.CompanyUid;
        return root + Uri.EscapeDataString(installation) + "/" + Uri.EscapeDataString(slot.Token);
    }

    /// <summary>
    /// Used for settings and case-sensitive, unlike SameId, which ignores case for ids.
    /// </summary>
    private static bool Same(string? left, string? right)
        => string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.Ordinal);

    private static bool SameId(string? left, string? right)
        => string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    private sealed record CatalogPayload(
        string CompanyId, string DeviceId, DateTime PublishedAt, Guid? MenuId, string? MenuName,
        List<CatalogProduct> Products, List<CatalogRoom>? Rooms, List<CatalogTable>? Tables);

    /// <summary>
    /// Description is filled from the product's SecondaryName and Price from its gross price.
    /// </summary>
    private sealed record CatalogProduct(
        int Id, string Code, string Name, string Description, int FamilyId, string Family, int SubFamilyId,
        string SubFamily, string Unit, decimal Price, decimal VatRate, bool Available, List<CatalogModifier> Modifiers);

    private sealed record CatalogModifier(int Id, string Code, string Description, decimal Price, bool Optional);

    private sealed record CatalogRoom(int Id, string Name);

    private sealed record CatalogTable(int Id, int RoomId, string Name, int Seats);
}
