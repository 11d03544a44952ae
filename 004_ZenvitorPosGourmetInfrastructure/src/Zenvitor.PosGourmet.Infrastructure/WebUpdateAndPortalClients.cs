/*
 * Links a POS device to a web portal. The device sends a fresh RSA public key, opens the
 * verification address the portal returns, and polls every two seconds until the portal's expiry
 * time. It accepts the token only once approval arrives and the token decrypts with the matching
 * private key and names the approved company. ValidateAuthorizedCompany is a separate check that
 * callers run on the result against the fiscal company currently open.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Result returned by the portal when the owner authorizes a company from the phone.</summary>
public sealed record PosPortalLinkResult(string Token, int CompanyId, string CompanyUid);

/// <summary>Creates a short-lived link attempt and waits for the portal to report the selected company.</summary>
public sealed class PosPortalLinkClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>Refuses delayed approvals from a company different from the ERP currently in use.</summary>
    public static void ValidateAuthorizedCompany(PosPortalLinkResult result, string expectedCompanyUid)
    {
        // An empty expected or returned company UID also fails. Both are trimmed and compared
        // case-insensitively.
        if (string.IsNullOrWhiteSpace(expectedCompanyUid) || string.IsNullOrWhiteSpace(result.CompanyUid)
            || !string.Equals(expectedCompanyUid.Trim(), result.CompanyUid.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"A empresa autorizada no portal não corresponde à empresa fiscal actualmente aberta no POS. Volte a autorizar seleccionando {expectedCompanyUid}. O token anterior não foi substituído.");
        }
    }

    /// <summary>
    /// Portal JSON is matched to the response classes without regard to property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private sealed class LinkStartResponse { public DateTimeOffset ExpiresAt { get; set; } public string Id { get; set; } = string.Empty; public string PollSecret { get; set; } = string.Empty; public string VerificationUrl { get; set; } = string.Empty; }
    private sealed class LinkStatusResponse { public string Status { get; set; } = string.Empty; public string? Algorithm { get; set; } public string? EncryptedToken { get; set; } public int CompanyId { get; set; } public string? CompanyUid { get; set; } }
    /// <summary>
    /// An injected client is used as given, with its own base address and timeout. Otherwise the
    /// address comes from the company's registry setting and requests time out after 20 seconds.
    /// </summary>
    public PosPortalLinkClient(HttpClient? httpClient = null, ZenvitorErpConfiguration? configuration = null) { _http = httpClient ?? new() { BaseAddress = new(PortalAddress(configuration)), Timeout = TimeSpan.FromSeconds(20) }; }
    /// <summary>Portal address in the company's settings (ZenvitorERP - {company}\SERVICOS\URL_PORTAL), today's portal when unset.</summary>
    private static string PortalAddress(ZenvitorErpConfiguration? configuration)
    {
        // With no configuration, no registry key is opened and the default address is used.
        using var key = configuration is null ? null : Microsoft.Win32.Registry.CurrentUser.OpenSubKey($"Software\\VB and VBA Program Settings\\ZenvitorERP - {configuration.CompanyId}\\SERVICOS");
        var url = Convert.ToString(key?.GetValue("URL_PORTAL"))?.Trim() ?? string.Empty;
        // A trailing slash is required so relative paths such as "pos-link/start" are appended to
        // the base path rather than replacing its last segment.
        return url.Length == 0 ? "https://api.pos-portal.example/api/" : url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
    }
    /// <summary>Creates an RSA key pair, opens the portal, and returns the authorized company token.</summary>
    public async Task<PosPortalLinkResult> LinkAsync(Guid deviceId, string deviceName, Action<Uri> openPortal, CancellationToken cancellationToken = default)
    {
        // The key pair lives only for this call. Only the public half leaves the device, so only
        // this attempt can decrypt the token.
        using var rsa = RSA.Create(2048);
        var public_ = ExportPublicKeyPem(rsa);
        var startBody = new { publicKey = public_, deviceId, deviceName = string.IsNullOrWhiteSpace(deviceName) ? "POS Gourmet" : deviceName.Trim() };
        using var startResponse = await _http.PostAsJsonAsync("pos-link/start", startBody, cancellationToken).ConfigureAwait(false);
        startResponse.EnsureSuccessStatusCode();
        var start = await startResponse.Content.ReadFromJsonAsync<LinkStartResponse>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("O portal não devolveu os dados de ligação.");
        // Only an absolute https address is passed to openPortal.
        if (!Uri.TryCreate(start.VerificationUrl, UriKind.Absolute, out var portalUrl) || portalUrl.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("O portal devolveu um endereço de autorização inválido.");
        openPortal(portalUrl);
        var expiresAt = start.ExpiresAt.ToUniversalTime();
        while (DateTimeOffset.UtcNow < expiresAt)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, $"pos-link/{Uri.EscapeDataString(start.Id)}/status"); request.Headers.TryAddWithoutValidation("X-POS-Link-Secret", start.PollSecret);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var status = await response.Content.ReadFromJsonAsync<LinkStatusResponse>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Resposta de ligação inválida.");
            // Every status other than "approved" just keeps polling until expiry or cancellation.
            if (!string.Equals(status.Status, "approved", StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(status.Algorithm, "RSA-OAEP-256", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(status.EncryptedToken)) throw new InvalidOperationException("O token autorizado não está cifrado correctamente.");
            // Malformed base64 or a token encrypted for another key throws here, and the exception
            // is not caught, which ends the attempt.
            var plain = Encoding.UTF8.GetString(rsa.DecryptOaepSha256(Convert.FromBase64String(status.EncryptedToken)));
            var parts = plain.Split('.', StringSplitOptions.RemoveEmptyEntries);
            // The token must have three dot-separated parts: "cpo1", then a company number equal
            // to the approved CompanyId. For example, "cpo1.42.x" is accepted only when CompanyId
            // is 42.
            if (parts.Length != 3 || parts[0] != "cpo1" || !int.TryParse(parts[1], out var tokenCompanyId) || tokenCompanyId != status.CompanyId) throw new InvalidOperationException("O token recebido não pertence à empresa autorizada.");
            return new PosPortalLinkResult(plain, status.CompanyId, status.CompanyUid ?? string.Empty);
        }
        // Reached when the portal's expiry time passes without an approved status.
        throw new TimeoutException("A autorização no portal expirou. Inicie novamente a ligação no POS.");
    }
    /// <summary>
    /// Builds a PEM block with 64-character lines. A 2048-bit key encodes to 294 bytes, or 392
    /// base64 characters, which gives (392 + 63) / 64 = 7 lines with 8 characters on the last one.
    /// </summary>
    private static string ExportPublicKeyPem(RSA rsa)
    { var encoded = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()); var lines = Enumerable.Range(0, (encoded.Length + 63) / 64).Select(index => encoded.Substring(index * 64, Math.Min(64, encoded.Length - index * 64))); return "-----BEGIN PUBLIC KEY-----\n" + string.Join("\n", lines) + "\n-----END PUBLIC KEY-----"; }
    public void Dispose() => _http.Dispose();
}
