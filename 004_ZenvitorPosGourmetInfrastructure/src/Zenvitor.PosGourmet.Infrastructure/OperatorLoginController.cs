/*
 * Handles operator sign-in at a POS station by PIN or password. It throttles each operator after
 * repeated failures and keeps a recent-operator list, both saved as JSON. OperatorLoginStore loads
 * and normalizes the preferences and rewrites the file after each recorded failure or success.
 * OperatorLoginController holds the selected operator and the digits typed so far, checks the
 * throttle, and runs the authenticator on a worker thread. It maps the authenticator's result or
 * exception to a status and a message. Every visible change raises Changed, and Busy rejects
 * selecting, cancelling, typing and new submissions while an attempt is in flight.
 */
using Zenvitor.PosGourmet.Core.Domain;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class OperatorLoginPreferences
{
    /// <summary>
    /// The constructor folds any stored value to either 6 or 8.
    /// </summary>
    public int RecentOperatorCount { get; set; } = 8;
    /// <summary>
    /// 0 accepts any PIN of 4 to 6 digits, while 4 or 6 demands exactly that length; any other
    /// loaded value is reset to 0.
    /// </summary>
    public int ExpectedPinDigits { get; set; }
    public bool AutoSubmit { get; set; }
    public List<int> RecentOperatorIds { get; set; } = [];
    /// <summary>
    /// Keyed by operator id; an operator's entry is dropped on their next successful sign-in.
    /// </summary>
    public Dictionary<int, OperatorLoginAttempts> Attempts { get; set; } = [];
}
/// <summary>
/// BlockedUntil keeps its default until a fifth failure, and a time in the past yields a RetryAfter
/// of 0.
/// </summary>
public sealed class OperatorLoginAttempts { public int Failures { get; set; } public DateTimeOffset BlockedUntil { get; set; } }
public sealed class OperatorLoginStore
{
    private readonly string? _path;
    public OperatorLoginPreferences Settings { get; private set; }
    /// <summary>
    /// A supplied settings object wins over the file and is normalized in place; a missing file or
    /// a JSON null gives defaults.
    /// </summary>
    public OperatorLoginStore(string? path, OperatorLoginPreferences? settings = null)
    {
        _path = path;
        Settings = settings ?? (path is not null && File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<OperatorLoginPreferences>(File.ReadAllText(path)) ?? new() : new());
        if (Settings.ExpectedPinDigits is not (0 or 4 or 6)) Settings.ExpectedPinDigits = 0;
        // For example, 5 becomes 6, while 7 and 20 both become 8.
        Settings.RecentOperatorCount = Settings.RecentOperatorCount <= 6 ? 6 : 8;
        // The JSON may carry explicit nulls for these collections, which the property initializers
        // do not prevent.
        Settings.RecentOperatorIds ??= [];
        Settings.Attempts ??= [];
    }
    /// <summary>
    /// Keeps one file per company and per product/workstation pair, named with the first 16 hex
    /// characters of a SHA-256 of "product|workstation".
    /// </summary>
    public static string PathFor(int companyId, string productName)
    {
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(productName + "|" + PosWorkstationIdentity.CurrentRoomVisibilityWorkstation))).Substring(0, 16);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "POS Login", $"empresa-{companyId}-{digest}.json");
    }
    /// <summary>
    /// Rounds up so that 0.2 s remaining reports 1 rather than 0; an expired block or an unknown
    /// operator gives 0.
    /// </summary>
    public int RetryAfter(int userId, DateTimeOffset now)
        => Settings.Attempts.TryGetValue(userId, out OperatorLoginAttempts? item) ? (int)Math.Ceiling(Math.Max(0, (item.BlockedUntil - now).TotalSeconds)) : 0;
    public void Failed(int userId, DateTimeOffset now)
    {
        if (!Settings.Attempts.TryGetValue(userId, out OperatorLoginAttempts? item)) Settings.Attempts[userId] = item = new();
        item.Failures++;
        // Traced: the 5th failure blocks for 30 s, the 6th for 60 s, and the 14th onward is capped
        // at 300 s.
        if (item.Failures >= 5) item.BlockedUntil = now.AddSeconds(Math.Min(300, 30 * (item.Failures - 4)));
        Save();
    }
    /// <summary>
    /// Moves the operator to the front of the recent list without duplicates and keeps at most 32
    /// ids; RecentOperatorCount is not applied here.
    /// </summary>
    public void Succeeded(int userId) { Settings.Attempts.Remove(userId); Settings.RecentOperatorIds.Remove(userId); Settings.RecentOperatorIds.Insert(0, userId); Settings.RecentOperatorIds = Settings.RecentOperatorIds.Take(32).ToList(); Save(); }
    private void Save()
    {
        // Without a path the store lives only in memory.
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a unique temp file and moving it over the target means the target is never
        // left half-written; the finally removes the temp file if the move did not happen.
        string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(Settings)); File.Move(temp, _path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
/// <summary>
/// ToString lists only Status and InitialReason, so Session and InitialCredential stay out of text
/// output, and JsonIgnore keeps InitialCredential out of JSON.
/// </summary>
public sealed record OperatorLoginResult(OperatorLoginStatus Status, ErpUserSession? Session = null, ErpInitialPasswordReason? InitialReason = null, [property:System.Text.Json.Serialization.JsonIgnore] string InitialCredential = "")
{
    public override string ToString() => $"OperatorLoginResult {{ Status = {Status}, InitialReason = {InitialReason} }}";
}
public sealed record OperatorLoginAudit(int CompanyId, int OperatorId, string Workstation, OperatorLoginStatus Status);
public sealed class OperatorLoginController
{
    private readonly IOperatorCredentialAuthenticator _authenticator;
    private readonly OperatorLoginStore _store;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<OperatorLoginAudit>? _audit;
    private readonly int _companyId;
    /// <summary>
    /// Cleared on Select, on Cancel and when an attempt starts.
    /// </summary>
    private string _pin = string.Empty;
    public OperatorLoginController(IOperatorCredentialAuthenticator authenticator, OperatorLoginStore store, int companyId, Action<OperatorLoginAudit>? audit = null, Func<DateTimeOffset>? clock = null)
    { _authenticator = authenticator; _store = store; _companyId = companyId; _audit = audit; _clock = clock ?? (() => DateTimeOffset.UtcNow); }
    public event EventHandler? Changed;
    public ErpLoginUser? Selected { get; private set; }
    public bool Busy { get; private set; }
    public OperatorLoginStatus Status { get; private set; }
    public int PinLength => _pin.Length;
    public int RetryAfter => Selected is null ? 0 : _store.RetryAfter(Selected.Id, _clock());
    /// <summary>
    /// Shows one filled dot per typed digit, padded with open dots to the expected length, or to 4
    /// when the length is flexible. For example, with 6 expected and 2 typed it gives "● ● ○ ○ ○
    /// ○".
    /// </summary>
    public string Mask => string.Join(" ", Enumerable.Range(0, Math.Max(_pin.Length, _store.Settings.ExpectedPinDigits == 0 ? 4 : _store.Settings.ExpectedPinDigits)).Select(i => i < _pin.Length ? "●" : "○"));
    public string Message { get; private set; } = "Seleccione o operador para começar.";
    public void Select(ErpLoginUser user) { if (Busy) return; Selected = user; _pin = ""; Status = OperatorLoginStatus.None; Message = _store.Settings.ExpectedPinDigits == 0 ? "Introduza o PIN de 4 a 6 dígitos." : $"Introduza o PIN de {_store.Settings.ExpectedPinDigits} dígitos."; Notify(); }
    public void Cancel() { if (Busy) return; Selected = null; _pin = ""; Status = OperatorLoginStatus.None; Message = "Seleccione o operador para começar."; Notify(); }
    /// <summary>
    /// Returns true only when AutoSubmit is on, the length is fixed and the PIN is now complete,
    /// telling the caller to submit. A flexible length caps input at 6.
    /// </summary>
    public bool AddDigit(char digit)
    {
        int expected = _store.Settings.ExpectedPinDigits == 0 ? 6 : _store.Settings.ExpectedPinDigits;
        if (Busy || Selected is null || RetryAfter > 0 || digit is < '0' or > '9' || _pin.Length >= expected) return false;
        _pin += digit; Status = OperatorLoginStatus.None; Message = _store.Settings.ExpectedPinDigits == 0 ? "Introduza o PIN de 4 a 6 dígitos." : $"Introduza o PIN de {_store.Settings.ExpectedPinDigits} dígitos."; Notify();
        return _store.Settings.AutoSubmit && _store.Settings.ExpectedPinDigits > 0 && _pin.Length == expected;
    }
    public void Backspace() { if (!Busy && _pin.Length > 0) { _pin = _pin[..^1]; Notify(); } }
    /// <summary>
    /// A PIN outside 4–6 digits, or of the wrong fixed length, only sets a message and returns None
    /// without counting a failure.
    /// </summary>
    public Task<OperatorLoginResult> SubmitPinAsync() => Busy || Selected is null ? Task.FromResult(new OperatorLoginResult(OperatorLoginStatus.None)) : _pin.Length is < 4 or > 6 || _store.Settings.ExpectedPinDigits > 0 && _pin.Length != _store.Settings.ExpectedPinDigits ? Task.FromResult(Invalid("Complete o PIN para entrar.")) : AuthenticateAsync(_pin, true);
    /// <summary>
    /// Passwords skip the length checks and go straight to authentication.
    /// </summary>
    public Task<OperatorLoginResult> SubmitPasswordAsync(string? password) => AuthenticateAsync(password, false);
    private OperatorLoginResult Invalid(string message) { Message = message; Notify(); return new(OperatorLoginStatus.None); }
    private async Task<OperatorLoginResult> AuthenticateAsync(string? credential, bool pin)
    {
        // The throttle is checked before Busy is set, so a blocked operator never reaches the
        // authenticator.
        if (Busy || Selected is null) return new(OperatorLoginStatus.None); if (RetryAfter > 0) { Message = $"Aguarde {RetryAfter} s e tente novamente."; Status = OperatorLoginStatus.Throttled; Notify(); return new(Status); }
        // The PIN is cleared before awaiting, so it is gone whatever the outcome.
        var user = Selected; Busy = true; Message = "A entrar…"; _pin = ""; Notify();
        OperatorLoginResult result;
        // If recording success throws, the generic catch below reports Unavailable. A required
        // password change records no failure and returns the credential only for OriginalPassword.
        // A denial counts a failure, but if that save fails it returns Unavailable at once,
        // skipping the audit.
        try { var session = await Task.Run(() => _authenticator.Authenticate(user.LoginName, credential!)); _store.Succeeded(user.Id); Message = "Bem-vindo. A abrir o POS…"; result = new(OperatorLoginStatus.Authenticated, session); }
        catch (ErpPasswordChangeRequiredException required) { Message = "Defina a sua palavra-passe para continuar."; result = new(OperatorLoginStatus.PasswordChangeRequired, InitialReason: required.Reason, InitialCredential: required.Reason == ErpInitialPasswordReason.OriginalPassword ? credential! : ""); }
        catch (OperatorLoginDeniedException denied) { try { _store.Failed(user.Id, _clock()); } catch { Message = "Não foi possível proteger o início de sessão. Contacte o responsável."; Busy = false; Notify(); return new(OperatorLoginStatus.Unavailable); } result = new(denied.Reason == OperatorLoginDenial.NoAccess ? OperatorLoginStatus.NoAccess : OperatorLoginStatus.Denied); Message = result.Status == OperatorLoginStatus.NoAccess ? "Utilizador sem acesso a este posto." : pin ? "PIN incorreto." : "Palavra-passe incorreta."; }
        catch { Message = "Base indisponível. Tente novamente."; result = new(OperatorLoginStatus.Unavailable); }
        finally { credential = ""; Busy = false; }
        // Audit exceptions are swallowed so the audit sink cannot alter the returned result.
        Status = result.Status; try { _audit?.Invoke(new(_companyId, user.Id, PosWorkstationIdentity.CurrentRoomVisibilityWorkstation, Status)); } catch { } Notify(); return result;
    }
    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);
}
