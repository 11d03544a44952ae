/*
 * Tests the sales report, the document reader and the shift auditor over one fixed set of rows.
 * Every date in the rows is computed in SQL from the current local day, so DateTime.Today in the
 * tests lands on the same day as shift 1. The report and the audit read the same rows but count
 * different things: for example, the audit ignores removed lines that are only recorded in
 * Historico.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>
/// Sales reports and the shift's financial audit over what the POS and the ERP wrote in the sample company: today's shift 1
/// with an invoice-receipt paid in cash and by card, a credit note, a cancelled invoice, open, empty and settled orders and
/// removed lines; an older shift 2 with one invoice.
/// </summary>
public sealed class ErpReportTests : IDisposable
{
    /// <summary>
    /// FACTURAS rows are built from VALUES by position: column1 ID, column2 TIPO_ID, column3
    /// NUMERO, column4 CAIXA_ID, column5 MesaID, column6 UTILIZADOR_ID, column7 TOTAL, column8
    /// ANULADA, column9 bloqueada, column10 DocOrigem, and column11 the day offset. Every document
    /// gets the same payment text with 2200 handed over and 34 in change. Documents 4 to 6 are
    /// orders: 4 is open with 500, 5 is open and empty, and 6 is empty but settled.
    /// </summary>
    private const string Documents = """
        INSERT INTO SUB_UNIDADES_CAIXAS (ID, SUB_UNIDADE_ID, TipoCAIXAid, UTILIZADOR_ID, DATA_ABERTURA, FECHADO) VALUES
          (1, 1, 1, 2, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day'), 0), (2, 1, 1, 2, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', '-3 days'), -1);
        INSERT INTO FACTURAS (ID, TIPO_ID, NUMERO, DATA, HORA, SUB_UNIDADE_ID, CAIXA_ID, MesaID, UTILIZADOR_ID, TOTAL, ANULADA, bloqueada, DocOrigem, DetalhePagPOS)
        SELECT column1, column2, column3, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day', column11), strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'), 1, column4,
          column5, column6, column7, column8, column9, column10, 'Entregue: 2200' || char(10) || 'Troco: 34' FROM (VALUES
          (1, 5, 1, 1, 1, 2, 2166, 0, -1, 0, '+0 days'), (2, -11, 1, 1, NULL, 3, 912, 0, -1, 1, '+0 days'),
          (3, 5, 2, 1, 2, 2, 1710, -1, -1, 0, '+0 days'), (4, -102, 0, 1, 7, 3, 500, 0, 0, 0, '+0 days'),
          (5, -102, 0, 1, 8, 3, 0, 0, 0, 0, '+0 days'), (6, -102, 0, 1, 9, 3, 0, 0, -1, 0, '+0 days'),
          (7, 5, 3, 2, 1, 2, 570, 0, -1, 0, '-3 days'));
        INSERT INTO FACTURAS_ITENS (FACTURA_ID, P_CODIGO, DESCRICAO, QUANT, UN, PVP, TOTAL_ITEM, IVA, IVA_Valor, IVA_ID, LinhaRemovida,
          ArtigoPaiID, CaixaID, UtilizadorRemocao_ID, datahora_removida) VALUES
          (1, 'BEB001', 'Coca-Cola 33cl', 2, 'UN', 800, 1600, 14, 224, 1, 0, 0, 1, NULL, NULL),
          (1, 'CAF001', 'Cafe Expresso', 1, 'UN', 300, 300, 14, 42, 1, 0, 0, 1, NULL, NULL),
          (2, 'BEB001', 'Coca-Cola 33cl', 1, 'UN', 800, 800, 14, 112, 1, 0, 0, 1, NULL, NULL),
          (3, 'CAF001', 'Cafe Expresso', 5, 'UN', 300, 1500, 14, 210, 1, 0, 0, 1, NULL, NULL),
          (4, 'BEB003', 'Cerveja Cuca 33cl', 2, 'UN', 900, 1800, 14, 252, 1, -1, 0, 1, 2, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')),
          (7, 'CAF002', 'Galao', 1, 'UN', 500, 500, 14, 70, 1, 0, 0, 2, NULL, NULL);
        INSERT INTO Historico (data, hora, utilizador_id, NewID, form, modulo) VALUES (strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', 'start of day'),
          strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'), 3, 5, 'Linha Removida', 'Artigo: PRA001' || char(10) || 'Designacao: Muamba de Galinha' || char(10) || 'Quant: 1 UN' || char(10) || 'Total: 7410');
        INSERT INTO RECIBOS (ID, FACTURA_ID, PAGAMENTO_ID, VALOR, CAIXAPAG_ID, ANULADO) VALUES (1, 1, 1, 1500, 1, 0), (2, 1, 2, 666, 1, 0);
        INSERT INTO CONTAS_MOVIMENTOS (ID, CONTA_ID, VALOR_MDA1, RECIBO_ID, anulado) VALUES (1, 2, 666, 2, 0);
        """;

    private readonly ErpDatabase _erp = new(sampleCompany: true, rows: Documents);

    public void Dispose() => _erp.Dispose();

    [Fact]
    public void The_sales_report_nets_credit_notes_by_product_operator_family_and_room_and_lists_cancelled_pending_and_removed()
    {
        var reports = new AccessErpReportReader(_erp.Configuration);
        var today = DateTime.Today;

        // Reading today's report covers only shift 1's documents.
        var report = reports.Read(today, today);

        // Two documents count: invoice 1 and credit note 2. Cancelled invoice 3 does not. The
        // sales total is 2166 − 912 = 1254. Orders 4 and 5 are pending with 500 between them, and
        // the settled order 6 is not.
        Assert.Equal((2, 1254m, 2, 500m), (report.Summary.DocumentCount, report.Summary.SalesTotal, report.Summary.PendingAccounts, report.Summary.PendingTotal));
        // BEB001 nets to 2 − 1 = 1 unit, and its total is (1600 + 224) − (800 + 112) = 912. The
        // cancelled invoice's five coffees are left out, so CAF001 is the 300 + 42 of invoice 1.
        Assert.Equal(new[] { ("CAF001", 1m, 342m, (decimal?)null), ("BEB001", 1m, 912m, 48m) },
            report.Products.Select(x => (x.Code, x.Quantity, x.Total, x.CurrentStock)));
        // The credit note counts against its own operator as a negative total.
        Assert.Equal(new[] { ("Marta Sousa", 1, 2166m), ("João Baptista", 1, -912m) },
            report.Operators.Select(x => (x.Operator, x.Documents, x.Total)));
        Assert.Equal(new[] { ("Bebidas", 912m), ("Cafetaria", 342m) }, report.Families.Select(x => (x.Family, x.Total)));
        // The credit note has no table, so it falls under "Sem sala".
        Assert.Equal(new[] { ("Sala Principal", 2166m), ("Sem sala", -912m) }, report.Rooms.Select(x => (x.Room, x.Total)));
        // The list includes the cancelled invoice, flagged as cancelled, and leaves out the
        // orders.
        Assert.Equal(new[] { (3, true), (2, false), (1, false) }, report.Documents.Select(x => (x.Id, x.Cancelled)).OrderByDescending(x => x.Id));
        Assert.Equal($"FR FR1{today.Year}/1", report.Documents.Single(x => x.Id == 1).Number);
        Assert.Equal(new[] { 4, 5 }, report.PendingAccounts.Select(x => x.Id).OrderBy(x => x));
        // Removed lines come from two sources. Order 4's flagged line totals 1800 + 252 = 2052 and
        // was removed by user 2. Order 5's line is read from the Historico text written by user 3.
        Assert.Equal(new[] { ("BEB003", 2m, 2052m, "Conta #4", "Marta Sousa"), ("PRA001", 1m, 7410m, "Conta #5", "João Baptista") },
            report.RemovedLines.Select(x => (x.Code, x.Quantity, x.Total, x.Document, x.RemovedBy)).OrderBy(x => x.Code));

        // Passing shiftId narrows the three-day range to invoice 7 alone: 500 + 70 = 570.
        var older = reports.Read(today.AddDays(-3), today, shiftId: 2);
        Assert.Equal((1, 570m), (older.Summary.DocumentCount, older.Summary.SalesTotal));
        Assert.Equal(7, Assert.Single(older.Documents).Id);
        // A period that ends before it starts is refused.
        Assert.Equal("O período do relatório é inválido.", Assert.Throws<InvalidOperationException>(() => reports.Read(today, today.AddDays(-1))).Message);
    }

    [Fact]
    public void A_document_is_read_with_its_lines_payments_and_change_and_the_latest_accounted_one_found()
    {
        var reports = new AccessErpReportReader(_erp.Configuration);

        var invoice = reports.ReadDocument(1);

        Assert.Equal(("Sala Principal", "1", 2166m, "FR"), (invoice.Header.Room, invoice.Header.Table, invoice.Header.Total, invoice.Header.DocumentType));
        // Line totals include VAT: 1600 + 224 = 1824.
        Assert.Equal(new[] { ("BEB001", 1824m, 224m), ("CAF001", 342m, 42m) }, invoice.Lines.Select(x => (x.Code, x.Total, x.TaxAmount)));
        // Only method 1 allows change. Method 2's receipt is the one tied to account movement 1.
        Assert.Equal(new[] { (1, 1500m, true), (2, 666m, false) }, invoice.Payments.Select(x => (x.MethodId, x.Amount, x.AllowsChange)).OrderBy(x => x.Item1));
        // Change and amount received come from the DetalhePagPOS text.
        Assert.Equal((34m, 2200m), (invoice.Change, invoice.AmountReceived));
        // Document 7 is chosen even though its DATA is three days before documents 1 and 2.
        Assert.Equal(7, reports.ReadLatestAccountedDocument()!.Header.Id);
        Assert.Equal("O documento já não existe na base Zenvitor ERP.", Assert.Throws<InvalidOperationException>(() => reports.ReadDocument(99)).Message);
    }

    [Fact]
    public void The_shift_audit_counts_each_fiscal_type_receipts_cash_and_orders_left_open_empty_or_settled()
    {
        var auditor = new AccessErpFinancialAuditor(_erp.Configuration);

        // Audits the open shift 1.
        var audit = auditor.AuditShift(1);

        // The audit has one entry for each accounted type, in ErpFinancialRules order, including
        // types with no documents.
        Assert.Equal(ErpFinancialRules.AccountedDocumentTypes, audit.Documents.Select(x => x.Type));
        // The cancelled FR counts under Cancelled but not in GrossTotal. The credit note's
        // SalesEffect is its total negated.
        Assert.Equal(new[] { ("FR", 1, 1, 2166m, 2166m), ("NC", 1, 0, 912m, -912m) },
            audit.Documents.Where(x => x.Issued + x.Cancelled > 0).Select(x => (x.Type, x.Issued, x.Cancelled, x.GrossTotal, x.SalesEffect)));
        Assert.Equal((2, 1, 1254m), (audit.IssuedDocuments, audit.CancelledDocuments, audit.SalesTotal));
        // Receipts total 1500 + 666 = 2166, and only method 1's 1500 counts as cash.
        Assert.Equal((2166m, 2166m, 1500m), (audit.ReceiptsTotal, audit.EffectiveReceivedTotal, audit.CashTotal));
        Assert.Equal((2, 500m, 1, 1), (audit.PendingOrders, audit.PendingOrdersTotal, audit.ZeroOrdersOpen, audit.ZeroOrdersClosed));
        // Only the flagged line of order 4 counts here. The Historico removal that the report
        // lists does not.
        Assert.Equal((1, 2052m), (audit.RemovedLines, audit.RemovedLinesTotal));
        // Shift 2 comes before shift 1 even though it opened three days earlier.
        Assert.Equal(new[] { 2, 1 }, auditor.ReadRecentShiftIds());
    }
}
