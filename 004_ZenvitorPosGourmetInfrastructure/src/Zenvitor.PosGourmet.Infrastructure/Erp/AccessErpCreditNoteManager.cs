/*
 * Prepares and writes credit-note drafts for an issued sales document in an ERP database reached
 * over ODBC. ReadPreparation loads and checks the source document, picks a compatible credit-note
 * type, and works out how much of each top-level line is still available after earlier
 * non-cancelled credit notes. CreateDraftCore re-reads that preparation and validates the
 * requested quantities. Inside one transaction it then copies the source header and each selected
 * line, with its child lines, into new rows, scaling amounts by the credited fraction. Copies are
 * made by reading each row with SELECT * and reinserting every non-auto-increment column, so
 * unreset columns carry over unchanged.
 */
using System.Data;
using System.Data.Odbc;
namespace Zenvitor.PosGourmet.Infrastructure;
/// <summary>
/// The configuration supplies the connection settings, the license check and the fallback
/// credit-note type ids.
/// </summary>
public sealed class AccessErpCreditNoteManager{private readonly ZenvitorErpConfiguration _configuration;public AccessErpCreditNoteManager(ZenvitorErpConfiguration configuration){_configuration=configuration;}
/// <summary>
/// Opens its own connection, returns the preparation without any permission check and disposes the
/// connection on return.
/// </summary>
public ErpCreditNotePreparation ReadPreparation(int documentId){using var c=Open(false);return ReadPreparation(c,documentId);}                  
/// <summary>
/// Checks permission with the profile and level carried by the session, outside any transaction.
/// CreateDraftCore instead re-reads both from the user row.
/// </summary>
public ErpCreditNotePreparation ReadPreparation(int documentId,ErpUserSession user){using var c=Open(false);var p=ReadPreparation(c,documentId);RequireCreditNotePermission(c,null,documentId,p.CreditNoteTypeId,user.ProfileId,user.Level);return p;}
public ErpCreditNoteDraftResult CreateDraft(ErpCreditNoteRequest request)=>CreateDraftCore(request,false);
/// <summary>
/// Runs every insert and update, then rolls back, so the id in the returned result refers to a row
/// the rollback removes.
/// </summary>
public ErpCreditNoteDraftResult ValidateDraftAndRollback(ErpCreditNoteRequest request)=>CreateDraftCore(request,true);
/// <summary>
/// The order of steps matters: input checks, a fresh preparation read, quantity checks, and only
/// then the transaction with its inserts. Any exception rolls the transaction back and is rethrown.
/// </summary>
private ErpCreditNoteDraftResult CreateDraftCore(ErpCreditNoteRequest request,bool rollback)
{
    // Rejected before any database access; the user id is later re-validated against the user
    // table inside the transaction.
    if(request.UserId<=0)throw new InvalidOperationException("O operador responsável pela Nota de Crédito não está identificado. Termine a sessão e entre no POS com um utilizador activo do Zenvitor ERP autorizado para POS; o operador é obtido no login e não na configuração do armazém.");
    if(string.IsNullOrWhiteSpace(request.Reason))throw new InvalidOperationException("Indique o motivo da Nota de Crédito.");
    new AccessErpLicenseValidator(_configuration).RequireValidForDocumentClosing();
    using var connection=Open(false);
    // Re-read on this connection so that availability reflects credit notes written since the
    // caller last loaded the preparation.
    var doc=ReadPreparation(connection,request.DocumentId);
    // Entries with zero or negative quantity are dropped and duplicate source lines are merged.
    // For example, entries (7, 1) and (7, 2) become {7: 3}.
    var selected=request.Lines.Where(x=>x.Quantity>0).GroupBy(x=>x.SourceLineId).ToDictionary(x=>x.Key,x=>x.Sum(y=>y.Quantity));
    if(selected.Count==0)throw new InvalidOperationException("Seleccione pelo menos uma linha para creditar.");
    // Allows a tolerance of 0.0001. With 2.000 available, a request of 2.00005 passes and 2.001
    // fails. A source line id missing from the preparation also fails.
    foreach(var pair in selected){var line=doc.Lines.FirstOrDefault(x=>x.SourceLineId==pair.Key)??throw new InvalidOperationException("Uma das linhas seleccionadas já não pertence ao documento original.");if(pair.Value>line.AvailableQuantity+.0001m)throw new InvalidOperationException($"A quantidade de «{line.Description}» excede o saldo disponível ({line.AvailableQuantity:N3}).");}
    // A refund method is needed only when the source type requires settlement, and the id must
    // match one of the loaded methods.
    var refundName=string.Empty;if(doc.RequiresRefundMethod){refundName=doc.RefundMethods.FirstOrDefault(x=>x.Id==request.RefundMethodId)?.Name??throw new InvalidOperationException("Indique a forma de devolução da Factura/Recibo.");}
    using var tx=connection.BeginTransaction();
    try{
        using var u=Command("SELECT PERFIL,NIVEL_ID,LOGIN_TIPO,UtilizaPOS FROM UTILIZADOR WHERE ID=?",connection,tx,request.UserId);using var ur=u.ExecuteReader();
        // Fails if the user row is missing, LOGIN_TIPO is non-zero or the POS flag is off.
        if(!ur.Read()||Integer(ur,"LOGIN_TIPO")!=0||!Bool(ur,"UtilizaPOS"))throw new InvalidOperationException("O operador deixou de estar autorizado para utilizar o POS.");
        // The reader is closed before other commands run on the same connection.
        var profile=Integer(ur,"PERFIL");var level=Integer(ur,"NIVEL_ID");ur.Close();
        RequireCreditNotePermission(connection,tx,request.DocumentId,doc.CreditNoteTypeId,profile,level);
        var sourceRow=ReadRow(connection,tx,"FACTURAS",request.DocumentId);
        var type=ReadDocumentType(connection,tx,doc.CreditNoteTypeId);
        // The credit-note type is re-read inside the transaction, and its settlement flag must
        // still match the one the preparation resolved.
        if(type.RequiresSettlement!=doc.RequiresSettlement)throw new InvalidOperationException("O regime de liquidação da Nota de Crédito deixou de corresponder ao documento de origem.");
        // One timestamp is used for the header, the lines and the history entry. The user's open
        // cash register is preferred; the source document's register is used otherwise.
        var now=DateTime.Now;var cashId=FindOpenCashRegister(connection,tx,request.UserId);if(cashId<=0)cashId=Int(sourceRow.Values,"CAIXA_ID");
        // A separate case-insensitive copy, so ResetHeader changes only the new header and not the
        // template.
        var values=sourceRow.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        ResetHeader(values,doc,request,refundName,type,cashId,now);
        Insert(connection,tx,"FACTURAS",sourceRow.Columns,values);
        // The new id must be read right after the header insert, before any other insert on this
        // connection changes it.
        int credId=Identity(connection,tx);decimal gross=0,net=0,vat=0,ipc=0,discounts=0;int lines=0;
        foreach(var pair in selected){
            var lineRow=ReadRow(connection,tx,"FACTURAS_ITENS",pair.Key);
            // Quantity in base units, where a QuantCaixa of 0 counts as 1. QUANT 2 with QuantCaixa
            // 6 gives 12.
            decimal factor=Math.Abs(Decimal(lineRow.Values,"QUANT")*NonZero(Decimal(lineRow.Values,"QuantCaixa")));
            if(factor<=0)throw new InvalidOperationException("A linha original possui quantidade inválida.");
            // The fraction being credited. Crediting 3 of 12 gives 0.25, which then scales every
            // amount column of the copied line.
            decimal ratio=pair.Value/factor;
            // Passing parent id 0 marks the copy as a top-level line.
            var newLine=PrepareLine(lineRow.Values,credId,doc.CreditNoteTypeId,type,cashId,now,pair.Value,ratio,pair.Key,0);
            Insert(connection,tx,"FACTURAS_ITENS",lineRow.Columns,newLine);
            // newId is captured before the child inserts so that each child copy points to the new
            // parent line.
            int newId=Identity(connection,tx);Accumulate(newLine,ref gross,ref net,ref vat,ref ipc,ref discounts);lines++;
            foreach(var childId in ReadChildLineIds(connection,tx,request.DocumentId,pair.Key)){
                var childRow=ReadRow(connection,tx,"FACTURAS_ITENS",childId);
                // Children are never selected themselves; they follow their parent's ratio. A
                // child with QUANT 2, QuantCaixa 0 and ratio 0.25 gives 0.5.
                decimal childQty=Decimal(childRow.Values,"QUANT")*NonZero(Decimal(childRow.Values,"QuantCaixa"))*ratio;
                var newChild=PrepareLine(childRow.Values,credId,doc.CreditNoteTypeId,type,cashId,now,childQty,ratio,childId,newId);
                Insert(connection,tx,"FACTURAS_ITENS",childRow.Columns,newChild);Accumulate(newChild,ref gross,ref net,ref vat,ref ipc,ref discounts);lines++;
            }
        }
        // Totals are written last, because ResetHeader zeroed every TOTAL column of the inserted
        // header. The exchange rate comes from the source document.
        UpdateDraftTotals(connection,tx,credId,gross,net,vat,ipc,discounts,lines,Decimal(sourceRow.Values,"CAMBIO"));
        InsertHistory(connection,tx,credId,request,doc,refundName,gross,now);
        // The result is built before the commit or rollback.
        var result=new ErpCreditNoteDraftResult(credId,$"RASCUNHO NC #{credId}",gross,doc.CreditNoteType,refundName,true);
        if(rollback)tx.Rollback();else tx.Commit();
        return result;
    }catch{try{tx.Rollback();}catch{}throw;}
}
/// <summary>
/// Throws on any condition that forbids crediting the document: missing, cancelled, not locked, not
/// a sales document, or a type that RequiresCreditNoteForCorrection rejects.
/// </summary>
private ErpCreditNotePreparation ReadPreparation(OdbcConnection connection,int documentId)
{
    using var q=Command("SELECT F.ID,F.Numero,F.NrDocumento,F.SUB_UNIDADE_ID,F.[DATA],F.C_Nome,F.TOTAL,F.Anulada,F.bloqueada,F.Tipo_ID,\n FT.TIPO,FT.DESCRICAO,FT.SAFTInvoiceType,FT.SAFTSourceDocuments,FT.LiquidacaoObrigatoria,FT.idTipoDocNC\n FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID WHERE F.ID=?",connection,null,documentId);
    using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("O documento original já não existe no Zenvitor ERP.");
    if(Bool(r,"Anulada"))throw new InvalidOperationException("Não é possível emitir uma Nota de Crédito para um documento anulado.");
    if(!Bool(r,"bloqueada"))throw new InvalidOperationException("O documento ainda não foi emitido fiscalmente.");
    var source=Text(r,"SAFTSourceDocuments");var sourceType=Text(r,"SAFTInvoiceType");
    // Only SalesInvoices or FE source documents pass, compared case-insensitively.
    if(!source.Equals("SalesInvoices",StringComparison.OrdinalIgnoreCase)&&!source.Equals("FE",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A emissão de NC neste painel está disponível apenas para documentos de venda.");
    if(!ErpFinancialRules.RequiresCreditNoteForCorrection(sourceType))throw new InvalidOperationException("Este documento não deve ser regularizado por Nota de Crédito.");
    bool settlement=Bool(r,"LiquidacaoObrigatoria");int configuredTypeId=Integer(r,"idTipoDocNC");var date=Date(r,"DATA");
    // The number falls back from the formatted fiscal number to NrDocumento, then to "#id" when
    // empty or "0". Document 42 with neither becomes "#42".
    var number=ErpFiscalDocumentNumber.Format(source,sourceType,Text(r,"TIPO"),Integer(r,"SUB_UNIDADE_ID"),date,Text(r,"Numero"));if(string.IsNullOrWhiteSpace(number))number=Text(r,"NrDocumento");if(string.IsNullOrWhiteSpace(number)||number=="0")number=$"#{documentId}";
    // The reader is closed before the type, credit and line queries reuse this connection.
    var customer=Text(r,"C_Nome");var total=Decimal(r,"TOTAL");r.Close();
    var creditTypeId=ResolveCreditNoteType(connection,configuredTypeId,settlement);var creditType=ReadDocumentType(connection,null,creditTypeId);
    var credited=ReadCreditedQuantities(connection,documentId);
    var lines=ReadSourceLines(connection,documentId,credited);
    // All returns true on an empty list, so a document with no eligible lines also ends up here.
    if(lines.All(x=>x.AvailableQuantity<=0))throw new InvalidOperationException("Todas as linhas deste documento já foram creditadas.");
    // The refund requirement and the settlement requirement both come from the same flag.
    bool refund=settlement;
    var methods=refund?ReadRefundMethods(connection):new List<ErpRefundMethod>();
    return new(documentId,number,date,customer,total,creditTypeId,creditType.Abbreviation+" — "+creditType.Description,refund,settlement,lines,methods);
}
/// <summary>
/// Candidates are the source type's configured credit-note id, then the configuration's id for the
/// settlement case. Zeros are skipped, duplicates removed, and the first one whose settlement flag
/// matches wins.
/// </summary>
private int ResolveCreditNoteType(OdbcConnection connection,int configuredTypeId,bool requiresSettlement)
{
    int preferred=requiresSettlement?_configuration.CashRefundDocumentTypeId:_configuration.CreditNoteDocumentTypeId;
    foreach(int id in new[]{configuredTypeId,preferred}.Where(id=>id!=0).Distinct())
    {
        // A read failure for the source-configured id is ignored so that the preferred id still
        // gets tried. A failure for the preferred id propagates.
        try{if(ReadDocumentType(connection,null,id).RequiresSettlement==requiresSettlement)return id;}catch(InvalidOperationException) when (id!=preferred){}
    }
    string expected=requiresSettlement?"de liquidação obrigatória":"sem liquidação obrigatória";
    throw new InvalidOperationException("Não está configurada uma Nota de Crédito "+expected+" compatível com o documento de origem.");
}
/// <summary>
/// Sums, per source line, the base-unit quantities on non-cancelled NC documents pointing to this
/// document, ignoring removed lines. Drafts created here are stored as non-cancelled NC documents,
/// so they count as well.
/// </summary>
private static Dictionary<int,decimal> ReadCreditedQuantities(OdbcConnection connection,int documentId)
{
    // A null QUANT counts as 0, and a null or zero QuantCaixa counts as 1, matching the factor
    // used in CreateDraftCore.
    using var q=Command("SELECT CI.DocOrigem_ITEM,Sum(IIf(IsNull(CI.QUANT),0,CI.QUANT)*IIf(IsNull(CI.QuantCaixa) OR CI.QuantCaixa=0,1,CI.QuantCaixa)) AS Qtd\n FROM (FACTURAS AS C INNER JOIN FACTURAS_TIPO AS CT ON C.Tipo_ID=CT.ID)\n INNER JOIN FACTURAS_ITENS AS CI ON C.ID=CI.FACTURA_ID\n WHERE C.DocOrigem=? AND (C.Anulada=0 OR C.Anulada Is Null) AND CT.SAFTInvoiceType='NC'\n AND CI.DocOrigem_ITEM<>0 AND (CI.LinhaRemovida=0 OR CI.LinhaRemovida Is Null)\n GROUP BY CI.DocOrigem_ITEM",connection,null,documentId);
    using var r=q.ExecuteReader();var result=new Dictionary<int,decimal>();
    while(r.Read())result[Integer(r,"DocOrigem_ITEM")]=Math.Abs(Decimal(r,"Qtd"));return result;
}
/// <summary>
/// Reads only top-level, non-removed lines, in id order; child lines are credited only through
/// their parents.
/// </summary>
private static List<ErpCreditNoteLine> ReadSourceLines(OdbcConnection connection,int documentId,IReadOnlyDictionary<int,decimal> credited)
{
    using var q=Command("SELECT ID,P_CODIGO,DESCRICAO,QUANT,QuantCaixa,UN,\n IIf(IsNull(TOTAL_ITEM),0,TOTAL_ITEM)+IIf(IsNull(IVA_Valor),0,IVA_Valor)+IIf(IsNull(ValorIPC),0,ValorIPC) AS TotalLinha\n FROM FACTURAS_ITENS WHERE FACTURA_ID=? AND (ArtigoPaiID=0 OR ArtigoPaiID Is Null)\n AND (LinhaRemovida=0 OR LinhaRemovida Is Null) ORDER BY ID",connection,null,documentId);
    using var r=q.ExecuteReader();var list=new List<ErpCreditNoteLine>();
    while(r.Read()){
        int id=Integer(r,"ID");decimal original=Math.Abs(Decimal(r,"QUANT")*NonZero(Decimal(r,"QuantCaixa")));
        // The credited amount is capped at the original quantity. With an original of 12, credit 5
        // leaves 7 available, and credit 15 leaves 0.
        decimal used=credited.TryGetValue(id,out var previous)?Math.Min(previous,original):0;decimal available=Math.Max(0,original-used);
        // The value passed as unitPrice is the absolute line total (net plus VAT plus IPC) scaled
        // to the available quantity. A total of 60 with 7 of 12 available gives 35.
        decimal unitPrice=original==0?0:Math.Abs(Decimal(r,"TotalLinha"))*available/original;
        list.Add(new(id,Text(r,"P_CODIGO"),Text(r,"DESCRICAO"),original,used,available,Text(r,"UN"),unitPrice));
    }
    return list;
}
/// <summary>
/// Lists payment modes with a positive id, the Pagamentos flag set and a non-empty TIPO.
/// </summary>
private static List<ErpRefundMethod> ReadRefundMethods(OdbcConnection connection)
{
    using var q=new OdbcCommand("SELECT ID,TIPO FROM PAGAMENTOS_MODO WHERE ID>0 AND Pagamentos<>0 AND TIPO Is Not Null AND TIPO<>'' ORDER BY ID",connection);q.CommandTimeout=30;
    using var r=q.ExecuteReader();var list=new List<ErpRefundMethod>();while(r.Read())list.Add(new(Integer(r,"ID"),Text(r,"TIPO")));return list;
}
/// <summary>
/// The cross join yields no row if either the source document or the credit type is missing. After
/// the level check, the profile needs both a return permission on the source type and an add
/// permission on the credit type.
/// </summary>
private static void RequireCreditNotePermission(OdbcConnection connection,OdbcTransaction? transaction,int sourceDocumentId,int creditTypeId,int profileId,int level)
{
    using var q=Command("SELECT S.TIPO AS Origem,C.TIPO AS Destino,C.NivelAutorizacao\n FROM (FACTURAS AS F INNER JOIN FACTURAS_TIPO AS S ON F.TIPO_ID=S.ID), FACTURAS_TIPO AS C\n WHERE F.ID=? AND C.ID=?",connection,transaction,sourceDocumentId,creditTypeId);
    using var r=q.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Não foi possível validar os tipos da devolução.");
    string origin=Text(r,"Origem");string destination=Text(r,"Destino");int required=Integer(r,"NivelAutorizacao");r.Close();
    // A required level of 3 rejects a user at level 2.
    if(required>level)throw new InvalidOperationException($"A Nota de Crédito {destination} exige nível {required}.");
    // Matched by key prefix. A null Permite counts as allowed.
    using var perm=Command("SELECT Count(*) FROM Navegador_Permissoes\n WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)",connection,transaction,profileId,"DocTipo;"+origin+";devolucao;%");
    if(Convert.ToInt32(perm.ExecuteScalar()??0)==0)throw new InvalidOperationException("O perfil não tem a permissão devolucao no documento "+origin+".");
    using var add=Command("SELECT Count(*) FROM Navegador_Permissoes\n WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)",connection,transaction,profileId,"DocTipo;"+destination+";add;%");
    if(Convert.ToInt32(add.ExecuteScalar()??0)==0)throw new InvalidOperationException("O perfil não permite criar a Nota de Crédito "+destination+".");
}
/// <summary>
/// Also rejects types that are not classified NC, which is why ResolveCreditNoteType can catch and
/// skip a bad candidate.
/// </summary>
private static DocumentType ReadDocumentType(OdbcConnection connection,OdbcTransaction? transaction,int id)
{
    using var command=Command("SELECT ID,TIPO,DESCRICAO,FINANCEIRO_TIPO_ID,MOVIMENTO_ID,ActualizaPCM,ActualizaPCU,\n SAFTInvoiceType,SAFTSourceDocuments,LiquidacaoObrigatoria FROM FACTURAS_TIPO WHERE ID=?",connection,transaction,id);
    using var reader=command.ExecuteReader();if(!reader.Read())throw new InvalidOperationException($"O tipo de Nota de Crédito configurado ({id}) não existe.");
    if(!Text(reader,"SAFTInvoiceType").Equals("NC",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("O documento configurado para devoluções não está classificado como Nota de Crédito.");
    return new(id,Text(reader,"TIPO"),Text(reader,"DESCRICAO"),Integer(reader,"FINANCEIRO_TIPO_ID"),Integer(reader,"MOVIMENTO_ID"),Bool(reader,"ActualizaPCM"),Bool(reader,"ActualizaPCU"),Bool(reader,"LiquidacaoObrigatoria"));
}
/// <summary>
/// Set only touches columns already present, so a missing column is skipped silently.
/// </summary>
private static void ResetHeader(IDictionary<string,object?> header,ErpCreditNotePreparation original,ErpCreditNoteRequest request,string refundName,DocumentType type,int cashId,DateTime now)
{
    // Every TOTAL-prefixed column is zeroed; UpdateDraftTotals fills in the real totals
    // afterwards.
    foreach(string key in header.Keys.Where(x=>x.StartsWith("TOTAL",StringComparison.OrdinalIgnoreCase)).ToList())header[key]=0m;
    // Zero numbers, an empty hash and cleared print dates leave the draft without fiscal
    // numbering.
    Set(header,"Numero",0);Set(header,"TIPO_ID",type.Id);Set(header,"DATA",now.Date);Set(header,"HORA",now);Set(header,"DATA_CRIACAO",now);Set(header,"DATA_GRAVACAO",DBNull.Value);Set(header,"DATA_PRIMEIRA_IMPRESSAO",DBNull.Value);
    Set(header,"NrDocumento",0);Set(header,"NUMERADOR_ID",0);Set(header,"HASH",string.Empty);Set(header,"VALEXT",string.Empty);
    Set(header,"UTILIZADOR_ID",request.UserId);Set(header,"CAIXA_ID",cashId);Set(header,"DocOrigem",original.DocumentId);
    // An unlocked header marks a draft. NrLinhas counts the request entries here and is
    // overwritten by UpdateDraftTotals with the rows actually inserted.
    Set(header,"Anulada",false);Set(header,"bloqueada",false);Set(header,"Fechado",false);Set(header,"Lancada",false);Set(header,"NrIMPRESSOES",0);Set(header,"NrLinhas",request.Lines.Count);
    Set(header,"TOTAL_PAGO",0m);Set(header,"TOTAL_PAGOalt",0m);Set(header,"TipoFinanceiro",type.FinancialType);
    Set(header,"MovimentoStk",type.StockMovement);Set(header,"ActualizaPCM",type.UpdatesAverageCost);Set(header,"ActualizaPCU",type.UpdatesLastCost);
    Set(header,"EstadoActual","PENDENTE EMISSÃO NC");
    string remarks="NC referente a "+original.DocumentNumber+". Motivo: "+request.Reason.Trim();if(!string.IsNullOrWhiteSpace(refundName))remarks+=". Forma de devolução: "+refundName;Set(header,"OBS",remarks);
}
/// <summary>
/// Copies a source line and re-links it to the new document. QuantCaixa is set to 1 so that QUANT
/// holds base units, and DocOrigem_ITEM records the source line that ReadCreditedQuantities groups
/// on.
/// </summary>
private static Dictionary<string,object?> PrepareLine(IReadOnlyDictionary<string,object?> source,int documentId,int typeId,
    DocumentType type,int cashId,DateTime now,decimal quantity,decimal ratio,int sourceLineId,int parentId)
{
    var values=source.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
    Set(values,"FACTURA_ID",documentId);Set(values,"docNumero",0);Set(values,"docTipoID",typeId);Set(values,"docSerie",string.Empty);
    // The stored quantity is always positive, whatever the sign of the source.
    Set(values,"QUANT",Math.Abs(quantity));Set(values,"QuantCaixa",1m);Set(values,"QuantidadeOriginal",0m);
    Set(values,"ArtigoPaiID",parentId);Set(values,"DocOrigem_ITEM",sourceLineId);Set(values,"CaixaID",cashId);Set(values,"DataMov",now.Date);
    Set(values,"DataInsercao",now);Set(values,"DataUltimaModificacao",now);Set(values,"FINANCEIRO_TIPO_ID",type.FinancialType);
    Set(values,"TipoMovStk",type.StockMovement);Set(values,"LANCADO",false);Set(values,"StockActualizado",false);
    Set(values,"DocAnulado",false);Set(values,"LinhaRemovida",false);Set(values,"ImprimirEmConsulta",false);Set(values,"ImprimirEmComanda",false);
    Set(values,"linhaGUID",Guid.NewGuid().ToString("N").ToUpperInvariant());
    // Each amount column present keeps the source sign and is scaled by ratio. A TOTAL_ITEM of 100
    // with ratio 0.25 becomes 25.
    foreach(var name in new[]{"TOTAL_ITEM","TOTAL_ITEM_DESCONTO","TOTAL_PAGO_ITEM","IVA_Valor","ValorIPC","ServicosRetencaoValor","ArtigoEncargosTotal","EncargosFOB"})
    {var key=FindKey(values,name);if(key!=null)values[key]=Decimal(source,name)*ratio;}
    return values;
}
/// <summary>
/// Gross is net plus VAT plus IPC; discounts are summed separately and are not part of gross.
/// </summary>
private static void Accumulate(IReadOnlyDictionary<string,object?> line,ref decimal gross,ref decimal net,ref decimal vat,ref decimal ipc,ref decimal discounts)
{
    decimal n=Decimal(line,"TOTAL_ITEM");decimal v=Decimal(line,"IVA_Valor");decimal i=Decimal(line,"ValorIPC");
    gross+=n+v+i;net+=n;vat+=v;ipc+=i;discounts+=Decimal(line,"TOTAL_ITEM_DESCONTO");
}
private static void UpdateDraftTotals(OdbcConnection connection,OdbcTransaction transaction,int documentId,decimal gross,decimal net,decimal vat,decimal ipc,decimal discounts,int lines,decimal exchange)
{
    // A zero rate counts as 1, so a gross of 50 also gives a TOTALalt of 50.
    if(exchange==0)exchange=1;
    using var command=Command("UPDATE FACTURAS SET TOTAL=?,TOTALalt=?,TOTALInterno=?,total_IVA=?,TOTALIPC=?,\n TOTAL_DESCONTOSArtigos=?,NrLinhas=?,UltimaUtilizacao=? WHERE ID=?",connection,transaction,gross,gross*exchange,net,vat,ipc,discounts,lines,DateTime.Now,documentId);
    // Exactly one row must be updated, or the whole draft rolls back.
    if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Não foi possível actualizar o total do rascunho da NC.");
}
/// <summary>
/// The history entry records the draft id, the source number, the total formatted in the current
/// culture, and the trimmed reason. The workstation falls back to the machine name when it is
/// blank.
/// </summary>
private static void InsertHistory(OdbcConnection connection,OdbcTransaction transaction,int documentId,ErpCreditNoteRequest request,ErpCreditNotePreparation source,string refundName,decimal total,DateTime now)
{
    string detail=$"Origem: {source.DocumentNumber}; Total: {total:N2}; Motivo: {request.Reason.Trim()}";if(!string.IsNullOrWhiteSpace(refundName))detail+="; Devolução: "+refundName;
    using var command=Command("INSERT INTO Historico ([data],hora,pc,utilizador_id,newid,modulo,form) VALUES (?,?,?,?,?,?,?)",connection,transaction,now.Date,now,string.IsNullOrWhiteSpace(request.Workstation)?Environment.MachineName:request.Workstation,request.UserId,documentId,detail,"NC preparada POS Gourmet");command.ExecuteNonQuery();
}
/// <summary>
/// Returns the ids of the lines whose parent is the given source line, in id order.
/// </summary>
private static IReadOnlyList<int> ReadChildLineIds(OdbcConnection connection,OdbcTransaction transaction,int documentId,int parentId)
{
    using var command=Command("SELECT ID FROM FACTURAS_ITENS WHERE FACTURA_ID=? AND ArtigoPaiID=? ORDER BY ID",connection,transaction,documentId,parentId);
    using var reader=command.ExecuteReader();var values=new List<int>();while(reader.Read())values.Add(Integer(reader,"ID"));return values;
}
/// <summary>
/// Takes the newest open, unclosed register for the user, or returns 0 when there is none.
/// </summary>
private static int FindOpenCashRegister(OdbcConnection connection,OdbcTransaction transaction,int userId)
{
    using var command=Command("SELECT TOP 1 ID FROM Sub_Unidades_Caixas WHERE UTILIZADOR_ID=? AND ABERTO<>0\n AND (FECHADO=0 OR FECHADO Is Null) ORDER BY ID DESC",connection,transaction,userId);
    var value=command.ExecuteScalar();return value==null||value is DBNull?0:Convert.ToInt32(value);
}
/// <summary>
/// Captures the column list and values of one row as an insert template. Auto-increment columns are
/// left out so the database assigns the new id.
/// </summary>
private static RowTemplate ReadRow(OdbcConnection connection,OdbcTransaction transaction,string table,int id)
{
    using var command=Command($"SELECT * FROM [{table}] WHERE ID=?",connection,transaction,id);using var reader=command.ExecuteReader();
    if(!reader.Read())throw new InvalidOperationException($"O registo {id} da tabela {table} já não existe.");
    var schema=reader.GetSchemaTable()??throw new InvalidOperationException($"Não foi possível ler a estrutura de {table}.");
    var columns=new List<ColumnSpec>();var values=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);
    foreach(DataRow column in schema.Rows){
        string name=Convert.ToString(column["ColumnName"])!;
        // Skipping the key here keeps it out of both the column list and the value map.
        if(column["IsAutoIncrement"] is bool auto&&auto)continue;
        var type=(Type)column["DataType"]!;int size=column["ColumnSize"] is int value?value:0;
        columns.Add(new(name,type,size));values[name]=reader[name] is DBNull?DBNull.Value:reader[name];
    }
    return new(columns,values);
}
/// <summary>
/// ODBC parameters are positional, so they are added in column order to match the "?" markers.
/// Columns without a value get DBNull, and string parameters take the schema size.
/// </summary>
private static void Insert(OdbcConnection connection,OdbcTransaction transaction,string table,IReadOnlyList<ColumnSpec> columns,IReadOnlyDictionary<string,object?> values)
{
    string names=string.Join(",",columns.Select(x=>"["+x.Name+"]"));string marks=string.Join(",",columns.Select(_=>"?"));
    using var command=new OdbcCommand($"INSERT INTO [{table}] ({names}) VALUES ({marks})",connection,transaction){CommandTimeout=60};
    foreach(var column in columns){var param=command.Parameters.Add($"p{command.Parameters.Count}",OdbcTypeFor(column.Type));if(column.Type==typeof(string)&&column.Size>0)param.Size=column.Size;param.Value=values.TryGetValue(column.Name,out var value)?value??DBNull.Value:DBNull.Value;}
    if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Não foi possível inserir o registo em "+table+".");
}
/// <summary>
/// Returns the last identity generated on this connection, so it must follow the relevant insert
/// directly.
/// </summary>
private static int Identity(OdbcConnection connection,OdbcTransaction transaction){using var command=new OdbcCommand("SELECT @@IDENTITY",connection,transaction);return Convert.ToInt32(command.ExecuteScalar());}
/// <summary>
/// Every call here passes false for readOnly.
/// </summary>
private OdbcConnection Open(bool readOnly)=>AccessOdbcConnectionFactory.Open(_configuration,readOnly);
/// <summary>
/// Parameter names p0, p1 and so on are only labels; binding follows the order of the values, with
/// null sent as DBNull.
/// </summary>
private static OdbcCommand Command(string sql,OdbcConnection connection,OdbcTransaction? transaction,params object[] values)
{
    var command=new OdbcCommand(sql,connection,transaction){CommandTimeout=60};foreach(var value in values)command.Parameters.AddWithValue($"p{command.Parameters.Count}",value??DBNull.Value);return command;
}
private static string? FindKey(IEnumerable<KeyValuePair<string,object?>> values,string name)=>values.Select(x=>x.Key).FirstOrDefault(x=>x.Equals(name,StringComparison.OrdinalIgnoreCase));
/// <summary>
/// Updates an existing key only and never adds one, so the insert column list stays fixed. A null
/// value is stored as DBNull.
/// </summary>
private static void Set(IDictionary<string,object?> values,string name,object? value)
{var key=values.Keys.FirstOrDefault(x=>x.Equals(name,StringComparison.OrdinalIgnoreCase));if(key!=null)values[key]=value??DBNull.Value;}
/// <summary>
/// A missing column, null or DBNull reads as 0.
/// </summary>
private static decimal Decimal(IReadOnlyDictionary<string,object?> values,string name)
{var key=values.Keys.FirstOrDefault(x=>x.Equals(name,StringComparison.OrdinalIgnoreCase));return key!=null&&values[key] is not null and not DBNull?Convert.ToDecimal(values[key]):0;}
/// <summary>
/// Convert.ToInt32 rounds a decimal to the nearest integer, with ties going to even, so 2.5 becomes
/// 2.
/// </summary>
private static int Int(IReadOnlyDictionary<string,object?> values,string name)=>Convert.ToInt32(Decimal(values,name));
private static decimal NonZero(decimal value)=>value==0?1:value;
/// <summary>
/// DBNull becomes an empty string, and other values are trimmed.
/// </summary>
private static string Text(OdbcDataReader reader,string name)=>Convert.ToString(reader[name] is DBNull?null:reader[name])?.Trim()??string.Empty;
private static int Integer(OdbcDataReader reader,string name)=>Convert.ToInt32(reader[name] is DBNull?0:reader[name]);
private static decimal Decimal(OdbcDataReader reader,string name)=>Convert.ToDecimal(reader[name] is DBNull?0:reader[name]);
/// <summary>
/// DBNull becomes DateTime.MinValue.
/// </summary>
private static DateTime Date(OdbcDataReader reader,string name)=>Convert.ToDateTime(reader[name] is DBNull?DateTime.MinValue:reader[name]);
/// <summary>
/// Native booleans are returned as they are; other non-null values are true when numerically
/// non-zero, so -1 counts as true.
/// </summary>
private static bool Bool(OdbcDataReader reader,string name)=>reader[name] is bool value?value:reader[name] is not DBNull&&Convert.ToDecimal(reader[name])!=0;
/// <summary>
/// Any type not listed, strings included, binds as VarChar.
/// </summary>
private static OdbcType OdbcTypeFor(Type type)
=>type==typeof(bool)?OdbcType.Bit:type==typeof(byte)?OdbcType.TinyInt:type==typeof(short)?OdbcType.SmallInt:type==typeof(int)?OdbcType.Int:
type==typeof(long)?OdbcType.BigInt:type==typeof(float)?OdbcType.Real:type==typeof(double)?OdbcType.Double:type==typeof(decimal)?OdbcType.Decimal:
type==typeof(DateTime)?OdbcType.DateTime:type==typeof(byte[])?OdbcType.VarBinary:OdbcType.VarChar;
private sealed record DocumentType(int Id,string Abbreviation,string Description,int FinancialType,int StockMovement,bool UpdatesAverageCost,bool UpdatesLastCost,bool RequiresSettlement);
private sealed record ColumnSpec(string Name,Type Type,int Size);
private sealed record RowTemplate(IReadOnlyList<ColumnSpec> Columns,IReadOnlyDictionary<string,object?> Values);
}
