/*
 * Builds and saves fiscal sales data in an Access ERP database over ODBC: item rows, the archive
 * of removed lines, document totals, payment receipts with their account movements, and fiscal
 * number reservations. Every method takes the same connection and transaction, so a caller can run
 * them as one unit of work. Most updates check the affected row count and throw
 * InvalidOperationException, which lets the caller roll back. CreateLine and InsertPayments copy a
 * row template and overwrite its columns. ReserveFiscalNumber advances the numerator only if
 * nobody else has changed it, and fetches the previous document's id and hash when the series
 * needs a hash chain.
 */
using System.Data;
using Zenvitor.PosGourmet.Core.Domain;
using System.Data.Odbc;
using System.Globalization;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
    /// <summary>
    /// Turns a VAT-inclusive unit price into one item row and its totals. Example with values that
    /// need no rounding: gross 114, VAT 14, quantity 2, discount 10 gives unitNet 100, lineBase
    /// 180, lineTotal 180.00, vatValue 25.20, grossLineTotal 205.20 and discountValue 20.00. The
    /// template is never modified; each call works on its own copy.
    /// </summary>
    private static PreparedLine CreateLine(RowTemplate template, int documentId, ProductInfo product, string description, decimal quantity, decimal unitGrossPrice, decimal discountPercent, decimal vatRate, DocumentTypeInfo type, int customerId, ShiftInfo shift, ErpUserSession user, DateTime now, int lineNumber, int parentId, bool removed, bool printOnDocument, string notes, string lineGuid, bool? forceMovesStock = null, decimal? originalQuantity = null)
    {
        // A zero quantity is always rejected. A negative quantity is accepted only for removed
        // lines, which is how the removal archive rows checked in VerifyRemovalRepresentation are
        // written.
        if (quantity == 0 || (quantity < 0 && !removed))
            throw new InvalidOperationException($"A linha «{description}» possui quantidade fiscal inválida.");
        if (unitGrossPrice < 0)
            throw new InvalidOperationException($"A linha «{description}» possui preço fiscal inválido.");

        // A negative rate is treated as 0, so the net price equals the gross price and no VAT is
        // charged.
        vatRate = Math.Max(vatRate, 0);
        // The price includes VAT. Dividing by 1 + rate/100 gives the net price, for example 114 /
        // 1.14 = 100.
        var unitNet = vatRate == 0 ? unitGrossPrice : unitGrossPrice / (1 + vatRate / 100m);
        var lineBase = quantity * unitNet * (1 - discountPercent / 100m);
        var lineTotal = FiscalRoundDown(lineBase, 2);
        // VAT comes from the unrounded base, not from lineTotal. Both figures are rounded on their
        // own, so grossLineTotal can be a cent away from quantity times gross price.
        var vatValue = vatRate == 0 ? 0 : FiscalRoundUp(FiscalRoundDown(lineBase, 10) * vatRate / 100, 2);
        var grossLineTotal = lineTotal + vatValue;
        // The discount value is taken on the net amount before the discount and before VAT.
        var discountValue = FiscalRoundDown(quantity * unitNet * discountPercent / 100m, 2);
        // Stock moves only when the product (or the forceMovesStock override) moves stock, the
        // document type has a non-zero stock movement, and the line is not removed.
        var moves = (forceMovesStock ?? product.MovesStock) && type.StockMovement != 0 && !removed;

        // A case-insensitive copy lets the Set calls match column names whatever their case in the
        // template.
        var values = template.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // Any template column whose name starts with TOTAL is set to zero, so no stale totals
        // carry over; ToList is needed because the dictionary is changed while its keys are
        // listed.
        foreach (var name in values.Keys.Where(x => x.StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase)).ToList()) values[name] = 0m;
        Set(values, "FACTURA_ID", documentId);
        Set(values, "P_CODIGO", product.LegacyCode);
        Set(values, "DESCRICAO", description.Trim());
        Set(values, "QUANT", quantity);
        Set(values, "UN", product.Unit);
        Set(values, "NrLote", string.Empty);
        Set(values, "COR", string.Empty);
        Set(values, "DESCONTO", discountPercent);
        Set(values, "DEB_CRE", false);
        // The columns FOB, CIF, PVP, PVP0 and PUN all get the net unit price, with a conversion
        // rate of 1.
        Set(values, "FOB", unitNet);
        Set(values, "CIF", unitNet);
        Set(values, "TAXA_CONV", 1m);
        Set(values, "PVP", unitNet);
        Set(values, "PVP0", unitNet);
        Set(values, "PUN", unitNet);
        Set(values, "LANCADO", false);
        Set(values, "OBS", notes.Trim());
        Set(values, "P_MANUAL", false);
        Set(values, "MovStock", moves);
        Set(values, "IPCprocessado", false);
        Set(values, "PCMprocessado", false);
        Set(values, "TOTAL_ITEM", lineTotal);
        Set(values, "TOTAL_ITEM_DESCONTO", discountValue);
        Set(values, "TOTAL_PAGO_ITEM", 0m);
        Set(values, "ValorIPC", 0m);
        Set(values, "IPC", 0m);
        Set(values, "IVA", vatRate);
        Set(values, "IVA_Valor", vatValue);
        Set(values, "IVA_ID", product.VatId);
        Set(values, "DataMov", now.Date);
        Set(values, "DataInsercao", now);
        Set(values, "DataUltimaModificacao", now);
        Set(values, "TipoMovStk", type.StockMovement);
        Set(values, "FINANCEIRO_TIPO_ID", type.FinancialMovement);
        Set(values, "QuantFormula", product.SalesFactor);
        Set(values, "QuantCaixa", 1m);
        // The quantity is stored in base units. For example, quantity 3 with a sales factor of 6
        // stores 18; originalQuantity replaces quantity when it is given.
        Set(values, "QuantidadeOriginal", (originalQuantity ?? quantity) * product.SalesFactor);
        Set(values, "FactorConvOriginal", product.SalesFactor);
        Set(values, "UnidadeBaseID", product.BaseUnitId);
        Set(values, "UnidadeMovimentoID", product.SalesUnitId);
        Set(values, "LinhaNr", lineNumber);
        // A non-zero parent id marks the row as a level-1 component of an assembly; see also
        // Assemblagem and ArtigoPaiID.
        Set(values, "NivelDaLinha", parentId == 0 ? 0 : 1);
        Set(values, "Vendedor_ID", user.Id);
        Set(values, "EntID", customerId);
        Set(values, "ArmazemID", shift.SubUnitId);
        Set(values, "CaixaID", shift.Id);
        Set(values, "StockActualizado", moves);
        Set(values, "Assemblagem", parentId != 0);
        Set(values, "ImprimirEmDoc", printOnDocument);
        Set(values, "ImprimirEmConsulta", !removed);
        Set(values, "ImprimirEmComanda", false);
        Set(values, "ArtigoPaiID", parentId);
        Set(values, "DocAnulado", false);
        Set(values, "docNumero", 0);
        Set(values, "docTipoID", 0);
        Set(values, "docSerie", string.Empty);
        // The GUID is cut to its first 50 characters.
        Set(values, "linhaGUID", lineGuid.Length <= 50 ? lineGuid : lineGuid[..50]);
        Set(values, "linhaRemovida", removed);
        // The removal time and user columns are set only for removed lines; other lines keep the
        // template values.
        if (removed)
        {
            Set(values, "datahora_removida", now);
            Set(values, "UtilizadorRemocao_ID", user.Id);
            Set(values, "RemovidoPor_ID", user.Id);
        }
        Set(values, "API_status", 0);
        Set(values, "IDOriginal", 0);
        Set(values, "IDRegistoExportacao", 0);
        return new PreparedLine(values, new LineCalculation(quantity, lineTotal, vatValue, grossLineTotal, discountValue, moves));
    }

    /// <summary>
    /// Locks and closes the archive document that holds removed lines, with all totals set to zero
    /// and no stock movement. The WHERE clause also requires the order document type and an
    /// unnumbered document, so any other document updates no row and the method throws.
    /// </summary>
    private static void FinalizeRemovalArchive(OdbcConnection connection, OdbcTransaction transaction, int documentId, int orderDocumentTypeId, int removedLineCount, DateTime now, ErpUserSession user)
    {
        using var cmd = Command(@"UPDATE FACTURAS SET TOTAL=0,TOTALalt=0,TOTALInterno=0,total_IVA=0,TOTALIPC=0,
 TOTAL_DESCONTOS=0,TOTAL_DESCONTOSArtigos=0,TOTAL_PAGO=0,TOTAL_PAGOalt=0,TOTALInterno_Pago=0,
 NrLinhas=?,bloqueada=?,Fechado=?,MovimentoStk=0,PostoNome=?,PostoUser=?,UltimaUtilizacao=?,DATA_GRAVACAO=?
 WHERE ID=? AND TIPO_ID=? AND (NUMERO=0 OR NUMERO Is Null)", connection, transaction,
 removedLineCount,true,true,Workstation(user),Environment.UserName,now,now,documentId,orderDocumentTypeId);
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível bloquear o documento de arquivo das linhas removidas.");
    }

    private static void VerifyRemovalRepresentation(OdbcConnection connection, OdbcTransaction transaction, int fiscalDocumentId, int archiveDocumentId, int orderDocumentTypeId, Account account)
    {
        // Counts the account lines that are active reversals. When there are none, no check runs,
        // not even the archive check.
        var expected=account.Lines.Count(x=>!x.IsRemoved&&x.IsReversal);
        if(expected==0)return;
        // Exactly one archive must exist: it is linked to the fiscal document through DocOrigem,
        // marked 'LINHAS REMOVIDAS', locked, unnumbered, has a total within 0.011 of zero, no
        // financial type and no stock movement.
        using(var archive=Command(@"SELECT Count(*) FROM FACTURAS AS F
 WHERE F.ID=? AND F.DocOrigem=? AND F.TIPO_ID=? AND F.DocExterno='LINHAS REMOVIDAS' AND F.bloqueada<>0
 AND (F.NUMERO=0 OR F.NUMERO Is Null) AND Abs(F.TOTAL)<0.011
 AND (F.TipoFinanceiro=0 OR F.TipoFinanceiro Is Null) AND F.MovimentoStk=0",connection,transaction,archiveDocumentId,fiscalDocumentId,orderDocumentTypeId))
            if(Convert.ToInt32(archive.ExecuteScalar()??0,CultureInfo.InvariantCulture)!=1)throw new InvalidOperationException("O documento de arquivo das linhas removidas não ficou bloqueado ou ligado à venda.");
        // The archive must hold at least as many negative, removed, non-financial rows as
        // expected. Extra rows do not fail this check.
        using(var archived=Command("SELECT Count(*) FROM FACTURAS_ITENS WHERE FACTURA_ID=? AND QUANT<0 AND LinhaRemovida<>0 AND FINANCEIRO_TIPO_ID=0",connection,transaction,archiveDocumentId))
            if(Convert.ToInt32(archived.ExecuteScalar()??0,CultureInfo.InvariantCulture)<expected)throw new InvalidOperationException("Nem todas as linhas negativas ficaram representadas no arquivo de remoções.");
        // The fiscal document itself must have no negative or removed rows.
        using(var fiscal=Command("SELECT Count(*) FROM FACTURAS_ITENS WHERE FACTURA_ID=? AND (QUANT<0 OR LinhaRemovida<>0)",connection,transaction,fiscalDocumentId))
            if(Convert.ToInt32(fiscal.ExecuteScalar()??0,CultureInfo.InvariantCulture)!=0)throw new InvalidOperationException("O documento fiscal contém linhas de remoção que deveriam estar no arquivo bloqueado.");
    }

    /// <summary>
    /// Writes the gross total into the three total columns and the paid amount into the three paid
    /// columns. It also copies the document type's financial, stock and cost-update flags. Only an
    /// unnumbered draft can match, and exactly one row must change.
    /// </summary>
    private static void UpdateDraftTotals(OdbcConnection connection, OdbcTransaction transaction, int documentId, InsertedLines lines,
        DocumentTypeInfo type, decimal paid, DateTime now, ErpUserSession user)
    {
        using var cmd = Command(@"UPDATE FACTURAS SET TOTAL=?,TOTALalt=?,TOTALInterno=?,total_IVA=?,TOTALIPC=0,
 TOTAL_DESCONTOS=?,TOTAL_DESCONTOSArtigos=?,NrLinhas=?,TipoFinanceiro=?,MovimentoStk=?,ActualizaPCM=?,ActualizaPCU=?,
 TAXA_CONVERSAO=1,TOTAL_PAGO=?,TOTAL_PAGOalt=?,TOTALInterno_Pago=?,PostoNome=?,PostoUser=?,UltimaUtilizacao=?,DATA_GRAVACAO=?
 WHERE ID=? AND (NUMERO=0 OR NUMERO Is Null)", connection, transaction,
 lines.GrossTotal, lines.GrossTotal, lines.GrossTotal, lines.VatTotal, lines.DiscountTotal, lines.DiscountTotal,
 lines.ActiveCount, type.FinancialMovement, type.StockMovement, type.UpdateAverageCost, type.UpdateLastCost,
 paid, paid, paid, Workstation(user), Environment.UserName, now, now, documentId);
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível actualizar os totais do documento fiscal.");
    }

    private static void InsertPayments(OdbcConnection connection, OdbcTransaction transaction, RowTemplate template,
        int documentId, IReadOnlyList<PaymentLine> payments, DocumentTypeInfo type, ShiftInfo shift, ErpUserSession user, DateTime now, decimal documentTotal, int customerId, int settlementDocumentId = 0)
    {
        // balance starts at the document total, and each receipt records in SALDOANTERIOR what was
        // still owed before it. With a total of 100 and payments of 60 and 50, the stored values
        // are 100 and then 40, and the balance ends at 0 rather than -10.
        var balance = documentTotal;
        // Payments of zero or less create no receipt and no movement.
        foreach (var payment in payments.Where(x => x.Amount > 0))
        {
            var method = ReadPaymentMethod(connection, transaction, payment.MethodId);
            var values = template.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            Set(values, "DOC", 0);
            Set(values, "FACTURA_ID", documentId);
            Set(values, "DATA", now);
            Set(values, "PAGAMENTO_ID", payment.MethodId);
            Set(values, "VALOR", payment.Amount);
            Set(values, "DESCRICAO", PaymentDescription(payment));
            // A financial movement of -1 gives TIPO_ID 1 and TIPO "R"; any other value gives -3
            // and "P".
            Set(values, "TIPO_ID", type.FinancialMovement == -1 ? 1 : -3);
            Set(values, "UTILIZADOR_ID", user.Id);
            // A blank method currency falls back to AKZ; InsertAccountMovement uses the same
            // default.
            Set(values, "MOEDA_CODIGO", string.IsNullOrWhiteSpace(method.Currency) ? "AKZ" : method.Currency);
            Set(values, "TAXA_CONVERSAO", 1m);
            Set(values, "ANULADO", false);
            Set(values, "LANCADO", false);
            Set(values, "BLOQUEADA", true);
            Set(values, "Rec_Extenso", string.Empty);
            Set(values, "OBS", string.Empty);
            Set(values, "DocPagID", 0);
            Set(values, "SALDOANTERIOR", balance);
            Set(values, "ServicosRetencao", false);
            Set(values, "Rec_ExtensoMda2", string.Empty);
            Set(values, "PostoNome", Workstation(user));
            Set(values, "CAIXAPAG_ID", shift.Id);
            Set(values, "TIPO", type.FinancialMovement == -1 ? "R" : "P");
            Set(values, "FACTURA_FINANCEIRO_ID", type.FinancialMovement);
            // O POS pode definir explicitamente a conta que recebe o pagamento.
            // Na falta dessa relação, usa-se a conta do método e depois as contas do turno.
            // O ID 0 não lança movimento financeiro.
            var bankAccountId=ResolvePaymentAccount(connection,transaction,payment.DestinationAccountId>0?payment.DestinationAccountId:method.BankAccountId,shift);
            Set(values, "BancoContaID", bankAccountId);
            Set(values, "BancoNumTrans", payment.TerminalTransactionId);
            Set(values, "Parcela", 0);
            Set(values, "Parcelas", 0);
            Set(values, "ReciboID", settlementDocumentId);
            Set(values, "IDOriginal", 0);
            Set(values, "IDRegistoExportacao", 0);
            Set(values, "CODIGO", 0);
            Insert(connection, transaction, "RECIBOS", template.Columns, values);
            // The id read right after the insert becomes RECIBO_ID of the account movement, so the
            // movement points to this receipt.
            var receiptId = Identity(connection, transaction);
            // When no account resolves to an existing row, the receipt is still written but no
            // financial movement is posted.
            if(bankAccountId>0)InsertAccountMovement(connection,transaction,bankAccountId,documentId,receiptId,payment,method,shift,user,now,customerId);
            balance = Math.Max(0, balance - payment.Amount);
        }
    }

    /// <summary>
    /// Resolve a conta que recebe os pagamentos da venda. A preferência vem da conta configurada;
    /// em seguida usam-se as contas de origem do turno. Devolve 0 quando nenhuma existe em CONTAS.
    /// </summary>
    private static int ResolvePaymentAccount(OdbcConnection connection, OdbcTransaction transaction, int configuredAccountId, ShiftInfo shift)
    {
        // Candidates are tried in order: configured account, then the shift's three origin
        // accounts. Ids of zero or less are dropped and repeats keep their first place. For
        // configured 0 and shift accounts 5, 5, 7, the method checks 5 and then 7, and returns the
        // first that exists in CONTAS.
        foreach(var accountId in new[]{configuredAccountId,shift.OriginAccount1,shift.OriginAccount2,shift.OriginAccount3}.Where(x=>x>0).Distinct())
            using(var check=Command("SELECT Count(*) FROM CONTAS WHERE ID=?",connection,transaction,accountId))
                if(Convert.ToInt32(check.ExecuteScalar()??0,CultureInfo.InvariantCulture)==1)return accountId;
        return 0;
    }

    /// <summary>
    /// Posts a credit ('C') movement of type 12 for the full payment amount, then records its id as
    /// the account's last movement. Together with NextAccountMovementId, this keeps a single
    /// sequence across all accounts.
    /// </summary>
    private static void InsertAccountMovement(OdbcConnection connection, OdbcTransaction transaction, int accountId,
        int documentId, int receiptId, PaymentLine payment, PaymentMethodInfo method, ShiftInfo shift, ErpUserSession user, DateTime now, int customerId)
    {
        var movementId = NextAccountMovementId(connection,transaction);
        var currency=string.IsNullOrWhiteSpace(method.Currency)?"AKZ":method.Currency;
        // The time is stored on the Access base date of 30 December 1899 in HORA, while DATA holds
        // the full timestamp.
        var accessTime=new DateTime(1899,12,30).Add(now.TimeOfDay);
        using(var movement=Command(@"INSERT INTO CONTAS_MOVIMENTOS
 (ID,CONTA_ID,[DATA],HORA,DESCRICAO,CREDEB,VALOR,VALOR_MDA1,MOEDA,TAXA_CONVERSAO,CAMBIO,
 ENTIDADE_ID,UTILIZADOR_ID,FACTURA_ID,RECIBO_ID,Tipo_Movimento,TipoMovID,anulado,SaldoActual,idCaixaMov)
 VALUES (?,?,?,?,?,'C',?,?,?,?,?,?,?,?,?,?,0,0,0,?)",connection,transaction,
 movementId,accountId,now,accessTime,PaymentDescription(payment),payment.Amount,payment.Amount,currency,1m,1m,
 customerId,user.Id,documentId,receiptId,12,shift.Id))
            if(movement.ExecuteNonQuery()!=1)throw new InvalidOperationException("Não foi possível lançar o movimento financeiro do pagamento.");
        // This update moves the maximum that NextAccountMovementId reads. If it fails, the method
        // throws so the movement is not left out of the sequence.
        using var account=Command("UPDATE CONTAS SET UltimoMovimento=? WHERE ID=?",connection,transaction,movementId,accountId);
        if(account.ExecuteNonQuery()!=1)throw new InvalidOperationException("Não foi possível actualizar a sequência da conta financeira do pagamento.");
    }

    /// <summary>
    /// Takes the highest UltimoMovimento over all accounts and adds 1. When that value is null or
    /// at most 1, it uses the highest CONTAS_MOVIMENTOS id instead. Examples: a maximum of 41 gives
    /// 42; all nulls with a highest id of 17 gives 18; empty tables give 1. Overflow throws because
    /// of checked.
    /// </summary>
    private static int NextAccountMovementId(OdbcConnection connection, OdbcTransaction transaction)
    {
        using var cmd=new OdbcCommand("SELECT Max(UltimoMovimento) FROM CONTAS",connection,transaction);
        var value=cmd.ExecuteScalar();
        var next=Convert.ToInt32(value is DBNull||value==null?0:value,CultureInfo.InvariantCulture);
        if(next<=1)
        {
            using var fallback=new OdbcCommand("SELECT Max(ID) FROM CONTAS_MOVIMENTOS",connection,transaction);
            var maxId=fallback.ExecuteScalar();
            next=Convert.ToInt32(maxId is DBNull||maxId==null?0:maxId,CultureInfo.InvariantCulture);
        }
        return checked(next+1);
    }

    private int ResolveFiscalWarehouse(OdbcConnection connection, OdbcTransaction transaction,
        DocumentTypeInfo type, int configuredWarehouseId, int shiftWarehouseId, int year)
    {
        // Reads every numerator for the type and year in id order, to choose which warehouse's
        // series will number the document.
        var numerators = new List<(int WarehouseId, bool PerWarehouse)>();
        using (var cmd = Command(@"SELECT ARMAZEMID,POR_ARMAZEM FROM FACTURAS_NUMERADOR
 WHERE TIPODOC=? AND ANO=? ORDER BY ID", connection, transaction, type.Id, year))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) numerators.Add((Integer(reader, "ARMAZEMID"), Boolean(reader, "POR_ARMAZEM")));

        // Per-warehouse series take precedence; global series matter only when there is no
        // per-warehouse series.
        var warehouseSeries = numerators.Where(x => x.PerWarehouse).ToList();
        if (warehouseSeries.Count > 0)
        {
            // The configured warehouse is used when it is positive; otherwise the shift's
            // warehouse is used.
            var preferred = configuredWarehouseId > 0 ? configuredWarehouseId : shiftWarehouseId;
            var exactMatches = warehouseSeries.Where(x => x.WarehouseId == preferred).ToList();
            if (exactMatches.Count == 1) return preferred;
            if (exactMatches.Count > 1)
                throw new InvalidOperationException($"Existem séries fiscais duplicadas para o documento {type.Code} no armazém {preferred}.");

            // Uma única série por armazém pode pertencer a outra loja. Neste caso tem prioridade
            // a série real do documento.
            if (warehouseSeries.Count == 1) return warehouseSeries[0].WarehouseId;

            // This point is reached only with two or more per-warehouse series and none for the
            // preferred warehouse. For series in warehouses 3 and 2 with a preferred warehouse of
            // 1, the message lists "2, 3".
            var available = string.Join(", ", warehouseSeries.Select(x => x.WarehouseId).Distinct().OrderBy(x => x));
            throw new InvalidOperationException($"O documento {type.Code} tem séries fiscais nos armazéns {available}, mas nenhuma corresponde ao armazém configurado ({preferred}). Ajuste o campo «Armazém do posto» em Configuração POS > Posto Autónomo ou corrija a série no Zenvitor ERP.");
        }
        // More than one global series for the type is an error; having no series at all is not an
        // error here.
        var globalSeries=numerators.Where(x=>!x.PerWarehouse&&x.WarehouseId==0).ToList();
        if(globalSeries.Count>1)
            throw new InvalidOperationException($"Existem séries fiscais globais duplicadas para o documento {type.Code}.");
        // Without a configured warehouse, the shift's warehouse is returned, but never less than
        // 1; a shift warehouse of 0 gives 1.
        if (configuredWarehouseId <= 0) return Math.Max(shiftWarehouseId, 1);
        return configuredWarehouseId;
    }

    private static ReservedNumerator ReserveFiscalNumber(OdbcConnection connection, OdbcTransaction transaction,
        DocumentTypeInfo type, int subUnitId, DateTime date)
    {
        var rows=new List<NumeratorRow>();
        // Loads the global row (warehouse 0) and any per-warehouse row for subUnitId, for the year
        // of the document date.
        using(var cmd=Command(@"SELECT ID,TIPODOC,ARMAZEMID,ANO,PREFIXO,SUFIXO,NUMERO,DATAINICIAL,DATAFINAL,
 DataUltimo,idUltimo,hashUltimo,POR_ARMAZEM FROM FACTURAS_NUMERADOR
 WHERE TIPODOC=? AND ANO=? AND ((POR_ARMAZEM=0 AND ARMAZEMID=0) OR (POR_ARMAZEM<>0 AND ARMAZEMID=?))
 ORDER BY POR_ARMAZEM,ID", connection, transaction, type.Id, date.Year, subUnitId))
        using(var reader=cmd.ExecuteReader())
            while(reader.Read())rows.Add(ReadNumerator(reader));

        // When no row exists, a per-warehouse numerator (POR_ARMAZEM -1, Access true) is created
        // for the whole calendar year, starting at 0. A matching row is also added in memory so
        // the selection below picks it.
        if(rows.Count==0)
        {
            using var insert=Command(@"INSERT INTO FACTURAS_NUMERADOR
 (TIPODOC,ARMAZEMID,ANO,PREFIXO,SUFIXO,NUMERO,DATAINICIAL,DATAFINAL,DataUltimo,idUltimo,hashUltimo,POR_ARMAZEM)
 VALUES (?,?,?,?,?,?,?,?,?,?,?,-1)", connection, transaction,
 type.Id,subUnitId,date.Year,string.Empty,string.Empty,0,new DateTime(date.Year,1,1),new DateTime(date.Year,12,31),
 new DateTime(date.Year,1,1),0,string.Empty);
            insert.ExecuteNonQuery();
            var id=Identity(connection,transaction);
            rows.Add(new NumeratorRow(id,type.Id,subUnitId,date.Year,string.Empty,string.Empty,0,
                new DateTime(date.Year,1,1),new DateTime(date.Year,12,31),new DateTime(date.Year,1,1),0,string.Empty,true));
        }

        // A per-warehouse row wins over a global one; a duplicate at either level throws instead
        // of choosing one.
        var warehouseRows=rows.Where(x=>x.PerWarehouse&&x.WarehouseId==subUnitId).ToList();
        var global=rows.Where(x=>!x.PerWarehouse&&x.WarehouseId==0).ToList();
        NumeratorRow row;
        if(warehouseRows.Count==1)
            row=warehouseRows[0];
        else if(warehouseRows.Count>1)
            throw new InvalidOperationException($"Existem séries fiscais duplicadas para o documento {type.Code} no armazém {subUnitId}.");
        else if(global.Count==1)
            row=global[0];
        else if(global.Count>1)
            throw new InvalidOperationException($"Existem séries fiscais globais duplicadas para o documento {type.Code}.");
        else
            throw new InvalidOperationException($"Não existe numerador fiscal para o documento {type.Code} no armazém {subUnitId}.");
        // The date must fall within the series' validity and must not be earlier than the last
        // issued document, so documents cannot be back-dated.
        if (date < row.InitialDate.Date) throw new InvalidOperationException("A data do documento é anterior ao início da série fiscal.");
        if (date > row.FinalDate.Date) throw new InvalidOperationException("A data do documento é posterior ao fim da série fiscal.");
        if (date < row.LastDate.Date) throw new InvalidOperationException("A data do documento é anterior ao último documento emitido na série.");

        var next = checked(row.Number + 1);
        // The update only succeeds if NUMERO still holds the value read earlier. If another
        // workstation took the number first, no row changes and the method throws so the issue can
        // be repeated.
        using (var update = Command("UPDATE FACTURAS_NUMERADOR SET NUMERO=? WHERE ID=? AND NUMERO=?", connection, transaction, next, row.Id, row.Number))
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("Outro posto utilizou o numerador fiscal. Repita a emissão.");

        // Starts from the previous id and hash cached on the numerator row.
        var previousId=row.LastDocumentId;
        var previousHash=row.LastHash.Trim();
        // Only SalesInvoices series after their first number need the previous document; all
        // others get id 0 and an empty hash.
        if (next > 1 && RequiresFiscalHashChain(type.SaftSourceDocument))
        {
            // When the cached id is missing or the hash is shorter than 128 characters, the method
            // looks up the newest document with the previous number in that type and year. A
            // per-warehouse series filters by sub-unit; a global series filters by numerator id.
            if(previousId<=0||previousHash.Length<128)
            {
                using var previous=Command(@"SELECT TOP 1 ID,HASH FROM FACTURAS WHERE TIPO_ID=? AND Year([DATA])=? AND NUMERO=?"+
                    (row.PerWarehouse?" AND SUB_UNIDADE_ID=?":" AND NUMERADOR_ID=?")+" ORDER BY ID DESC",
                    connection, transaction, type.Id, date.Year, row.Number, row.PerWarehouse?subUnitId:row.Id);
                using var reader = previous.ExecuteReader();
                if (!reader.Read()) throw new InvalidOperationException("Não foi encontrado o documento anterior da série fiscal.");
                previousId = Integer(reader, "ID"); previousHash = Text(reader, "HASH");
            }
            // Throws if the document found still has no id or no full-length hash.
            if (previousId <= 0 || previousHash.Length < 128)
                throw new InvalidOperationException("O documento anterior da série não possui assinatura digital válida.");
        }
        else { previousId = 0; previousHash = string.Empty; }

        // Returns the new number together with the series prefix, suffix and the chain link data.
        return new ReservedNumerator(row.Id,next,row.Prefix,row.Suffix,row.PerWarehouse,previousId,previousHash);
    }

    /// <summary>
    /// True only for "SalesInvoices", ignoring case and surrounding spaces; null or any other value
    /// gives false.
    /// </summary>
    public static bool RequiresFiscalHashChain(string saftSourceDocument)=>
        string.Equals(saftSourceDocument?.Trim(),"SalesInvoices",StringComparison.OrdinalIgnoreCase);
}
