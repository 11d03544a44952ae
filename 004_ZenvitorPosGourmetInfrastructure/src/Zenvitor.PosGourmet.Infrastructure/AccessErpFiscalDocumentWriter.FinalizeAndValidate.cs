/*
 * Helpers for the fiscal document writer that run on an Access ERP database over ODBC. Most of
 * them take the caller's open connection and transaction, so every read, check and write shares
 * that transaction. They cover several jobs: they advance the numerator and stamp the draft
 * document, check warehouse stock before issuing, and write stock movements. They also re-read
 * document types, products, payment methods, shifts and the operator, then verify what was stored.
 * Any failed check throws InvalidOperationException with a Portuguese message. EnsureLinkTable is
 * the exception: it opens its own connection to create or repair schema.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
    /// <summary>
    /// Records the just-issued document as the numerator's last one. The WHERE matches both the
    /// numerator ID and NUMERO equal to the number reserved earlier, so the row only changes if
    /// nobody has advanced the numerator since. hashUltimo is written only when
    /// RequiresFiscalHashChain accepts the type's SAF-T source; otherwise that column keeps its
    /// value.
    /// </summary>
    private static void UpdateNumerator(
        OdbcConnection connection,
        OdbcTransaction transaction,
        ReservedNumerator numerator,
        DocumentTypeInfo type,
        int documentId,
        string documentHash,
        DateTime date,
        string error)
    {
        using var command = RequiresFiscalHashChain(type.SaftSourceDocument)
            ? Command(
                "UPDATE FACTURAS_NUMERADOR SET idUltimo=?,hashUltimo=?,DataUltimo=?\n" +
                " WHERE ID=? AND NUMERO=?",
                connection,
                transaction,
                documentId,
                documentHash,
                date,
                numerator.Id,
                numerator.NewNumber)
            : Command(
                "UPDATE FACTURAS_NUMERADOR SET idUltimo=?,DataUltimo=?\n" +
                " WHERE ID=? AND NUMERO=?",
                connection,
                transaction,
                documentId,
                date,
                numerator.Id,
                numerator.NewNumber);
        // Exactly one row must change. Zero means the numerator row is gone or now holds another
        // number, and the caller's own error text is thrown.
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException(error);
    }

    /// <summary>
    /// Turns the draft FACTURAS row into the issued document. It writes the reserved number and
    /// numerator, the hash and the signature input (into VALEXT), and numerator.PreviousDocumentId
    /// into NrDOCUMENTO. It sets bloqueada=-1 and stores the line totals and paid amount.
    /// </summary>
    private static void FinalizeDocument(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int documentId,
        int typeId,
        ReservedNumerator numerator,
        string hash,
        string signatureInput,
        InsertedLines lines,
        decimal paid,
        DateTime now,
        ErpUserSession user)
    {
        // ODBC parameters are positional, so the argument order must follow the ? placeholders
        // exactly. The gross total fills TOTAL, TOTALalt and TOTALInterno, and paid fills the
        // three paid columns. The NUMERO=0 or Null condition stops a row that already has a number
        // from being finalized again.
        using var command = Command(
            "UPDATE FACTURAS SET NUMERO=?,NUMERADOR_ID=?,HASH=?,NrDOCUMENTO=?,VALEXT=?,bloqueada=-1,\n" +
            " TOTAL=?,TOTALalt=?,TOTALInterno=?,total_IVA=?,TOTALIPC=0,TOTAL_DESCONTOS=?,TOTAL_DESCONTOSArtigos=?,NrLinhas=?,\n" +
            " TOTAL_PAGO=?,TOTAL_PAGOalt=?,TOTALInterno_Pago=?,PostoNome=?,PostoUser=?,UltimaUtilizacao=?,DATA_GRAVACAO=?\n" +
            " WHERE ID=? AND TIPO_ID=? AND (NUMERO=0 OR NUMERO Is Null)",
            connection,
            transaction,
            numerator.NewNumber,
            numerator.Id,
            hash,
            numerator.PreviousDocumentId,
            signatureInput,
            lines.GrossTotal,
            lines.GrossTotal,
            lines.GrossTotal,
            lines.VatTotal,
            lines.DiscountTotal,
            lines.DiscountTotal,
            lines.ActiveCount,
            paid,
            paid,
            paid,
            Workstation(user),
            Environment.UserName,
            now,
            now,
            documentId,
            typeId);
        // No row updated means the ID/type pair no longer matches or another station already
        // numbered the document.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                "O documento foi alterado por outro posto durante a emissão fiscal.");
    }

    /// <summary>
    /// Checks, before anything is issued, that the sale's stock demand per product fits the
    /// warehouse balance. It returns at once when the type's stock movement is zero or negative, or
    /// when the caller may ignore stock.
    /// </summary>
    private static void ValidateIssueStock(
        OdbcConnection connection,
        OdbcTransaction transaction,
        Account account,
        int stockMovement,
        int warehouseId,
        bool canIgnoreStock)
    {
        if (stockMovement <= 0 || canIgnoreStock) return;
        // A StockWarehouseId of zero or below counts as unset and passes. A set value must equal
        // the numerator's warehouse.
        if (account.StockWarehouseId > 0 && account.StockWarehouseId != warehouseId)
        {
            throw new InvalidOperationException(
                $"O armazém da venda ({account.StockWarehouseId}) não coincide com o armazém {warehouseId} definido no numerador fiscal. Ajuste «Armazém do posto» em Configuração POS > Posto Autónomo e reabra a venda.");
        }
        // Demand is keyed by legacy product code, ignoring case, so the same product across lines
        // and modifiers is summed into one entry. The stored name is the one seen last.
        var demand = new Dictionary<string, (string Name, decimal Quantity)>(
            StringComparer.OrdinalIgnoreCase);
        // A missing key gives the default tuple with Quantity 0, so the first add simply stores
        // the quantity. For example, lines of 2 and 3 for code "A" with SalesFactor 1 give a
        // demand of 5.
        void Add(ProductInfo product, decimal quantity, bool movesStock)
        {
            if (!movesStock) return;
            var current = demand.GetValueOrDefault(product.LegacyCode);
            demand[product.LegacyCode] = (product.Name, current.Quantity + quantity);
        }
        // Removed lines are excluded from the demand.
        foreach (var line in account.Lines.Where(line => !line.IsRemoved))
        {
            // The line's own UnitFactor is passed, so a positive value overrides the factor read
            // from the product row.
            var product = ReadProduct(
                connection, transaction, line.ProductId, line.Code,
                line.VatRate, line.Description, line.Unit, line.UnitFactor);
            // The sold quantity is scaled by the sales factor (3 × 6 = 18). Only products that
            // move stock, on lines that don't suppress movement, are counted.
            Add(product, line.Quantity * product.SalesFactor,
                product.MovesStock && !line.SuppressStockMovement);
            // A modifier counts only when it moves stock and its line doesn't suppress movement.
            // Its product must also move stock, which Add checks.
            foreach (var modifier in line.Modifiers.Where(modifier =>
                         modifier.MovesStock && !line.SuppressStockMovement))
            {
                // No unit factor is passed here, so the modifier product's factor comes from its
                // own row.
                var modifierProduct = ReadProduct(
                    connection, transaction, modifier.ProductId, modifier.Code,
                    modifier.VatRate, modifier.Description, modifier.Unit);
                // Modifier demand is line quantity × quantity per unit × sales factor: 2 × 0.5 × 1
                // = 1.
                Add(modifierProduct,
                    line.Quantity * modifier.QuantityPerUnit * modifierProduct.SalesFactor,
                    modifierProduct.MovesStock);
            }
        }
        // Only positive totals are checked. Codes whose quantities net to zero or below never
        // trigger a stock query.
        foreach (var item in demand.Where(pair => pair.Value.Quantity > decimal.Zero))
        {
            using var command = Command(
                "SELECT Sum(QUANT) FROM PRODUTOS_STOCK WHERE SUB_UNIDADE_ID=? AND P_CODIGO=?",
                connection,
                transaction,
                warehouseId,
                item.Key);
            // Sum over no rows gives NULL, read as zero available, so any positive demand for a
            // product with no stock rows fails.
            var value = command.ExecuteScalar();
            var available = value is null or DBNull
                ? decimal.Zero
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            // The message shows availability clamped at zero, but the comparison uses the raw sum,
            // which may be negative.
            if (item.Value.Quantity > available)
            {
                throw new InvalidOperationException(
                    $"Stock insuficiente para «{item.Value.Name}» no armazém {warehouseId}: disponível {Math.Max(decimal.Zero, available):0.###}; solicitado {item.Value.Quantity:0.###}. Não foi emitido documento fiscal.");
            }
        }
    }

    /// <summary>
    /// Writes one PRODUTOS_STOCK row for a document item. It does nothing when the product doesn't
    /// move stock or the movement id is zero.
    /// </summary>
    private static void InsertStockMovement(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int itemId,
        int documentId,
        ProductInfo product,
        decimal quantity,
        int movementId,
        int subUnitId,
        DateTime now,
        bool movesStock)
    {
        if (!movesStock || movementId == 0) return;
        // The sign follows the movement id: a negative id stores the quantity as given, a positive
        // id stores it negated. With movementId 1 and quantity 2, QUANT becomes -2.
        var signed = movementId < 0 ? quantity : -quantity;
        // Only the date part of now is stored. The remaining columns get literal empty strings or
        // zeros, and MOTIVO gets a fixed text.
        using var command = Command(
            "INSERT INTO PRODUTOS_STOCK\n" +
            " (SUB_UNIDADE_ID,MOVIMENTO_ID,[DATA],P_CODIGO,QUANT,NrLote,COR,NrENCOMENDA,FORNECEDOR_ID,DESTINO_ID,GUIA_ID,DOC_ID,DOCITEM_ID,MOTIVO,PVP_STK,DOCITEM_ORIGEM,DOCAssemblagem_ID)\n" +
            " VALUES (?,?,?,?,?,'','','',0,0,0,?,?,?,0,'',0)",
            connection,
            transaction,
            subUnitId,
            movementId,
            now.Date,
            product.LegacyCode,
            signed,
            documentId,
            itemId,
            "Venda POS Gourmet");
        // Exactly one inserted row is required, otherwise the fiscal line's movement is treated as
        // failed.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Não foi possível gravar o movimento de stock da linha fiscal.");
    }

    /// <summary>
    /// Loads a FACTURAS_TIPO row and maps it into DocumentTypeInfo. The constructor arguments
    /// follow the SELECT column order. A missing id throws, which ResolveParticipationCreditType
    /// relies on to move to the next candidate.
    /// </summary>
    private static DocumentTypeInfo ReadDocumentType(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int id)
    {
        using var command = Command(
            "SELECT ID,TIPO,DESCRICAO,SAFTInvoiceType,SAFTSourceDocuments,FINANCEIRO_TIPO_ID,\n" +
            " MOVIMENTO_ID,Financeiro,LiquidacaoObrigatoria,IVA,ActualizaPCM,ActualizaPCU,Stock,ContaCorrente,QuantidadeNegativa,\n" +
            " ValorTotalNegativo,NivelAutorizacao,DocLiquidacao FROM FACTURAS_TIPO WHERE ID=?",
            connection,
            transaction,
            id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("O tipo de documento já não existe no ERP.");
        return new DocumentTypeInfo(
            Integer(reader, "ID"),
            Text(reader, "TIPO"),
            Text(reader, "DESCRICAO"),
            Text(reader, "SAFTInvoiceType"),
            Text(reader, "SAFTSourceDocuments"),
            Integer(reader, "FINANCEIRO_TIPO_ID"),
            Integer(reader, "MOVIMENTO_ID"),
            Boolean(reader, "Financeiro"),
            Boolean(reader, "LiquidacaoObrigatoria"),
            Boolean(reader, "IVA"),
            Boolean(reader, "ActualizaPCM"),
            Boolean(reader, "ActualizaPCU"),
            Boolean(reader, "Stock"),
            Boolean(reader, "ContaCorrente"),
            Boolean(reader, "QuantidadeNegativa"),
            Boolean(reader, "ValorTotalNegativo"),
            Integer(reader, "NivelAutorizacao"),
            Boolean(reader, "DocLiquidacao"));
    }
    /// <summary>
    /// Picks the credit-note type for a refund. Candidates are tried in order: the configured id,
    /// then the hinted id (cash refund type when settlement is required, else the credit note
    /// type), then the credit note type, then -11. Zero ids are dropped and duplicates removed,
    /// keeping first occurrences. For example, configured 0, settlement required, cash refund 25
    /// and credit note 20 gives the order 25, 20, -11.
    /// </summary>
    private DocumentTypeInfo ResolveParticipationCreditType(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int configuredTypeId,
        bool requiresSettlement)
    {
        var hinted = requiresSettlement
            ? _configuration.CashRefundDocumentTypeId
            : _configuration.CreditNoteDocumentTypeId;
        foreach (var id in new[] { configuredTypeId, hinted,
                     _configuration.CreditNoteDocumentTypeId, -11 }
                     .Where(value => value != 0).Distinct())
        {
            // A type is accepted only when its SAF-T invoice type is NC, ignoring case, and its
            // settlement flag equals requiresSettlement.
            try
            {
                var type = ReadDocumentType(connection, transaction, id);
                if (type.SaftInvoiceType.Equals(
                        "NC", StringComparison.OrdinalIgnoreCase)
                    && type.RequiresSettlement == requiresSettlement)
                {
                    return type;
                }
            }
            catch (InvalidOperationException)
            {
                // Tenta o próximo tipo configurado/nativo.
            }
        }
        // Reached when every candidate was missing or failed the NC/settlement match.
        throw new InvalidOperationException(
            "Não está configurada uma Nota de Crédito compatível com o regime de liquidação do documento principal.");
    }
    /// <summary>
    /// Three checks must all pass. The operator's level must reach the credit type's authorization
    /// level. The profile needs a devolucao permission on the source document's type and an add
    /// permission on the credit type. Permission keys are matched with Like on the prefix
    /// "DocTipo;&lt;code&gt;;&lt;action&gt;;". A row whose Permite is null counts as allowed.
    /// </summary>
    private static void RequireParticipationCreditPermission(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int sourceDocumentId,
        DocumentTypeInfo creditType,
        ErpUserSession user)
    {
        if (creditType.AuthorizationLevel > user.Level)
        {
            throw new InvalidOperationException(
                $"A Nota de Crédito {creditType.Code} exige nível {creditType.AuthorizationLevel}.");
        }
        string sourceType;
        using (var sourceCommand = Command(
                   "SELECT FT.TIPO FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT\n" +
                   " ON F.TIPO_ID=FT.ID WHERE F.ID=?",
                   connection, transaction, sourceDocumentId))
        {
            // If the source document isn't found, the null scalar becomes an empty string. The key
            // then has an empty type code between its separators.
            sourceType = Convert.ToString(sourceCommand.ExecuteScalar())?.Trim()
                         ?? string.Empty;
        }
        using (var refundCommand = Command(
                   "SELECT Count(*) FROM Navegador_Permissoes\n" +
                   " WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)",
                   connection, transaction, user.ProfileId,
                   $"DocTipo;{sourceType};devolucao;%"))
        {
            // The ?? 0 turns a null scalar into zero, which is treated as no permission.
            if (Convert.ToInt32(refundCommand.ExecuteScalar() ?? 0) == 0)
            {
                throw new InvalidOperationException(
                    $"O perfil não tem a permissão devolucao no documento {sourceType}.");
            }
        }
        using var command = Command(
            "SELECT Count(*) FROM Navegador_Permissoes\n" +
            " WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)",
            connection, transaction, user.ProfileId,
            $"DocTipo;{creditType.Code};add;%");
        var count = Convert.ToInt32(command.ExecuteScalar() ?? 0);
        if (count == 0)
            throw new InvalidOperationException($"O perfil não permite criar a Nota de Crédito {creditType.Code}.");
    }
    /// <summary>
    /// Re-checks, inside the transaction, that the chosen type still matches what was selected when
    /// closing began, and that this request may use it. Each rule throws on its own.
    /// </summary>
    private static void ValidateDocumentType(
        DocumentTypeInfo actual,
        SalesDocumentType selected,
        CloseAccountRequest request,
        ErpUserSession user)
    {
        if (!actual.Code.Equals(selected.Abbreviation, StringComparison.OrdinalIgnoreCase) ||
            !actual.SaftInvoiceType.Equals(selected.SaftInvoiceType, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A configuração fiscal do documento mudou depois da abertura do fecho.");
        if (actual.AuthorizationLevel > user.Level)
            throw new InvalidOperationException("O operador já não possui nível para emitir este documento.");
        // Settlement documents are refused, and the financial movement must be exactly -1.
        if (actual.IsSettlementDocument || actual.FinancialMovement != -1)
            throw new InvalidOperationException("O tipo seleccionado não é um documento de venda emitível pelo POS.");
        // Only these three SAF-T source values are accepted, ignoring case.
        if (!new[] { "SalesInvoices", "FE", "InternalDocuments" }.Contains(
                actual.SaftSourceDocument, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "A origem SAF-T deste documento não é suportada no POS.");
        }
        // Financial documents that don't require settlement need a positive customer id and a
        // non-blank tax id.
        if (actual.Financial && !actual.RequiresSettlement)
        {
            if (request.CustomerId <= 0
                || string.IsNullOrWhiteSpace(request.CustomerTaxId)) throw new InvalidOperationException(
                "Este documento exige cliente ERP e NIF identificados.");
        }
        // Payments with zero amounts are allowed. Any positive payment is refused when the type
        // doesn't require payment.
        if (!actual.PaymentRequired && request.Settlement.Payments.Any(x => x.Amount > 0))
            throw new InvalidOperationException(
                "Este documento não exige liquidação imediata. Para evitar um lançamento incompatível com o Zenvitor ERP, emita-o sem pagamentos e faça o recebimento no ERP.");
        // A receipt after the invoice is always refused here, whatever the type.
        if (request.IssueReceiptAfterInvoice)
            throw new InvalidOperationException(
                "A emissão automática do recibo separado ainda não está homologada neste POS. Emita a factura sem esta opção e gere o recibo no Zenvitor ERP.");
    }

    /// <summary>
    /// Only type id -102 is accepted. The result is a with-copy that clears every movement,
    /// financial, costing, stock, current-account and settlement flag. The record passed in is left
    /// unchanged.
    /// </summary>
    private static DocumentTypeInfo PrepareRemovalOrderType(DocumentTypeInfo orderType)
    {
        if (orderType.Id != -102)
            throw new InvalidOperationException(
                $"O tipo interno encontrado ({orderType.Code} · #{orderType.Id}) não é o pedido operacional #-102.");
        return orderType with
        {
            FinancialMovement = 0,
            StockMovement = 0,
            Financial = false,
            RequiresSettlement = false,
            UpdateAverageCost = false,
            UpdateLastCost = false,
            Stock = false,
            CurrentAccount = false,
            IsSettlementDocument = false
        };
    }

    /// <summary>
    /// Reads back the stored C_NIF and compares it with the normalized expected tax id. The
    /// normalizer receives the name, so a blank name is replaced with "Consumidor final" first. The
    /// stored value is trimmed and compared ignoring case.
    /// </summary>
    private static void VerifyCustomerIdentity(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int documentId,
        CloseAccountRequest request)
    {
        var name = string.IsNullOrWhiteSpace(request.CustomerName)
            ? "Consumidor final"
            : request.CustomerName.Trim();
        var expectedTaxId = PosCustomerDefaults.NormalizeTaxId(
            request.CustomerId, name, request.CustomerTaxId);
        using var command = Command(
            "SELECT C_NIF FROM FACTURAS WHERE ID=?",
            connection,
            transaction,
            documentId);
        var storedTaxId = Convert.ToString(command.ExecuteScalar())?.Trim() ?? string.Empty;
        if (!storedTaxId.Equals(expectedTaxId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"O documento ficou com NIF «{storedTaxId}» em vez de «{expectedTaxId}». A emissão foi anulada.");
        }
    }

    /// <summary>
    /// Builds the payment summary text, one line per entry, joined with Environment.NewLine. If
    /// there is nothing to show, the result is empty.
    /// </summary>
    private static string BuildPaymentDetail(
        IReadOnlyList<PaymentLine> payments,
        decimal amountReceived,
        decimal change)
    {
        var lines = new List<string>();
        // Delivered is the rounded amount received. When that is not positive, it is rebuilt from
        // payments plus change: payments 1000 and 500 with change 200 give 1700.
        var delivered = Money.Round(amountReceived);
        if (delivered <= 0)
            delivered = Money.Round(payments.Sum(payment => payment.Amount) + change);
        if (delivered > 0.0001m)
            lines.Add(PaymentDetailLine("Entregue", delivered));
        // Only participation payments get their own line, each under its method name.
        foreach (var payment in payments.Where(payment => payment.IsParticipation))
            lines.Add(PaymentDetailLine(payment.MethodName, payment.Amount));
        if (change > 0.0001m)
            lines.Add(PaymentDetailLine("Troco", change));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Produces a fixed 40-character line. The trimmed label is cut or padded to 22 characters on
    /// the left. The amount, in N2 format (current culture) with " Kz", is right-aligned in 18;
    /// when it is longer, only its rightmost 18 characters are kept.
    /// </summary>
    private static string PaymentDetailLine(string label, decimal amount)
    {
        label = label.Trim();
        var value = $"{amount:N2} Kz";
        if (label.Length > 22) label = label[..22];
        if (value.Length > 18) value = value[^18..];
        return label.PadRight(22) + value.PadLeft(18);
    }

    /// <summary>
    /// Reads DetalhePagPOS back and checks it by substring for the "Entregue" and "Troco" labels
    /// used by BuildPaymentDetail, so renaming a label means changing both methods. Nothing is
    /// checked when there are no payments and no change.
    /// </summary>
    private static void VerifyPaymentDetail(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int documentId,
        IReadOnlyList<PaymentLine> payments,
        decimal change)
    {
        if (payments.Count == 0 && change <= 0.0001m) return;
        using var command = Command(
            "SELECT DetalhePagPOS FROM FACTURAS WHERE ID=?",
            connection,
            transaction,
            documentId);
        var stored = Convert.ToString(command.ExecuteScalar())?.Trim() ?? string.Empty;
        if (payments.Count > 0 && string.IsNullOrWhiteSpace(stored))
            throw new InvalidOperationException("O resumo de pagamentos não ficou gravado no documento. A emissão foi anulada.");
        if (payments.Count > 0 && !stored.Contains("Entregue", StringComparison.CurrentCultureIgnoreCase))
            throw new InvalidOperationException("O valor entregue não ficou gravado no resumo de pagamentos. A emissão foi anulada.");
        if (change > 0.0001m && !stored.Contains("Troco", StringComparison.CurrentCultureIgnoreCase))
            throw new InvalidOperationException("O troco não ficou gravado no resumo de pagamentos. A emissão foi anulada.");
    }

    /// <summary>
    /// Loads the shift for the account. It throws when the shift is missing, when FECHADO is true,
    /// or when DATA_FECHO holds a DateTime.
    /// </summary>
    private static ShiftInfo ReadOpenShift(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int id)
    {
        using var command = Command(
            "SELECT ID,SUB_UNIDADE_ID,UTILIZADOR_ID,POSTO,FECHADO,DATA_FECHO,\n" +
            " idContaOrigem1,idContaOrigem2,idContaOrigem3\n" +
            " FROM SUB_UNIDADES_CAIXAS WHERE ID=?",
            connection,
            transaction,
            id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("O turno associado à conta já não existe.");
        if (Boolean(reader, "FECHADO") || Value(reader, "DATA_FECHO") is DateTime)
            throw new InvalidOperationException("O turno associado à conta já foi fechado.");
        // A SUB_UNIDADE_ID of 0 or below is raised to 1.
        return new ShiftInfo(
            Integer(reader, "ID"),
            Math.Max(
                Integer(reader, "SUB_UNIDADE_ID"),
                1),
            Integer(reader, "UTILIZADOR_ID"),
            Text(reader, "POSTO"),
            Integer(reader, "idContaOrigem1"),
            Integer(reader, "idContaOrigem2"),
            Integer(reader, "idContaOrigem3"));
    }

    /// <summary>
    /// The operator must still exist, have LOGIN_TIPO 0 and UtilizaPOS set, and keep the level and
    /// profile from the session. Any change forces a new login before issuing.
    /// </summary>
    private static void ValidateActivePosUser(
        OdbcConnection connection,
        OdbcTransaction transaction,
        ErpUserSession user)
    {
        using var command = Command(
            "SELECT TOP 1 LOGIN_TIPO,UtilizaPOS,NIVEL_ID,PERFIL\n" +
            " FROM UTILIZADOR WHERE ID=?",
            connection,
            transaction,
            user.Id);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("O operador já não existe no Zenvitor ERP.");
        if (Integer(reader, "LOGIN_TIPO") != 0 || !Boolean(reader, "UtilizaPOS"))
            throw new InvalidOperationException("O operador foi bloqueado ou perdeu o acesso ao POS.");
        if (Integer(reader, "NIVEL_ID") != user.Level || Integer(reader, "PERFIL") != user.ProfileId)
            throw new InvalidOperationException("O nível ou perfil do operador mudou. Volte a iniciar sessão antes de emitir.");
    }

    /// <summary>
    /// Looks up the product by id when the id is positive, otherwise by code. Either way the VAT
    /// rate comes from the caller, not from the row.
    /// </summary>
    private static ProductInfo ReadProduct(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int productId,
        string code,
        decimal vatRate,
        string description,
        string unit,
        decimal unitFactor = 0m)
    {
        using var command = productId > 0
            ? Command(
                "SELECT TOP 1 ID,CODIGO,NOME,IMPOSTO_ID,MOVIMENTA_STOCK,UnidadeBase,UnidadeVenda,\n" +
                " UnidadeVendaF FROM PRODUTOS WHERE ID=?",
                connection,
                transaction,
                productId)
            : Command(
                "SELECT TOP 1 ID,CODIGO,NOME,IMPOSTO_ID,MOVIMENTA_STOCK,UnidadeBase,UnidadeVenda,\n" +
                " UnidadeVendaF FROM PRODUTOS WHERE CODIGO=?",
                connection,
                transaction,
                code);
        using var reader = command.ExecuteReader();
        // With no row, a fallback is returned. It does not move stock, has sales factor 1 and unit
        // "UN" when blank, and uses the id as text when the code is blank, so an unknown product
        // never adds stock demand.
        if (!reader.Read())
        {
            return new ProductInfo(
                productId,
                string.IsNullOrWhiteSpace(code)
                    ? productId.ToString(CultureInfo.InvariantCulture)
                    : code,
                description,
                0,
                vatRate,
                false,
                0,
                0,
                decimal.One,
                string.IsNullOrWhiteSpace(unit) ? "UN" : unit);
        }
        // A positive caller unitFactor wins; otherwise the factor comes from UnidadeVendaF through
        // NonZero.
        return new ProductInfo(
            Integer(reader, "ID"),
            Text(reader, "CODIGO"),
            Text(reader, "NOME"),
            Integer(reader, "IMPOSTO_ID"),
            vatRate,
            Boolean(reader, "MOVIMENTA_STOCK"),
            Integer(reader, "UnidadeBase"),
            Integer(reader, "UnidadeVenda"),
            unitFactor > decimal.Zero
                ? unitFactor
                : NonZero(Decimal(reader, "UnidadeVendaF")),
            string.IsNullOrWhiteSpace(unit) ? "UN" : unit);
    }

    /// <summary>
    /// Loads a payment method row and throws when the id no longer exists.
    /// </summary>
    private static PaymentMethodInfo ReadPaymentMethod(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int id)
    {
        using var command = Command(
            "SELECT ID,BancoIDConta,Moeda,TIPO,Rubrica FROM PAGAMENTOS_MODO WHERE ID=?",
            connection,
            transaction,
            id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException($"A modalidade de pagamento #{id} já não existe no ERP.");
        return new PaymentMethodInfo(
            Integer(reader, "ID"),
            Integer(reader, "BancoIDConta"),
            Text(reader, "Moeda"),
            Text(reader, "TIPO"),
            Text(reader, "Rubrica"));
    }

    /// <summary>
    /// Uses the FACTURAS_ITENS row with the highest ID for the code as a template. A blank code, or
    /// an InvalidOperationException from ReadTemplate, gives null.
    /// </summary>
    private static RowTemplate? TryReadProductItemTemplate(
        OdbcConnection connection,
        OdbcTransaction transaction,
        string legacyCode)
    {
        if (string.IsNullOrWhiteSpace(legacyCode)) return null;
        try
        {
            return ReadTemplate(
                connection,
                transaction,
                "SELECT * FROM FACTURAS_ITENS WHERE ID=(SELECT Max(ID) FROM FACTURAS_ITENS WHERE P_CODIGO=?)",
                "FACTURAS_ITENS",
                legacyCode);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens its own connection, outside any transaction, to create the link table or add its
    /// missing columns. It then backfills nulls with the listed updates. Null ACCOUNT_GUID values
    /// become 'LEGACY-' plus the counter ID, which gives each such row a distinct value before the
    /// unique index is created.
    /// </summary>
    private void EnsureLinkTable()
    {
        using var connection = Open(false);
        AccessSchemaRepair.EnsureTable(
            connection,
            LinkTable,
            "CREATE TABLE POSGOURMET_FISCAL_LINK (\n" +
            " ID COUNTER CONSTRAINT PK_POSGOURMET_FISCAL_LINK PRIMARY KEY,\n" +
            " ACCOUNT_GUID VARCHAR(36) NOT NULL,\n" +
            " DOCUMENT_ID LONG NOT NULL,\n" +
            " DOCUMENT_TYPE_ID LONG NOT NULL,\n" +
            " TOTAL DOUBLE NOT NULL,\n" +
            " CREATED_AT DATETIME NOT NULL)",
            new[]
            {
                new AccessSchemaRepair.Column("ID", "COUNTER"),
                new AccessSchemaRepair.Column("ACCOUNT_GUID", "VARCHAR(36)"),
                new AccessSchemaRepair.Column("DOCUMENT_ID", "LONG"),
                new AccessSchemaRepair.Column("DOCUMENT_TYPE_ID", "LONG"),
                new AccessSchemaRepair.Column("TOTAL", "DOUBLE"),
                new AccessSchemaRepair.Column("CREATED_AT", "DATETIME")
            },
            new[]
            {
                "UPDATE [POSGOURMET_FISCAL_LINK] SET ACCOUNT_GUID='LEGACY-' & CStr(ID) WHERE ACCOUNT_GUID Is Null",
                "UPDATE [POSGOURMET_FISCAL_LINK] SET DOCUMENT_ID=0 WHERE DOCUMENT_ID Is Null",
                "UPDATE [POSGOURMET_FISCAL_LINK] SET DOCUMENT_TYPE_ID=0 WHERE DOCUMENT_TYPE_ID Is Null",
                "UPDATE [POSGOURMET_FISCAL_LINK] SET TOTAL=0 WHERE TOTAL Is Null",
                "UPDATE [POSGOURMET_FISCAL_LINK] SET CREATED_AT=Now() WHERE CREATED_AT Is Null"
            });
        // The unique index allows at most one link row per account GUID.
        AccessSchemaRepair.EnsureIndex(
            connection,
            LinkTable,
            "UX_POSGOURMET_FISCAL_LINK_ACCOUNT",
            "CREATE UNIQUE INDEX UX_POSGOURMET_FISCAL_LINK_ACCOUNT ON POSGOURMET_FISCAL_LINK (ACCOUNT_GUID)");
        // These calls add the columns the fiscal writer depends on to the ERP tables when they are
        // absent.
        AccessSchemaRepair.EnsureColumns(
            connection,
            "FACTURAS",
            new[] { new AccessSchemaRepair.Column("NUMERADOR_ID", "LONG") });
        AccessSchemaRepair.EnsureColumns(
            connection,
            "FACTURAS_NUMERADOR",
            new[] { new AccessSchemaRepair.Column("POR_ARMAZEM", "BIT") });
        // Runs after the column is ensured, so null POR_ARMAZEM values, such as those on rows
        // present before the column existed, become False.
        using var scopeCommand = new OdbcCommand(
            "UPDATE FACTURAS_NUMERADOR SET POR_ARMAZEM=False WHERE POR_ARMAZEM Is Null",
            connection);
        scopeCommand.ExecuteNonQuery();
    }
}
