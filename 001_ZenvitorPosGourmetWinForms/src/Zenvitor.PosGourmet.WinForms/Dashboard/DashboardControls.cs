/*
 * Formats a dashboard report as a fixed-width text ticket and sends it to the consultation
 * printer. Print writes a header with company, title and period, then the snapshot summary totals.
 * It adds one block per row and a closing record count. It then passes the text to PosPrintRouter
 * under a file-style name built from the title and period. AppendRow picks each block's layout
 * from the row's runtime type, and SafeTitle reduces the title to characters that fit in that
 * name.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal static class DashboardReportPrinter
{
    public static PosPrintResult Print(
        string title,
        IReadOnlyList<object> rows,
        ErpReportSnapshot snapshot,
        ErpPosSettings settings)
    {
        // The column count comes from the printer settings, so every Center, LeftRight and Rule
        // call is laid out for that paper width.
        var ticket = new FixedWidthTicket(settings.Printing.TextColumns)
            .Center(settings.CompanyName)
            .Center("RELATÓRIO POS GOURMET")
            .Rule()
            .EmphasisCenter(title)
            .LeftRight("Período", $"{snapshot.From:dd/MM} a {snapshot.To:dd/MM/yyyy}")
            .LeftRight("Emitido", DateTime.Now.ToString("dd/MM/yyyy HH:mm"))
            .Rule()
            .Money("VENDAS", snapshot.Summary.SalesTotal)
            .LeftRight("DOCUMENTOS", snapshot.Summary.DocumentCount.ToString("N0"))
            .LeftRight("CONTAS PENDENTES", snapshot.Summary.PendingAccounts.ToString("N0"))
            .Money("VALOR PENDENTE", snapshot.Summary.PendingTotal)
            .Rule();

        // Rows are written in the order the caller supplies, with no sorting or grouping here.
        foreach (var row in rows)
            AppendRow(ticket, row);

        // The count includes every row, even those that fell through to the generic text layout.
        ticket.Rule().LeftRight("REGISTOS", rows.Count.ToString("N0"));
        // For example, the title "Vendas por Sala" gives "Relatorio_VendasporSala_" followed by
        // the From and To dates, each as yyyyMMdd.
        var name = $"Relatorio_{SafeTitle(title)}_{snapshot.From:yyyyMMdd}_{snapshot.To:yyyyMMdd}";
        // forceText is always set here, and the header, rows and footer are sent as one string.
        return PosPrintRouter.Print(
            settings,
            name,
            ticket.ToString(),
            settings.ConsultationPrinter,
            forceText: true);
    }

    /// <summary>
    /// Each known report type gets its own block of lines, and every block ends with a dotted rule
    /// to separate entries.
    /// </summary>
    private static void AppendRow(FixedWidthTicket ticket, object row)
    {
        switch (row)
        {
            case ErpProductReport product:
                ticket.Text(product.Product)
                    .LeftRight($"{product.Code}  {product.Quantity:N2} {product.Unit}",
                        $"{product.Total:N2} Kz")
                    .DottedRule();
                break;
            case ErpOperatorReport operatorReport:
                ticket.Text(operatorReport.Operator)
                    .LeftRight($"{operatorReport.Documents:N0} documento(s)",
                        $"{operatorReport.Total:N2} Kz")
                    .DottedRule();
                break;
            case ErpFamilyReport family:
                ticket.Text(family.Family)
                    .LeftRight($"Quantidade {family.Quantity:N2}", $"{family.Total:N2} Kz")
                    .DottedRule();
                break;
            case ErpRoomReport room:
                ticket.Text(room.Room)
                    .LeftRight($"{room.Documents:N0} documento(s)", $"{room.Total:N2} Kz")
                    .DottedRule();
                break;
            case ErpDocumentReport document:
                ticket.LeftRight(document.Number, document.Date.ToString("dd/MM/yyyy"))
                    .Text(document.Type + "  |  " + document.Customer)
                    .LeftRight(
                        $"Desc. {document.ReportDiscount:N2}  IVA {document.ReportTax:N2}",
                        $"{document.ReportTotal:N2} Kz")
                    .DottedRule();
                break;
            case ErpRemovedLineReport line:
                ticket.LeftRight(line.Document, line.RemovedAt.ToString("dd/MM HH:mm"))
                    .Text($"{line.Quantity:N2} {line.Unit} x {line.Product}")
                    .LeftRight(line.RemovedBy, $"{line.Total:N2} Kz")
                    .DottedRule();
                break;
            case ErpPendingAccount account:
                ticket.LeftRight(account.Number, account.Date.ToString("dd/MM HH:mm"))
                    .Text(account.Table + "  |  " + account.Customer)
                    .Money("POR ENCERRAR", account.Total)
                    .DottedRule();
                break;
            default:
                // A null row matches no type pattern and lands here as well; Convert.ToString then
                // yields an empty text line, so the loop never throws on null entries.
                ticket.Text(Convert.ToString(row) ?? string.Empty).DottedRule();
                break;
        }
    }

    /// <summary>
    /// Keeps only letters and digits, so spaces, slashes and accents that are not letters are
    /// removed; an empty or all-symbol title leaves an empty segment between the underscores.
    /// </summary>
    private static string SafeTitle(string title) =>
        new(title.Where(char.IsLetterOrDigit).ToArray());
}
