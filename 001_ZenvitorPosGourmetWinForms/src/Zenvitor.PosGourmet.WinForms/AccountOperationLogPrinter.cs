using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Imprime em TXT o log de uma alteração de conta (transferência, junção, divisão) na impressora de consulta.</summary>
internal static class AccountOperationLogPrinter
{
    public static PosPrintResult Print(AccountOperationLog log, ErpPosSettings settings) =>
        PosPrintRouter.Print(settings, $"Log_Conta_{log.LeftAccountNumber:0000}_{log.CreatedAt:yyyyMMdd_HHmmss}",
            PosTextTemplates.OperationLog(log, settings), settings.ConsultationPrinter, forceText: true);
}
