/*
 * Cancels ERP documents, records partial deliveries against document lines, and reads or replaces
 * a document's customer, working directly on the ERP's Access tables over ODBC. Each write
 * operation has a committing public entry point and a validating twin. Both share one core that
 * runs every check and write inside a transaction, then commits or rolls back depending on a flag.
 * Every write core re-checks the operator's account and profile permission inside its transaction,
 * applies guarded updates and adds a Historico row. Any exception rolls back and is rethrown.
 * Reads use a read-only connection, and static helpers build positional-parameter commands and
 * turn null columns into defaults.
 */
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Gere anulações e entregas na mesma base/tabelas usadas pelo Zenvitor ERP.
/// </summary>
public sealed class AccessErpDocumentOperationsManager
{
    /// <summary>
    /// Handed to the connection factory and to the license validator; assigned once in the
    /// constructor and not changed afterwards.
    /// </summary>
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpDocumentOperationsManager(ZenvitorErpConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Commits the cancellation. expectedLastModified is the UltimaUtilizacao the caller last read;
    /// passing DateTime.MinValue turns the concurrency comparison off.
    /// </summary>
    public ErpDocumentCancellationResult CancelDocument(int documentId, DateTime expectedLastModified,
        string reason, ErpUserSession user)
    {
        return CancelDocumentCore(documentId, expectedLastModified, reason, user, commit: true);
    }

    /// <summary>
    /// Runs every cancellation check and write, builds the same result, then rolls the transaction
    /// back so nothing is persisted.
    /// </summary>
    public ErpDocumentCancellationResult ValidateDocumentCancellationWithRollback(int documentId,
        DateTime expectedLastModified, string reason, ErpUserSession user)
    {
        return CancelDocumentCore(documentId, expectedLastModified, reason, user, commit: false);
    }

    /// <summary>
    /// Argument and license checks run before a connection is opened. The header read and every
    /// refusal check come before the first write. The writes then run in a fixed order: settlement
    /// rows, paid totals, stock rows, documents pointing here, the document's lines, and the header
    /// last.
    /// </summary>
    private ErpDocumentCancellationResult CancelDocumentCore(int documentId, DateTime expectedLastModified,
        string reason, ErpUserSession user, bool commit)
    {
        if (documentId <= 0) throw new InvalidOperationException("O documento a anular não é válido.");
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Indique o motivo da anulação.");
        var license = new AccessErpLicenseValidator(_configuration);
        // Runs before the connection is opened, so nothing needs rolling back at this point.
        license.RequireValidForDocumentClosing();

        using var connection = Open(false);
        using var transaction = connection.BeginTransaction();
        try
        {
            // Re-reads the operator inside the transaction, so a login changed since the session
            // started stops the cancellation.
            RequireActiveUser(connection, transaction, user);
            using (var header = Command(
                       @"SELECT F.ID,F.Numero,F.NrDocumento,F.SUB_UNIDADE_ID,F.[DATA],F.Anulada,
 F.Caixa_ID,F.DocOrigem,F.UltimaUtilizacao,FT.TIPO,FT.SAFTInvoiceType,FT.SAFTSourceDocuments
 FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID WHERE F.ID=?",
                       connection, transaction, documentId))
            {
                using var reader = header.ExecuteReader();
                if (!reader.Read()) throw new InvalidOperationException("O documento já não existe no Zenvitor ERP.");
                var alreadyCancelled = Boolean(reader, "Anulada");
                var fiscalType = Text(reader, "SAFTInvoiceType");
                var erpType = Text(reader, "TIPO");
                var unit = Integer(reader, "SUB_UNIDADE_ID");
                var shift = Integer(reader, "Caixa_ID");
                var date = Date(reader, "DATA");
                // A null UltimaUtilizacao becomes MinValue, which later disables the concurrency
                // comparison.
                var lastModified = NullableDate(reader, "UltimaUtilizacao") ?? DateTime.MinValue;
                var sourceDocuments = Text(reader, "SAFTSourceDocuments");
                // The fiscal number is preferred, with NrDocumento as the fallback. When both are
                // blank or the value is "0", the label becomes "#" plus the id, e.g. "#1234".
                var documentNumber = ErpFiscalDocumentNumber.Format(sourceDocuments, fiscalType, erpType, unit, date,
                    Text(reader, "Numero"));
                if (string.IsNullOrWhiteSpace(documentNumber))
                {
                    documentNumber = Text(reader, "NrDocumento");
                }

                if (string.IsNullOrWhiteSpace(documentNumber) || documentNumber == "0")
                {
                    documentNumber = "#" + documentId;
                }
                // Closed before any other command runs on this connection and transaction.
                reader.Close();
                if (alreadyCancelled) throw new InvalidOperationException("O documento já se encontra anulado.");
                // The credit-note rule is checked before the direct-cancellation allowance, so
                // such types get the more specific message.
                if (ErpFinancialRules.RequiresCreditNoteForCorrection(fiscalType))
                    throw new InvalidOperationException($"O documento {fiscalType} não pode ser anulado directamente. Emita uma Nota de Crédito.");
                if (!ErpFinancialRules.AllowsDirectCancellation(fiscalType))
                    throw new InvalidOperationException($"O tipo fiscal {fiscalType} não está autorizado para anulação directa no POS.");
                // Compared only when both values are known. For example, a stored 10:15:00 against
                // an expected 10:14:59 throws, while a caller passing MinValue is never blocked
                // here.
                if (lastModified != DateTime.MinValue && expectedLastModified != DateTime.MinValue
                    && lastModified != expectedLastModified)
                    throw new InvalidOperationException("O documento foi alterado por outro posto. Reabra-o antes de anular.");
                // Requires a permission key beginning with DocTipo;<TIPO>;del; for the operator's
                // profile.
                RequireDocumentPermission(connection, user.ProfileId, documentId, "del", transaction);
                // Operators below level 3 cannot cancel a document whose Caixa_ID points to a
                // shift with FECHADO nonzero. Documents with Caixa_ID 0 or null skip this query.
                if (shift > 0 && user.Level < 3)
                {
                    using var closedShift = Command("SELECT Count(*) FROM SUB_UNIDADES_CAIXAS WHERE ID=? AND FECHADO<>0",
                        connection, transaction, shift);
                    if (Convert.ToInt32(closedShift.ExecuteScalar() ?? 0) > 0)
                    {
                        throw new InvalidOperationException("Apenas operadores de nível 3 podem anular documentos de um turno fechado.");
                    }
                }
            // Any document still active whose DocOrigem is this id blocks the cancellation.
            using (var dependent = Command(
                       @"SELECT Count(*) FROM FACTURAS
 WHERE DocOrigem=? AND (Anulada=0 OR Anulada Is Null)", connection, transaction, documentId))
                {
                    if (Convert.ToInt32(dependent.ExecuteScalar() ?? 0) > 0)
                        throw new InvalidOperationException("Existem movimentos rectificativos emitidos para este documento.");
                }

                // Active RECIBOS rows whose ReciboID is this document. Each pair keeps the
                // settlement row id and the invoice that row paid.
                var paymentLinks = new List<(int ReceiptLineId, int InvoiceId)>();
                using (var command = Command(
                           @"SELECT ID,Factura_ID FROM RECIBOS WHERE ReciboID=? AND (ANULADO=0 OR ANULADO Is Null)",
                           connection, transaction, documentId))
                using (var paymentReader = command.ExecuteReader())
                {
                    while (paymentReader.Read()) paymentLinks.Add((Integer(paymentReader, "ID"), Integer(paymentReader, "Factura_ID")));
                }
                // A document of fiscal type RC must have at least one active settlement row;
                // otherwise the cancellation stops before any write.
                if (fiscalType.Equals("RC", StringComparison.OrdinalIgnoreCase) && paymentLinks.Count == 0)
                    throw new InvalidOperationException("O recibo não possui a ligação de liquidação RECIBOS.ReciboID. A anulação foi bloqueada para não alterar o saldo de forma incorrecta; regularize o recibo no Zenvitor ERP.");

                // Each settlement row and its CONTAS_MOVIMENTOS rows are flagged with -1, which
                // the reads in this class treat as true because they test for nonzero.
                foreach (var link in paymentLinks)
                {
                    using (var movement = Command("UPDATE CONTAS_MOVIMENTOS SET anulado=-1 WHERE RECIBO_ID=?",
                               connection, transaction, link.ReceiptLineId))
                        movement.ExecuteNonQuery();
                    using (var receipt = Command("UPDATE RECIBOS SET ANULADO=-1 WHERE ID=?", connection, transaction,
                               link.ReceiptLineId))
                        receipt.ExecuteNonQuery();
                }
                // Runs after all settlement rows are flagged, so the new sums exclude them. Ids of
                // zero or less are skipped, and each invoice is recalculated once even if several
                // rows paid it.
                foreach (var invoiceId in paymentLinks.Select(x => x.InvoiceId).Where(id => id > 0).Distinct())
                    RecalculatePaidTotal(connection, transaction, invoiceId);

                // The number of deleted PRODUTOS_STOCK rows is reported in the result.
                int removedStock;
                using (var stock = Command("DELETE FROM PRODUTOS_STOCK WHERE DOC_ID=?", connection, transaction, documentId))
                    removedStock = stock.ExecuteNonQuery();

            // Detaches every document that recorded this one as its DocDestino.
            using (var linked = Command("UPDATE FACTURAS SET DocDestino=0 WHERE DocDestino=?", connection, transaction,
                       documentId))
                    linked.ExecuteNonQuery();
            // All lines are marked with -1 flags, and their DataUltimaModificacao is set to the
            // current time.
            using (var lines = Command(
                       @"UPDATE FACTURAS_ITENS SET StockActualizado=-1,Lancado=-1,DocAnulado=-1,
 DataUltimaModificacao=? WHERE FACTURA_ID=?", connection, transaction, DateTime.Now, documentId))
                    lines.ExecuteNonQuery();

                // The same timestamp goes into UltimaUtilizacao and into the result.
                var now = DateTime.Now;
                using (var update = Command(
                           @"UPDATE FACTURAS SET IDORIGINAL=-99,ANULADA=-1,Bloqueada=-1,
 UltimaUtilizacao=?,EstadoActual='ANULADO NO POS' WHERE ID=? AND (Anulada=0 OR Anulada Is Null)",
                           connection, transaction, now, documentId))
                {
                    // The Anulada guard turns this into a compare-and-set. If another workstation
                    // cancelled the document after the header read, zero rows change and the
                    // exception rolls everything back.
                    if (update.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("O documento foi alterado por outro posto durante a anulação.");
                }
                InsertHistory(connection, transaction, documentId, user, user.Workstation,
                    $"{documentNumber}; " + reason.Trim(), "Documento anulado POS");
                var result = new ErpDocumentCancellationResult(documentId, documentNumber, erpType, now,
                    paymentLinks.Count, removedStock);
                // With commit false, this rollback discards every change, yet the result still
                // describes what the cancellation would have done.
                if (commit) transaction.Commit(); else transaction.Rollback();
                return result;
            }
        }
        catch
        {
            // A failing rollback is ignored, so the original exception is the one rethrown.
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Sums VALOR times TAXA_CONVERSAO over active RECIBOS rows for the invoice, treating a null or
    /// zero rate as 1. For example, 50 at rate 1 plus 20 at rate 2 gives 90. With no rows the sum
    /// is DBNull and 0 is stored. The same value is written to all three paid-total columns.
    /// </summary>
    private static void RecalculatePaidTotal(OdbcConnection connection, OdbcTransaction transaction, int invoiceId)
    {
        using var total = Command(
            @"SELECT Sum(VALOR*IIf(IsNull(TAXA_CONVERSAO) OR TAXA_CONVERSAO=0,1,TAXA_CONVERSAO))
 FROM RECIBOS WHERE FACTURA_ID=? AND (ANULADO=0 OR ANULADO Is Null)", connection, transaction, invoiceId);
        var value = total.ExecuteScalar();
        var paid = value == null || value is DBNull ? 0m : Convert.ToDecimal(value);
        using var update = Command(
            @"UPDATE FACTURAS SET TOTAL_PAGO=?,TOTAL_PAGOalt=?,TOTALInterno_Pago=?,UltimaUtilizacao=? WHERE ID=?",
            connection, transaction, paid, paid, paid, DateTime.Now, invoiceId);
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses a read-only connection with no transaction. Checks the operator and the Entregas
    /// permission, reads the header and refuses cancelled documents. It then loads the deliverable
    /// lines and attaches the latest delivery with its printed lines and the quantities still
    /// outstanding.
    /// </summary>
    public ErpDeliveryPreparation ReadDeliveryPreparation(int documentId, ErpUserSession user)
    {
        using var connection = Open(true);
        RequireActiveUser(connection, null, user);
        RequireDocumentPermission(connection, user.ProfileId, documentId, "Entregas");
        // The LEFT JOIN keeps documents with no matching MESAS row; SALA and MESA then read as
        // empty strings.
        using var headerCommand = Command(
            @"SELECT TOP 1 F.ID,F.NrDocumento,F.Numero,F.SUB_UNIDADE_ID,F.[DATA],F.Cliente_ID,
 F.C_Nome,F.M_Telefone,F.Anulada,FT.TIPO,FT.SAFTInvoiceType,FT.SAFTSourceDocuments,M.SALA,M.MESA
 FROM (FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.TIPO_ID=FT.ID)
 LEFT JOIN MESAS AS M ON F.MesaID=M.ID WHERE F.ID=?", connection, null, documentId);
        using var headerReader = headerCommand.ExecuteReader();
        if (!headerReader.Read()) throw new InvalidOperationException("O documento original já não existe no Zenvitor ERP.");
        var sourceDate = Date(headerReader, "DATA");
        var documentNumber = ErpFiscalDocumentNumber.Format(Text(headerReader, "SAFTSourceDocuments"),
            Text(headerReader, "SAFTInvoiceType"), Text(headerReader, "TIPO"), Integer(headerReader, "SUB_UNIDADE_ID"),
            sourceDate, Text(headerReader, "Numero"));
        if (string.IsNullOrWhiteSpace(documentNumber))
        {
            documentNumber = Text(headerReader, "NrDocumento");
        }

        if (string.IsNullOrWhiteSpace(documentNumber) || documentNumber == "0")
        {
            documentNumber = "#" + documentId;
        }
        // Lines and LastDelivery start empty and are filled by the with-expression on return.
        var document = new ErpDeliveryPreparation(Integer(headerReader, "ID"), documentNumber, sourceDate,
            Integer(headerReader, "Cliente_ID"), Text(headerReader, "C_Nome"), Text(headerReader, "M_Telefone"),
            Boolean(headerReader, "Anulada"), Array.Empty<ErpDeliveryLine>(), null,
            Text(headerReader, "SALA"), Text(headerReader, "MESA"));
        headerReader.Close();
        // Checked only after the reader is closed, so that reader does not stay open when the
        // exception is thrown.
        if (document.Cancelled) throw new InvalidOperationException("Não é possível registar entregas num documento anulado.");

        // The ordered quantity is the absolute value of QUANT times QuantCaixa, with a null or
        // zero box size counting as 1. For example, QUANT -2 with QuantCaixa 6 gives 12. Child
        // lines (ArtigoPaiID set), cancelled lines and removed lines are excluded.
        using var linesCommand = Command(
            @"SELECT FI.ID,FI.P_CODIGO,FI.DESCRICAO,FI.UN,FI.OBS,
 Abs(IIf(IsNull(FI.QUANT),0,FI.QUANT)*IIf(IsNull(FI.QuantCaixa) OR FI.QuantCaixa=0,1,FI.QuantCaixa)) AS QtdDocumento,
 Abs(IIf(IsNull(FI.QuantidadeEntrega),0,FI.QuantidadeEntrega)) AS QtdEntregue
 FROM FACTURAS_ITENS AS FI WHERE FI.FACTURA_ID=? AND (FI.ArtigoPaiID=0 OR FI.ArtigoPaiID Is Null)
 AND (FI.DocAnulado=0 OR FI.DocAnulado Is Null) AND (FI.LinhaRemovida=0 OR FI.LinhaRemovida Is Null) ORDER BY FI.ID",
            connection, null, documentId);
        using var linesReader = linesCommand.ExecuteReader();
        var lines = new List<ErpDeliveryLine>();
        while (linesReader.Read())
        {
            var ordered = Decimal(linesReader, "QtdDocumento");
            // Delivered is capped at ordered, and pending is floored at zero. For example, ordered
            // 5 and delivered 7 give delivered 5 and pending 0.
            var delivered = Math.Min(ordered, Decimal(linesReader, "QtdEntregue"));
            lines.Add(new ErpDeliveryLine(Integer(linesReader, "ID"), Text(linesReader, "P_CODIGO"), Text(linesReader, "DESCRICAO"),
                ordered, delivered, Math.Max(0, ordered - delivered), Text(linesReader, "UN"), Text(linesReader, "OBS")));
        }
        linesReader.Close();

        ErpDeliveryResult? lastDelivery = null;
        // Groups active delivery rows by idEntrega and keeps the highest id, which is the latest
        // one because ids are allocated as Max+1.
        using var lastCommand = Command(
            @"SELECT TOP 1 idEntrega,Count(*) AS Linhas,Sum(Quantidade) AS QtdTotal,
 Max(Hora) AS EntregueEm FROM Facturas_Itens_Entrega
 WHERE idFactura=? AND (Anulado=0 OR Anulado Is Null) GROUP BY idEntrega ORDER BY idEntrega DESC",
            connection, null, documentId);
        using var lastReader = lastCommand.ExecuteReader();
        if (lastReader.Read())
        {
            var deliveryId = Integer(lastReader, "idEntrega");
            var lineCount = Integer(lastReader, "Linhas");
            var units = Decimal(lastReader, "QtdTotal");
            // Falls back to the document date when no Hora is stored.
            var when = NullableDate(lastReader, "EntregueEm") ?? document.Date;
            // Closed before ReadDeliveryPrintLines runs another command on the same connection.
            lastReader.Close();
            var printLines = ReadDeliveryPrintLines(connection, documentId, deliveryId);
            // Pending lines come from the current outstanding quantities, not from the state at
            // that delivery. Anything at or below the 0.0001 tolerance is dropped.
            var pendingPrintLines = lines.Where(x => x.AvailableQuantity > 0.0001m)
                .Select(x => new ErpDeliveryPrintLine(x.SourceLineId, x.Code, x.Description,
                    x.AvailableQuantity, x.Unit, x.Notes)).ToList();
            // The notes shown are the first non-blank Obs among the printed lines, or empty.
            lastDelivery = new ErpDeliveryResult(deliveryId, documentId, lineCount, units, when,
                printLines, pendingPrintLines, printLines.Select(x => x.Notes).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty);
        }
        return document with { Lines = lines, LastDelivery = lastDelivery };
    }

    /// <summary>
    /// Commits the delivery rows and the updated line quantities.
    /// </summary>
    public ErpDeliveryResult RegisterDelivery(ErpDeliveryRequest request, ErpUserSession user)
    {
        return RegisterDeliveryCore(request, user, commit: true);
    }

    /// <summary>
    /// Runs every delivery check and write, then rolls back, returning the result that would have
    /// been produced.
    /// </summary>
    public ErpDeliveryResult ValidateDeliveryWithRollback(ErpDeliveryRequest request, ErpUserSession user)
    {
        return RegisterDeliveryCore(request, user, commit: false);
    }

    private ErpDeliveryResult RegisterDeliveryCore(ErpDeliveryRequest request, ErpUserSession user, bool commit)
    {
        // The request must name the session's operator, and that id must be positive.
        if (request.UserId != user.Id || user.Id <= 0) throw new InvalidOperationException("O operador da entrega não é válido.");
        var chosen = request.Lines.Where(x => x.Quantity > 0).GroupBy(x => x.SourceLineId).ToDictionary(x => x.Key,
            x => x.Sum(y => y.Quantity));
        if (chosen.Count == 0) throw new InvalidOperationException("Seleccione pelo menos um artigo para entregar.");

        using var connection = Open(false);
        using var transaction = connection.BeginTransaction();
        try
        {
            RequireActiveUser(connection, transaction, user);
            RequireDocumentPermission(connection, user.ProfileId, request.DocumentId, "Entregas", transaction);
            // A missing row and a null Anulada both give the missing-document message.
            using (var current = Command("SELECT Anulada FROM FACTURAS WHERE ID=?", connection, transaction,
                       request.DocumentId))
            {
                var cancelled = current.ExecuteScalar();
                if (cancelled == null || cancelled is DBNull) throw new InvalidOperationException("O documento original já não existe.");
                if (AsBoolean(cancelled)) throw new InvalidOperationException("O documento foi anulado por outro posto.");
            }
            // Re-read inside the transaction, so quantities delivered by other workstations since
            // the screen loaded are taken into account.
            var available = ReadAvailableDeliveryLines(connection, transaction, request.DocumentId);
            foreach (var selection in chosen)
            {
                if (!available.TryGetValue(selection.Key, out var line))
                    throw new InvalidOperationException("Uma das linhas seleccionadas já não está disponível para entrega.");
                // A 0.0001 tolerance absorbs rounding. For example, a pending 2 accepts 2.00005
                // but rejects 2.001.
                if (selection.Value > line.AvailableQuantity + 0.0001m)
                    throw new InvalidOperationException($"A quantidade de «{line.Description}» excede o pendente ({line.AvailableQuantity:N3}).");
            }

            // Allocated inside the same transaction; every row of this registration shares this
            // id.
            var deliveryId = NextDeliveryId(connection, transaction);
            // A default DeliveryDate means now. Data receives only the date part and Hora the full
            // value.
            var when = request.DeliveryDate == default ? DateTime.Now : request.DeliveryDate;
            var lineCount = 0;
            decimal units = 0;
            foreach (var selection in chosen)
            {
                var line = available[selection.Key];
                // The pending value stored with each row is floored at zero.
                var pendingAfter = Math.Max(0, line.AvailableQuantity - selection.Value);
                using var insert = Command(
                    @"INSERT INTO Facturas_Itens_Entrega
 (idFactura,idLinha,[Data],Hora,Quantidade,Obs,idEntrega,Pendente,Anulado)
 VALUES (?,?,?,?,?,?,?,?,0)", connection, transaction, request.DocumentId, selection.Key, when.Date,
                    when, selection.Value, string.IsNullOrWhiteSpace(request.Notes) ? line.Notes : request.Notes.Trim(),
                    deliveryId, pendingAfter);
                if (insert.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível gravar uma linha da entrega.");
                // Adds to QuantidadeEntrega, treating null as 0. The FACTURA_ID condition ensures
                // the line belongs to this document.
                using var update = Command(
                    @"UPDATE FACTURAS_ITENS SET QuantidadeEntrega=IIf(IsNull(QuantidadeEntrega),0,QuantidadeEntrega)+?,
 DataUltimaModificacao=? WHERE ID=? AND FACTURA_ID=?", connection, transaction, selection.Value, DateTime.Now,
                    selection.Key, request.DocumentId);
                if (update.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("A linha da entrega foi alterada por outro posto.");
                lineCount++;
                units += selection.Value;
            }

            // The history entry records the delivery id, source document, line count and total
            // quantity.
            InsertHistory(connection, transaction, request.DocumentId, user, request.Workstation,
                $"Entrega #{deliveryId}; origem #{request.DocumentId}; {lineCount} linha(s); quantidade {units:N3}", "Entrega POS");
            // Printed lines carry the selected quantities. Request notes, when present, replace
            // each line's own notes.
            var printedLines = chosen.Select(item =>
            {
                var line = available[item.Key];
                return new ErpDeliveryPrintLine(line.SourceLineId, line.Code, line.Description, item.Value,
                    line.Unit, string.IsNullOrWhiteSpace(request.Notes) ? line.Notes : request.Notes.Trim());
            }).ToList();
            // What remains per available line after this delivery. Lines not selected keep their
            // whole pending amount, and fully delivered lines fall below the tolerance and are
            // removed.
            var pendingAfterPrintLines = available.Values.Select(line =>
            {
                var selected = chosen.GetValueOrDefault(line.SourceLineId);
                var pending = Math.Max(0, line.AvailableQuantity - selected);
                return new ErpDeliveryPrintLine(line.SourceLineId, line.Code, line.Description, pending,
                    line.Unit, line.Notes);
            }).Where(line => line.Quantity > 0.0001m).ToList();
            var result = new ErpDeliveryResult(deliveryId, request.DocumentId, lineCount, units, when,
                printedLines, pendingAfterPrintLines, request.Notes.Trim());
            // With commit false, the inserts and updates are discarded, but the result is still
            // returned.
            if (commit) transaction.Commit(); else transaction.Rollback();
            return result;
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Read-only and without permission checks. A null UltimaUtilizacao is returned as MinValue.
    /// </summary>
    public ErpDocumentCustomer ReadDocumentCustomer(int documentId)
    {
        using var connection = Open(true);
        using var command = Command(
            @"SELECT ID,Cliente_ID,C_Nome,C_NIF,M_Telefone,M_Email,M_Morada,UltimaUtilizacao
 FROM FACTURAS WHERE ID=?", connection, null, documentId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("O documento já não existe.");
        }

        return new ErpDocumentCustomer(Integer(reader, "ID"), Integer(reader, "Cliente_ID"),
            Text(reader, "C_Nome"), Text(reader, "C_NIF"), Text(reader, "M_Telefone"),
            Text(reader, "M_Email"), Text(reader, "M_Morada"),
            NullableDate(reader, "UltimaUtilizacao") ?? DateTime.MinValue);
    }

    public void ChangeDocumentCustomer(int documentId, ErpCustomer customer,
        DateTime expectedLastModified, ErpUserSession user)
    {
        ChangeDocumentCustomerCore(documentId, customer, expectedLastModified, user, commit: true);
    }

    public void ValidateDocumentCustomerChangeWithRollback(int documentId, ErpCustomer customer,
        DateTime expectedLastModified, ErpUserSession user)
    {
        ChangeDocumentCustomerCore(documentId, customer, expectedLastModified, user, commit: false);
    }

    /// <summary>
    /// Customer completeness and operator level are checked before any connection is opened. The
    /// customer must have a positive id, a name and a tax id, and the operator must be level 2 or
    /// higher.
    /// </summary>
    private void ChangeDocumentCustomerCore(int documentId, ErpCustomer customer,
        DateTime expectedLastModified, ErpUserSession user, bool commit)
    {
        ArgumentNullException.ThrowIfNull(customer);
        if (customer.Id <= 0 || string.IsNullOrWhiteSpace(customer.Name) || string.IsNullOrWhiteSpace(customer.TaxId))
        {
            throw new InvalidOperationException("Seleccione um cliente ERP com nome e identificação fiscal.");
        }

        if (user.Level < 2)
        {
            throw new InvalidOperationException("A alteração de dados do cliente no documento exige operador de nível 2 ou 3.");
        }

        using var connection = Open(false);
        using var transaction = connection.BeginTransaction();
        try
        {
            RequireActiveUser(connection, transaction, user);
            RequireDocumentPermission(connection, user.ProfileId, documentId, "edit", transaction);
            // The current values serve both the concurrency comparison and the "before" half of
            // the history text.
            var current = ReadDocumentCustomer(connection, transaction, documentId);
            if (current.LastModified != DateTime.MinValue && expectedLastModified != DateTime.MinValue
                && current.LastModified != expectedLastModified)
            {
                throw new InvalidOperationException("O documento foi alterado por outro posto. Reabra-o antes de alterar o cliente.");
            }

            // The Anulada guard leaves cancelled documents untouched; zero rows updated throws and
            // rolls back.
            using var update = Command(
                @"UPDATE FACTURAS SET Cliente_ID=?,C_Nome=?,C_NIF=?,M_Telefone=?,M_Email=?,M_Morada=?,UltimaUtilizacao=?
 WHERE ID=? AND (Anulada=0 OR Anulada Is Null)", connection, transaction, customer.Id, customer.Name.Trim(),
                customer.TaxId.Trim(), customer.Phone.Trim(), customer.Email.Trim(), customer.Address.Trim(),
                DateTime.Now, documentId);
            if (update.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("O documento já não pode ter o cliente alterado.");
            }

            // The history records the old customer id, name and tax id next to the new ones.
            InsertHistory(connection, transaction, documentId, user, user.Workstation,
                $"Cliente alterado: #{current.CustomerId} {current.Name} ({current.TaxId}) -> #{customer.Id} {customer.Name} ({customer.TaxId}). Documento origem #{documentId}.",
                "Cliente do documento POS");
            if (commit) transaction.Commit(); else transaction.Rollback();
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Same query as the public overload, but run on the caller's transaction so it sees that
    /// transaction's state.
    /// </summary>
    private static ErpDocumentCustomer ReadDocumentCustomer(OdbcConnection connection, OdbcTransaction transaction,
        int documentId)
    {
        using var command = Command(
            @"SELECT ID,Cliente_ID,C_Nome,C_NIF,M_Telefone,M_Email,M_Morada,UltimaUtilizacao
 FROM FACTURAS WHERE ID=?", connection, transaction, documentId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("O documento já não existe.");
        }

        return new ErpDocumentCustomer(Integer(reader, "ID"), Integer(reader, "Cliente_ID"),
            Text(reader, "C_Nome"), Text(reader, "C_NIF"), Text(reader, "M_Telefone"),
            Text(reader, "M_Email"), Text(reader, "M_Morada"),
            NullableDate(reader, "UltimaUtilizacao") ?? DateTime.MinValue);
    }

    /// <summary>
    /// Uses the same quantity arithmetic as ReadDeliveryPreparation. It keeps only lines with more
    /// than 0.0001 pending, keyed by line id for lookup during validation and insertion.
    /// </summary>
    private static Dictionary<int, ErpDeliveryLine> ReadAvailableDeliveryLines(OdbcConnection connection,
        OdbcTransaction transaction, int documentId)
    {
        using var command = Command(
            @"SELECT ID,P_CODIGO,DESCRICAO,UN,OBS,
 Abs(IIf(IsNull(QUANT),0,QUANT)*IIf(IsNull(QuantCaixa) OR QuantCaixa=0,1,QuantCaixa)) AS QtdDocumento,
 Abs(IIf(IsNull(QuantidadeEntrega),0,QuantidadeEntrega)) AS QtdEntregue
 FROM FACTURAS_ITENS WHERE FACTURA_ID=? AND (ArtigoPaiID=0 OR ArtigoPaiID Is Null)
 AND (DocAnulado=0 OR DocAnulado Is Null) AND (LinhaRemovida=0 OR LinhaRemovida Is Null)", connection,
            transaction, documentId);
        using var reader = command.ExecuteReader();
        var result = new Dictionary<int, ErpDeliveryLine>();
        while (reader.Read())
        {
            var ordered = Decimal(reader, "QtdDocumento");
            var delivered = Math.Min(ordered, Decimal(reader, "QtdEntregue"));
            var line = new ErpDeliveryLine(Integer(reader, "ID"), Text(reader, "P_CODIGO"), Text(reader, "DESCRICAO"),
                ordered, delivered, Math.Max(0, ordered - delivered), Text(reader, "UN"), Text(reader, "OBS"));
            if (line.AvailableQuantity > 0.0001m) result[line.SourceLineId] = line;
        }
        return result;
    }

    /// <summary>
    /// Returns 1 on an empty table, otherwise the highest idEntrega plus one. The checked
    /// conversion throws OverflowException instead of wrapping at int.MaxValue.
    /// </summary>
    private static int NextDeliveryId(OdbcConnection connection, OdbcTransaction transaction)
    {
        using var command = new OdbcCommand("SELECT Max(idEntrega) FROM Facturas_Itens_Entrega", connection, transaction);
        var value = command.ExecuteScalar();
        return checked(Convert.ToInt32(value == null || value is DBNull ? 0 : value) + 1);
    }

    /// <summary>
    /// Runs without a transaction. The LEFT JOIN keeps delivery rows whose line no longer exists,
    /// giving them empty code, description and unit.
    /// </summary>
    private static IReadOnlyList<ErpDeliveryPrintLine> ReadDeliveryPrintLines(OdbcConnection connection,
        int documentId, int deliveryId)
    {
        using var command = Command(
            @"SELECT E.idLinha,E.Quantidade,E.Obs,FI.P_CODIGO,FI.DESCRICAO,FI.UN
 FROM Facturas_Itens_Entrega AS E LEFT JOIN FACTURAS_ITENS AS FI ON E.idLinha=FI.ID
 WHERE E.idFactura=? AND E.idEntrega=? AND (E.Anulado=0 OR E.Anulado Is Null)
 ORDER BY E.idLinha", connection, null, documentId, deliveryId);
        using var reader = command.ExecuteReader();
        var result = new List<ErpDeliveryPrintLine>();
        while (reader.Read())
        {
            result.Add(new ErpDeliveryPrintLine(Integer(reader, "idLinha"), Text(reader, "P_CODIGO"),
                Text(reader, "DESCRICAO"), Decimal(reader, "Quantidade"), Text(reader, "UN"), Text(reader, "Obs")));
        }
        return result;
    }

    /// <summary>
    /// Reads the document's TIPO, then counts the profile's Navegador_Permissoes rows whose Chave
    /// starts with DocTipo;&lt;TIPO&gt;;&lt;action&gt;; and whose Permite is nonzero or null. For
    /// example, TIPO ABC with action del matches "DocTipo;ABC;del;%". A missing document gives an
    /// empty type and throws.
    /// </summary>
    private static void RequireDocumentPermission(OdbcConnection connection, int profileId, int documentId,
        string action, OdbcTransaction? transaction = null)
    {
        using var typeCommand = Command(
            @"SELECT FT.TIPO FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.TIPO_ID=FT.ID WHERE F.ID=?",
            connection, transaction, documentId);
        var documentType = Convert.ToString(typeCommand.ExecuteScalar())?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(documentType)) throw new InvalidOperationException("O tipo do documento não existe.");

        using var permissionCommand = Command(
            @"SELECT Count(*) FROM Navegador_Permissoes
 WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)", connection, transaction, profileId,
            $"DocTipo;{documentType};{action};%");
        if (Convert.ToInt32(permissionCommand.ExecuteScalar() ?? 0) == 0)
        {
            throw new InvalidOperationException($"O perfil do operador não permite {action.ToLowerInvariant()} para documentos {documentType}.");
        }
    }

    /// <summary>
    /// The operator must exist, have LOGIN_TIPO 0 and UtilizaPOS set, and still have the profile
    /// and level held in the session. A mismatch forces a new login.
    /// </summary>
    private static void RequireActiveUser(OdbcConnection connection, OdbcTransaction? transaction, ErpUserSession user)
    {
        using var command = Command(
            @"SELECT PERFIL,NIVEL_ID,LOGIN_TIPO,UtilizaPOS FROM UTILIZADOR WHERE ID=?",
            connection, transaction, user.Id);
        using var reader = command.ExecuteReader();
        // When the row is missing, Read returns false and the remaining tests are skipped.
        if (!reader.Read() || Integer(reader, "LOGIN_TIPO") != 0 || !Boolean(reader, "UtilizaPOS"))
        {
            throw new InvalidOperationException("O utilizador deixou de estar activo ou autorizado para o POS.");
        }
        if (Integer(reader, "PERFIL") != user.ProfileId || Integer(reader, "NIVEL_ID") != user.Level)
        {
            throw new InvalidOperationException("As permissões do utilizador foram alteradas. Volte a iniciar sessão.");
        }
    }

    /// <summary>
    /// Writes the date, time, workstation (the machine name when blank), operator id, document id
    /// in newid, details in modulo and the form label.
    /// </summary>
    private static void InsertHistory(OdbcConnection connection, OdbcTransaction? transaction, int documentId,
        ErpUserSession user, string workstation, string details, string form)
    {
        using var command = Command(
            @"INSERT INTO Historico ([data],hora,pc,utilizador_id,newid,modulo,form) VALUES (?,?,?,?,?,?,?)",
            connection, transaction, DateTime.Today, DateTime.Now, string.IsNullOrWhiteSpace(workstation) ? Environment.MachineName : workstation,
            user.Id, documentId, details, form);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The readOnly flag is passed to the factory; write paths pass false.
    /// </summary>
    private OdbcConnection Open(bool readOnly) => AccessOdbcConnectionFactory.Open(_configuration, readOnly);

    /// <summary>
    /// Parameters are added in argument order as p0, p1 and so on. ODBC binds the "?" markers by
    /// position, so the values must follow the order of the markers in the SQL. Null becomes
    /// DBNull, and the timeout is 60 seconds.
    /// </summary>
    private static OdbcCommand Command(string sql, OdbcConnection connection, OdbcTransaction? transaction,
        params object[] values)
    {
        var command = new OdbcCommand(sql, connection, transaction) { CommandTimeout = 60 };
        foreach (var value in values)
        {
            command.Parameters.AddWithValue($"p{command.Parameters.Count}", value ?? DBNull.Value);
        }
        return command;
    }

    /// <summary>
    /// Maps DBNull to null so each converter can supply its own default.
    /// </summary>
    private static object? Value(OdbcDataReader reader, string name)
        => reader[name] is DBNull ? null : reader[name];

    /// <summary>
    /// Trimmed text, or an empty string for null.
    /// </summary>
    private static string Text(OdbcDataReader reader, string name)
        => Convert.ToString(Value(reader, name))?.Trim() ?? string.Empty;

    /// <summary>
    /// A null column reads as 0.
    /// </summary>
    private static int Integer(OdbcDataReader reader, string name)
        => Convert.ToInt32(Value(reader, name) ?? 0);

    private static decimal Decimal(OdbcDataReader reader, string name)
        => Convert.ToDecimal(Value(reader, name) ?? 0m);

    /// <summary>
    /// A null column reads as DateTime.MinValue.
    /// </summary>
    private static DateTime Date(OdbcDataReader reader, string name)
        => Convert.ToDateTime(Value(reader, name) ?? DateTime.MinValue);

    /// <summary>
    /// Only genuine DateTime values pass; anything else gives null.
    /// </summary>
    private static DateTime? NullableDate(OdbcDataReader reader, string name)
        => Value(reader, name) is DateTime value ? value : null;

    private static bool Boolean(OdbcDataReader reader, string name) => AsBoolean(Value(reader, name));

    /// <summary>
    /// A bool is used as it is. Other values are parsed as numbers and are true when nonzero, so an
    /// Access -1 reads as true. Null, DBNull and unparsable text read as false.
    /// </summary>
    private static bool AsBoolean(object? value)
        => value != null && value is not DBNull
           && (value is bool b ? b : decimal.TryParse(Convert.ToString(value), out var r) && r != 0);
}
