/*
 * Builds a printable fiscal document number from the SAF-T type, series type and digits of the
 * sequence, and returns an empty string when the sequence has no digits. An FE source document
 * omits the sub-unit and year.
 */
using System;
using System.Linq;

namespace Zenvitor.PosGourmet.Infrastructure;

public static class ErpFiscalDocumentNumber
{
    public static string Format(string? saftSourceDocument, string? saftInvoiceType, string? type, int subUnitId, DateTime documentDate, string? sequence)
    {
        var digitsSource = sequence ?? string.Empty;
        var digits = new string(digitsSource.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        var series = Clean(saftInvoiceType) + " " + Clean(type);
        if (Clean(saftSourceDocument).Equals("FE", StringComparison.OrdinalIgnoreCase))
        {
            // Example: source "FE", types "FT" and "A", sequence "N-0012" gives "FT A/0012".
            // Non-digits are stripped from the sequence.
            return (series + "/" + digits).Trim();
        }

        return $"{series}{subUnitId}{documentDate.Year}/{digits}".Trim();
    }

    private static string Clean(string? value)
        => (value ?? string.Empty).Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Trim();
}
