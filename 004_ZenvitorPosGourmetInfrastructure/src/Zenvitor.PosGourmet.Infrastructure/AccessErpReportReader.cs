/*
 * Reads sales report data from an Access database over a read-only ODBC connection and turns it
 * into report records. Read opens one connection and runs each section query on it in turn:
 * summary, products with stock, operators, families, rooms, documents, participations, removed
 * lines and pending accounts. It then adds the pending count and total to the summary. Every
 * period query goes through DateCommand, which replaces the {SCOPE_FILTER} placeholder with either
 * a cash-register filter or a half-open date range and adds the matching positional parameters.
 * ReadDocument loads one document with its lines and payments, and the small typed readers at the
 * end turn DBNull into zero, empty or MinValue defaults.
 */
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Text.RegularExpressions;
using Zenvitor.PosGourmet.Core;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Holds only the configuration. Each public call opens and disposes its own connection, so an
/// instance keeps no connection state between calls.
/// </summary>
public sealed class AccessErpReportReader
{
    /// <summary>
    /// Supplies the connection settings for OpenReadOnlyConnection and the WarehouseId that
    /// ReadProducts uses to look up stock.
    /// </summary>
    private readonly ZenvitorErpConfiguration _configuration;
    public AccessErpReportReader(ZenvitorErpConfiguration configuration) => _configuration = configuration;

    /// <summary>
    /// Builds the full snapshot for the inclusive day range, or for one cash register when shiftId
    /// is given. In that case the dates are still checked and stored in the snapshot, but the
    /// section queries filter by F.Caixa_ID instead of by date.
    /// </summary>
    public ErpReportSnapshot Read(DateTime from, DateTime toInclusive, int? shiftId = null)
    {
        // Both ends are cut to midnight and the end moves to the next midnight, which gives the
        // half-open range [from, to) that every date filter uses. For example, 5 to 7 March
        // becomes 5 March 00:00 up to 8 March 00:00, so a document at 23:59 on the 7th is
        // included.
        from = from.Date; var to = toInclusive.Date.AddDays(1);
        // Because the end has been pushed forward a day, this only throws when toInclusive is on a
        // day before from. Equal days form a valid one-day range.
        if (to <= from) throw new InvalidOperationException("O período do relatório é inválido.");
        // All section readers share this one connection and run one after another. Each closes its
        // reader before the next command executes.
        using var connection = OpenReadOnlyConnection();
        var summary = ReadSummary(connection, from, to, shiftId);
        var products = ReadProducts(connection, from, to, shiftId, _configuration.WarehouseId);
        var operators = ReadOperators(connection, from, to, shiftId);
        var families = ReadFamilies(connection, from, to, shiftId);
        var rooms = ReadRooms(connection, from, to, shiftId);
        var documents = ReadDocuments(connection, from, to, shiftId);
        var participations = ReadParticipations(connection, from, to, shiftId);
        var removedLines = ReadRemovedLines(connection, from, to, shiftId);
        // Pending accounts ignore the date range entirely. Without shiftId they come from the
        // whole table, capped at 300 rows.
        var pending = ReadPendingAccounts(connection, shiftId);
        // The summary query leaves the pending fields at zero, so they are filled here from the
        // pending list. PendingTotal therefore covers only the rows that the TOP 300 query
        // returned.
        summary = summary with { PendingAccounts = pending.Count, PendingTotal = pending.Sum(x => x.Total) };
        // The snapshot stores the caller's inclusive end date, not the exclusive bound used in the
        // queries.
        return new(from, toInclusive.Date, summary, products, operators, families, rooms, documents, participations, removedLines, pending);
    }
    /// <summary>
    /// Entry point for the removed-lines section alone. It normalises and checks the range the same
    /// way as Read and passes no cash-register scope.
    /// </summary>
    public IReadOnlyList<ErpRemovedLineReport> ReadRemovedLines(DateTime from, DateTime toInclusive)
    {
        from = from.Date; var to = toInclusive.Date.AddDays(1);
        if (to <= from) throw new InvalidOperationException("O período do relatório é inválido.");
        using var connection = OpenReadOnlyConnection(); return ReadRemovedLines(connection, from, to);
    }

    /// <summary>
    /// Loads one document by ID with three queries on one connection: the header, its item lines in
    /// ID order, and its receipts grouped by payment method. Throws when the ID has no row.
    /// </summary>
    public ErpDocumentDetails ReadDocument(int documentId)
    {
        using var connection = OpenReadOnlyConnection();
        // The LEFT joins to UTILIZADOR, CENTROS_CUSTO and MESAS keep the document when those rows
        // are missing, and their fields then read as empty text or 0.
        using var command = new OdbcCommand(
                """
                SELECT F.ID, F.NrDocumento, F.NUMERO, F.[DATA], F.HORA, F.SUB_UNIDADE_ID, FT.TIPO, FT.DESCRICAO,
                 F.Cliente_ID,F.C_Nome,F.C_NIF,F.M_Telefone,F.M_Email,F.M_Morada,U.NOME AS Operador,F.TOTAL,F.TOTAL_PAGO,F.Anulada,
                 F.[Hash],F.DetalhePagPOS,F.ValExtPago,F.DocOrigem,F.Tipo_ID,F.UltimaUtilizacao,FT.DocLiquidacao,
                 FT.SAFTSourceDocuments,FT.SAFTInvoiceType,FT.LiquidacaoObrigatoria,CC.UNIDADE_ID,M.SALA,M.MESA
                 FROM (((FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID)
                 LEFT JOIN UTILIZADOR AS U ON F.UTILIZADOR_ID=U.ID)
                 LEFT JOIN CENTROS_CUSTO AS CC ON F.SUB_UNIDADE_ID=CC.ID)
                 LEFT JOIN MESAS AS M ON F.MesaID=M.ID WHERE F.ID=?
                """, connection) { CommandTimeout = 30 };
        // ODBC parameters are positional, so each '?' binds by the order in which parameters are
        // added. The name given here plays no part in matching.
        command.Parameters.Add("@id", OdbcType.Int).Value = documentId;
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("O documento já não existe na base Zenvitor ERP.");
        var type = Text(reader, "TIPO"); var invoiceType = Text(reader, "SAFTInvoiceType"); var sourceDocuments = Text(reader, "SAFTSourceDocuments");
        // DATA and HORA are separate columns. DocumentDateTime combines the date part of one with
        // the time of day of the other.
        var documentDate = DocumentDateTime(Date(reader, "DATA"), Date(reader, "HORA"));
        var subUnitId = Integer(reader, "SUB_UNIDADE_ID");
        var sequential = Text(reader, "NUMERO");
        // The fiscal number is built from the SAFT type columns, sub-unit, date and sequential
        // number. When that comes out blank, the stored NrDocumento is used instead.
        var fiscalNumber = ErpFiscalDocumentNumber.Format(sourceDocuments, invoiceType, type, subUnitId, documentDate, sequential);
        if (string.IsNullOrWhiteSpace(fiscalNumber)) fiscalNumber = Text(reader, "NrDocumento");
        // The label is 'TIPO — DESCRICAO' with spaces and dashes trimmed from both ends, so a
        // missing part leaves only the other. The last three arguments are zero because this query
        // selects no discount, VAT-total or FINANCEIRO_TIPO_ID columns.
        var document = new ErpDocumentReport(Integer(reader, "ID"), fiscalNumber, documentDate,
            $"{type} — {Text(reader, "DESCRICAO")}".Trim(' ', '—'), Text(reader, "C_Nome"), Text(reader, "Operador"),
            Decimal(reader, "TOTAL"), Boolean(reader, "Anulada"), Integer(reader, "UNIDADE_ID"), sourceDocuments, Text(reader, "Hash"),
            Text(reader, "C_NIF"), invoiceType, type, subUnitId, sequential, Integer(reader, "Cliente_ID"), Text(reader, "M_Telefone"),
            Text(reader, "M_Email"), Text(reader, "M_Morada"), Integer(reader, "DocOrigem"), Integer(reader, "Tipo_ID"), Decimal(reader, "TOTAL_PAGO"),
            Boolean(reader, "DocLiquidacao"), NullableDate(reader, "UltimaUtilizacao"), Text(reader, "SALA"), Text(reader, "MESA"),
            Boolean(reader, "LiquidacaoObrigatoria"), 0m, 0m, 0);
        // The payment detail text is taken from DetalhePagPOS, or from ValExtPago when the first
        // is blank. It is read here, while the header row is still current.
        var paymentDetail = Text(reader, "DetalhePagPOS");
        if (string.IsNullOrWhiteSpace(paymentDetail)) paymentDetail = Text(reader, "ValExtPago");
        // The header reader is closed before the next command runs on the same connection.
        reader.Close();

        // Each line total adds the item base, the VAT amount and ValorIPC, with nulls read as 0.
        // Removed lines are returned too and marked through LinhaRemovida rather than filtered
        // out.
        using var linesCommand = new OdbcCommand(
                """
                SELECT P_CODIGO, DESCRICAO, QUANT, UN,
                 IIf(IsNull(TOTAL_ITEM),0,TOTAL_ITEM)+IIf(IsNull(IVA_Valor),0,IVA_Valor)+IIf(IsNull(ValorIPC),0,ValorIPC) AS TotalLinha,
                 IIf(IsNull(TOTAL_ITEM),0,TOTAL_ITEM) AS BaseIVA, IIf(IsNull(IVA),0,IVA) AS TaxaIVA,
                 IIf(IsNull(IVA_Valor),0,IVA_Valor) AS ValorIVA, IIf(IsNull(IVA_ID),0,IVA_ID) AS TipoIVA,
                 LinhaRemovida FROM FACTURAS_ITENS WHERE FACTURA_ID=? ORDER BY ID
                """, connection) { CommandTimeout = 30 };
        linesCommand.Parameters.Add("@id", OdbcType.Int).Value = documentId;
        using var linesReader = linesCommand.ExecuteReader();
        var lines = new List<ErpDocumentLine>();
        while (linesReader.Read())
            lines.Add(new ErpDocumentLine(
                Text(linesReader, "P_CODIGO"), Text(linesReader, "DESCRICAO"), Decimal(linesReader, "QUANT"),
                Text(linesReader, "UN"), Decimal(linesReader, "TotalLinha"), Boolean(linesReader, "LinhaRemovida"),
                Decimal(linesReader, "TaxaIVA"), Decimal(linesReader, "BaseIVA"), Decimal(linesReader, "ValorIVA"),
                Integer(linesReader, "TipoIVA")));
        linesReader.Close();

        // Receipts are summed per payment method, with VALOR multiplied by TAXA_CONVERSAO and a
        // null or zero rate treated as 1. For example, VALOR 10 counts as 10 at rate 0 and as 20
        // at rate 2. Receipts with a nonzero ANULADO are left out.
        using var paymentsCommand = new OdbcCommand(
                """
                SELECT R.PAGAMENTO_ID, PM.TIPO, PM.DESCRICAO, PM.RUBRICA,
                 Sum(R.VALOR*IIf(IsNull(R.TAXA_CONVERSAO) OR R.TAXA_CONVERSAO=0,1,R.TAXA_CONVERSAO)) AS Total
                 FROM PAGAMENTOS_MODO AS PM INNER JOIN RECIBOS AS R ON PM.ID=R.PAGAMENTO_ID
                 WHERE R.FACTURA_ID=? AND (R.ANULADO=0 OR R.ANULADO Is Null)
                 GROUP BY R.PAGAMENTO_ID, PM.TIPO, PM.DESCRICAO, PM.RUBRICA ORDER BY PM.TIPO
                """, connection) { CommandTimeout = 30 };
        paymentsCommand.Parameters.Add("@id", OdbcType.Int).Value = documentId;
        using var paymentsReader = paymentsCommand.ExecuteReader();
        var payments = new List<ErpDocumentPayment>();
        while (paymentsReader.Read())
        {
            // A method whose trimmed RUBRICA equals 'NU', ignoring case, is flagged through the
            // payment's last argument.
            var requestedAmount = Text(paymentsReader, "RUBRICA").Trim().Equals("NU", StringComparison.OrdinalIgnoreCase);
            var methodName = PaymentLabel(Text(paymentsReader, "TIPO"), Text(paymentsReader, "DESCRICAO"), Integer(paymentsReader, "PAGAMENTO_ID"));
            payments.Add(new(Integer(paymentsReader, "PAGAMENTO_ID"), methodName, Decimal(paymentsReader, "Total"), requestedAmount));
        }
        // Change and the amount given come from the first detail lines starting with 'Troco' and
        // 'Entregue'. Each is taken as an absolute value and is 0 when its line is missing.
        var change = ReadPaymentDetailAmount(paymentDetail, "Troco");
        var given = ReadPaymentDetailAmount(paymentDetail, "Entregue");
        // When no positive 'Entregue' amount exists, the amount given is rebuilt as the payments
        // total plus change. For example, payments of 20 and change of 5 give 25.
        if (given <= 0) given = payments.Sum(payment => payment.Amount) + change;
        return new(document, lines, payments, change, given);
    }

    /// <summary>
    /// Finds the highest document ID that passes the accounted-document filter and loads it through
    /// ReadDocument. Returns null when nothing matches. The lookup connection stays open while
    /// ReadDocument opens a second one.
    /// </summary>
    public ErpDocumentDetails? ReadLatestAccountedDocument()
    {
        using var connection = OpenReadOnlyConnection();
        using var command = new OdbcCommand(
                "SELECT TOP 1 F.ID FROM FACTURAS AS F\n" +
                " INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID\n" +
                " WHERE " + ErpFinancialRules.AccountedDocumentFilter("FT") + " ORDER BY F.ID DESC", connection)
        { CommandTimeout = 30 };
        var value = command.ExecuteScalar();
        // The scalar is null when no row matches and DBNull for a null value; both give null
        // rather than a document.
        return value is null or DBNull ? null : ReadDocument(Convert.ToInt32(value));
    }

    /// <summary>
    /// Counts accounted, non-cancelled documents and sums TOTAL only for those that also pass the
    /// sales filter. Each total is multiplied by the negated FINANCEIRO_TIPO_ID, so a type of -1
    /// adds the total and a type of 1 subtracts it. Sum over no rows is null, which Decimal reads
    /// as 0.
    /// </summary>
    private static ErpReportSummary ReadSummary(OdbcConnection connection, DateTime from, DateTime to, int? shiftId)
    {
        using var command = DateCommand("SELECT Count(F.ID) AS Documentos,\n" +
            $" Sum(IIf({ErpFinancialRules.SalesDocumentFilter("FT")},\n" +
            " IIf(IsNull(F.TOTAL),0,F.TOTAL)*(-FT.FINANCEIRO_TIPO_ID),0)) AS TotalVendas\n" +
            " FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.TIPO_ID=FT.ID\n" +
            $" WHERE (F.Anulada=0 OR F.Anulada Is Null)\n AND {ErpFinancialRules.AccountedDocumentFilter("FT")}\n {{SCOPE_FILTER}}",
            connection, from, to, shiftId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new(Integer(reader, "Documentos"), Decimal(reader, "TotalVendas"), 0, 0) : new(0, 0, 0, 0);
    }

    /// <summary>
    /// Returns up to 100 product rows from non-cancelled sales documents, leaving out removed
    /// lines. Rows are grouped by code, description, unit, unit price and stock flag, so one code
    /// sold at two prices gives two rows. They are ordered by signed quantity, highest first.
    /// </summary>
    private static List<ErpProductReport> ReadProducts(OdbcConnection connection, DateTime from, DateTime to, int? shiftId, int warehouseId)
    {
        using var command = DateCommand($"SELECT TOP 100 FI.P_CODIGO AS Codigo, FI.DESCRICAO AS Artigo,\n" +
            " Sum(IIf(IsNull(FI.QUANT),0,FI.QUANT)*(-FT.FINANCEIRO_TIPO_ID)) AS Quantidade, FI.UN,\n" +
            " IIf(IsNull(FI.PVP),0,FI.PVP) AS PrecoUnitario, IIf(IsNull(P.MOVIMENTA_STOCK),0,P.MOVIMENTA_STOCK) AS ControlaStock,\n" +
            " Sum((IIf(IsNull(FI.TOTAL_ITEM),0,FI.TOTAL_ITEM)+IIf(IsNull(FI.IVA_Valor),0,FI.IVA_Valor)+IIf(IsNull(FI.ValorIPC),0,FI.ValorIPC))*(-FT.FINANCEIRO_TIPO_ID)) AS TotalVenda\n" +
            " FROM ((FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID)\n" +
            " INNER JOIN FACTURAS_ITENS AS FI ON F.ID=FI.FACTURA_ID)\n" +
            " LEFT JOIN PRODUTOS AS P ON FI.P_CODIGO=P.CODIGO\n" +
            $" WHERE (F.Anulada=0 OR F.Anulada Is Null)\n AND {ErpFinancialRules.SalesDocumentFilter("FT")}\n" +
            $" AND (FI.LinhaRemovida=0 OR FI.LinhaRemovida Is Null) {{SCOPE_FILTER}}\n" +
            " GROUP BY FI.P_CODIGO, FI.DESCRICAO, FI.UN, IIf(IsNull(FI.PVP),0,FI.PVP), IIf(IsNull(P.MOVIMENTA_STOCK),0,P.MOVIMENTA_STOCK)\n" +
            " ORDER BY Sum(IIf(IsNull(FI.QUANT),0,FI.QUANT)*(-FT.FINANCEIRO_TIPO_ID)) DESC, FI.DESCRICAO", connection, from, to, shiftId, 60, "F.[DATA]");
        using var reader = command.ExecuteReader();
        // Rows are buffered and the reader is closed before the stock query runs on the shared
        // connection.
        var rows = new List<(string Code, string Product, decimal Quantity, string Unit, decimal Price, bool StockControlled, decimal Total)>();
        while (reader.Read()) rows.Add((Text(reader, "Codigo"), Text(reader, "Artigo"), Decimal(reader, "Quantidade"), Text(reader, "UN"), Decimal(reader, "PrecoUnitario"), Boolean(reader, "ControlaStock"), Decimal(reader, "TotalVenda")));
        reader.Close();
        // Stock is summed per product code for the configured warehouse only. The case-insensitive
        // dictionary matches codes regardless of letter case.
        var stocks = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        using (var stockCommand = new OdbcCommand("SELECT P_CODIGO,Sum(IIf(IsNull(QUANT),0,QUANT)) AS StockActual\n FROM PRODUTOS_STOCK WHERE SUB_UNIDADE_ID=? GROUP BY P_CODIGO", connection) { CommandTimeout = 40 })
        {
            stockCommand.Parameters.Add("@warehouse", OdbcType.Int).Value = warehouseId;
            using var stockReader = stockCommand.ExecuteReader();
            while (stockReader.Read()) stocks[Text(stockReader, "P_CODIGO")] = Decimal(stockReader, "StockActual");
        }
        // Stock is attached only to rows whose stock flag is set, and is 0 for such a product with
        // no stock row. Other rows get null.
        return rows.Select(row => new ErpProductReport(row.Code, row.Product, row.Quantity, row.Unit, row.Price, row.StockControlled ? stocks.GetValueOrDefault(row.Code) : null, row.Total)).ToList();
    }

    /// <summary>
    /// Groups sales by operator name, with null or empty names combined into one 'Sem operador'
    /// row. Each row carries the document count and signed total, ordered by total descending.
    /// </summary>
    private static List<ErpOperatorReport> ReadOperators(OdbcConnection connection, DateTime from, DateTime to, int? shiftId)
    {
        using var command = DateCommand("SELECT IIf(IsNull(U.NOME) Or U.NOME='', 'Sem operador', U.NOME) AS Operador,\n" +
            $" Count(F.ID) AS Documentos, Sum(IIf(IsNull(F.TOTAL),0,F.TOTAL)*(-FT.FINANCEIRO_TIPO_ID)) AS TotalVenda\n" +
            " FROM (FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID)\n" +
            " LEFT JOIN UTILIZADOR AS U ON F.UTILIZADOR_ID=U.ID\n" +
            $" WHERE (F.Anulada=0 OR F.Anulada Is Null)\n AND {ErpFinancialRules.SalesDocumentFilter("FT")}\n {{SCOPE_FILTER}}\n" +
            " GROUP BY IIf(IsNull(U.NOME) Or U.NOME='', 'Sem operador', U.NOME)\n ORDER BY Sum(IIf(IsNull(F.TOTAL),0,F.TOTAL)*(-FT.FINANCEIRO_TIPO_ID)) DESC", connection, from, to, shiftId, 40, "F.[DATA]");
        using var reader = command.ExecuteReader();
        var rows = new List<ErpOperatorReport>();
        while (reader.Read()) rows.Add(new(Text(reader, "Operador"), Integer(reader, "Documentos"), Decimal(reader, "TotalVenda")));
        return rows;
    }

    /// <summary>
    /// Items whose code has no product, or whose product has no group, fall into the 'Sem família'
    /// row. Removed lines are left out, and quantity and total are signed as in the summary.
    /// </summary>
    private static List<ErpFamilyReport> ReadFamilies(OdbcConnection connection, DateTime from, DateTime to, int? shiftId)
    {
        using var command = DateCommand("SELECT IIf(IsNull(G.NOME) Or G.NOME='', 'Sem família', G.NOME) AS Familia,\n" +
            $" Sum(IIf(IsNull(FI.QUANT),0,FI.QUANT)*(-FT.FINANCEIRO_TIPO_ID)) AS Quantidade,\n" +
            " Sum((IIf(IsNull(FI.TOTAL_ITEM),0,FI.TOTAL_ITEM)+IIf(IsNull(FI.IVA_Valor),0,FI.IVA_Valor)+IIf(IsNull(FI.ValorIPC),0,FI.ValorIPC))*(-FT.FINANCEIRO_TIPO_ID)) AS TotalVenda\n" +
            " FROM (((FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID)\n" +
            " INNER JOIN FACTURAS_ITENS AS FI ON F.ID=FI.FACTURA_ID)\n" +
            " LEFT JOIN PRODUTOS AS P ON FI.P_CODIGO=P.CODIGO)\n" +
            " LEFT JOIN PRODUTOS_GRUPOS AS G ON P.GRUPO_ID=G.ID\n" +
            $" WHERE (F.Anulada=0 OR F.Anulada Is Null)\n AND {ErpFinancialRules.SalesDocumentFilter("FT")}\n" +
            $" AND (FI.LinhaRemovida=0 OR FI.LinhaRemovida Is Null) {{SCOPE_FILTER}}\n" +
            " GROUP BY IIf(IsNull(G.NOME) Or G.NOME='', 'Sem família', G.NOME)\n ORDER BY Sum((IIf(IsNull(FI.TOTAL_ITEM),0,FI.TOTAL_ITEM)+IIf(IsNull(FI.IVA_Valor),0,FI.IVA_Valor)+IIf(IsNull(FI.ValorIPC),0,FI.ValorIPC))*(-FT.FINANCEIRO_TIPO_ID)) DESC",
            connection, from, to, shiftId, 60, "F.[DATA]");
        using var reader = command.ExecuteReader();
        var rows = new List<ErpFamilyReport>();
        while (reader.Read()) rows.Add(new(Text(reader, "Familia"), Decimal(reader, "Quantidade"), Decimal(reader, "TotalVenda")));
        return rows;
    }

    /// <summary>
    /// Works like ReadOperators but groups by the table's room. Documents without a table or room
    /// name are counted under 'Sem sala'.
    /// </summary>
    private static List<ErpRoomReport> ReadRooms(OdbcConnection connection, DateTime from, DateTime to, int? shiftId)
    {
        using var command = DateCommand("SELECT IIf(IsNull(M.SALA) Or M.SALA='', 'Sem sala', M.SALA) AS Sala,\n" +
            $" Count(F.ID) AS Documentos, Sum(IIf(IsNull(F.TOTAL),0,F.TOTAL)*(-FT.FINANCEIRO_TIPO_ID)) AS TotalVenda\n" +
            " FROM (FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID) LEFT JOIN MESAS AS M ON F.MesaID=M.ID\n" +
            $" WHERE (F.Anulada=0 OR F.Anulada Is Null)\n AND {ErpFinancialRules.SalesDocumentFilter("FT")}\n {{SCOPE_FILTER}}\n" +
            " GROUP BY IIf(IsNull(M.SALA) Or M.SALA='', 'Sem sala', M.SALA)\n ORDER BY Sum(IIf(IsNull(F.TOTAL),0,F.TOTAL)*(-FT.FINANCEIRO_TIPO_ID)) DESC", connection, from, to, shiftId, 50, "F.[DATA]");
        using var reader = command.ExecuteReader();
        var rows = new List<ErpRoomReport>();
        while (reader.Read()) rows.Add(new(Text(reader, "Sala"), Integer(reader, "Documentos"), Decimal(reader, "TotalVenda")));
        return rows;
    }

    /// <summary>
    /// Runs the document query once for active and once for cancelled documents, so each state can
    /// contribute up to 300 rows. The results are then merged and ordered by combined date-time and
    /// ID, newest first.
    /// </summary>
    private static List<ErpDocumentReport> ReadDocuments(OdbcConnection connection, DateTime from, DateTime to, int? shiftId)
    {
        var rows = ReadDocuments(connection, from, to, false, shiftId);
        rows.AddRange(ReadDocuments(connection, from, to, true, shiftId));
        return rows.OrderByDescending(x => x.Date).ThenByDescending(x => x.Id).ToList();
    }

    private static List<ErpDocumentReport> ReadDocuments(OdbcConnection connection, DateTime from, DateTime to, bool cancelled, int? shiftId)
    {
        // Anulada<>0 does not match null, so a null Anulada counts as not cancelled in both
        // branches.
        var cancelledFilter = cancelled ? "F.Anulada<>0" : "(F.Anulada=0 OR F.Anulada Is Null)";
        // TOP 300 takes the first rows of the ORDER BY, so each state keeps its newest documents
        // by DATA and then ID.
        using var command = DateCommand("SELECT TOP 300 F.ID,F.NrDocumento,F.NUMERO,F.[DATA],F.HORA,F.SUB_UNIDADE_ID,\n" +
            " FT.TIPO,FT.DESCRICAO,F.Cliente_ID,F.C_Nome,F.C_NIF,F.M_Telefone,F.M_Email,F.M_Morada,\n" +
            " U.NOME AS Operador,F.TOTAL,F.TOTAL_PAGO,F.TOTAL_DESCONTOS,F.total_IVA,F.Anulada,F.[Hash],F.DocOrigem,F.Tipo_ID,\n" +
            " F.UltimaUtilizacao,FT.DocLiquidacao,FT.SAFTSourceDocuments,FT.SAFTInvoiceType,FT.LiquidacaoObrigatoria,\n" +
            " FT.FINANCEIRO_TIPO_ID,CC.UNIDADE_ID,M.SALA,M.MESA\n" +
            " FROM (((FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID)\n" +
            " LEFT JOIN UTILIZADOR AS U ON F.UTILIZADOR_ID=U.ID)\n" +
            " LEFT JOIN CENTROS_CUSTO AS CC ON F.SUB_UNIDADE_ID=CC.ID)\n" +
            $" LEFT JOIN MESAS AS M ON F.MesaID=M.ID\n WHERE {ErpFinancialRules.AccountedDocumentFilter("FT")} AND {cancelledFilter}\n {{SCOPE_FILTER}} ORDER BY F.[DATA] DESC, F.ID DESC", connection, from, to, shiftId, 50, "F.[DATA]");
        using var reader = command.ExecuteReader();
        var rows = new List<ErpDocumentReport>();
        while (reader.Read())
        {
            var type = Text(reader, "TIPO");
            var sourceDocuments = Text(reader, "SAFTSourceDocuments");
            var invoiceType = Text(reader, "SAFTInvoiceType");
            var documentDate = DocumentDateTime(Date(reader, "DATA"), Date(reader, "HORA"));
            var subUnitId = Integer(reader, "SUB_UNIDADE_ID");
            var sequential = Text(reader, "NUMERO");
            var fiscalNumber = ErpFiscalDocumentNumber.Format(sourceDocuments, invoiceType, type, subUnitId, documentDate, sequential);
            if (string.IsNullOrWhiteSpace(fiscalNumber)) fiscalNumber = Text(reader, "NrDocumento");
            // The argument order matches ReadDocument, except that here discounts, VAT total and
            // FINANCEIRO_TIPO_ID come from the query.
            rows.Add(new(Integer(reader, "ID"), fiscalNumber, documentDate,
                $"{type} — {Text(reader, "DESCRICAO")}".Trim(' ', '—'), Text(reader, "C_Nome"),
                Text(reader, "Operador"), Decimal(reader, "TOTAL"), Boolean(reader, "Anulada"), Integer(reader, "UNIDADE_ID"),
                sourceDocuments, Text(reader, "Hash"), Text(reader, "C_NIF"),
                invoiceType, type, subUnitId, sequential, Integer(reader, "Cliente_ID"), Text(reader, "M_Telefone"),
                Text(reader, "M_Email"), Text(reader, "M_Morada"), Integer(reader, "DocOrigem"), Integer(reader, "Tipo_ID"),
                Decimal(reader, "TOTAL_PAGO"), Boolean(reader, "DocLiquidacao"), NullableDate(reader, "UltimaUtilizacao"),
                Text(reader, "SALA"), Text(reader, "MESA"), Boolean(reader, "LiquidacaoObrigatoria"),
                Decimal(reader, "TOTAL_DESCONTOS"), Decimal(reader, "total_IVA"), Integer(reader, "FINANCEIRO_TIPO_ID")));
        }
        return rows;
    }

    /// <summary>
    /// Lists up to 500 non-cancelled documents with a positive TOTALComissao, newest first. For
    /// each one it resolves the linked source document and that document's destination.
    /// </summary>
    private static List<ErpParticipationReport> ReadParticipations(OdbcConnection connection, DateTime from, DateTime to, int? shiftId)
    {
        // If any of the four commission columns is missing from FACTURAS, the section returns an
        // empty list without running the query.
        var columns = ReadColumns(connection, "FACTURAS");
        if (new[] { "TOTALComissao", "EntidadeComissao", "IdDocComissao", "ComissaoProcessada" }.Any(column => !columns.Contains(column)))
            return new List<ErpParticipationReport>();
        using var command = DateCommand("SELECT TOP 500 F.ID,F.NrDocumento,F.NUMERO,F.[DATA],F.HORA,F.SUB_UNIDADE_ID,\n" +
            " FT.TIPO,FT.SAFTSourceDocuments,FT.SAFTInvoiceType,F.C_Nome,F.TOTAL,F.TOTALComissao,\n" +
            " F.EntidadeComissao,F.IdDocComissao,F.ComissaoProcessada,E.NOME AS EntidadeComparticipacao\n" +
            " FROM (FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID)\n" +
            " LEFT JOIN ENTIDADES AS E ON F.EntidadeComissao=E.ID\n" +
            " WHERE (F.Anulada=0 OR F.Anulada Is Null) AND IIf(IsNull(F.TOTALComissao),0,F.TOTALComissao)>0\n" +
            " {SCOPE_FILTER} ORDER BY F.[DATA] DESC,F.ID DESC", connection, from, to, shiftId, 60, "F.[DATA]");
        using var reader = command.ExecuteReader();
        var rows = new List<(int DocumentId,string DocumentNumber,DateTime Date,string Customer,int EntityId,string EntityName,
            decimal CustomerTotal,decimal Punctuation,int LinkedDocumentId,bool Processed)>();
        while (reader.Read())
        {
            var date = DocumentDateTime(Date(reader, "DATA"), Date(reader, "HORA"));
            var number = ErpFiscalDocumentNumber.Format(Text(reader, "SAFTSourceDocuments"), Text(reader, "SAFTInvoiceType"),
                Text(reader, "TIPO"), Integer(reader, "SUB_UNIDADE_ID"), date, Text(reader, "NUMERO"));
            if (string.IsNullOrWhiteSpace(number)) number = Text(reader, "NrDocumento");
            rows.Add((Integer(reader, "ID"), number, date, Text(reader, "C_Nome"), Integer(reader, "EntidadeComissao"),
                Text(reader, "EntidadeComparticipacao"), Decimal(reader, "TOTAL"), Decimal(reader, "TOTALComissao"),
                Integer(reader, "IdDocComissao"), Boolean(reader, "ComissaoProcessada")));
        }
        // The reader is closed before the loop, because each row then issues up to two lookups on
        // the same connection.
        reader.Close();
        var result = new List<ErpParticipationReport>();
        foreach (var row in rows)
        {
            var source = ReadParticipationLinkedDocument(connection, row.LinkedDocumentId);
            // The destination lookup uses the source's DocDestino. When the source is missing, its
            // DestinationId is 0 and this lookup returns empty without running a query.
            var destination = ReadParticipationLinkedDocument(connection, source.DestinationId);
            // Status is 'Processada' only when the processed flag is set and both linked documents
            // exist. Otherwise it is 'Incompleta' when at least one exists, and 'Pendente' when
            // neither does.
            var status = row.Processed && source.DocumentId > 0 && destination.DocumentId > 0 ? "Processada" :
                source.DocumentId > 0 || destination.DocumentId > 0 ? "Incompleta" : "Pendente";
            // A blank entity name with a positive ID becomes 'Entidade #' plus that ID.
            var entity = string.IsNullOrWhiteSpace(row.EntityName) && row.EntityId > 0 ? $"Entidade #{row.EntityId}" : row.EntityName;
            // The remaining customer amount is TOTAL minus TOTALComissao, floored at zero. For
            // example, 30 and 40 give 0, while 50 and 20 give 30.
            result.Add(new(row.DocumentId, row.DocumentNumber, row.Date, row.Customer, row.EntityId, entity, row.CustomerTotal,
                row.Punctuation, Math.Max(0, row.CustomerTotal - row.Punctuation), source.DocumentId, source.DocumentNumber,
                destination.DocumentId, destination.DocumentNumber, status));
        }
        return result;
    }

    /// <summary>
    /// Returns (0, empty, 0) for a non-positive ID or an ID with no row, and callers read a 0
    /// DocumentId as no document.
    /// </summary>
    private static (int DocumentId,string DocumentNumber,int DestinationId) ReadParticipationLinkedDocument(OdbcConnection connection, int documentId)
    {
        if (documentId <= 0) return (0, string.Empty, 0);
        using var command = new OdbcCommand("SELECT F.ID,F.NrDocumento,F.NUMERO,F.[DATA],F.HORA,F.SUB_UNIDADE_ID,F.DocDestino,\n" +
            " FT.TIPO,FT.SAFTSourceDocuments,FT.SAFTInvoiceType\n FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID WHERE F.ID=?", connection)
        { CommandTimeout = 30 };
        command.Parameters.Add("@id", OdbcType.Int).Value = documentId;
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return (0, string.Empty, 0);
        var date = DocumentDateTime(Date(reader, "DATA"), Date(reader, "HORA"));
        var number = ErpFiscalDocumentNumber.Format(Text(reader, "SAFTSourceDocuments"), Text(reader, "SAFTInvoiceType"),
            Text(reader, "TIPO"), Integer(reader, "SUB_UNIDADE_ID"), date, Text(reader, "NUMERO"));
        if (string.IsNullOrWhiteSpace(number)) number = Text(reader, "NrDocumento");
        return (Integer(reader, "ID"), number, Integer(reader, "DocDestino"));
    }

    /// <summary>
    /// Combines removed lines stored in FACTURAS_ITENS with those logged in Historico, using one
    /// shared user map to resolve names. Rows from both sources are concatenated as they are and
    /// sorted newest first.
    /// </summary>
    private static List<ErpRemovedLineReport> ReadRemovedLines(OdbcConnection connection, DateTime from, DateTime to, int? shiftId = null)
    {
        var users = ReadUsers(connection);
        var rows = ReadStoredRemovedLines(connection, users, from, to, shiftId);
        rows.AddRange(ReadHistoricalRemovedLines(connection, users, from, to, shiftId));
        return rows.OrderByDescending(x => x.RemovedAt).ThenByDescending(x => x.DocumentId).ToList();
    }
    private static List<ErpRemovedLineReport> ReadStoredRemovedLines(OdbcConnection connection,
        IReadOnlyDictionary<int, string> users, DateTime from, DateTime to, int? shiftId)
    {
        // The removal time and user columns are probed first because the query only names those
        // that exist. The time falls back to DataUltimaModificacao when datahora_removida is
        // absent or null.
        var columns = ReadColumns(connection, "FACTURAS_ITENS");
        var timeExpression = columns.Contains("datahora_removida")
            ? "IIf(IsNull(FI.datahora_removida),FI.DataUltimaModificacao,FI.datahora_removida)"
            : "FI.DataUltimaModificacao";
        var userColumns = new List<string>();
        if (columns.Contains("UtilizadorRemocao_ID")) userColumns.Add("FI.UtilizadorRemocao_ID");
        if (columns.Contains("RemovidoPor_ID")) userColumns.Add("FI.RemovidoPor_ID");
        // Adds the optional user columns to the SELECT with a leading comma, or adds nothing when
        // neither column exists.
        var userSelection = userColumns.Count == 0 ? string.Empty : ", " + string.Join(", ", userColumns);
        // Only top-level lines are read, meaning ArtigoPaiID is 0 or null. The time expression is
        // also passed as dateField, so the date range applies to the removal time rather than the
        // document date. In the $$ raw string, {{...}} interpolates while {SCOPE_FILTER} stays
        // literal.
        using var command = DateCommand(
            $$"""
            SELECT FI.FACTURA_ID, F.NrDocumento, F.DocOrigem, M.MESA, FI.P_CODIGO, FI.DESCRICAO,
             FI.QUANT, FI.UN,
             IIf(IsNull(FI.TOTAL_ITEM),0,FI.TOTAL_ITEM)+IIf(IsNull(FI.IVA_Valor),0,FI.IVA_Valor)+IIf(IsNull(FI.ValorIPC),0,FI.ValorIPC) AS TotalLinha,
             {{timeExpression}} AS RemovidaEm, C.UTILIZADOR_ID AS CaixaUtilizador_ID, F.UTILIZADOR_ID AS DocumentoUtilizador_ID{{userSelection}}
             FROM ((FACTURAS_ITENS AS FI LEFT JOIN FACTURAS AS F ON FI.FACTURA_ID=F.ID)
             LEFT JOIN MESAS AS M ON F.MesaID=M.ID)
             LEFT JOIN Sub_Unidades_Caixas AS C ON FI.CaixaID=C.ID
             WHERE FI.LinhaRemovida<>0 AND (FI.ArtigoPaiID=0 OR FI.ArtigoPaiID Is Null)
             {SCOPE_FILTER}
            """, connection, from, to, shiftId, 60, timeExpression);
        using var reader = command.ExecuteReader();
        var rows = new List<ErpRemovedLineReport>();
        while (reader.Read())
        {
            var documentId = Integer(reader, "FACTURA_ID");
            var linkedSaleId = Integer(reader, "DocOrigem");
            var documentReference = Text(reader, "NrDocumento");
            // Without a document number, the reference is 'Conta #' plus DocOrigem when that is
            // positive, or else the line's own FACTURA_ID.
            if (string.IsNullOrWhiteSpace(documentReference))
                documentReference = $"Conta #{(linkedSaleId > 0 ? linkedSaleId : documentId)}";
            // The operator is the first positive ID among the optional removal-user columns, with
            // their 'FI.' prefix stripped, then the cash-register user, then the document user. If
            // none is positive the result is 0, which UserName shows as 'Não registado'.
            var operatorId = FirstPositive(reader, userColumns.Select(x => x.Substring(3)).Append("CaixaUtilizador_ID").Append("DocumentoUtilizador_ID"));
            // Quantity and total are stored as absolute values, so signed source values show as
            // positive.
            rows.Add(new(documentId, Date(reader, "RemovidaEm"), documentReference, Text(reader, "MESA"),
                Text(reader, "P_CODIGO"), Text(reader, "DESCRICAO"), Math.Abs(Decimal(reader, "QUANT")), Text(reader, "UN"),
                Math.Abs(Decimal(reader, "TotalLinha")), UserName(users, operatorId)));
        }
        return rows;
    }
    /// <summary>
    /// Reads removal events logged in Historico with form 'Linha Removida'. NewID links each event
    /// to a document, and the line details are parsed from the free text in modulo.
    /// </summary>
    private static List<ErpRemovedLineReport> ReadHistoricalRemovedLines(OdbcConnection connection,
        IReadOnlyDictionary<int, string> users, DateTime from, DateTime to, int? shiftId)
    {
        const string textReferenceSql = """
            SELECT H.ID, H.[data], H.hora, H.NewID, H.modulo, H.utilizador_id,
             F.NrDocumento, M.MESA
             FROM (Historico AS H LEFT JOIN FACTURAS AS F ON H.NewID=F.ID)
             LEFT JOIN MESAS AS M ON F.MesaID=M.ID
             WHERE H.form=? {SCOPE_FILTER}
             ORDER BY H.[data] DESC, H.hora DESC, H.ID DESC
            """;
        // The date scope uses H.[data]. With shiftId the filter is F.Caixa_ID through the left
        // join, so history rows without a matching document drop out.
        using var command = new OdbcCommand(
            textReferenceSql.Replace("{SCOPE_FILTER}", shiftId.HasValue ? "AND F.Caixa_ID=?" : "AND H.[data]>=? AND H.[data]<?"),
            connection) { CommandTimeout = 60 };
        // Parameters are added in placeholder order: the form first, then either the shift or the
        // two dates.
        command.Parameters.Add("@form", OdbcType.VarChar).Value = "Linha Removida";
        if (shiftId.HasValue) command.Parameters.Add("@shift", OdbcType.Int).Value = shiftId.Value;
        else
        {
            command.Parameters.Add("@from", OdbcType.DateTime).Value = from;
            command.Parameters.Add("@to", OdbcType.DateTime).Value = to;
        }
        using var reader = command.ExecuteReader();
        var rows = new List<ErpRemovedLineReport>();
        while (reader.Read())
        {
            var newId = Integer(reader, "NewID");
            var documentReference = Text(reader, "NrDocumento");
            if (string.IsNullOrWhiteSpace(documentReference))
                documentReference = $"Conta #{newId}";
            var fallbackLine = ParseRemovedLineDetails(Text(reader, "modulo"));
            // The removal time is the date part of data plus the time of day of hora. A null hora
            // gives midnight.
            var removedAt = Date(reader, "data").Date.Add(Date(reader, "hora").TimeOfDay);
            rows.Add(new(newId, removedAt, documentReference, Text(reader, "MESA"),
                fallbackLine.Code,
                fallbackLine.Product,
                Math.Abs(fallbackLine.Quantity),
                fallbackLine.Unit,
                Math.Abs(fallbackLine.Total),
                UserName(users, Integer(reader, "utilizador_id"))));
        }
        return rows;
    }

    /// <summary>
    /// Maps each user ID to NOME, falling back to LOGIN_NOME when NOME is blank. IDs of 0 or less
    /// are skipped, and a repeated ID keeps the last row read.
    /// </summary>
    private static IReadOnlyDictionary<int,string> ReadUsers(OdbcConnection connection)
    {
        using var command = new OdbcCommand("SELECT ID, NOME, LOGIN_NOME FROM UTILIZADOR", connection) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader();
        var users = new Dictionary<int, string>();
        while (reader.Read())
        {
            var id = Integer(reader, "ID");
            var name = Text(reader, "NOME");
            if (string.IsNullOrWhiteSpace(name)) name = Text(reader, "LOGIN_NOME");
            if (id > 0) users[id] = name;
        }
        return users;
    }
    /// <summary>
    /// Executes with SchemaOnly, so only the result columns are described and no rows are read.
    /// Returns the column names with case-insensitive lookup.
    /// </summary>
    private static HashSet<string> ReadColumns(OdbcConnection connection, string table)
    {
        using var command = new OdbcCommand($"SELECT TOP 1 * FROM [{table}]", connection) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader(CommandBehavior.SchemaOnly);
        return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns the first positive value in field order, or 0. Each field must be a column of the
    /// current result, because Value indexes by name.
    /// </summary>
    private static int FirstPositive(OdbcDataReader reader, IEnumerable<string> fields)
    {
        foreach (var field in fields)
        {
            var value = Integer(reader, field);
            if (value > 0) return value;
        }
        return 0;
    }
    /// <summary>
    /// A non-positive ID shows as 'Não registado', and an unknown ID or blank name shows as
    /// 'Utilizador #' plus the ID.
    /// </summary>
    private static string UserName(IReadOnlyDictionary<int,string> users, int userId)
    {
        if (userId <= 0) return "Não registado";
        return users.TryGetValue(userId, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : $"Utilizador #{userId}";
    }
    /// <summary>
    /// Parses 'label: value' lines from the history text. For example, 'Quant: 2 un' gives quantity
    /// 2 and unit 'un'. When Total is missing or zero and quantity is nonzero, the total is price
    /// times quantity, so 'Preço: 1,50' with quantity 2 gives 3.00.
    /// </summary>
    private static RemovedLineDetails ParseRemovedLineDetails(string text)
    {
        var code = Detail(text, "Artigo");
        var product = Detail(text, "Designação", "Designacao");
        var quantityLabel = Detail(text, "Quant");
        var quantity = Number(quantityLabel);
        var unit = UnitAfterNumber(quantityLabel);
        var total = Number(Detail(text, "Total"));
        if (total == 0 && quantity != 0) total = Number(Detail(text, "Preço", "Preco")) * quantity;
        return new RemovedLineDetails(code, product, quantity, unit, total);
    }
    /// <summary>
    /// Returns the trimmed text after the first colon on the first line whose label equals any
    /// given label, ignoring case. Lines with no colon, or with a colon at the start, are skipped.
    /// Empty is returned when nothing matches.
    /// </summary>
    private static string Detail(string text, params string[] labels)
    {
        foreach (var raw in text.Replace("\r", string.Empty).Split('\n'))
        {
            var separator = raw.IndexOf(':');
            if (separator <= 0) continue;
            var label = raw[..separator].Trim();
            if (labels.Any(x => label.Equals(x, StringComparison.CurrentCultureIgnoreCase)))
                return raw[(separator + 1)..].Trim();
        }
        return string.Empty;
    }
    /// <summary>
    /// Takes the first run that starts with an optional sign and a digit and continues with digits,
    /// spaces, dots and commas. When both separators appear, the later one is the decimal point and
    /// the other is dropped, so '1.234,56' and '1,234.56' both give 1234.56. A lone comma becomes
    /// the decimal point, so '2,5' gives 2.5. Text that cannot be parsed gives 0.
    /// </summary>
    private static decimal Number(string text)
    {
        var match = Regex.Match(text, @"[-+]?\d[\d\s.,]*");
        if (!match.Success) return 0;
        var raw = match.Value.Replace(" ", string.Empty);
        var comma = raw.LastIndexOf(',');
        var dot = raw.LastIndexOf('.');
        if (comma >= 0 && dot >= 0)
        {
            var decimalSeparator = Math.Max(comma, dot);
            raw = raw[..decimalSeparator].Replace(",", string.Empty).Replace(".", string.Empty) + "." + raw[(decimalSeparator + 1)..];
        }
        else if (comma >= 0) raw = raw.Replace(',', '.');
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value : 0;
    }
    /// <summary>
    /// Joins type and description with ' · ' when both exist and differ ignoring case, and
    /// otherwise uses whichever exists. With neither, it returns 'Modalidade #' plus the ID when
    /// positive, or else 'Pagamento'.
    /// </summary>
    private static string PaymentLabel(string type, string description, int methodId)
    {
        type = type.Trim();
        description = description.Trim();
        if (type.Length > 0 && description.Length > 0 && !type.Equals(description, StringComparison.CurrentCultureIgnoreCase))
            return $"{type} · {description}";
        if (type.Length > 0) return type;
        if (description.Length > 0) return description;
        return methodId > 0 ? $"Modalidade #{methodId}" : "Pagamento";
    }
    /// <summary>
    /// Uses the first trimmed line that starts with the label, ignoring case, and parses the number
    /// after it. For example, 'Troco: 2,50' gives 2.50. A longer word that begins with the label
    /// also matches.
    /// </summary>
    private static decimal ReadPaymentDetailAmount(string paymentDetail, string label)
    {
        foreach (var raw in paymentDetail.Replace("\r", string.Empty).Split('\n'))
        {
            var row = raw.Trim();
            if (!row.StartsWith(label, StringComparison.CurrentCultureIgnoreCase)) continue;
            return Math.Abs(Number(row[label.Length..]));
        }
        return 0;
    }
    /// <summary>
    /// Returns the letters or '%' directly after the leading number, so '2 un' gives 'un'. A lone
    /// 'x' in either case is rejected and gives empty.
    /// </summary>
    private static string UnitAfterNumber(string text)
    {
        var match = Regex.Match(text, @"^\s*[-+]?\d[\d\s.,]*\s*([\p{L}%]+)\b");
        return match.Success && !match.Groups[1].Value.Equals("x", StringComparison.OrdinalIgnoreCase) ? match.Groups[1].Value : string.Empty;
    }
    /// <summary>
    /// Lists up to 300 documents with Tipo_ID -102 that are neither cancelled nor blocked, newest
    /// first. They are scoped to the cash register when shiftId is given and otherwise not filtered
    /// by date.
    /// </summary>
    private static List<ErpPendingAccount> ReadPendingAccounts(OdbcConnection connection, int? shiftId)
    {
        // Replace binds more tightly than +, so it applies only to the last concatenated literal,
        // which is the one holding the {SHIFT_FILTER} placeholder.
        using var command = new OdbcCommand("SELECT TOP 300 F.ID, F.NrDocumento, F.[DATA], M.MESA, F.C_Nome, F.TOTAL\n" +
            " FROM FACTURAS AS F LEFT JOIN MESAS AS M ON F.MesaID=M.ID\n" +
            " WHERE F.Tipo_ID=-102 AND (F.Anulada=0 OR F.Anulada Is Null)\n" +
            $" AND (F.bloqueada=0 OR F.bloqueada Is Null) {{SHIFT_FILTER}}\n ORDER BY F.[DATA] DESC, F.ID DESC".Replace("{SHIFT_FILTER}", shiftId.HasValue ? "AND F.Caixa_ID=?" : string.Empty), connection) { CommandTimeout = 40 };
        if (shiftId.HasValue) command.Parameters.Add("@shift", OdbcType.Int).Value = shiftId.Value;
        using var reader = command.ExecuteReader();
        var rows = new List<ErpPendingAccount>();
        while (reader.Read()) rows.Add(new(Integer(reader, "ID"), Text(reader, "NrDocumento"), Date(reader, "DATA"), Text(reader, "MESA"), Text(reader, "C_Nome"), Decimal(reader, "TOTAL")));
        return rows;
    }

    /// <summary>
    /// Opens through the factory in read-only mode. The caller owns the connection and disposes it.
    /// </summary>
    private OdbcConnection OpenReadOnlyConnection() => AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);
    /// <summary>
    /// Substitutes {SCOPE_FILTER} with a Caixa_ID test when shiftId is given, or else a half-open
    /// range on dateField, and appends the matching parameters. Because parameters are positional,
    /// the SQL passed in must contain no other '?' markers. The caller owns and disposes the
    /// returned command.
    /// </summary>
    private static OdbcCommand DateCommand(string sql, OdbcConnection connection, DateTime from, DateTime to, int? shiftId = null, int timeout = 30, string dateField = "F.[DATA]")
    {
        sql = sql.Replace("{SCOPE_FILTER}", shiftId.HasValue ? "AND F.Caixa_ID=?" : $"AND {dateField}>=? AND {dateField}<?");
        var command = new OdbcCommand(sql, connection) { CommandTimeout = timeout };
        if (shiftId.HasValue) command.Parameters.Add("@shift", OdbcType.Int).Value = shiftId.Value;
        else { command.Parameters.Add("@from", OdbcType.DateTime).Value = from; command.Parameters.Add("@to", OdbcType.DateTime).Value = to; }
        return command;
    }
    /// <summary>
    /// Indexes the column by name, so a column missing from the result throws. DBNull becomes null
    /// for the typed readers below.
    /// </summary>
    private static object? Value(OdbcDataReader reader, string name) => reader[name] is DBNull ? null : reader[name];
    /// <summary>
    /// Null becomes empty text, and values are trimmed.
    /// </summary>
    private static string Text(OdbcDataReader reader, string name) => Convert.ToString(Value(reader, name))?.Trim() ?? string.Empty;
    private static int Integer(OdbcDataReader reader, string name) => Convert.ToInt32(Value(reader, name) ?? 0);
    private static decimal Decimal(OdbcDataReader reader, string name) => Convert.ToDecimal(Value(reader, name) ?? 0m);
    /// <summary>
    /// Null becomes DateTime.MinValue, which DocumentDateTime treats as missing.
    /// </summary>
    private static DateTime Date(OdbcDataReader reader, string name) => Convert.ToDateTime(Value(reader, name) ?? DateTime.MinValue);
    private static DateTime? NullableDate(OdbcDataReader reader, string name)
        => Value(reader, name) is DateTime value ? value : null;
    /// <summary>
    /// A missing date returns the time value unchanged, and a missing time returns the date.
    /// Otherwise the result is the date part of one plus the time of day of the other, for example
    /// 7 March with a time of 14:35 on any day gives 7 March 14:35.
    /// </summary>
    private static DateTime DocumentDateTime(DateTime date, DateTime time)
    {
        if (date == DateTime.MinValue) return time;
        if (time == DateTime.MinValue) return date;
        return date.Date.Add(time.TimeOfDay);
    }
    /// <summary>
    /// Native booleans are used as they are. Anything else is true only when its text parses as a
    /// nonzero number, so null, non-numeric text and 0 are false, while -1 or 1 are true.
    /// </summary>
    private static bool Boolean(OdbcDataReader reader, string name)
        => Value(reader, name) is bool value ? value : decimal.TryParse(Convert.ToString(Value(reader, name)), out var n) && n != 0;

    /// <summary>
    /// Holds the fields parsed from one Historico removal entry. Missing labels leave empty text
    /// and zero amounts.
    /// </summary>
    private sealed record RemovedLineDetails(string Code, string Product, decimal Quantity, string Unit, decimal Total);
}
