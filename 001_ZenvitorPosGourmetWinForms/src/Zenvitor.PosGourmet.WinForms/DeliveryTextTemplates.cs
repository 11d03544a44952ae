/*
 * Builds plain-text delivery tickets from an ERP delivery preparation: a guide listing the
 * delivered items and a list of the items still pending. Both methods start with Header, which
 * creates a FixedWidthTicket sized from the print settings and adds the company name, title,
 * document, customer and table lines. Each method then chains per-line rows, dotted separators and
 * totals onto that ticket and returns its rendered text.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal static class DeliveryTextTemplates
{
    public static string Guide(
        ErpDeliveryPreparation preparation,
        ErpDeliveryResult result,
        ErpPosSettings? settings = null)
    {
        var ticket = Header("GUIA DE ENTREGA", preparation, settings)
            .LeftRight("Guia", result.DeliveryId.ToString())
            .LeftRight("Data", result.DeliveredAt.ToString("dd/MM/yyyy HH:mm"))
            .Rule()
            .Center("ARTIGOS ENTREGUES")
            .Rule();

        // A null Lines collection is treated as empty, so the guide still prints, with "SEM LINHAS
        // ENTREGUES" and a line count of 0.
        var lines = result.Lines ?? Array.Empty<ErpDeliveryPrintLine>();
        foreach (var line in lines)
        {
            ticket.LeftRight($"{line.Quantity:N3} {line.Unit}", line.Code).Text(line.Description);
            if (!string.IsNullOrWhiteSpace(line.Notes))
            {
                ticket.Indented("OBS: " + line.Notes.Trim());
            }

            ticket.DottedRule();
        }

        if (lines.Count == 0)
        {
            ticket.Center("SEM LINHAS ENTREGUES");
        }

        ticket.Rule()
            .LeftRight("LINHAS", lines.Count.ToString())
            .LeftRight("QUANTIDADE", result.Quantity.ToString("N3"));
        if (!string.IsNullOrWhiteSpace(result.Notes))
        {
            ticket.Text("Observação: " + result.Notes.Trim());
        }

        return ticket.ToString();
    }

    public static string Pending(
        ErpDeliveryPreparation preparation,
        IReadOnlyList<ErpDeliveryLine> lines,
        ErpPosSettings? settings = null)
    {
        var ticket = Header("ARTIGOS PENDENTES DE ENTREGA", preparation, settings)
            .LeftRight("Emitido", DateTime.Now.ToString("dd/MM/yyyy HH:mm"))
            .Rule();
        // Only lines with more than 0.0001 available are printed; zero, negative or smaller
        // quantities are left off.
        foreach (var line in lines.Where(line => line.AvailableQuantity > 0.0001m))
        {
            ticket.LeftRight($"{line.AvailableQuantity:N3} {line.Unit}", line.Code).Text(line.Description);
            if (!string.IsNullOrWhiteSpace(line.Notes))
            {
                ticket.Indented("OBS: " + line.Notes.Trim());
            }

            ticket.DottedRule();
        }

        // The pending total sums AvailableQuantity over every line passed in, including the lines
        // the filter above left off.
        ticket.Rule().LeftRight("QUANTIDADE PENDENTE", lines.Sum(line => line.AvailableQuantity).ToString("N3"));
        return ticket.ToString();
    }

    private static FixedWidthTicket Header(
        string title,
        ErpDeliveryPreparation preparation,
        ErpPosSettings? settings)
    {
        // Without settings the ticket is 42 columns wide; the FixedWidthTicket constructor clamps
        // any configured value to 28–96.
        var ticket = new FixedWidthTicket(settings?.Printing.TextColumns ?? 42);
        if (!string.IsNullOrWhiteSpace(settings?.CompanyName))
        {
            ticket.Center(settings.CompanyName.Trim());
        }

        return ticket
            .Center(title)
            .Rule()
            .Text("Documento origem: " + preparation.DocumentNumber)
            .Text("Cliente: " + (string.IsNullOrWhiteSpace(preparation.Customer)
                ? "Consumidor final"
                : preparation.Customer))
            .Text("Mesa: " + Location(preparation.Room, preparation.Table));
    }

    /// <summary>
    /// Both parts are trimmed first. For example, room " Sala 1 " and table "5" give "Sala 1 - 5",
    /// a blank room with table "5" gives "5", and both blank give "--".
    /// </summary>
    private static string Location(string? room, string? table)
    {
        room = room?.Trim() ?? string.Empty;
        table = table?.Trim() ?? string.Empty;
        if (room.Length == 0)
        {
            return table.Length == 0 ? "--" : table;
        }

        return table.Length == 0 ? room : room + " - " + table;
    }
}
