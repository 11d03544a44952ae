/*
 * Records hold an operator's login identity and session, deriving initials, catalog permission and
 * a display role from their fields, while two exceptions carry the reason a sign-in needs a new
 * password or was refused.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpLoginUser(
    int Id,
    string LoginName,
    string DisplayName,
    int Level,
    int ProfileId,
    string ProfileName)
{
    /// <summary>
    /// Uses the first letter of at most two space-separated words, so "ana maria silva" gives "AM"
    /// and a blank name gives an empty string.
    /// </summary>
    public string Initials
        => string.Concat(DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(x => char.ToUpperInvariant(x[0])));
}

public sealed record ErpUserSession(
    int Id,
    string LoginName,
    string DisplayName,
    int Level,
    int ProfileId,
    string ProfileName,
    int SubUnitId = 1,
    int CashRegisterTypeId = 0,
    string Workstation = "")
{
    public bool CanAccessReports
        => true;

    /// <summary>
    /// Level 2 or above is enough, and a profile name containing "Administrador" in any case grants
    /// access even at a lower level.
    /// </summary>
    public bool CanManageCatalog
        => Level >= 2 || ProfileName.Contains("Administrador", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null, empty or whitespace profile name falls back to the level, such as "Nível 3".
    /// </summary>
    public string DisplayRole
        => string.IsNullOrWhiteSpace(ProfileName)
            ? $"Nível {Level}"
            : ProfileName;
}

public sealed class ErpPasswordChangeRequiredException : InvalidOperationException
{
    /// <summary>
    /// Only EmptyPassword gets the no-password message; every other reason gets the
    /// replace-initial-password message.
    /// </summary>
    public ErpPasswordChangeRequiredException(ErpInitialPasswordReason reason)
        : base(reason == ErpInitialPasswordReason.EmptyPassword
            ? "A conta ainda não tem palavra-passe. Defina uma nova palavra-passe para continuar."
            : "A palavra-passe inicial deve ser substituída antes de entrar no POS.")
    {
        Reason = reason;
    }

    public ErpInitialPasswordReason Reason { get; }
}

public sealed class OperatorLoginDeniedException : InvalidOperationException
{
    public OperatorLoginDenial Reason { get; }

    public OperatorLoginDeniedException(OperatorLoginDenial reason, string message)
        : base(message)
    {
        Reason = reason;
    }
}
