/*
 * Sends an order's pending lines to up to four command printers. For each slot from 1 to 4, it
 * gathers the lines whose slot set contains that slot, finds the slot's printer setting and hands
 * a text slip and report data to PosPrintRouter. A line listed for several slots prints on each of
 * them. Operator names go along as extra report parameters, and the account's opener is included
 * only when it differs from the sender.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal static class CommandOrderPrinter
{
    public static void Print(Account account, DiningTable table, IReadOnlyList<OrderLine> pending, ErpPosSettings settings, string sendingOperator)
    {
        // The opener stays empty when it is blank or equals the sender, ignoring case and
        // surrounding spaces.
        var openedBy = DifferentOperator(account.OpenedByOperatorName, sendingOperator) ? account.OpenedByOperatorName.Trim() : string.Empty;
        var data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["Operador"] = sendingOperator.Trim(),
            ["OperadorNome"] = sendingOperator.Trim(),
            ["AbertoPor"] = openedBy,
            ["AbertoPorNome"] = openedBy
        };
        foreach (var slot in Enumerable.Range(1, 4))
        {
            var lines = pending.Where(line => line.CommandPrinterSlots.Contains(slot)).ToList();
            if (lines.Count == 0) continue;

            // A slot that has lines but no setting or no printer throws, and slots already sent
            // before it stay printed.
            var setting = settings.Commands.FirstOrDefault(x => x.Slot == slot)
                ?? throw new InvalidOperationException($"A impressora de comandas {slot} não está configurada.");
            if (string.IsNullOrWhiteSpace(setting.Printer))
                throw new InvalidOperationException($"O artigo está configurado para a impressora {slot}, mas o destino não foi definido em CONFIG.");
            // Without a positive ERP document id the filter is empty and crystalDataAvailable is
            // false.
            var filter = account.ErpDocumentId > 0 ? BuildCrystalFilter(account.ErpDocumentId, setting.Filter) : string.Empty;
            PosPrintRouter.Print(settings,
                $"Comanda_{slot}_Mesa_{table.Name}_Conta_{account.Number:0000}",
                PosTextTemplates.Command(account, table, slot, lines, settings, sendingOperator),
                setting.Printer,
                setting.ReportFile,
                filter,
                copies: 1,
                crystalDataAvailable: account.ErpDocumentId > 0,
                additionalCrystalParameters: data);
        }
    }

    private static bool DifferentOperator(string openedBy, string sendingOperator)
        => !string.IsNullOrWhiteSpace(openedBy)
            && !string.Equals(openedBy.Trim(), sendingOperator?.Trim(), StringComparison.CurrentCultureIgnoreCase);

    private static string BuildCrystalFilter(int documentId, string productFilter)
    {
        var baseFilter = "{FACTURAS.ID}=" + documentId + " and {FACTURAS_Itens.ImprimirEmComanda}=TRUE";
        if (string.IsNullOrWhiteSpace(productFilter))
            return baseFilter;

        var filter = productFilter.Trim();
        // A value starting with "{" is appended as a whole expression; otherwise "Bebidas" becomes
        // " and {PRODUTOS.Bebidas}=TRUE".
        if (filter.StartsWith('{'))
            return baseFilter + " and " + filter;

        return baseFilter + " and {PRODUTOS." + filter + "}=TRUE";
    }
}
