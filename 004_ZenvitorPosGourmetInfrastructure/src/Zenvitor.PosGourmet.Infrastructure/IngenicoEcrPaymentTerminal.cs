/*
 * Talks to an HTTP middleware for a card terminal through one HttpClient built from the settings.
 * Each operation sends a request to a configured path and reads the body as text. On a failure
 * status it throws with a message pulled from that body; otherwise Parse turns the body into a
 * TerminalPaymentResult. The transaction id links the calls: the sale response must supply it, and
 * the status and cancel calls put it into their path templates. Field names and status words are
 * matched against several alternatives, so differently shaped responses map to the same result.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class IngenicoEcrPaymentTerminal : IPaymentTerminal, IDisposable
{
    private readonly PaymentTerminalSetting _setting;
    private readonly HttpClient _client;
    public string ProviderName => "Ingenico ECR";

    public IngenicoEcrPaymentTerminal(PaymentTerminalSetting setting)
    {
        _setting = setting;
        if (!Uri.TryCreate(setting.BaseUrl, UriKind.Absolute, out var baseAddress))
            throw new InvalidOperationException("Configure o endereço do middleware Ingenico ECR.");
        // The timeout is clamped to 10–600 seconds, so a setting of 0 gives 10 seconds and 1000
        // gives 600.
        _client = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(Math.Clamp(setting.TimeoutSeconds, 10, 600)) };
        // The bearer header is sent only when a key is configured, and surrounding whitespace is
        // trimmed from the key.
        if (!string.IsNullOrWhiteSpace(setting.ApiKey))
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", setting.ApiKey.Trim());
    }

    public void Dispose() => _client.Dispose();

    public async Task TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _client.GetAsync(_setting.HealthPath, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<TerminalPaymentResult> StartPaymentAsync(decimal amount, string reference, CancellationToken cancellationToken = default)
    {
        // Rounds to cents with midpoints away from zero, so 12.345 is sent as 12.35 with
        // amountMinorUnits 1235. Because of this rounding, the multiply-by-100 cast to long loses
        // nothing.
        var rounded = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        var request = new
        {
            terminalId = _setting.TerminalId,
            operation = "sale",
            transactionReference = reference,
            currency = "AOA",
            amount = rounded,
            amountMinorUnits = (long)(rounded * 100)
        };
        using var response = await _client.PostAsJsonAsync(_setting.SalePath, request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("O middleware Ingenico recusou o pagamento: " + ResponseMessage(body, response.ReasonPhrase));
        }
        // The fallback id is empty, so the sale response must carry its own id or Parse throws.
        return Parse(body, string.Empty);
    }

    public async Task<TerminalPaymentResult> GetPaymentAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        using var response = await _client.GetAsync(Path(_setting.StatusPath, transactionId), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Não foi possível consultar o terminal: " + ResponseMessage(body, response.ReasonPhrase));
        return Parse(body, transactionId);
    }

    public async Task<TerminalPaymentResult> CancelPaymentAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        var request = new { terminalId = _setting.TerminalId, reason = "cancelled_by_pos" };
        using var response = await _client.PostAsJsonAsync(Path(_setting.CancelPath, transactionId), request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("O terminal não confirmou o cancelamento: " + ResponseMessage(body, response.ReasonPhrase));
        var result = Parse(body, transactionId);
        // A cancel reply that still reads as pending, or has no status at all, came back with a
        // success code and is reported as Cancelled. Any other status, such as Approved, is
        // returned unchanged.
        return result.Status == TerminalPaymentStatus.Pending ? result with { Status = TerminalPaymentStatus.Cancelled } : result;
    }

    /// <summary>
    /// Replaces every "{id}" in the template, ignoring case, with the URL-escaped id. "$" is
    /// doubled because Regex.Replace treats "$" in a replacement as a substitution marker.
    /// </summary>
    private static string Path(string template, string id) => System.Text.RegularExpressions.Regex.Replace(template, "{id}", Uri.EscapeDataString(id).Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private static TerminalPaymentResult Parse(string json, string fallbackId)
    {
        // A blank body is read as an empty object, so the id falls back to fallbackId and the
        // status to "pending". A non-JSON body makes JsonDocument.Parse throw.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var root = document.RootElement;
        var id = String(root, "transactionId", "id", "paymentId", "reference") ?? fallbackId;
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("A resposta do middleware não contém o identificador da transacção.");
        var rawStatus = String(root, "status", "state", "result") ?? "pending";
        // Case and surrounding spaces are ignored. Any unrecognised word, including the default
        // "pending", maps to Pending.
        var status = rawStatus.Trim().ToUpperInvariant() switch
        {
            "APPROVED" or "AUTHORISED" or "AUTHORIZED" or "SUCCESS" or "COMPLETED" => TerminalPaymentStatus.Approved,
            "DECLINED" or "REFUSED" or "REJECTED" or "FAILED" => TerminalPaymentStatus.Declined,
            "CANCELLED" or "CANCELED" or "VOIDED" => TerminalPaymentStatus.Cancelled,
            "ERROR" => TerminalPaymentStatus.Error,
            _ => TerminalPaymentStatus.Pending
        };
        // The message falls back to the raw status text, and the approval code and provider
        // reference fall back to empty strings.
        return new TerminalPaymentResult(id, status,
            String(root, "message", "detail", "description") ?? rawStatus,
            String(root, "approvalCode", "authorisationCode", "authorizationCode") ?? string.Empty,
            String(root, "providerReference", "acquirerReference", "rrn") ?? string.Empty);
    }

    /// <summary>
    /// Returns the first listed property whose value is a string or a number; numbers come back as
    /// their JSON text. Properties holding null, objects or arrays are skipped.
    /// </summary>
    private static string? String(JsonElement root, params string[] names)
    {
        foreach (var name in names)
            if (root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                return value.ToString();
        return null;
    }

    private static string ResponseMessage(string body, string? fallback)
    {
        // A body that fails to parse lands in the catch, which returns the raw body, or the
        // fallback if the body is blank. Parsed JSON without any of the listed fields also uses
        // the fallback.
        try
        {
            using var document = JsonDocument.Parse(body);
            return String(document.RootElement, "message", "detail", "error") ?? fallback ?? "erro desconhecido";
        }
        catch
        {
            return string.IsNullOrWhiteSpace(body) ? fallback ?? "erro desconhecido" : body;
        }
    }
}
