/*
 * Prints a Crystal Reports file through the Crystal runtime's COM automation, using late-bound
 * dynamic calls. Print resolves the report path, picks the first ProgId that yields a type, and
 * opens the report. It then applies an optional record selection formula, parameters and printer
 * before printing. COM objects are released in finally blocks, and failures inside the print
 * sequence are rethrown as InvalidOperationException carrying the unwrapped inner error.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Zenvitor.PosGourmet.WinForms;

internal static class CrystalReportPrinter
{
    /// <summary>
    /// Tried in array order, so the unversioned name wins over versions 11 and 10 when more than
    /// one is registered.
    /// </summary>
    private static readonly string[] ProgIds =
    {
        "CrystalRuntime.Application",
        "CrystalRuntime.Application.11",
        "CrystalRuntime.Application.10"
    };

    // Mono has no COM activation: GetTypeFromProgID throws there where Windows returns null for an unregistered runtime.
    private static Type? ProgIdType(string progId)
    {
        try { return Type.GetTypeFromProgID(progId); }
        catch (NotImplementedException) { return null; }
    }

    public static void Print(
        string reportFile,
        string reportsDirectory,
        string formula,
        string? printerName,
        int copies,
        IReadOnlyDictionary<string, object?>? parameters = null)
    {
        var reportPath = ResolveReportPath(reportFile, reportsDirectory);
        // Select is lazy, so FirstOrDefault stops at the first non-null type; this check runs
        // before the try, so its exception is not wrapped with the report name.
        var type = ProgIds.Select(ProgIdType).FirstOrDefault(type => type is not null)
            ?? throw new InvalidOperationException("O runtime do Crystal Reports usado pelo Zenvitor ERP não está instalado ou registado neste posto.");

        object? application = null;
        object? report = null;
        try
        {
            application = Activator.CreateInstance(type)
                ?? throw new InvalidOperationException("Não foi possível iniciar o Crystal Reports.");
            dynamic dynamicApplication = application;
            // Kept as a plain object so the finally block can release it even if a later dynamic
            // call throws.
            report = dynamicApplication.OpenReport(reportPath, 0);
            dynamic dynamicReport = report;
            if (!string.IsNullOrWhiteSpace(formula))
                dynamicReport.RecordSelectionFormula = formula.Trim();
            ApplyParameters(report, parameters);
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                try
                {
                    // If setting PrintOptions.PrinterName throws, SelectPrinter is called instead
                    // with empty first and third arguments.
                    dynamicReport.PrintOptions.PrinterName = printerName.Trim();
                }
                catch
                {
                    dynamicReport.SelectPrinter(string.Empty, printerName.Trim(), string.Empty);
                }
            }
            // Copies are clamped, so 0 or -2 prints one copy.
            dynamicReport.PrintOut(false, Math.Max(1, copies));
        }
        catch (Exception ex)
        {
            // Every failure in the try is wrapped here, including the one thrown when
            // CreateInstance returns null.
            throw new InvalidOperationException(
                $"Não foi possível imprimir o relatório Crystal «{Path.GetFileName(reportPath)}». {Unwrap(ex).Message}",
                Unwrap(ex));
        }
        finally
        {
            // The report is released before the application that opened it.
            ReleaseComObject(report);
            ReleaseComObject(application);
        }
    }

    private static string ResolveReportPath(string reportFile, string reportsDirectory)
    {
        if (string.IsNullOrWhiteSpace(reportFile))
            throw new InvalidOperationException("Não foi definido o ficheiro Crystal Reports para esta impressão.");

        // Surrounding whitespace and double quotes are stripped before environment variables are
        // expanded.
        var fileName = Environment.ExpandEnvironmentVariables(reportFile.Trim().Trim('"'));
        // A name with no extension also tries the .rpt form, e.g. "Fatura" tries "Fatura" then
        // "Fatura.rpt"; "Fatura.rpt" tries only itself.
        var candidateFiles = Path.HasExtension(fileName)
            ? new[] { fileName }
            : new[] { fileName, fileName + ".rpt" };
        // Blank entries are dropped and duplicates removed ignoring case, so an empty configured
        // folder is skipped.
        var baseDirectories = new[]
        {
            string.Empty,
            Environment.ExpandEnvironmentVariables(reportsDirectory?.Trim() ?? string.Empty),
            Path.Combine(AppContext.BaseDirectory, "RPT")
        }.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // The outer loop is by candidate, so a bare name found in any folder beats its .rpt form.
        foreach (var candidateFile in candidateFiles)
        {
            if (Path.IsPathRooted(candidateFile) && File.Exists(candidateFile))
                return Path.GetFullPath(candidateFile);

            // A relative name is checked against the process working directory before the base
            // folders.
            if (File.Exists(candidateFile))
                return Path.GetFullPath(candidateFile);

            foreach (var baseDirectory in baseDirectories)
            {
                var combined = Path.Combine(baseDirectory, candidateFile);
                if (File.Exists(combined))
                    return Path.GetFullPath(combined);
            }
        }

        // The message names the RPT folder even though all base folders were searched.
        throw new FileNotFoundException($"O relatório Crystal «{reportFile}» não foi encontrado na pasta RPT configurada.");
    }

    /// <summary>
    /// Only one TargetInvocationException layer is removed; one with no inner exception is returned
    /// as is.
    /// </summary>
    private static Exception Unwrap(Exception exception)
        => exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;

    private static void ReleaseComObject(object? value)
    {
        // Null and non-COM values are ignored; FinalReleaseComObject drops every
        // runtime-callable-wrapper reference at once.
        if (value is null || !Marshal.IsComObject(value))
            return;
        try
        {
            Marshal.FinalReleaseComObject(value);
        }
        catch
        {
            // Ignorar falhas de libertação COM sem interromper o fluxo de impressão.
        }
    }

    private static void ApplyParameters(object report, IReadOnlyDictionary<string, object?>? parameters)
    {
        // With no parameters, ParameterFields is never touched.
        if (parameters is null || parameters.Count == 0)
            return;

        object? fields = null;
        try
        {
            dynamic dynamicReport = report;
            fields = dynamicReport.ParameterFields;
            dynamic dynamicFields = fields;
            var count = Convert.ToInt32(dynamicFields.Count);
            // The COM collection is indexed from 1 through Count inclusive.
            for (var index = 1; index <= count; index++)
            {
                object? field = null;
                try
                {
                    dynamic dynamicField = dynamicFields.Item(index);
                    field = dynamicField;
                    string name;
                    try
                    {
                        // Falls back to Name when ParameterFieldName throws; the lookup then uses
                        // the dictionary's own key comparer.
                        name = Convert.ToString(dynamicField.ParameterFieldName)?.Trim() ?? string.Empty;
                    }
                    catch
                    {
                        name = Convert.ToString(dynamicField.Name)?.Trim() ?? string.Empty;
                    }

                    // Absent or null values leave the report's stored value untouched.
                    if (!parameters.TryGetValue(name, out var value) || value is null)
                        continue;

                    // A failed clear is ignored so AddCurrentValue still runs.
                    try
                    {
                        dynamicField.ClearCurrentValueAndRange();
                    }
                    catch
                    {
                    }
                    dynamicField.AddCurrentValue(value);
                }
                finally
                {
                    // Runs on every iteration, including continue and exceptions, so each field is
                    // released.
                    ReleaseComObject(field);
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Não foi possível aplicar os parâmetros do relatório Crystal. {Unwrap(ex).Message}",
                Unwrap(ex));
        }
        finally
        {
            ReleaseComObject(fields);
        }
    }
}
