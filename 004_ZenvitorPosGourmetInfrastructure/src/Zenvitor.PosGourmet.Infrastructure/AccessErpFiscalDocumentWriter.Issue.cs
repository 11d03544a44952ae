/*
 * Writes fiscal documents into the Access ERP database over ODBC, keeping each document inside one
 * transaction. IssueCore closes a POS account: it inserts a FACTURAS header, FACTURAS_ITENS lines,
 * RECIBOS rows when there are payments, and an extra archive header when there are reversal lines.
 * It then reserves the next number, signs the document chained to the previous hash, finalizes the
 * header, stamps the lines and writes the link row keyed by the account id.
 * IssueParticipationCreditNote follows the same numbering and signing path for a one-line credit
 * note taken from a source document. LinkParticipation later ties the source, the credit note and
 * the entity's document together through DocOrigem, DocDestino and IdDocComissao.
 */
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Security.Cryptography;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Emite as tabelas FACTURAS, FACTURAS_ITENS e o numerador do documento no Access ERP.
/// </summary>
public sealed partial class AccessErpFiscalDocumentWriter
{
    /// <summary>
    /// Issues a single-line credit note worth allocation.Amount against sourceDocumentId. The link
    /// row is keyed by allocation.CreditAccountId, so repeating the call returns the note already
    /// issued instead of numbering a second one.
    /// </summary>
    public ErpFiscalIssueResult IssueParticipationCreditNote(
        int sourceDocumentId,
        Account sourceAccount,
        ParticipationAllocation allocation,
        string ledgerCode,
        DiningTable table,
        ErpUserSession user)
    {
        // These input checks run before any license check or connection, so a missing source or an
        // amount of zero or less fails without touching the database.
        if (sourceDocumentId <= 0 || allocation.Amount <= 0m)
            throw new InvalidOperationException("A origem e o valor da Nota de Crédito de comparticipação são obrigatórios.");
        ValidateLicenseForDocumentClosing();
        EnsureLinkTable();
        using var connection = Open(false);
        using var transaction = connection.BeginTransaction();
        try
        {
            ValidateActivePosUser(connection, transaction, user);
            int configuredType; bool requiresLiquidation;
            // Reads the source total along with two values from its document type: the configured
            // credit note type (idTipoDocNC) and LiquidacaoObrigatoria.
            // ResolveParticipationCreditType uses both to choose the type that is actually issued.
            using (var command = Command("""
                SELECT F.TOTAL,FT.TIPO,FT.idTipoDocNC,FT.LiquidacaoObrigatoria
                FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.TIPO_ID=FT.ID WHERE F.ID=?
                """, connection, transaction, sourceDocumentId))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) throw new InvalidOperationException("O documento principal da comparticipação não existe.");
                // The 0.001 tolerance absorbs rounding. For a total of 100.00, an amount of
                // 100.001 passes and 100.01 is rejected.
                if (allocation.Amount > Decimal(reader, "TOTAL") + 0.001m)
                    throw new InvalidOperationException("A Nota de Crédito excede o total do documento principal.");
                configuredType = Integer(reader, "idTipoDocNC");
                requiresLiquidation = Boolean(reader, "LiquidacaoObrigatoria");
            }
            var type = ResolveParticipationCreditType(connection, transaction, configuredType, requiresLiquidation);
            // Recasts the resolved type into the SalesDocumentType shape that PrepareHeader and
            // ValidateExisting take.
            var selectedType = new SalesDocumentType
            {
                Id = type.Id,
                Abbreviation = type.Code,
                Description = type.Description,
                IsFinancial = type.Financial,
                RequiresSettlement = type.RequiresSettlement,
                IsCurrentAccount = type.CurrentAccount,
                SaftInvoiceType = type.SaftInvoiceType,
                SaftSourceDocument = type.SaftSourceDocument
            };
            // The id comes from the allocation, but the number, shift and customer fields come
            // from the source account, so the note is issued to the same customer.
            var creditAccount = new Account
            {
                Id = allocation.CreditAccountId,
                Number = sourceAccount.Number,
                ShiftId = sourceAccount.ShiftId,
                CustomerId = sourceAccount.CustomerId,
                CustomerName = sourceAccount.CustomerName,
                CustomerTaxId = sourceAccount.CustomerTaxId,
                CustomerPhone = sourceAccount.CustomerPhone
            };
            // If a link already exists, the transaction is rolled back before anything is written.
            // ValidateExisting then receives a made-up account whose single line totals
            // allocation.Amount.
            var existing = ReadExistingLink(connection, allocation.CreditAccountId, transaction);
            if (existing is not null)
            {
                transaction.Rollback();
                return ValidateExisting(existing, new Account
                {
                    Lines =
                    [
                        new OrderLine { Quantity = 1m, UnitGrossPrice = allocation.Amount }
                    ]
                }, selectedType);
            }
            // Permission is checked only after the duplicate lookup, so a repeated call for a note
            // that was already issued returns before this check.
            RequireParticipationCreditPermission(connection, transaction, sourceDocumentId, type, user);
            // The shift's SubUnitId is replaced by the fiscal warehouse resolved for this type and
            // year. ReserveFiscalNumber and BuildSeries use that replaced value.
            var shift = ReadOpenShift(connection, transaction, sourceAccount.ShiftId);
            var documentDate = DateTime.Now;
            shift = shift with
            {
                SubUnitId = ResolveFiscalWarehouse(connection, transaction, type, _configuration.WarehouseId, shift.SubUnitId, documentDate.Year)
            };
            // issueType switches off stock movement and cost updates so the credit line moves no
            // stock. The unchanged type is still used for numbering, the numerator and the link.
            var issueType = type with { StockMovement = 0, Stock = false, UpdateAverageCost = false, UpdateLastCost = false };
            // The request carries only the customer and a settlement whose DocumentTotal equals
            // the amount. No payments are posted for this note, so the received value passed below
            // is 0.
            var request = new CloseAccountRequest
            {
                CustomerId = sourceAccount.CustomerId,
                CustomerName = sourceAccount.CustomerName,
                CustomerTaxId = sourceAccount.CustomerTaxId,
                CustomerPhone = sourceAccount.CustomerPhone,
                SalesDocumentTypeId = type.Id,
                Settlement = new PaymentSettlement { DocumentTotal = allocation.Amount }
            };
            // The template is the newest FACTURAS row of the same type, or the newest row of any
            // type when the first query finds none. Its columns and values form the base of the
            // inserted header.
            var template = ReadTemplate(connection, transaction,
                "SELECT * FROM FACTURAS WHERE ID=(SELECT Max(ID) FROM FACTURAS WHERE TIPO_ID=?)", "FACTURAS", type.Id,
                "SELECT * FROM FACTURAS WHERE ID=(SELECT Max(ID) FROM FACTURAS)");
            var itemTemplate = ReadTemplate(connection, transaction,
                "SELECT * FROM FACTURAS_ITENS WHERE ID=(SELECT Max(ID) FROM FACTURAS_ITENS)", "FACTURAS_ITENS", null, null);
            var header = PrepareHeader(template, creditAccount, request, selectedType, issueType, table, shift, user, documentDate);
            // These Set calls override the template values: DocOrigem points back to the source
            // document, and DocDestino stays 0 until LinkParticipation fills it.
            Set(header.Values, "DocOrigem", sourceDocumentId);
            Set(header.Values, "DocDestino", 0);
            Set(header.Values, "OBS", $"Transferência de comparticipação do documento #{sourceDocumentId} para {allocation.EntityName}.");
            Set(header.Values, "EstadoActual", "POS MINI · TRANSFERÊNCIA COMPARTICIPAÇÃO");
            // Must run before Insert so the written row already holds the customer data.
            ApplyCustomerSnapshot(connection, transaction, header.Values, request);
            Insert(connection, transaction, "FACTURAS", template.Columns, header.Values);
            // Identity is read on the same connection and transaction right after the insert, and
            // becomes the FACTURA_ID of the line.
            var creditDocumentId = Identity(connection, transaction);
            // A blank ledgerCode falls back to "SCX"; otherwise the code is trimmed, so " ABC "
            // becomes "ABC".
            var ledger = string.IsNullOrWhiteSpace(ledgerCode) ? "SCX" : ledgerCode.Trim();
            var product = ReadProduct(connection, transaction, 0, ledger, 0m, "Comparticipação", "UN", 0m);
            // A quantity of 1 at a unit price of allocation.Amount makes the line's gross equal to
            // the note's amount.
            var line = CreateLine(itemTemplate, creditDocumentId, product, $"Comparticipação de #{sourceDocumentId}",
                1m, allocation.Amount, 0m, 0m, issueType, request.CustomerId, shift, user, documentDate,
                1, 0, false, true, string.Empty, allocation.CreditAccountId.ToString("N"),
                false, 1m);
            Insert(connection, transaction, "FACTURAS_ITENS", itemTemplate.Columns, line.Values);
            // This single-line collection feeds both UpdateDraftTotals and FinalizeDocument, so
            // the header totals come from the same calculation as the line.
            var lines = new InsertedLines();
            lines.Add(line.Calculation, false);
            UpdateDraftTotals(connection, transaction, creditDocumentId, lines, issueType, 0m, documentDate, user);
            // The number is reserved only after the header and line exist in the transaction. The
            // message passed to UpdateNumerator below is the one raised when another workstation
            // has changed the numerator in the meantime.
            var number = ReserveFiscalNumber(connection, transaction, type, shift.SubUnitId, documentDate.Date);
            var series = BuildSeries(number, type, shift.SubUnitId, documentDate.Year);
            // Joins the series and the new number with a slash; for example, series "NC A" and
            // number 15 give "NC A/15".
            var fullNumber = $"{series}/{number.NewNumber}";
            // The signature covers the date, timestamp, full number and amount, and is chained to
            // number.PreviousHash. It is verified locally before FinalizeDocument stores it.
            var signatureInput = ZenvitorFiscalSigner.BuildSignatureInput(documentDate.Date, documentDate, fullNumber, allocation.Amount);
            var signature = ZenvitorFiscalSigner.Sign(signatureInput, number.PreviousHash, number.NewNumber);
            if (!ZenvitorFiscalSigner.Verify(signatureInput, number.PreviousHash, number.NewNumber, signature))
                throw new InvalidOperationException("A verificação local da assinatura da Nota de Crédito falhou.");
            FinalizeDocument(connection, transaction, creditDocumentId, type.Id, number, signature, signatureInput, lines, 0m, documentDate, user);
            // Copies the final number, type and series onto every line of this document, after the
            // header has been finalized.
            using (var command = Command("UPDATE FACTURAS_ITENS SET docNumero=?,docTipoID=?,docSerie=? WHERE FACTURA_ID=?",
                connection, transaction, number.NewNumber, type.Id, series, creditDocumentId))
                command.ExecuteNonQuery();
            UpdateNumerator(connection, transaction, number, type, creditDocumentId, signature, documentDate.Date,
                "O numerador da Nota de Crédito foi alterado por outro posto.");
            // The link row is written last, inside the transaction, so a rolled-back issue leaves
            // no link behind for the duplicate lookup to find.
            InsertLink(connection, transaction, allocation.CreditAccountId, creditDocumentId, type.Id, allocation.Amount, documentDate);
            var result = new ErpFiscalIssueResult(creditDocumentId, number.NewNumber, fullNumber, signature, number.Id, false, 0);
            transaction.Commit();
            // VerifyCommitted runs after Commit. If it throws, the catch tries a rollback, which
            // fails and is ignored, and the exception still propagates with the note already
            // stored.
            VerifyCommitted(connection, allocation.CreditAccountId, result, allocation.Amount, type.Id, 0, 0);
            return result;
        }
        catch
        {
            // Rollback is wrapped because the transaction may already be finished. The original
            // exception is rethrown unchanged.
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Ties together three existing documents: the source, the credit note issued against it, and
    /// the entity's participation document. All reads and all three updates run in one transaction,
    /// and each update must hit exactly one row.
    /// </summary>
    public void LinkParticipation(int sourceDocumentId, int creditNoteDocumentId, int participationDocumentId,
        ParticipationAllocation allocation)
    {
        // The Distinct count requires three different ids; for example, (10, 11, 10) is rejected.
        if (sourceDocumentId <= 0 || creditNoteDocumentId <= 0 || participationDocumentId <= 0
            || new[] { sourceDocumentId, creditNoteDocumentId, participationDocumentId }.Distinct().Count() != 3)
            throw new InvalidOperationException("Os documentos da comparticipação não são válidos.");
        ArgumentNullException.ThrowIfNull(allocation);
        using var connection = Open(false);
        using var transaction = connection.BeginTransaction();
        try
        {
            using (var command = Command("""
                SELECT ID,TOTAL,FORNECEDOR_ID,IdDocComissao,TOTALComissao
                FROM FACTURAS WHERE ID=?
                """, connection, transaction, sourceDocumentId))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) throw new InvalidOperationException("O documento principal da comparticipação não existe.");
                // An IdDocComissao of 0, or one that already equals this credit note, is accepted,
                // so running the same link again passes this check.
                var existing = Integer(reader, "IdDocComissao");
                if (existing != 0 && existing != creditNoteDocumentId)
                    throw new InvalidOperationException("O documento principal já está ligado a outra comparticipação.");
                // Re-checks the amount against the current source total, using the same 0.001
                // tolerance as the issue path.
                if (allocation.Amount <= 0m || allocation.Amount > Decimal(reader, "TOTAL") + 0.001m)
                    throw new InvalidOperationException("O valor comparticipado não é válido para o documento principal.");
            }
            using (var command = Command("""
                SELECT ID,TOTAL,DocOrigem,DocDestino,MovimentoStk
                FROM FACTURAS WHERE ID=?
                """, connection, transaction, creditNoteDocumentId))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) throw new InvalidOperationException("A Nota de Crédito da comparticipação não existe.");
                // The note must match the amount within 0.001 and must have DocOrigem equal to the
                // source, as IssueParticipationCreditNote sets it.
                if (Math.Abs(Decimal(reader, "TOTAL") - allocation.Amount) > 0.001m)
                    throw new InvalidOperationException("A Nota de Crédito não coincide com o valor comparticipado.");
                if (Integer(reader, "DocOrigem") != sourceDocumentId)
                    throw new InvalidOperationException("A Nota de Crédito não pertence ao documento principal.");
                var destination = Integer(reader, "DocDestino");
                // A DocDestino of 0 or already equal to the participation document is allowed; any
                // other value means the note is linked elsewhere.
                if (destination != 0 && destination != participationDocumentId)
                    throw new InvalidOperationException("A Nota de Crédito já possui outro documento de destino.");
            }
            using (var command = Command("""
                SELECT ID,TOTAL,CLIENTE_ID,DocOrigem,MovimentoStk
                FROM FACTURAS WHERE ID=?
                """, connection, transaction, participationDocumentId))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) throw new InvalidOperationException("O documento da entidade comparticipadora não existe.");
                // The participation document's customer must be the allocation's entity, and its
                // total must match the amount.
                if (Integer(reader, "CLIENTE_ID") != allocation.EntityId)
                    throw new InvalidOperationException("O documento de comparticipação não pertence à entidade configurada.");
                if (Math.Abs(Decimal(reader, "TOTAL") - allocation.Amount) > 0.001m)
                    throw new InvalidOperationException("O total do documento de comparticipação não coincide com o valor autorizado.");
                var origin = Integer(reader, "DocOrigem");
                if (origin != 0 && origin != creditNoteDocumentId)
                    throw new InvalidOperationException("O documento de comparticipação já possui outra origem.");
            }
            // Linking is refused if either document has PRODUTOS_STOCK rows. A null scalar counts
            // as 0.
            using (var command = Command("SELECT Count(*) FROM PRODUTOS_STOCK WHERE DOC_ID=? OR DOC_ID=?",
                connection, transaction, creditNoteDocumentId, participationDocumentId))
            {
                if (Convert.ToInt32(command.ExecuteScalar() ?? 0) != 0)
                    throw new InvalidOperationException("O documento de comparticipação criou movimento de stock e não pode ser ligado.");
            }
            // Marks the source with the entity (in both FORNECEDOR_ID and EntidadeComissao), the
            // percentage, the credit note id and the amount. DocDestino is set to the credit note.
            using (var command = Command("""
                UPDATE FACTURAS SET FORNECEDOR_ID=?,EntidadeComissao=?,
                PercentagemComissao=?,IdDocComissao=?,TOTALComissao=?,ComissaoProcessada=-1,DocDestino=? WHERE ID=?
                """, connection, transaction, allocation.EntityId, allocation.EntityId, allocation.Percentage,
                creditNoteDocumentId, allocation.Amount, creditNoteDocumentId, sourceDocumentId))
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Não foi possível actualizar o documento principal da comparticipação.");
            // Completes the chain source → credit note → participation document: the note's
            // DocDestino and the participation document's DocOrigem point at each other.
            using (var command = Command("UPDATE FACTURAS SET DocDestino=? WHERE ID=?",
                connection, transaction, participationDocumentId, creditNoteDocumentId))
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Não foi possível ligar a Nota de Crédito ao documento da entidade.");
            using (var command = Command("UPDATE FACTURAS SET DocOrigem=? WHERE ID=?",
                connection, transaction, creditNoteDocumentId, participationDocumentId))
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Não foi possível ligar a conta corrente da entidade.");
            transaction.Commit();
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Closes a local account into a fiscal document. When commit is false, every step runs,
    /// including numbering and signing, and the transaction is then rolled back; the result is
    /// still returned.
    /// </summary>
    private ErpFiscalIssueResult IssueCore(
        Account account,
        CloseAccountRequest request,
        SalesDocumentType selectedType,
        DiningTable table,
        ErpUserSession user,
        bool commit)
    {
        var timing = Stopwatch.StartNew();
        // Mark reports the milliseconds since the previous mark to _recordTiming (when it is set)
        // and restarts the stopwatch, so each stage is timed on its own.
        void Mark(string stage) { _recordTiming?.Invoke(stage, timing.ElapsedMilliseconds); timing.Restart(); }
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(selectedType);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(user);

        // A closed account that still has an ERP document id passes through, so the link lookup
        // below can return the existing document.
        if (account.IsClosed && account.ErpDocumentId <= 0)
            throw new InvalidOperationException("A conta local já está fechada sem referência fiscal.");
        if (account.ShiftId <= 0)
            throw new InvalidOperationException("A conta não está associada a um turno aberto.");
        if (request.SalesDocumentTypeId != selectedType.Id)
            throw new InvalidOperationException("O tipo de documento foi alterado durante o fecho.");
        if (account.Total <= 0m)
            throw new InvalidOperationException("A conta não possui valor fiscal a emitir.");
        // The rounded settlement total must equal account.Total exactly; the line check further
        // down uses a 0.001 tolerance instead.
        if (Money.Round(request.Settlement.DocumentTotal) != account.Total)
            throw new InvalidOperationException("O total da liquidação já não corresponde ao total da conta.");

        // Permission is re-read from the catalog before opening the write connection. The entry
        // found also provides CanIgnoreStock for the stock validation.
        var availableType = new AccessErpCatalogReader(_configuration, user).ReadPermittedSalesDocumentTypes()
            .FirstOrDefault(x => x.Id == selectedType.Id);
        if (availableType is null)
            throw new InvalidOperationException("O perfil do operador já não permite emitir o documento seleccionado.");
        Mark("Permissões do documento");
        ValidateLicenseForDocumentClosing();
        Mark("Licença");
        EnsureLinkTable();
        Mark("Preparar estrutura fiscal");
        using var connection = Open(false);
        // The first lookup runs without a transaction, so a repeated close returns early. The
        // lookup is repeated inside the transaction in case another issue completed in between.
        var existing = ReadExistingLink(connection, account.Id);
        if (existing is not null)
            return ValidateExisting(existing, account, selectedType);
        using var transaction = connection.BeginTransaction();
        try
        {
            Mark("Abrir transacção e verificar vínculo");
            var duplicate = ReadExistingLink(connection, account.Id, transaction);
            if (duplicate is not null)
            {
                transaction.Rollback();
                return ValidateExisting(duplicate, account, selectedType);
            }
            var documentDate = DateTime.Now;
            ValidateActivePosUser(connection, transaction, user);
            var shift = ReadOpenShift(connection, transaction, account.ShiftId);
            var type = ReadDocumentType(connection, transaction, selectedType.Id);
            ValidateDocumentType(type, selectedType, request, user);
            shift = shift with
            {
                SubUnitId = ResolveFiscalWarehouse(connection, transaction, type, _configuration.WarehouseId, shift.SubUnitId, documentDate.Year)
            };
            Mark("Operador, turno e documento");
            // Stock is validated with the type's original StockMovement, before the suppression
            // below can clear it.
            ValidateIssueStock(connection, transaction, account, type.StockMovement, shift.SubUnitId, availableType.CanIgnoreStock);
            Mark("Validar stock");
            // All() is true when there are no active lines, so an empty account also loses stock
            // movement; it then fails at the ActiveCount check.
            if (account.Lines.Where(line => !line.IsRemoved).All(line => line.SuppressStockMovement))
                type = type with { StockMovement = 0, Stock = false, UpdateAverageCost = false, UpdateLastCost = false };
            // Active reversal lines need the removal order type read from id -102 and an archive
            // header to hold them.
            var hasRemovals = account.Lines.Any(x => !x.IsRemoved && x.IsReversal);
            DocumentTypeInfo? removalOrderType = null;
            if (hasRemovals)
                removalOrderType = PrepareRemovalOrderType(ReadDocumentType(connection, transaction, -102));

            // Only when at least one payment comes back is the RECIBOS template read and
            // InsertPayments called.
            var payments = request.Settlement.PrepareForPosting(type.PaymentRequired);
            var documentTemplate = ReadTemplate(connection, transaction,
                "SELECT * FROM FACTURAS WHERE ID=(SELECT Max(ID) FROM FACTURAS WHERE TIPO_ID=?)", "FACTURAS", selectedType.Id,
                "SELECT * FROM FACTURAS WHERE ID=(SELECT Max(ID) FROM FACTURAS)");
            var lineTemplate = ReadTemplate(connection, transaction,
                "SELECT * FROM FACTURAS_ITENS WHERE ID=(SELECT Max(ID) FROM FACTURAS_ITENS)", "FACTURAS_ITENS", null, null);
            var receiptTemplate = payments.Count == 0 ? null : ReadTemplate(connection, transaction,
                "SELECT * FROM RECIBOS WHERE ID=(SELECT Max(ID) FROM RECIBOS)", "RECIBOS", null, null);
            Mark("Ler modelos fiscais");

            var header = PrepareHeader(documentTemplate, account, request, selectedType, type, table, shift, user, documentDate);
            var detail = BuildPaymentDetail(payments, request.Settlement.TotalReceived, request.Settlement.Change);
            // The same payment detail string is written to both columns. VerifyPaymentDetail
            // re-checks it after finalizing.
            Set(header.Values, "DetalhePagPOS", detail);
            Set(header.Values, "ValExtPago", detail);
            ApplyCustomerSnapshot(connection, transaction, header.Values, request);
            Insert(connection, transaction, "FACTURAS", documentTemplate.Columns, header.Values);
            var documentId = Identity(connection, transaction);
            Mark("Gravar cabeçalho");
            var removalArchiveId = 0;
            // The archive header is built from the main header and documentId, and inserted as a
            // second FACTURAS row. Its id is passed to InsertDocumentLines.
            if (hasRemovals)
            {
                var archiveHeader = PrepareRemovalArchiveHeader(header, documentId, account, removalOrderType, user, documentDate);
                Insert(connection, transaction, "FACTURAS", documentTemplate.Columns, archiveHeader.Values);
                removalArchiveId = Identity(connection, transaction);
            }
            var lines = InsertDocumentLines(connection, transaction, documentId, account, request, type, removalOrderType,
                lineTemplate, shift, user, documentDate, removalArchiveId);
            Mark("Gravar linhas e stock");
            // The rebuilt lines must match the cart; for example, 1500.00 against 1500.0005
            // passes, but 1500.01 aborts the issue.
            if (lines.ActiveCount == 0 || lines.GrossTotal <= 0m)
                throw new InvalidOperationException("O documento não possui linhas fiscais activas.");
            if (Math.Abs(lines.GrossTotal - account.Total) > 0.001m)
                throw new InvalidOperationException($"O cálculo fiscal das linhas ({lines.GrossTotal:N2} Kz) difere do carrinho ({account.Total:N2} Kz). A emissão foi anulada.");
            if (removalArchiveId > 0)
            {
                FinalizeRemovalArchive(connection, transaction, removalArchiveId, removalOrderType!.Id, lines.RemovedCount, documentDate, user);
                VerifyRemovalRepresentation(connection, transaction, documentId, removalArchiveId, removalOrderType!.Id, account);
            }
            // The received amount is the sum of the prepared payments, not TotalReceived, and
            // feeds both UpdateDraftTotals and FinalizeDocument.
            var received = payments.Sum(x => x.Amount);
            UpdateDraftTotals(connection, transaction, documentId, lines, type, received, documentDate, user);
            if (receiptTemplate is not null)
                InsertPayments(connection, transaction, receiptTemplate, documentId, payments, type, shift, user,
                    documentDate, lines.GrossTotal, request.CustomerId);
            Mark("Totais e pagamentos");
            var number = ReserveFiscalNumber(connection, transaction, type, shift.SubUnitId, documentDate.Date);
            var series = BuildSeries(number, type, shift.SubUnitId, documentDate.Year);
            var fullNumber = $"{series}/{number.NewNumber}";
            // Unlike the credit note, this signature uses lines.GrossTotal, the value recalculated
            // from the inserted lines.
            var signatureInput = ZenvitorFiscalSigner.BuildSignatureInput(documentDate.Date, documentDate, fullNumber, lines.GrossTotal);
            var signature = ZenvitorFiscalSigner.Sign(signatureInput, number.PreviousHash, number.NewNumber);
            if (!ZenvitorFiscalSigner.Verify(signatureInput, number.PreviousHash, number.NewNumber, signature))
                throw new InvalidOperationException("A verificação local da assinatura fiscal falhou.");
            Mark("Numerador e assinatura");
            FinalizeDocument(connection, transaction, documentId, type.Id, number, signature, signatureInput, lines, received, documentDate, user);
            VerifyCustomerIdentity(connection, transaction, documentId, request);
            VerifyPaymentDetail(connection, transaction, documentId, payments, request.Settlement.Change);
            using (var command = Command("UPDATE FACTURAS_ITENS SET docNumero=?,docTipoID=?,docSerie=? WHERE FACTURA_ID=?",
                connection, transaction, number.NewNumber, type.Id, series, documentId))
                command.ExecuteNonQuery();
            UpdateNumerator(connection, transaction, number, type, documentId, signature, documentDate.Date,
                "O numerador fiscal foi alterado por outro posto.");
            // The link stores selectedType.Id and account.Total, the values later handed to
            // VerifyCommitted.
            InsertLink(connection, transaction, account.Id, documentId, selectedType.Id, account.Total, documentDate);
            Mark("Finalizar documento e vínculo");
            var result = new ErpFiscalIssueResult(documentId, number.NewNumber, fullNumber, signature, number.Id, false,
                removalArchiveId);
            if (commit)
            {
                transaction.Commit();
                // VerifyCommitted also receives the count of active reversal lines and the removal
                // type id (0 when there are none).
                VerifyCommitted(connection, account.Id, result, account.Total, selectedType.Id,
                    account.Lines.Count(x => !x.IsRemoved && x.IsReversal), removalOrderType?.Id ?? 0);
            }
            else
            {
                // In test mode nothing persists, including the reserved number, but the returned
                // result still carries that number.
                transaction.Rollback();
            }
            Mark(commit ? "Commit e verificação" : "Rollback de teste");
            return result;
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }
}
