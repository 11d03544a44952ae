/*
 * Sends a print job to a Crystal report or to a text file printer, depending on the configured
 * format. A Crystal failure falls back to text only when FallbackToText is set. PosPrintResult
 * records which path ran, the text file path and any fallback reason.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Infrastructure;
namespace Zenvitor.PosGourmet.WinForms;
internal sealed record PosPrintResult(bool UsedCrystalReports, string TextFilePath, string FallbackReason = "");
internal static class PosPrintRouter
{
public static PosPrintResult Print(ErpPosSettings settings, string documentName, string text,
string printerName, string? reportFile = null, string? recordSelectionFormula = null,
int copies = 1, bool crystalDataAvailable = true,
IReadOnlyDictionary<string, object>? additionalCrystalParameters = null, bool forceText = false)
{
var fallback = string.Empty;
// When forceText is set or the format is not Crystal, the text path runs directly and fallback
// stays empty.
if (!forceText && settings.Printing.Format == PosPrintFormat.Crystal)
{
try
{
// Throwing here sends a document without an ERP ID down the same fallback path as a Crystal error.
if (!crystalDataAvailable) throw new InvalidOperationException("O documento ainda não possui um ID fiscal no ERP para aplicar ao relatório Crystal.");
CrystalReportPrinter.Print(reportFile!, settings.Printing.ReportsDirectory, recordSelectionFormula,
printerName, copies, CrystalParameters(settings, additionalCrystalParameters));
return new(true, string.Empty);
}
catch (Exception ex) when (settings.Printing.FallbackToText)
{
fallback = ex.Message;
AppDiagnostics.Log(ex, "Fallback Crystal para TXT em " + documentName);
}
}
var txt = PosTextFilePrinter.Print(documentName, text, printerName, copies, settings.Printing);
return new(false, txt, fallback);
}
private static IReadOnlyDictionary<string, object> CrystalParameters(ErpPosSettings settings,
IReadOnlyDictionary<string, object>? additionalParameters)
{
var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
if (!string.IsNullOrWhiteSpace(settings.CompanyTaxId))
values["EmpresaNIF"] = settings.CompanyTaxId.Trim();
if (!string.IsNullOrWhiteSpace(settings.ErpVersion))
values["Versao"] = settings.ErpVersion.Trim();
if (settings.Printing.LogoEnabled && !string.IsNullOrWhiteSpace(settings.Printing.LogoFilePath))
values["Logo"] = Environment.ExpandEnvironmentVariables(settings.Printing.LogoFilePath.Trim());
// Added last, so caller values replace the tax ID, version or logo entries under the same key,
// ignoring case.
if (additionalParameters is not null)
foreach (var parameter in additionalParameters)
values[parameter.Key] = parameter.Value;
return values;
}
}
