/*
 * Produces a caption and multi-line detail text describing which signed ERP company modules are in
 * force on a given day. Failed authenticity or fiscal-identity checks return fixed messages before
 * any module is examined.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpCompanyLicenseModule(
    string Code,
    int ModuleId,
    string Description,
    DateTime? StartDate,
    DateTime? EndDate,
    bool Signed);

public sealed record ErpCompanyModuleOverview(string Caption, string Detail)
{
    public static ErpCompanyModuleOverview Build(
        bool authentic,
        bool fiscalIdentityMatches,
        DateTime startDate,
        DateTime endDate,
        IEnumerable<ErpCompanyLicenseModule> modules,
        DateTime today)
    {
        if(!authentic) return new("Módulos: licença não autenticada", "Não foi possível confirmar a autenticidade da licença da empresa.");
        if(!fiscalIdentityMatches) return new("Módulos: empresa não confirmada", "A licença não corresponde à identidade fiscal da empresa seleccionada.");
        var signed = modules.Where(m => m.Signed).ToList();
        // Inside the licence period a module needs both dates spanning today; outside it, every
        // signed module counts and the caption gets a future or expired marker.
        var active = today.Date >= startDate.Date && today.Date <= endDate.Date
            ? signed.Where(m => m.StartDate is { } s && m.EndDate is { } e && today.Date >= s.Date && today.Date <= e.Date)
            : signed;
        // Blank names are dropped and case-insensitive duplicates collapse.
        var names = active.Select(ModuleName).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var renewalState = today.Date < startDate.Date ? " • licença futura" : today.Date > endDate.Date ? " • licença expirada" : "";
        var caption = "Módulos: " + (names.Count == 0 ? "nenhum activo" : string.Join(" · ", names)) + renewalState;
        // Lists every signed module, flagging ones without dates or not covering today, regardless
        // of the licence period.
        var detail = string.Join("\n", signed.Select(m => ModuleName(m) + " — " + m.Description.Trim()
            + (m.StartDate is { } s && m.EndDate is { } e && today.Date >= s.Date && today.Date <= e.Date ? "" : " (fora de validade ou sem datas confirmadas)")));
        return new(caption,
            $"Módulos da empresa, não permissões do operador/posto.\nLicença: {startDate:dd/MM/yyyy} a {endDate:dd/MM/yyyy}.\n" + detail);
    }

    internal static string ModuleName(ErpCompanyLicenseModule m)
    {
        if(!string.IsNullOrWhiteSpace(m.Code)) return m.Code.Trim().ToUpperInvariant();
        // Known IDs map to fixed codes, other positive IDs become "ID n", and zero or negative
        // ones use the description.
        return m.ModuleId switch { 10 => "GC", 12 => "Q", 13 => "P", 30 => "GH", 101 => "V", > 0 => $"ID {m.ModuleId}", _ => m.Description.Trim() };
    }
}
