/*
 * Reprints an ERP document. It takes the type abbreviation from the header, looks up that type's
 * printer, report and copy count in settings, and renders a text ticket. Both are passed to
 * PosPrintRouter.Print with the amount in words and "Duplicado" copy parameters.
 */
#region Using Directives
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
#endregion
namespace Zenvitor.PosGourmet.WinForms;
internal static class ErpDocumentPrinter
{
public static PosPrintResult Print(ErpDocumentDetails details, ErpPosSettings settings, DiningTable? table = null)
{
// Keeps the trimmed text before the first em dash, so a type "FT — Fatura" yields "FT" for the
// lookup and the file name.
var abbreviation = details.Header.Type.Split('—', 2)[0].Trim();
var configured = settings.Documents.FirstOrDefault(item =>
item.Type.Equals(abbreviation, StringComparison.OrdinalIgnoreCase));
var printer = configured?.Printer ?? string.Empty;
var report = configured?.ReportFile ?? string.Empty;
var copies = configured?.Copies ?? 1;
// A missing table is built from the header, with "--" used for a blank table name.
table ??= new DiningTable
{
Name = string.IsNullOrWhiteSpace(details.Header.Table) ? "--" : details.Header.Table,
RoomName = details.Header.Room
};
return PosPrintRouter.Print(settings, $"{abbreviation}_{details.Header.Number}",
TextTicketLayout.RenderErpDocument(details, table, settings, null, true), printer, report,
$"{{FACTURAS.ID}}={details.Header.Id}", copies, true, ReprintParameters(details.Header.Total), false);
}
private static IReadOnlyDictionary<string, object> ReprintParameters(decimal total)
{
return new Dictionary<string, object>(
SalesDocumentPrinter.AmountInWordsParameters(total),
StringComparer.OrdinalIgnoreCase)
{
["SegundaVia"] = "Duplicado",
["NumeroVia"] = "Duplicado"
};
}
}
