/*
 * Defines the per-line amounts of a fiscal document line, pairs them with the column values to
 * write, and totals the lines as they are inserted. InsertedLines keeps removed lines as a count
 * only, so they never reach the net, VAT, gross or discount totals.
 */
using System.Collections.Concurrent;
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Writes the legacy ERP invoice/receipt model, including ADT, LR, masterfiles and
/// ERP accounting lines. It is intentionally separate from the POS gateway persistence.
/// </summary>
public sealed partial class AccessErpFiscalDocumentWriter
{
    private sealed partial record ReservedNumerator;

    /// <summary>
    /// Amounts computed for one document line; MovesStock marks whether the line affects stock.
    /// </summary>
    private sealed record LineCalculation(
        decimal Quantity,
        decimal Net,
        decimal Vat,
        decimal Gross,
        decimal Discount,
        bool MovesStock);

    /// <summary>
    /// Column values to insert for one line, kept together with the calculation the totals are
    /// built from.
    /// </summary>
    private sealed record PreparedLine(
        IReadOnlyDictionary<string, object?> Values,
        LineCalculation Calculation);

    /// <summary>
    /// Accumulator fed once per inserted line, through Add only, since every setter is private.
    /// </summary>
    private sealed class InsertedLines
    {
        public int ActiveCount { get; private set; }
        public int RemovedCount { get; private set; }
        public decimal NetTotal { get; private set; }
        public decimal VatTotal { get; private set; }
        public decimal GrossTotal { get; private set; }
        public decimal DiscountTotal { get; private set; }

        public void Add(LineCalculation line, bool removed)
        {
            // A removed line only raises RemovedCount. For example, lines with net 10 and 5 where
            // the second is removed give ActiveCount 1, RemovedCount 1 and NetTotal 10.
            if (removed)
            {
                RemovedCount++;
                return;
            }

            ActiveCount++;
            NetTotal += line.Net;
            VatTotal += line.Vat;
            GrossTotal += line.Gross;
            DiscountTotal += line.Discount;
        }
    }
}
