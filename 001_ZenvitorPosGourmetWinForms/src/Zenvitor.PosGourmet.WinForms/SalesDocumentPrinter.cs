/*
 * Prints an account's sales document when its document type ID is configured, and returns null
 * otherwise. The issued ERP document's text and total are used when one is given; otherwise the
 * account's own are used. AmountInWordsParameters is shared with ErpDocumentPrinter.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
namespace Zenvitor.PosGourmet.WinForms;
internal static class SalesDocumentPrinter
{
public static PosPrintResult? PrintIfConfigured(Account account, DiningTable table, ErpPosSettings settings, ErpDocumentDetails? issuedDocument = null)
{
var configured = settings.Documents.FirstOrDefault(item => item.Id == account.SalesDocumentTypeId);
if (configured is null) return null;
// An ERP ID of zero or less leaves the formula empty and passes crystalDataAvailable false, so the
// router treats Crystal as failed.
var selectionFormula = account.ErpDocumentId > 0 ? $"{{FACTURAS.ID}}={account.ErpDocumentId}" : string.Empty;
var text = issuedDocument is null
? TextTicketLayout.RenderSale(account, table, settings, null)
: TextTicketLayout.RenderErpDocument(issuedDocument, table, settings, null, false);
return PosPrintRouter.Print(settings, $"{account.SalesDocumentAbbreviation}_Conta_{account.Number:0000}",
text, configured.Printer, configured.ReportFile,
selectionFormula, configured.Copies,
account.ErpDocumentId > 0, AmountInWordsParameters(issuedDocument?.Header.Total ?? account.Total), forceText: false);
}
internal static Dictionary<string, object> AmountInWordsParameters(decimal total)
=> new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
{
["ValorExtenso"] = PortugueseAmountInWords.Format(total, "Kwanza", "Kwanzas")
};
}
