/*
 * Defines login outcomes, denial reasons, initial-password reasons and the authenticator, which
 * returns an ErpUserSession. Aliases such as Failed, Locked and Wait share values with other
 * members, so ToString may print either name.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public enum OperatorLoginStatus
{
    None,
    Authenticated,
    Denied,
    Failed = Denied,
    Throttled,
    Locked = Throttled,
    Wait = Throttled,
    NoAccess,
    PasswordChangeRequired,
    PinChangeRequired = PasswordChangeRequired,
    Unavailable
}

public enum OperatorLoginDenial
{
    InvalidCredential,
    NoAccess
}

public enum ErpInitialPasswordReason
{
    EmptyPassword,
    MissingPassword = EmptyPassword,
    OriginalPassword
}

/// <summary>Valida as credenciais de um operador do ERP e devolve a sessão aberta.</summary>
public interface IOperatorCredentialAuthenticator
{
    ErpUserSession Authenticate(string loginName, string credential);
}
