/*
 * Computes one shift's financial totals from the ERP database by running only SELECT queries over
 * ODBC, and packs the results into an ErpShiftFinancialAudit. AuditShift opens a single connection
 * and runs every query on it in turn. Each helper builds its command through Command, which binds
 * the shift ID to the query's one ? marker, then reads either a scalar or a single row. Null
 * aggregates become zero, so a shift with no rows yields an audit of zeros rather than an error.
 * ReadRecentShiftIds supplies candidate shift IDs, newest first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Read-only ERP financial invariants.
/// </summary>
public sealed class AccessErpFinancialAuditor
{
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpFinancialAuditor(ZenvitorErpConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// The requested count is clamped into 1..500 before it is put into the SQL text, so 0 becomes
    /// TOP 1 and 1000 becomes TOP 500. The value interpolated is always an int.
    /// </summary>
    public IReadOnlyList<int> ReadRecentShiftIds(int maximum = 50)
    {
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, true);
        using var command = new OdbcCommand($"SELECT TOP {Math.Clamp(maximum, 1, 500)} ID FROM SUB_UNIDADES_CAIXAS ORDER BY ID DESC", connection);
        using var reader = command.ExecuteReader();
        var values = new List<int>();
        while (reader.Read())
        {
            values.Add(Convert.ToInt32(reader.GetValue(0)));
        }

        return values;
    }

    /// <summary>
    /// Receipt sales and numerary totals are each the sum of two disjoint queries. A receipt with
    /// movement rows is counted through those rows. A receipt without any is counted through its
    /// own VALOR, so no receipt contributes twice.
    /// </summary>
    public ErpShiftFinancialAudit AuditShift(int shiftId)
    {
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, true);

        var documents = ReadDocuments(connection, shiftId);
        // Sum of the per-type EfeitoVendas values built by ReadDocuments.
        var invoiceEffect = documents.Sum(x => x.SalesEffect);

        var receiptModeSales = Decimal(connection,
            "SELECT Sum(CM.VALOR_MDA1)\n" +
            " FROM RECIBOS AS R INNER JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID\n" +
            " WHERE R.CAIXAPAG_ID=? AND (R.ANULADO=0 OR R.ANULADO Is Null)\n" +
            " AND (CM.anulado=0 OR CM.anulado Is Null)", shiftId);
        // The LEFT JOIN with CM.ID Is Null keeps only receipts that have no movement row. A null
        // or zero TAXA_CONVERSAO is treated as 1, so VALOR 10 with rate 0 adds 10.
        receiptModeSales += Decimal(connection,
            "SELECT Sum(R.VALOR*IIf(IsNull(R.TAXA_CONVERSAO) OR R.TAXA_CONVERSAO=0,1,R.TAXA_CONVERSAO))\n" +
            " FROM RECIBOS AS R LEFT JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID\n" +
            " WHERE R.CAIXAPAG_ID=? AND CM.ID Is Null AND (R.ANULADO=0 OR R.ANULADO Is Null)", shiftId);

        // Adds TOTAL_ITEM, IVA_Valor and ValorIPC per line, with each null part counted as 0. It
        // covers non-annulled invoices whose Bloqueada is non-zero. Lines flagged LinhaRemovida
        // are skipped. Type IDs -100 and -102 (ErpFinancialRules' cash-movement and order
        // constants) are excluded at both header and line level.
        var nonOpenInvoiceValues = Decimal(connection,
            "SELECT Sum(IIf(IsNull(FI.TOTAL_ITEM),0,FI.TOTAL_ITEM)+IIf(IsNull(FI.IVA_Valor),0,FI.IVA_Valor)+IIf(IsNull(FI.ValorIPC),0,FI.ValorIPC))\n" +
            " FROM FACTURAS AS F INNER JOIN FACTURAS_ITENS AS FI ON F.ID=FI.FACTURA_ID\n" +
            " WHERE F.Caixa_ID=? AND F.Bloqueada<>0 AND (F.Anulada=0 OR F.Anulada Is Null)\n" +
            " AND F.Tipo_ID NOT IN (-100,-102)\n" +
            " AND (FI.LinhaRemovida=0 OR FI.LinhaRemovida Is Null)\n" +
            " AND (FI.docTipoID NOT IN (-100,-102) OR FI.docTipoID Is Null)", shiftId);

        // Same two-part split as the receipt sales, limited to payment modes whose Rubrica is 'NU'
        // or whose TIPO starts with 'Numer'.
        var invoiceNumerary = Decimal(connection,
            "SELECT Sum(CM.VALOR_MDA1)\n" +
            " FROM (PAGAMENTOS_MODO AS PM INNER JOIN RECIBOS AS R ON PM.ID=R.PAGAMENTO_ID)\n" +
            " INNER JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID\n" +
            " WHERE R.CAIXAPAG_ID=? AND (R.ANULADO=0 OR R.ANULADO Is Null)\n" +
            " AND (CM.anulado=0 OR CM.anulado Is Null)\n" +
            " AND (PM.Rubrica='NU' OR PM.TIPO Like 'Numer%')", shiftId);
        invoiceNumerary += Decimal(connection,
            "SELECT Sum(R.VALOR*IIf(IsNull(R.TAXA_CONVERSAO) OR R.TAXA_CONVERSAO=0,1,R.TAXA_CONVERSAO))\n" +
            " FROM (PAGAMENTOS_MODO AS PM INNER JOIN RECIBOS AS R ON PM.ID=R.PAGAMENTO_ID)\n" +
            " LEFT JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID\n" +
            " WHERE R.CAIXAPAG_ID=? AND CM.ID Is Null AND (R.ANULADO=0 OR R.ANULADO Is Null)\n" +
            " AND (PM.Rubrica='NU' OR PM.TIPO Like 'Numer%')", shiftId);

        var pending = ReadPending(connection, shiftId);

        // Counts non-annulled -102 documents with Bloqueada zero or null and a TOTAL of 0 (a null
        // TOTAL counts as 0).
        var removedLineCount = Integer(connection,
            "SELECT Count(F.ID) FROM FACTURAS AS F\n" +
            " WHERE F.Caixa_ID=? AND F.Tipo_ID=-102 AND (F.Anulada=0 OR F.Anulada Is Null)\n" +
            " AND (F.Bloqueada=0 OR F.Bloqueada Is Null) AND IIf(IsNull(F.TOTAL),0,F.TOTAL)=0", shiftId);

        // Same count as above, but for documents whose Bloqueada is non-zero.
        var settledPendingCount = Integer(connection,
            "SELECT Count(F.ID) FROM FACTURAS AS F\n" +
            " WHERE F.Caixa_ID=? AND F.Tipo_ID=-102 AND (F.Anulada=0 OR F.Anulada Is Null)\n" +
            " AND F.Bloqueada<>0 AND IIf(IsNull(F.TOTAL),0,F.TOTAL)=0", shiftId);

        // Takes lines flagged LinhaRemovida on any invoice of the shift, whatever the invoice's
        // Anulada state. Their absolute values are summed, so a -5 line adds 5.
        var removedLines = ReadRemoved(connection, shiftId);

        // The arguments are positional, so their order must match ErpShiftFinancialAudit's
        // constructor.
        return new ErpShiftFinancialAudit(
            shiftId,
            documents,
            invoiceEffect,
            receiptModeSales,
            nonOpenInvoiceValues,
            invoiceNumerary,
            pending.Count,
            pending.Value,
            removedLineCount,
            settledPendingCount,
            removedLines.Count,
            removedLines.Value);
    }

    /// <summary>
    /// Groups by the trimmed, upper-cased SAFTInvoiceType. Access's &amp; '' turns a null type into
    /// an empty string before Trim. For sales documents, EfeitoVendas multiplies TOTAL by the
    /// negated FINANCEIRO_TIPO_ID, so a TOTAL of 20 adds 20 with type -1 and subtracts 20 with type
    /// 1.
    /// </summary>
    private static List<ErpDocumentTypeAudit> ReadDocuments(OdbcConnection connection, int shiftId)
    {
        using var command = Command(
            "SELECT UCase(Trim(FT.SAFTInvoiceType & '')) AS Tipo,\n" +
            " Sum(IIf(F.Anulada=0 OR F.Anulada Is Null,1,0)) AS Emitidos,\n" +
            " Sum(IIf(F.Anulada<>0,1,0)) AS Anulados,\n" +
            " Sum(IIf(F.Anulada=0 OR F.Anulada Is Null,IIf(IsNull(F.TOTAL),0,F.TOTAL),0)) AS TotalBruto,\n" +
            " Sum(IIf((F.Anulada=0 OR F.Anulada Is Null) AND " + ErpFinancialRules.SalesDocumentFilter("FT") + ",\n" +
            " IIf(IsNull(F.TOTAL),0,F.TOTAL)*(-FT.FINANCEIRO_TIPO_ID),0)) AS EfeitoVendas\n" +
            " FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID\n" +
            " WHERE F.Caixa_ID=? AND " + ErpFinancialRules.AccountedDocumentFilter("FT") + "\n" +
            " GROUP BY UCase(Trim(FT.SAFTInvoiceType & '')) ORDER BY UCase(Trim(FT.SAFTInvoiceType & ''))",
            connection, shiftId);
        using var reader = command.ExecuteReader();
        // The keys are case-insensitive, so a type read back in a different case still matches its
        // entry in AccountedDocumentTypes below.
        var byType = new Dictionary<string, ErpDocumentTypeAudit>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var type = Convert.ToString(reader.GetValue(0))?.Trim() ?? string.Empty;
            byType[type] = new ErpDocumentTypeAudit(
                type,
                Value<int>(reader, 1),
                Value<int>(reader, 2),
                Value<decimal>(reader, 3),
                Value<decimal>(reader, 4));
        }

        // Returns one entry per AccountedDocumentTypes item, in that list's order. Types with no
        // rows get zero entries, so callers always receive the same nine rows.
        return ErpFinancialRules.AccountedDocumentTypes
            .Select(type => byType.TryGetValue(type, out var item)
                ? item
                : new ErpDocumentTypeAudit(type, 0, 0, 0m, 0m))
            .ToList();
    }

    private static (int Count, decimal Value) ReadPending(OdbcConnection connection, int shiftId)
    {
        using var command = Command(
            "SELECT Count(F.ID), Sum(IIf(IsNull(F.TOTAL),0,F.TOTAL))\n" +
            " FROM FACTURAS AS F WHERE F.Caixa_ID=? AND F.Tipo_ID=-102\n" +
            " AND (F.Anulada=0 OR F.Anulada Is Null) AND (F.Bloqueada=0 OR F.Bloqueada Is Null)",
            connection, shiftId);
        using var reader = command.ExecuteReader();
        // An aggregate without GROUP BY returns one row even for no matches. Sum is null in that
        // case, and Value turns it into 0.
        return reader.Read()
            ? (Value<int>(reader, 0), Value<decimal>(reader, 1))
            : (0, 0m);
    }

    private static (int Count, decimal Value) ReadRemoved(OdbcConnection connection, int shiftId)
    {
        using var command = Command(
            "SELECT Count(FI.ID),\n" +
            " Sum(Abs(IIf(IsNull(FI.TOTAL_ITEM),0,FI.TOTAL_ITEM)+IIf(IsNull(FI.IVA_Valor),0,FI.IVA_Valor)+IIf(IsNull(FI.ValorIPC),0,FI.ValorIPC)))\n" +
            " FROM FACTURAS AS F INNER JOIN FACTURAS_ITENS AS FI ON F.ID=FI.FACTURA_ID\n" +
            " WHERE F.Caixa_ID=? AND FI.LinhaRemovida<>0",
            connection, shiftId);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (Value<int>(reader, 0), Value<decimal>(reader, 1))
            : (0, 0m);
    }

    private static decimal Decimal(OdbcConnection connection, string sql, int shiftId)
    {
        using var command = Command(sql, connection, shiftId);
        var value = command.ExecuteScalar();
        // ExecuteScalar gives DBNull when Sum has no rows to add, which is reported as 0.
        return value is null or DBNull ? 0m : Convert.ToDecimal(value);
    }

    private static int Integer(OdbcConnection connection, string sql, int shiftId)
    {
        using var command = Command(sql, connection, shiftId);
        var value = command.ExecuteScalar();
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }

    private static OdbcCommand Command(string sql, OdbcConnection connection, int shiftId)
    {
        var command = new OdbcCommand(sql, connection) { CommandTimeout = 60 };
        command.Parameters.Add("@shift", OdbcType.Int).Value = shiftId;
        return command;
    }

    /// <summary>
    /// A database null yields default(T), which is 0 for int and decimal. Any other value goes
    /// through Convert.ChangeType, so whatever numeric type the driver returns is converted to T.
    /// </summary>
    private static T Value<T>(OdbcDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal)
            ? default!
            : (T)Convert.ChangeType(reader.GetValue(ordinal), typeof(T));
    }
}
