/*
 * Writes local diagnostic logs under a Zenvitor folder in LocalApplicationData, in a subfolder
 * named by the current product folder. Login audits and operational entries each append one JSON
 * object per line to a daily login-yyyyMMdd.jsonl file. Exceptions are appended as timestamped
 * blocks to a daily erro-yyyyMMdd.log file. Each method swallows its own I/O or serialization
 * failure, so logging never throws to its caller. UseProductProfile changes the folder for every
 * later write, so it must run before logging if the logs are to land in the product's folder.
 */
using System.Text.Json;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal static class AppDiagnostics
{
    /// <summary>
    /// This is the default folder name, replaced by UseProductProfile.
    /// </summary>
    private static string _productFolder = "POS Gourmet CSharp";

    /// <summary>Persiste uma auditoria de login por empresa/operador no diário local.</summary>
    public static void LogLogin(OperatorLoginAudit entry)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenvitor", _productFolder, "Logs");
            Directory.CreateDirectory(folder);
            var payload = JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.Now,
                companyId = entry.CompanyId,
                operatorId = entry.OperatorId,
                workstation = entry.Workstation,
                status = entry.Status.ToString()
            });
            // Audit entries share the daily file with LogLoginShift and are told apart by their
            // status values.
            File.AppendAllText(Path.Combine(folder, $"login-{DateTime.Today:yyyyMMdd}.jsonl"), payload + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>Regista o turno da entrada operacional no diário local.</summary>
    public static void LogLoginShift(int operatorId, int? shiftId)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenvitor", _productFolder, "Logs");
            Directory.CreateDirectory(folder);
            // The status is always "OperationalEntry" here, and the workstation comes from
            // PosWorkstationIdentity rather than from a caller-supplied entry.
            File.AppendAllText(Path.Combine(folder, $"login-{DateTime.Today:yyyyMMdd}.jsonl"),
                JsonSerializer.Serialize(new
                {
                    at = DateTimeOffset.Now,
                    operatorId,
                    shiftId,
                    workstation = PosWorkstationIdentity.CurrentRoomVisibilityWorkstation,
                    status = "OperationalEntry"
                }) + Environment.NewLine);
        }
        catch
        {
        }
    }

    public static void UseProductProfile(string productName)
    {
        // A name of "  Gourmet " gives "Gourmet CSharp". Null or blank input keeps the current
        // folder.
        if (!string.IsNullOrWhiteSpace(productName)) _productFolder = productName.Trim() + " CSharp";
    }

    /// <summary>
    /// Returns the path of the error log written, or an empty string if writing failed.
    /// </summary>
    public static string Log(Exception exception, string context)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", _productFolder, "Logs");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"erro-{DateTime.Now:yyyyMMdd}.log");
            // Each block is the timestamp and context, then the full exception text including its
            // stack, then an 80-dash separator.
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}{Environment.NewLine}{exception}{Environment.NewLine}{new string('-', 80)}{Environment.NewLine}");
            return path;
        }
        catch
        {
            return string.Empty;
        }
    }
}
