/*
 * Renders a customer's current-account statement as text and routes it to the consultation
 * printer.
 */
using Zenvitor.PosGourmet.Infrastructure;namespace Zenvitor.PosGourmet.WinForms;
internal static class CustomerCurrentAccountPrinter { public static PosPrintResult Print(ErpCustomerStatement statement,ErpPosSettings settings){
    var text=PosTextTemplates.CurrentAccount(statement,settings);
    // Doubled braces stay literal, so customer Id 42 gives the filter {CLIENTES.ID}=42.
    return PosPrintRouter.Print(settings,$"Conta_Corrente_{statement.Customer.Code}_{statement.Customer.Id}",text,settings.ConsultationPrinter,settings.Printing.CurrentAccountReportFile,$"{{CLIENTES.ID}}={statement.Customer.Id}");
}}
