/*
 * Sends a WhatsApp text through a company's HTTP gateway. ValidateRequest checks the message and
 * normalises the phone number. SendAsync then reads the gateway URL and optional key from the
 * company's WHATSAPP registry key on each call, posts JSON with "to" and "text" to the "messages"
 * path below that URL, and returns the reply's "id" string. Unreachable gateways and refused
 * messages become InvalidOperationException, while a cancellation the caller requests propagates
 * unchanged. One HttpClient with a 30-second timeout is shared by all instances.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Envia mensagens de texto pelo serviço (gateway) de WhatsApp da empresa. O endereço e a chave
/// ficam nas definições da empresa, em ZenvitorERP - {empresa}\WHATSAPP (ApiUrl, ApiKey).</summary>
public sealed class ZenvitorWhatsAppService
{
    private const string SettingsRoot = "Software\\VB and VBA Program Settings";
    private const int MaximumMessageLength = 4096;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ZenvitorErpConfiguration _configuration;

    public ZenvitorWhatsAppService(ZenvitorErpConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Same registry layout as the company settings read by ZenvitorErpConfiguration.
    /// </summary>
    private string AppRoot => $"{SettingsRoot}\\ZenvitorERP - {_configuration.CompanyId}";

    /// <summary>Valida o pedido e devolve o número no formato internacional (+244 quando falta o indicativo).</summary>
    public static string ValidateRequest(string phone, string message)
    {
        // The message is checked before the phone number.
        if (string.IsNullOrWhiteSpace(message)) throw new InvalidOperationException("A mensagem de WhatsApp está vazia.");
        if (message.Length > MaximumMessageLength)
            throw new InvalidOperationException($"A mensagem de WhatsApp excede o limite de {MaximumMessageLength} caracteres.");
        var text = (phone ?? string.Empty).Trim();
        var digits = new string(text.Where(char.IsDigit).ToArray());
        // Only digits, spaces and + - . ( ) / are allowed, and '+' may appear only as the first
        // character.
        var valid = text.Length > 0 && text.All(character => char.IsDigit(character) || " +-.()/".IndexOf(character) >= 0)
                    && text.LastIndexOf('+') <= 0;
        // Without a leading '+', a "00" prefix is dropped, or a 9-digit number gets 244 prepended
        // (giving 12 digits). With '+', the digits are used as typed.
        if (!text.StartsWith("+", StringComparison.Ordinal) && digits.StartsWith("00", StringComparison.Ordinal)) digits = digits.Substring(2);
        else if (!text.StartsWith("+", StringComparison.Ordinal) && digits.Length == 9) digits = "244" + digits;
        // The digits must number 10 to 15 and not start with 0, so a 9-digit number written with
        // '+' is rejected.
        if (!valid || digits.Length < 10 || digits.Length > 15 || digits[0] == '0')
            throw new InvalidOperationException($"O número «{text}» não é um número de WhatsApp válido. Indique-o com o indicativo do país (ex.: +244 9XX XXX XXX).");
        return "+" + digits;
    }

    /// <summary>Envia a mensagem pelo gateway configurado e devolve a identificação que o gateway lhe deu.</summary>
    public async Task<string> SendAsync(string phone, string message, CancellationToken cancellationToken = default)
    {
        var to = ValidateRequest(phone, message);
        string apiUrl, apiKey;
        using (var key = Registry.CurrentUser.OpenSubKey(AppRoot + "\\WHATSAPP"))
        {
            apiUrl = Convert.ToString(key?.GetValue("ApiUrl"))?.Trim() ?? string.Empty;
            apiKey = Convert.ToString(key?.GetValue("ApiKey"))?.Trim() ?? string.Empty;
        }
        // A trailing slash is added so "messages" resolves below the configured path instead of
        // replacing its last segment. An empty or non-http(s) URL counts as not configured.
        if (!Uri.TryCreate(apiUrl.EndsWith("/", StringComparison.Ordinal) ? apiUrl : apiUrl + "/", UriKind.Absolute, out var root)
            || root.Scheme != Uri.UriSchemeHttps && root.Scheme != Uri.UriSchemeHttp)
            throw new InvalidOperationException("O envio por WhatsApp não está configurado nesta empresa. Indique o endereço do serviço de WhatsApp nas definições da empresa.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(root, "messages"))
        {
            Content = JsonContent.Create(new { to, text = message })
        };
        // The Bearer header is sent only when a key is set.
        if (apiKey.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        HttpResponseMessage response;
        // A TaskCanceledException while the caller's token is not cancelled is the client timeout
        // and is treated as a network failure; the caller's own cancellation is not caught.
        try { response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is HttpRequestException
                                          || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException("Não foi possível contactar o serviço de WhatsApp. Verifique a ligação e tente novamente.", exception);
        }
        using (response)
        {
            // The body is read before the status check; the refusal message carries only the
            // status code.
            var body = response.Content is null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"O serviço de WhatsApp recusou a mensagem para {to} (HTTP {(int)response.StatusCode}).");
            try
            {
                // A blank body is parsed as an empty object. A non-object reply, a missing or
                // non-string "id", or invalid JSON returns an empty string, so success without an
                // id is not an error.
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                return document.RootElement.ValueKind == JsonValueKind.Object
                       && document.RootElement.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                    ? id.GetString() ?? string.Empty
                    : string.Empty;
            }
            catch (JsonException) { return string.Empty; }
        }
    }
}
