/*
 * Writes sales documents and current-account receipts into an Access ERP database over ODBC.
 * ValidateReadiness checks that required columns exist, that the fiscal signer can verify its own
 * signature, that a write can be rolled back, and that fiscal sale document types are configured.
 * A receipt is built inside one transaction: the operator, source invoice, receipt type, shift,
 * warehouse and payment method are re-checked, header and line rows are cloned from template rows,
 * payments are posted, the source balance is raised, a number is reserved and signed, and the
 * numerator is advanced. The transaction is then committed or rolled back. Issue and
 * ValidateWithRollback pass the same commit flag to IssueCore.
 */
using Zenvitor.PosGourmet.Core.Domain;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Security.Cryptography;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
    /// <summary>
    /// Table name used to check whether link rows can be read at all; ValidateReadiness writes to
    /// the same table by its literal name.
    /// </summary>
    private const string LinkTable = "POSGOURMET_FISCAL_LINK";

    private readonly ZenvitorErpConfiguration _configuration;
    /// <summary>
    /// Optional callback taking a label and a long value; it is null when the single-argument
    /// constructor is used.
    /// </summary>
    private readonly Action<string, long>? _recordTiming;

    public AccessErpFiscalDocumentWriter(ZenvitorErpConfiguration configuration)
        : this(configuration, null)
    {
    }

    public AccessErpFiscalDocumentWriter(
        ZenvitorErpConfiguration configuration,
        Action<string, long>? recordTiming)
    {
        _configuration = configuration;
        _recordTiming = recordTiming;
        // Assigned through the type name, so the key path is shared by all signing in the process,
        // and the most recently constructed writer decides which key file is used.
        ZenvitorFiscalSigner.KeyFilePath = configuration.FiscalSigningKeyPath;
    }

    public ErpFiscalReadinessResult ValidateReadiness()
    {
        // Runs before this method opens its own connection.
        EnsureLinkTable();
        using var connection = Open(readOnly: false);

        // Each tuple pairs a table with the columns it must have. Names are compared
        // case-insensitively against the schema the driver reports.
        var requiredColumns = new[]
        {
            ("FACTURAS", new[] { "ID", "NUMERO", "TIPO_ID", "HASH", "NUMERADOR_ID", "BLOQUEADA", "HORA", "DOCEXTERNO", "DOCORIGEM", "DETALHEPAGPOS", "VALEXTPAGO" }),
            ("FACTURAS_ITENS", new[] { "ID", "FACTURA_ID", "DOCNUMERO", "DOCTIPOID", "DOCSERIE", "LINHAREMOVIDA" }),
            ("FACTURAS_NUMERADOR", new[] { "ID", "TIPODOC", "ARMAZEMID", "ANO", "NUMERO", "HASHULTIMO", "POR_ARMAZEM" }),
            ("RECIBOS", new[] { "ID", "FACTURA_ID", "PAGAMENTO_ID", "VALOR", "CAIXAPAG_ID" }),
            ("CONTAS", new[] { "ID", "ULTIMOMOVIMENTO" }),
            ("CONTAS_MOVIMENTOS", new[] { "ID", "CONTA_ID", "VALOR_MDA1", "FACTURA_ID", "RECIBO_ID", "IDCAIXAMOV" }),
            ("SUB_UNIDADES_CAIXAS", new[] { "ID", "SUB_UNIDADE_ID", "FECHADO" })
        };
        foreach (var required in requiredColumns)
        {
            // WHERE 1=0 together with SchemaOnly returns column metadata without reading rows. If
            // a table is absent, the query itself fails with an ODBC error instead of the message
            // below.
            using var schemaCommand = new OdbcCommand($"SELECT * FROM [{required.Item1}] WHERE 1=0", connection);
            using var reader = schemaCommand.ExecuteReader(CommandBehavior.SchemaOnly);
            var available = Enumerable.Range(0, reader.FieldCount)
                .Select(reader.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Columns are listed in array order. For example, if FACTURAS lacks HASH and HORA, the
            // message names "FACTURAS.HASH, HORA".
            var missing = required.Item2.Where(x => !available.Contains(x)).ToArray();
            if (missing.Length != 0)
                throw new InvalidOperationException($"A base ERP não possui {required.Item1}.{string.Join(", ", missing)} exigido pela emissão fiscal.");
        }

        // Signature self-test on a fixed input: today's date, noon today, number "FR TESTE/1" and
        // total 1. It is signed with an empty previous hash and number 1, then verified with the
        // same arguments.
        var probeCiphertext = ZenvitorFiscalSigner.BuildSignatureInput(
            DateTime.Today, DateTime.Today.AddHours(12), "FR TESTE/1", 1m);
        var probeSignature = ZenvitorFiscalSigner.Sign(probeCiphertext, string.Empty, 1);
        if (!ZenvitorFiscalSigner.Verify(probeCiphertext, string.Empty, 1, probeSignature))
            throw new InvalidOperationException("A assinatura fiscal do POS não passou no auto-teste.");

        // Proves the database accepts a transactional insert into the link table. The probe row
        // must report exactly one affected row and is always rolled back, so nothing stays behind.
        using (var transaction = connection.BeginTransaction())
        {
            var probeGuid = Guid.NewGuid().ToString("D");
            using var command = Command(
                "INSERT INTO POSGOURMET_FISCAL_LINK\n" +
                " (ACCOUNT_GUID,DOCUMENT_ID,DOCUMENT_TYPE_ID,TOTAL,CREATED_AT) VALUES (?,0,0,0,?)",
                connection, transaction, probeGuid, DateTime.Now);
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("A base ERP não confirmou a escrita transaccional de pré-verificação.");
            transaction.Rollback();
        }

        // Counts sale document types that are financial (FINANCEIRO_TIPO_ID=-1), are not
        // settlement documents, and carry one of the listed SAF-T invoice types. Zero blocks
        // readiness.
        using var count = new OdbcCommand(
            "SELECT Count(*) FROM FACTURAS_TIPO\n" +
            " WHERE FINANCEIRO_TIPO_ID=-1 AND DocLiquidacao=0 AND SAFTInvoiceType IN ('PC','VD','FR','FT','TV')",
            connection);
        var documentTypes = Convert.ToInt32(count.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
        if (documentTypes == 0)
            throw new InvalidOperationException("Não existem documentos de venda fiscais configurados para o POS.");
        return new ErpFiscalReadinessResult(true, _configuration.DatabasePath, documentTypes,
            "Esquema, escrita transaccional e assinatura fiscal validados.");
    }
    /// <summary>
    /// Builds a fresh validator from the configuration on every call, so no license state is kept
    /// on this writer.
    /// </summary>
    public ErpLicenseValidationResult ValidateLicenseForDocumentClosing() =>
        new AccessErpLicenseValidator(_configuration).RequireValidForDocumentClosing();


    /// <summary>
    /// Opened read-only. Returns null when the link table does not exist or the account has no link
    /// row; otherwise ValidateExisting decides the result for the chosen type.
    /// </summary>
    public ErpFiscalIssueResult? ReadCommittedIssue(Account account, SalesDocumentType selectedType)
    {
        using var connection = Open(readOnly: true);
        var hasLinkTable = AccessSchemaRepair.TableExists(connection, LinkTable);
        if (!hasLinkTable) return null;
        if (ReadExistingLink(connection, account.Id) is not { } existing)
            return null;
        return ValidateExisting(existing, account, selectedType);
    }

    /// <summary>
    /// Runs without a transaction. The types and methods it returns can change before issuing,
    /// which is why IssueCurrentAccountReceiptCore reads them again and rejects choices that are no
    /// longer available.
    /// </summary>
    public ErpCurrentAccountReceiptPreparation ReadCurrentAccountReceiptPreparation(
        int sourceDocumentId, ErpUserSession user)
    {
        using var connection = Open(readOnly: true);
        var source = ReadReceiptSource(connection, transaction: null, documentId: sourceDocumentId);
        ValidateReceiptSource(source);
        var permittedTypes = ReadPermittedReceiptTypes(connection, user).ToList();
        if (permittedTypes.Count == 0)
            throw new InvalidOperationException("O perfil não possui um documento RC de conta corrente permitido.");
        var methods = ReadReceiptPaymentMethods(connection).ToList();
        if (methods.Count == 0) throw new InvalidOperationException("Não existem modalidades habilitadas para recebimentos.");
        return new ErpCurrentAccountReceiptPreparation(source.Id, source.Number, source.CustomerId,
            source.Customer, source.CustomerTaxId, source.CustomerPhone, source.Outstanding,
            permittedTypes, methods);
    }

    /// <summary>
    /// Commits every write made by the core routine.
    /// </summary>
    public ErpCurrentAccountReceiptResult IssueCurrentAccountReceipt(
        ErpCurrentAccountReceiptRequest request, ErpUserSession user) =>
        IssueCurrentAccountReceiptCore(request, user, commit: true);

    /// <summary>
    /// Performs every write, including number reservation and signing, then rolls back. The
    /// returned result describes a receipt that was never kept.
    /// </summary>
    public ErpCurrentAccountReceiptResult ValidateCurrentAccountReceiptWithRollback(
        ErpCurrentAccountReceiptRequest request, ErpUserSession user) =>
        IssueCurrentAccountReceiptCore(request, user, commit: false);

    /// <summary>
    /// All writes share one transaction, and the order matters. The header must exist before its
    /// identity links the source and the line. The number is reserved only after the payment and
    /// balance updates have succeeded. Lines are stamped with the number only once it is known.
    /// </summary>
    private ErpCurrentAccountReceiptResult IssueCurrentAccountReceiptCore(
        ErpCurrentAccountReceiptRequest request, ErpUserSession user, bool commit)
    {
        // The request must belong to the session user, and that user must have a positive id.
        if (request.UserId != user.Id || user.Id <= 0)
            throw new InvalidOperationException("O operador do recibo não é válido.");
        if (request.Amount <= 0) throw new InvalidOperationException("O valor do recibo deve ser superior a zero.");
        // Checked before any connection is opened; the returned value is discarded here.
        ValidateLicenseForDocumentClosing();
        using var connection = Open(readOnly: false);
        using var transaction = connection.BeginTransaction();
        try
        {
            // The operator is re-validated inside the transaction, not only at preparation time.
            ValidateActivePosUser(connection, transaction, user);
            var source = ReadReceiptSource(connection, transaction, request.SourceDocumentId);
            ValidateReceiptSource(source);
            // Allows a 0.009 tolerance over the balance. With 50.00 outstanding, an amount of
            // 50.00 passes, while 50.01 exceeds 50.009 and throws.
            var amount = Money.Round(request.Amount);
            if (amount > source.Outstanding + 0.009m)
                throw new InvalidOperationException($"O valor excede o saldo do documento ({source.Outstanding:N2} Kz).");
            // Re-reads permitted types inside the transaction, so a permission removed since
            // preparation causes a failure.
            var selectedReceiptType = ReadPermittedReceiptTypes(connection, user, transaction)
                .FirstOrDefault(x => x.Id == request.ReceiptDocumentTypeId)
                ?? throw new InvalidOperationException("O tipo de recibo já não está permitido para este operador.");
            // The stored type must itself be a settlement, current-account RC type, not only pass
            // the permission query's filter.
            var type = ReadDocumentType(connection, transaction, selectedReceiptType.Id);
            if (!type.IsSettlementDocument || !type.CurrentAccount ||
                !type.SaftInvoiceType.Equals("RC", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("O tipo seleccionado não é um recibo RC de conta corrente.");
            var shiftId = FindOpenShiftId(connection, transaction);
            var shift = ReadOpenShift(connection, transaction, shiftId);
            // One timestamp is captured and reused for the header, line, payments, numbering date,
            // signature and history row, so all of them agree.
            var issuedAt = DateTime.Now;
            // Replaces only the sub-unit on a copy of the shift, using the warehouse resolved for
            // this type, the configured warehouse and the year.
            shift = shift with
            {
                SubUnitId = ResolveFiscalWarehouse(connection, transaction, type,
                    _configuration.WarehouseId, shift.SubUnitId, issuedAt.Year)
            };
            var method = ReadReceiptPaymentMethods(connection, transaction)
                .FirstOrDefault(x => x.Id == request.PaymentMethodId)
                ?? throw new InvalidOperationException("A modalidade de recebimento já não está disponível.");
            // New rows copy their column list and values from the latest row of the same document
            // type, falling back to the latest row in the table. Receipts have no type filter.
            var headerTemplate = ReadTemplate(connection, transaction,
                "SELECT * FROM FACTURAS WHERE ID=(SELECT Max(ID) FROM FACTURAS WHERE TIPO_ID=?)",
                "FACTURAS", type.Id,
                "SELECT * FROM FACTURAS WHERE ID=(SELECT Max(ID) FROM FACTURAS)");
            var lineTemplate = ReadTemplate(connection, transaction,
                "SELECT * FROM FACTURAS_ITENS WHERE ID=(SELECT Max(ID) FROM FACTURAS_ITENS WHERE docTipoID=?)",
                "FACTURAS_ITENS", type.Id,
                "SELECT * FROM FACTURAS_ITENS WHERE ID=(SELECT Max(ID) FROM FACTURAS_ITENS)");
            var receiptTemplate = ReadTemplate(connection, transaction,
                "SELECT * FROM RECIBOS WHERE ID=(SELECT Max(ID) FROM RECIBOS)", "RECIBOS", null, null);
            // A stand-alone account keyed by the source ID, so the header builder used for table
            // sales can be reused. An empty DiningTable is passed for the same reason.
            var account = new Account
            {
                Number = source.Id, ShiftId = shift.Id,
                CustomerId = source.CustomerId, CustomerName = source.Customer,
                CustomerTaxId = source.CustomerTaxId, CustomerPhone = source.CustomerPhone
            };
            var receiptRequest = new CloseAccountRequest
            {
                SalesDocumentTypeId = type.Id, CustomerId = source.CustomerId,
                CustomerName = source.Customer, CustomerTaxId = source.CustomerTaxId,
                CustomerPhone = source.CustomerPhone
            };
            var receiptSelectedType = new SalesDocumentType
            {
                Id = type.Id, Abbreviation = type.Code, Description = type.Description,
                IsFinancial = type.Financial, RequiresSettlement = type.RequiresSettlement,
                IsCurrentAccount = type.CurrentAccount, SaftInvoiceType = type.SaftInvoiceType,
                SaftSourceDocument = type.SaftSourceDocument
            };
            var header = PrepareHeader(headerTemplate, account, receiptRequest, receiptSelectedType,
                type, new DiningTable(), shift, user, issuedAt);
            // The receipt points back to its source and starts with no destination. OBS is
            // trimmed, so with source "FT A/12" and an empty reference it becomes "Recibo
            // referente a FT A/12."
            Set(header.Values, "DocOrigem", source.Id);
            Set(header.Values, "DocDestino", 0);
            Set(header.Values, "OBS", ("Recibo referente a " + source.Number + ". " + request.Reference).Trim());
            Set(header.Values, "EstadoActual", "RECIBO POS GOURMET");
            ApplyCustomerSnapshot(connection, transaction, header.Values, receiptRequest);
            Insert(connection, transaction, "FACTURAS", headerTemplate.Columns, header.Values);
            // Read straight after the insert on the same connection and transaction to obtain the
            // new header ID.
            var receiptId = Identity(connection, transaction);
            // The source's DocDestino is pointed at the receipt; anything other than one updated
            // row aborts the whole receipt.
            using (var link = Command("UPDATE FACTURAS SET DocDestino=? WHERE ID=?",
                       connection, transaction, receiptId, source.Id))
            {
                if (link.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível ligar o documento de origem ao recibo.");
            }
            // A placeholder product for the receipt line. Its code is the method's ledger code, or
            // "RC" when that is blank.
            var product = new ProductInfo(0, string.IsNullOrWhiteSpace(method.LedgerCode) ? "RC" : method.LedgerCode,
                method.DisplayName, 0, 0m, false, 0, 0, 1m, "UN");
            // A single line with quantity 1 priced at the rounded amount, tagged with a new GUID
            // in compact "N" format.
            var line = CreateLine(lineTemplate, receiptId, product, "Recebimento de " + source.Number + " · " + method.DisplayName,
                1m, amount, 0m, 0m, type, source.CustomerId, shift, user, issuedAt,
                1, 0, false, true, request.Reference, Guid.NewGuid().ToString("N"), false, null);
            // The cast picks the dictionary overload of Set for the line's values before the row
            // is inserted.
            Set((IDictionary<string, object?>)line.Values, "DocOrigem_ITEM", 0);
            Insert(connection, transaction, "FACTURAS_ITENS", lineTemplate.Columns, line.Values);
            // Collects the line's calculation so UpdateDraftTotals and FinalizeDocument work from
            // the same totals.
            var inserted = new InsertedLines();
            inserted.Add(line.Calculation, removed: false);
            UpdateDraftTotals(connection, transaction, receiptId, inserted, type, amount, issuedAt, user);
            var payment = new PaymentLine
            {
                MethodId = method.Id, MethodName = method.DisplayName,
                LedgerCode = method.LedgerCode, Amount = amount, AllowsChange = false
            };
            // Payments are posted against the source document with the source's own type and
            // total, and the receipt ID is passed as the last argument.
            var sourceType = ReadDocumentType(connection, transaction, source.TypeId);
            InsertPayments(connection, transaction, receiptTemplate, source.Id,
                new[] { payment }, sourceType, shift, user, issuedAt, source.Total,
                source.CustomerId, receiptId);
            // IIf(IsNull(...)) treats a missing paid total as 0. For example, a null TOTAL_PAGO
            // plus 30 becomes 30, and the same amount is added to TOTAL_PAGOalt.
            using (var settle = Command(
                       "UPDATE FACTURAS SET TOTAL_PAGO=IIf(IsNull(TOTAL_PAGO),0,TOTAL_PAGO)+?,\n" +
                       " TOTAL_PAGOalt=IIf(IsNull(TOTAL_PAGOalt),0,TOTAL_PAGOalt)+?,UltimaUtilizacao=? WHERE ID=?",
                       connection, transaction, amount, amount, issuedAt, source.Id))
            {
                if (settle.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível actualizar o saldo do documento de origem.");
            }
            // The visible number is the series plus the reserved number. For example, series "S"
            // with number 7 gives "S/7". The signature chains from the previous hash held in the
            // reservation.
            var reserved = ReserveFiscalNumber(connection, transaction, type, shift.SubUnitId, issuedAt.Date);
            var series = BuildSeries(reserved, type, shift.SubUnitId, issuedAt.Year);
            var number = $"{series}/{reserved.NewNumber}";
            var signatureInput = ZenvitorFiscalSigner.BuildSignatureInput(issuedAt.Date, issuedAt, number, amount);
            var signature = ZenvitorFiscalSigner.Sign(signatureInput, reserved.PreviousHash, reserved.NewNumber);
            FinalizeDocument(connection, transaction, receiptId, type.Id, reserved, signature,
                signatureInput, inserted, amount, issuedAt, user);
            // Lines were inserted before the number existed, so they are stamped now; the affected
            // row count is not checked.
            using (var stampLines = Command("UPDATE FACTURAS_ITENS SET docNumero=?,docTipoID=?,docSerie=? WHERE FACTURA_ID=?",
                       connection, transaction, reserved.NewNumber, type.Id, series, receiptId))
                stampLines.ExecuteNonQuery();
            // Advances the numerator for this reservation and fails with the given message if
            // another workstation changed it first.
            UpdateNumerator(connection, transaction, reserved, type, receiptId,
                signature, issuedAt.Date, "O numerador do recibo foi alterado por outro posto.");
            using (var history = Command("INSERT INTO Historico ([data],hora,pc,utilizador_id,newid,modulo,form) VALUES (?,?,?,?,?,?,?)",
                       connection, transaction, issuedAt.Date, issuedAt, Workstation(user), user.Id, receiptId,
                       $"Origem #{source.Id} {source.Number}; valor {amount:N2}; modalidade {method.DisplayName}",
                       "Recibo POS Gourmet"))
                history.ExecuteNonQuery();
            // Built before the commit decision, so the rollback path still returns the full
            // would-be number and signature.
            var result = new ErpCurrentAccountReceiptResult(receiptId, source.Id,
                reserved.NewNumber, number, amount, signature);
            if (commit) transaction.Commit(); else transaction.Rollback();
            return result;
        }
        catch
        {
            // A failing rollback is swallowed so the rethrow carries the original exception.
            try { transaction.Rollback(); } catch { /* preserve original error */ }
            throw;
        }
    }

    /// <summary>
    /// Joins the document's type to read its settlement and current-account flags in one query.
    /// Throws when the ID no longer exists.
    /// </summary>
    private static ReceiptSource ReadReceiptSource(
        OdbcConnection connection, OdbcTransaction? transaction, int documentId)
    {
        using var command = Command(
            "SELECT F.ID,F.NrDocumento,F.Numero,F.SUB_UNIDADE_ID,F.[DATA],F.Tipo_ID,F.Cliente_ID,\n" +
            " F.C_Nome,F.C_NIF,F.M_Telefone,F.TOTAL,F.TOTAL_PAGO,F.Anulada,F.bloqueada,FT.TIPO,\n" +
            " FT.SAFTInvoiceType,FT.SAFTSourceDocuments,FT.FINANCEIRO_TIPO_ID,FT.DocLiquidacao,FT.ContaCorrente\n" +
            " FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID WHERE F.ID=?",
            connection, transaction, documentId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("O documento de conta corrente já não existe.");
        // Absolute values are used, so a total of -120 with 20 paid gives an outstanding balance
        // of 100. Outstanding never goes below zero.
        var total = Math.Abs(Decimal(reader, "TOTAL"));
        var paid = Math.Abs(Decimal(reader, "TOTAL_PAGO"));
        var id = Integer(reader, "ID");
        var number = ErpFiscalDocumentNumber.Format(
            Text(reader, "SAFTSourceDocuments"), Text(reader, "SAFTInvoiceType"), Text(reader, "TIPO"),
            Integer(reader, "SUB_UNIDADE_ID"), Date(reader, "DATA"), Text(reader, "Numero"));
        // The display number falls back first to NrDocumento, then to "#" plus the ID when it is
        // blank or "0".
        if (string.IsNullOrWhiteSpace(number)) number = Text(reader, "NrDocumento");
        if (string.IsNullOrWhiteSpace(number) || number == "0") number = "#" + id;
        return new ReceiptSource(id, number, Integer(reader, "Tipo_ID"),
            Integer(reader, "Cliente_ID"), Text(reader, "C_Nome"), Text(reader, "C_NIF"),
            Text(reader, "M_Telefone"), total, paid, Math.Max(0m, total - paid),
            Boolean(reader, "Anulada"), Boolean(reader, "bloqueada"),
            Integer(reader, "FINANCEIRO_TIPO_ID"), Boolean(reader, "DocLiquidacao"),
            Boolean(reader, "ContaCorrente"));
    }

    /// <summary>
    /// Checks run in order and the first failure throws. A source must be locked (fiscally issued),
    /// must not be cancelled, and must be a non-settlement financial current-account invoice. It
    /// also needs a customer with a tax ID and more than 0.009 outstanding.
    /// </summary>
    private static void ValidateReceiptSource(ReceiptSource source)
    {
        if (source.Cancelled) throw new InvalidOperationException("Não é possível receber um documento anulado.");
        if (!source.Locked) throw new InvalidOperationException("O documento de origem ainda não foi emitido fiscalmente.");
        if (source.IsSettlementDocument || source.FinancialType != -1)
            throw new InvalidOperationException("O documento seleccionado não é uma factura liquidável.");
        if (!source.IsCurrentAccount)
            throw new InvalidOperationException("O documento seleccionado não foi emitido em conta corrente.");
        if (source.CustomerId <= 0 || string.IsNullOrWhiteSpace(source.CustomerTaxId))
            throw new InvalidOperationException("O recibo exige um cliente ERP identificado com NIF.");
        if (source.Outstanding <= 0.009m)
            throw new InvalidOperationException("O documento já se encontra liquidado.");
    }

    /// <summary>
    /// Candidates are RC settlement current-account types at or below the user's authorization
    /// level. A type matching -5 is listed first, then the rest by description. A candidate is kept
    /// only if the user's profile has a matching "add" permission.
    /// </summary>
    private static IReadOnlyList<SalesDocumentType> ReadPermittedReceiptTypes(
        OdbcConnection connection, ErpUserSession user, OdbcTransaction? transaction = null)
    {
        using var command = Command(
            "SELECT FT.ID,FT.TIPO,FT.DESCRICAO,FT.Financeiro,FT.LiquidacaoObrigatoria,\n" +
            " FT.ContaCorrente,FT.SAFTInvoiceType,FT.SAFTSourceDocuments,FT.NivelAutorizacao\n" +
            " FROM FACTURAS_TIPO AS FT WHERE FT.DocLiquidacao<>0 AND FT.ContaCorrente<>0 AND FT.SAFTInvoiceType='RC'\n" +
            " AND FT.NivelAutorizacao<=? ORDER BY IIf(FT.ID=?,0,1),FT.DESCRICAO",
            connection, transaction, user.Level, -5);
        using var reader = command.ExecuteReader();
        var candidates = new List<SalesDocumentType>();
        while (reader.Read())
            candidates.Add(new SalesDocumentType
            {
                Id = Integer(reader, "ID"), Abbreviation = Text(reader, "TIPO"),
                Description = Text(reader, "DESCRICAO"), IsFinancial = Boolean(reader, "Financeiro"),
                RequiresSettlement = Boolean(reader, "LiquidacaoObrigatoria"),
                IsCurrentAccount = Boolean(reader, "ContaCorrente"),
                SaftInvoiceType = Text(reader, "SAFTInvoiceType"),
                SaftSourceDocument = Text(reader, "SAFTSourceDocuments")
            });
        // The reader is closed so the permission queries below can run on the same connection.
        reader.Close();
        var permitted = new List<SalesDocumentType>();
        foreach (var type in candidates)
        {
            // One count query per candidate. For abbreviation "RC", the key pattern is
            // "DocTipo;RC;add;%". A null Permite counts as allowed.
            using var permission = Command(
                "SELECT Count(*) FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)",
                connection, transaction, user.ProfileId, "DocTipo;" + type.Abbreviation + ";add;%");
            if (Convert.ToInt32(permission.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) > 0)
                permitted.Add(type);
        }
        return permitted;
    }

    private static IReadOnlyList<PaymentMethod> ReadReceiptPaymentMethods(
        OdbcConnection connection, OdbcTransaction? transaction = null)
    {
        // Only receipt-enabled methods with a non-empty TIPO are returned; Len(TIPO & '') also
        // excludes nulls. Methods with ledger code 'NU' sort first, then the rest by TIPO.
        using var command = new OdbcCommand("SELECT ID,TIPO,DESCRICAO,Rubrica,ContaCorrente,Banco,BancoID,BancoIDConta,\n" +
                    " Pagamentos,Recebimentos,PontosValor,Moeda FROM PAGAMENTOS_MODO\n" +
                    " WHERE Recebimentos<>0 AND Len(TIPO & '')>0 ORDER BY IIf(Rubrica='NU',0,1),TIPO",
            connection, transaction) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader();
        var result = new List<PaymentMethod>();
        while (reader.Read())
            result.Add(new PaymentMethod
            {
                Id = Integer(reader, "ID"), Type = Text(reader, "TIPO"),
                Description = Text(reader, "DESCRICAO"), LedgerCode = Text(reader, "Rubrica"),
                IsCurrentAccount = Boolean(reader, "ContaCorrente"), IsBank = Boolean(reader, "Banco"),
                BankId = Integer(reader, "BancoID"), BankAccountId = Integer(reader, "BancoIDConta"),
                SupportsPayments = Boolean(reader, "Pagamentos"),
                SupportsReceipts = Boolean(reader, "Recebimentos"),
                PointsPerCurrencyUnit = Decimal(reader, "PontosValor"), Currency = Text(reader, "Moeda")
            });
        return result;
    }

    /// <summary>
    /// The shift ID comes from the operations manager outside this transaction. It is then
    /// re-checked inside the transaction: it must be not closed (FECHADO 0 or null) and have no
    /// close date, and exactly one such row must match.
    /// </summary>
    private int FindOpenShiftId(OdbcConnection connection, OdbcTransaction transaction)
    {
        var shiftId = new AccessErpOperationsManager(_configuration).ReadOpenShiftIdForSales();
        if (!shiftId.HasValue) throw new InvalidOperationException("Abra um turno neste posto antes de emitir o recibo.");
        using var command = Command(
            "SELECT Count(*) FROM SUB_UNIDADES_CAIXAS WHERE ID=?\n" +
            " AND (FECHADO=0 OR FECHADO Is Null) AND DATA_FECHO Is Null",
            connection, transaction, shiftId.Value);
        if (Convert.ToInt32(command.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture) != 1)
            throw new InvalidOperationException("O turno seleccionado foi encerrado por outro posto.");
        return shiftId.Value;
    }

    /// <summary>
    /// Issues the sale document and commits.
    /// </summary>
    public ErpFiscalIssueResult Issue(
        Account account,
        CloseAccountRequest request,
        SalesDocumentType selectedType,
        DiningTable table,
        ErpUserSession user) =>
        IssueCore(account, request, selectedType, table, user, commit: true);

    /// <summary>
    /// Runs the full issuing path, then rolls it back.
    /// </summary>
    public ErpFiscalIssueResult ValidateWithRollback(
        Account account,
        CloseAccountRequest request,
        SalesDocumentType selectedType,
        DiningTable table,
        ErpUserSession user) =>
        IssueCore(account, request, selectedType, table, user, commit: false);
}
