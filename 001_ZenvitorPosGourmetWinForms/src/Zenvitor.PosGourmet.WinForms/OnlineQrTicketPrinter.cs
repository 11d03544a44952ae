/*
 * Builds a fixed-width text ticket for an online-order slot, with a QR code of its public URL, and
 * prints it on the consultation printer as text only. The Mobile and Mini channels get a staff
 * heading and the operator's name. Other channels get a heading and a prompt for the public menu.
 */
using QRCoder;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
namespace Zenvitor.PosGourmet.WinForms;
internal static class OnlineQrTicketPrinter
{
public static PosPrintResult Print(OnlineOrderSlot slot, ErpPosSettings settings)
{
var text = BuildText(slot, settings);
// forceText skips Crystal, so no report file or selection formula is needed.
return PosPrintRouter.Print(settings, $"Pedido_Online_QR_Turno_{slot.ShiftId}_{slot.Id}", text,
settings.ConsultationPrinter, forceText: true);
}
internal static string BuildText(OnlineOrderSlot slot, ErpPosSettings settings)
{
var staffOrder = slot.Channel is OnlineOrderChannel.Mobile or OnlineOrderChannel.Mini;
return new FixedWidthTicket(settings.Printing.TextColumns)
.Center(settings.CompanyName)
.Center(string.IsNullOrWhiteSpace(settings.CompanyTaxId) ? string.Empty : "NIF: " + settings.CompanyTaxId)
.Rule()
.Emphasis(staffOrder
? (slot.Channel == OnlineOrderChannel.Mini ? "POS MINI - EMPREGADO" : "POS MOVEL - EMPREGADO")
: "PEDIDOS ONLINE")
.Center(staffOrder ? "Empregado: " + slot.OperatorName : "Leia o QR para consultar o menu")
.QrCode(slot.PublicUrl)
.Center($"TURNO: {slot.ShiftId}")
.Center($"ABERTO: {slot.CreatedAt.ToLocalTime():dd/MM/yyyy HH:mm}")
.Center("CÓDIGO: " + (string.IsNullOrWhiteSpace(slot.CompanyUid)
? slot.CompanyId : slot.CompanyUid) + "/" + slot.Token)
.Rule()
.Center(slot.Channel == OnlineOrderChannel.Mobile
? "Seleccione a sala e a mesa. O pedido entra directamente no POS."
: slot.Channel == OnlineOrderChannel.Mini
? "Venda sem sala/mesa. Use pesquisa ou código de barras."
: "O pedido só entra na conta após aceitação do operador.")
.ToString();
}
}
