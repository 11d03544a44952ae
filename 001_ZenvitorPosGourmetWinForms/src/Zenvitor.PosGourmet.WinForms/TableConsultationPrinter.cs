/*
 * Prints a table consultation through PosPrintRouter, using the text template, the consultation
 * printer and the report file. A report filter is built only when the account has an ERP document
 * id; otherwise the filter is empty and report data is marked unavailable.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Imprime a consulta (CONSULTA DE MESA) de uma conta aberta na impressora de consulta (PRINT4).</summary>
internal static class TableConsultationPrinter
{
    public static PosPrintResult Print(Account account, DiningTable table, ErpPosSettings settings)
    {
        var filter = account.ErpDocumentId > 0 ? BuildCrystalFilter(account.ErpDocumentId, settings.Printing.ConsultationFilter) : string.Empty;
        return PosPrintRouter.Print(settings, $"Consulta_Mesa_{table.Name}_Conta_{account.Number:0000}",
            PosTextTemplates.Consultation(account, table, settings), settings.ConsultationPrinter,
            settings.Printing.ConsultationReportFile, filter, crystalDataAvailable: account.ErpDocumentId > 0);
    }

    private static string BuildCrystalFilter(int documentId, string configuredFilter)
    {
        var filter = "{FACTURAS.ID}=" + documentId;
        if (string.IsNullOrWhiteSpace(configuredFilter)) return filter;
        var extra = configuredFilter.Trim();
        // A configured filter that begins with { is appended as written. Any other text is taken
        // as a PRODUTOS field that must be TRUE; for example, id 57 and X give {FACTURAS.ID}=57
        // and {PRODUTOS.X}=TRUE.
        return filter + (extra.StartsWith("{", StringComparison.Ordinal) ? " and " + extra : " and {PRODUTOS." + extra + "}=TRUE");
    }
}
