using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Envia uma mensagem de WhatsApp sem prender o POS: valida o pedido já (número e texto) e, se for
/// válido, envia em segundo plano; uma falha de envio fica registada no diário de diagnóstico.
/// </summary>
internal static class WhatsAppBackgroundSender
{
    public static bool TryQueue(ZenvitorWhatsAppService service, string phone, string message, string context, out string skipReason)
    {
        try
        {
            ZenvitorWhatsAppService.ValidateRequest(phone, message);
        }
        catch (InvalidOperationException exception)
        {
            skipReason = $"WhatsApp não enviado ({context}): {exception.Message}";
            return false;
        }
        skipReason = string.Empty;
        _ = Task.Run(async () =>
        {
            try { await service.SendAsync(phone, message).ConfigureAwait(false); }
            catch (Exception exception) { AppDiagnostics.Log(exception, "Envio de WhatsApp em segundo plano: " + context); }
        });
        return true;
    }
}
