/*
 * Holds the outcome of an ERP license check and derives from its flags whether documents may be
 * issued.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpLicenseValidationResult(
    string LicenseHash,
    string ClientName,
    string TaxPayer,
    DateTime? StartDate,
    DateTime? EndDate,
    long WorkstationId,
    string WorkstationSerial,
    string WorkstationModules,
    string RegisteredModules,
    bool LicenseRecordAuthentic,
    bool WorkstationAuthenticated,
    bool PosModuleLicensed,
    bool FiscalIdentityMatches,
    string FiscalTaxPayer,
    string Message)
{
    public bool IdentityTrusted =>
        LicenseRecordAuthentic &&
        FiscalIdentityMatches &&
        !string.IsNullOrWhiteSpace(ClientName) &&
        !string.IsNullOrWhiteSpace(TaxPayer);

    /// <summary>
    /// Both dates must be present, and the range is inclusive on calendar dates only, so an EndDate
    /// at any time today still counts.
    /// </summary>
    public bool ActiveToday =>
        StartDate.HasValue &&
        EndDate.HasValue &&
        DateTime.Today >= StartDate.Value.Date &&
        DateTime.Today <= EndDate.Value.Date;

    /// <summary>
    /// All four conditions are required, so a missing start or end date alone makes this false.
    /// </summary>
    public bool CanIssueDocuments =>
        IdentityTrusted &&
        WorkstationAuthenticated &&
        PosModuleLicensed &&
        ActiveToday;
}
