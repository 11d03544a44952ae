/*
 * Reads, searches and saves customer rows of an Access database over ODBC, builds a customer's
 * running current-account statement, and validates tax identifiers by country. Validation applies
 * local checksum or format rules, then looks for an existing customer with that identifier, and
 * only then calls an online service for Portugal (VIES) or for Angola and any unlisted country
 * code. Every database method opens its own connection through AccessOdbcConnectionFactory: reads
 * pass true, and Save passes false and writes inside one transaction. Every customer row goes
 * through MapCustomer, so each SELECT must keep its column list. Tax identifiers are normalized
 * before comparison, found loosely with a LIKE pattern, then confirmed exactly in memory.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Gestão de clientes e validação fiscal incluída no POS.</summary>
public sealed class AccessErpCustomerManager
{
    /// <summary>
    /// One static client, with a 15-second timeout and a fixed User-Agent, is shared by every
    /// instance and every online lookup in this class.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    private readonly ZenvitorErpConfiguration _configuration;
    public AccessErpCustomerManager(ZenvitorErpConfiguration configuration)=> _configuration=configuration;

    /// <summary>
    /// Returns customers ordered by name, skipping rows whose ClienteAnulado is nonzero, whose
    /// TIPO_CLIENTE is 0, or whose name is blank. Math.Clamp forces the row count into 20..500, so
    /// a limit of 5 gives TOP 20 and 1000 gives TOP 500.
    /// </summary>
    public IReadOnlyList<ErpCustomer> Search(string search,int limit=200)
    {
        using OdbcConnection connection=OpenConnection();
        // The limit is interpolated rather than bound, and the clamp guarantees TOP receives a
        // plain integer. Pontos sums card movements; a customer with none gets NULL, which Decimal
        // turns into 0.
        string sql=$"SELECT TOP {Math.Clamp(limit,20,500)} C.ID,C.CODIGO,C.NOME,C.NIF,C.M_Telefone,C.M_Email,C.M_Morada,\n" +
                   " C.SaldoActual,C.LimiteCred,\n" +
                   " (SELECT Sum(M.Montante) FROM Clientes_Cartoes_Movimentos AS M WHERE M.Cliente_ID=C.ID) AS Pontos\n" +
                   " FROM CLIENTES AS C\n" +
                   " WHERE (C.ClienteAnulado=0 OR C.ClienteAnulado Is Null)\n" +
                   " AND (C.TIPO_CLIENTE<>0 OR C.TIPO_CLIENTE Is Null)\n" +
                   " AND Len(Trim(C.NOME & ''))>0";
        // The filter is appended only for a non-blank search, and its four placeholders must match
        // the four parameters bound below.
        if(!string.IsNullOrWhiteSpace(search))sql+=" AND (C.NOME LIKE ? OR C.CODIGO LIKE ? OR C.NIF LIKE ? OR C.M_Telefone LIKE ?)";
        sql+=" ORDER BY C.NOME";
        using var command=new OdbcCommand(sql,connection){CommandTimeout=30};
        // ODBC parameters are positional, so the same trimmed %term% is bound four times in the
        // order NOME, CODIGO, NIF, M_Telefone.
        if(!string.IsNullOrWhiteSpace(search))for(int i=0;i<4;i++)Add(command,OdbcType.VarChar,"%" + search.Trim() + "%",255);
        using OdbcDataReader reader=command.ExecuteReader();
        var rows=new List<ErpCustomer>();
        while(reader.Read())rows.Add(MapCustomer(reader));
        return rows;
    }

    /// <summary>
    /// Loads one customer by ID without the cancelled or type filters used by Search, and throws
    /// InvalidOperationException when no row exists.
    /// </summary>
    public ErpCustomer Read(int customerId)
    {
        using OdbcConnection connection=OpenConnection();
        using var command=new OdbcCommand("SELECT C.ID,C.CODIGO,C.NOME,C.NIF,C.M_Telefone,C.M_Email,C.M_Morada,C.SaldoActual,C.LimiteCred,\n" +
            " (SELECT Sum(M.Montante) FROM Clientes_Cartoes_Movimentos AS M WHERE M.Cliente_ID=C.ID) AS Pontos\n" +
            " FROM CLIENTES AS C WHERE C.ID=?",connection);
        Add(command,OdbcType.Int,customerId);
        using OdbcDataReader reader=command.ExecuteReader();
        if(!reader.Read())throw new InvalidOperationException("O cliente já não existe na base Zenvitor.");
        return MapCustomer(reader);
    }

    /// <summary>
    /// Returns null without querying when the normalized identifier is empty. Otherwise it returns
    /// the first row, in database order, whose stored NIF normalizes to the same value. For
    /// example, a stored "12.34" is caught by "%1%2%3%4%" and confirmed because it normalizes to
    /// "1234".
    /// </summary>
    public ErpCustomer? FindByTaxId(string taxId)
    {
        taxId=NormalizeTaxId(taxId);
        if(taxId.Length==0)return null;
        using OdbcConnection connection=OpenConnection();
        // A pesquisa técnica separa letras/dígitos e a confirmação destes sinais é feita em memória.
        using var command=new OdbcCommand("SELECT C.ID,C.CODIGO,C.NOME,C.NIF,C.M_Telefone,C.M_Email,C.M_Morada,C.SaldoActual,C.LimiteCred,\n" +
            " (SELECT Sum(M.Montante) FROM Clientes_Cartoes_Movimentos AS M WHERE M.Cliente_ID=C.ID) AS Pontos\n" +
            " FROM CLIENTES AS C\n" +
            " WHERE C.NIF=? OR C.NIF LIKE ?",connection);
        // The exact-match parameter covers stored values already normalized, and the LIKE pattern
        // covers values stored with separators.
        Add(command,OdbcType.VarChar,taxId,40);
        Add(command,OdbcType.VarChar,BuildTaxIdLikePattern(taxId),255);
        using OdbcDataReader reader=command.ExecuteReader();
        while(reader.Read()){if(TaxIdMatches(Text(reader,"NIF"),taxId))return MapCustomer(reader);}
        return null;
    }

    /// <summary>
    /// Trims every draft field and turns null fields into empty strings. The name must be 1 to 255
    /// characters. The permission check, duplicate check and writes run in one transaction, so an
    /// exception before Commit leaves nothing committed.
    /// </summary>
    public ErpCustomer Save(ErpCustomerDraft draft,ErpUserSession user)
    {
        // A verificação por transação, logo antes da escrita, evita TOCTOU com alterações pontuais de permissões.
        string name=draft.Name?.Trim()??string.Empty;string tax=draft.TaxId?.Trim()??string.Empty;
        string phone=draft.Phone?.Trim()??string.Empty;string email=draft.Email?.Trim()??string.Empty;string address=draft.Address?.Trim()??string.Empty;
        if(name.Length==0)throw new InvalidOperationException("O nome do cliente é obrigatório.");
        if(name.Length>255)throw new InvalidOperationException("O nome do cliente é demasiado extenso.");

        using OdbcConnection connection=AccessOdbcConnectionFactory.Open(_configuration,false);
        using OdbcTransaction transaction=connection.BeginTransaction();
        // An Id of zero or less means a new customer, and this choice selects both the permission
        // action and the insert path.
        bool isNew=draft.Id<=0;
        // Runs on the same connection and transaction before any customer row is read or written.
        AccessErpPosPermissionReader.RequireEntityAction(connection,transaction,user,isNew?"EntidadeNovo":"EntidadeAlterar",isNew?"add":"edit",isNew?"criar novos clientes":"alterar clientes");
        if(tax.Length>0)
        {
            // Excluding the draft's own ID lets an edited customer keep its identifier. Rows with
            // null or empty NIF are ignored.
            using var existing=new OdbcCommand("SELECT ID,NIF FROM CLIENTES WHERE ID<>? AND NIF Is Not Null AND NIF<>'' AND (NIF=? OR NIF LIKE ?)",connection,transaction);
            Add(existing,OdbcType.Int,draft.Id);
            // Comparison uses the normalized form, but the NIF written below keeps the trimmed
            // text as entered, separators included.
            var normalized=NormalizeTaxId(tax);
            Add(existing,OdbcType.VarChar,normalized,40);
            Add(existing,OdbcType.VarChar,BuildTaxIdLikePattern(normalized),255);
            // A LIKE hit alone does not block the save; a row blocks it only if its NIF normalizes
            // exactly to the draft's value.
            using var reader=existing.ExecuteReader();
            while(reader.Read())if(TaxIdMatches(Convert.ToString(reader["NIF"])??string.Empty,normalized))throw new InvalidOperationException("Já existe outro cliente com esta identificação fiscal.");
        }

        int id=draft.Id;
        if(isNew)
        {
            // The new ID is the highest existing ID plus one, and IIf/IsNull makes it 1 on an
            // empty table.
            using var max=new OdbcCommand("SELECT IIf(IsNull(Max(ID)),0,Max(ID))+1 FROM CLIENTES",connection,transaction);
            id=Convert.ToInt32(max.ExecuteScalar()??1);
            // Only the key is inserted, so new and existing customers share the single UPDATE that
            // fills every other column.
            using var insert=new OdbcCommand("INSERT INTO CLIENTES (ID) VALUES (?)",connection,transaction);
            Add(insert,OdbcType.Int,id);insert.ExecuteNonQuery();
        }
        else using(var exists=new OdbcCommand("SELECT Count(*) FROM CLIENTES WHERE ID=?",connection,transaction))
        {
            Add(exists,OdbcType.Int,id);
            // An edit whose row no longer exists fails here rather than silently updating zero
            // rows.
            if(Convert.ToInt32(exists.ExecuteScalar()??0)!=1)throw new InvalidOperationException("O cliente foi removido ou alterado por outro posto.");
        }

        using var command=new OdbcCommand("UPDATE CLIENTES SET CODIGO=?,NOME=?,NIF=?,M_Telefone=?,M_Email=?,M_Morada=?,\n" +
            " TIPO_CLIENTE=?,ClienteAnulado=? WHERE ID=?",connection,transaction);
        // CODIGO is always overwritten with the ID as invariant text; ID 57 stores "57", even on
        // edits.
        Add(command,OdbcType.VarChar,id.ToString(CultureInfo.InvariantCulture),50);
        Add(command,OdbcType.VarChar,name,255);
        Add(command,OdbcType.VarChar,tax,50);
        Add(command,OdbcType.VarChar,phone,100);
        Add(command,OdbcType.VarChar,email,255);
        Add(command,OdbcType.VarChar,address,255);
        // TIPO_CLIENTE -1 and ClienteAnulado false both satisfy Search's filters, so any saved
        // customer, even one previously cancelled, appears in searches again.
        Add(command,OdbcType.Int,-1);
        Add(command,OdbcType.Bit,false);
        Add(command,OdbcType.Int,id);
        // The row must be updated exactly once before the transaction is committed.
        if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Não foi possível guardar o cliente no Zenvitor ERP.");
        transaction.Commit();
        // Re-reading after commit, on a fresh connection, returns the stored values including
        // balance and points, which the draft does not carry.
        return Read(id);
    }

    /// <summary>
    /// Read runs first, so a missing customer throws before any statement query. Non-cancelled
    /// lines are ordered by invoice date, then line ID, and the LEFT JOIN keeps lines without an
    /// invoice, whose date stays null.
    /// </summary>
    public ErpCustomerStatement ReadCurrentAccount(int customerId)
    {
        ErpCustomer customer=Read(customerId);
        using OdbcConnection connection=OpenConnection();
        using var command=new OdbcCommand("SELECT CC.ID,CC.FACTURA_ID,F.DATA,F.NrDocumento,CC.DESCRICAO,CC.DEB,CC.CRE\n" +
            " FROM CONTA_CORRENTE AS CC LEFT JOIN FACTURAS AS F ON CC.FACTURA_ID=F.ID\n" +
            " WHERE CC.CLIENTE_ID=? AND (CC.ANULADO=0 OR CC.ANULADO Is Null)\n" +
            " ORDER BY F.DATA,CC.ID",connection){CommandTimeout=30};
        Add(command,OdbcType.Int,customerId);
        using OdbcDataReader reader=command.ExecuteReader();
        var lines=new List<ErpCurrentAccountLine>();
        // The running balance starts at zero and comes only from these lines, not from the stored
        // SaldoActual.
        decimal balance=0m;
        while(reader.Read())
        {
            // The balance accumulates unrounded, and only each line's shown value is rounded: DEB
            // 100 then CRE 30.50 shows 100 and then 69.50.
            decimal debit=Decimal(reader,"DEB");decimal credit=Decimal(reader,"CRE");balance+=debit-credit;
            lines.Add(new ErpCurrentAccountLine(Integer(reader,"ID"),Date(reader,"DATA"),Text(reader,"NrDocumento"),Text(reader,"DESCRICAO"),debit,credit,Math.Round(balance,2),Integer(reader,"FACTURA_ID")));
        }
        return new ErpCustomerStatement(customer,DateTime.Now,lines);
    }

    /// <summary>
    /// With no country given, validation uses the Angolan rules and service.
    /// </summary>
    public Task<ErpTaxIdResult> ValidateTaxIdAsync(string taxId,CancellationToken cancellationToken=default)
        =>ValidateTaxIdAsync("AO",taxId,cancellationToken);

    /// <summary>
    /// Blank country codes become "AO" and others are trimmed and uppercased, so " pt " selects
    /// Portugal. An empty normalized identifier is rejected before any rule runs.
    /// </summary>
    public async Task<ErpTaxIdResult> ValidateTaxIdAsync(string countryCode,string taxId,CancellationToken cancellationToken=default)
    {
        taxId=NormalizeTaxId(taxId);
        countryCode=string.IsNullOrWhiteSpace(countryCode)?"AO":countryCode.Trim().ToUpperInvariant();
        if(taxId.Length==0)return Invalid(taxId,"Informe o número de identificação fiscal.");

        // Null means the country has no local rule. "OTHER" accepts any identifier of four or more
        // characters as format-only.
        ErpTaxIdResult? countryValidation=countryCode switch
        {
            "BR"=>ValidateBrazil(taxId),
            "CN"=>ValidateChina(taxId),
            "ZA"=>ValidateSouthAfrica(taxId),
            "LB"=>ValidateLebanon(taxId),
            "OTHER" when taxId.Length<4=>Invalid(taxId,"A identificação fiscal indicada é demasiado curta."),
            "OTHER"=>FormatOnly(taxId,"Outro país","Identificação indicada — confirmação fiscal manual necessária."),
            _=>null
        };
        // A local format failure ends validation, and no database or network call is made.
        if(countryValidation is not null&&!countryValidation.Valid)return countryValidation;

        if(countryCode=="PT")
        {
            // The "PT" prefix is optional and case-insensitive, so "PT123456789" is checked as
            // "123456789".
            string digits=taxId.StartsWith("PT",StringComparison.OrdinalIgnoreCase)?taxId[2..]:taxId;
            if(!Regex.IsMatch(digits,"^\\d{9}$")||!HasPortugueseNifChecksum(digits))
                return Invalid(taxId,"O NIF português não tem um formato ou dígito de controlo válido.");            
        }

        // An existing customer with this identifier wins over every online service and returns
        // that customer's stored details as valid.
        ErpCustomer? local=FindByTaxId(taxId);
        if(local!=null)
            return new ErpTaxIdResult(true,local.Name,local.TaxId,local.Phone,local.Email,local.Address,"","","","Cliente Zenvitor","Identificação fiscal localizada na lista de clientes.");
        // Countries with only local rules stop here with the format-only result built above.
        if(countryValidation!=null)return countryValidation;
        if(countryCode=="PT")return await ValidatePortugalAsync(taxId,cancellationToken);
        // Reached by "AO" and by any country code without its own branch, all of which use the
        // Angolan length rule and lookup.
        if(taxId.Length<10)return Invalid(taxId,"O NIF angolano deve ter pelo menos 10 caracteres.");

        try
        {
            // The registry value URL_NIF, when set, replaces the built-in base, and the escaped
            // identifier is appended to it.
            string requestUrl=ServiceUrl("URL_NIF","https://company-lookup.example/api/get-empresa/") + Uri.EscapeDataString(taxId);
            using HttpResponseMessage response=await Client.GetAsync(requestUrl,cancellationToken);
            // A non-success status becomes an invalid result carrying the numeric code, not an
            // exception.
            if(!response.IsSuccessStatusCode)
                return new ErpTaxIdResult(false,"",taxId,"","","","","","","",$"O serviço Zenvitor respondeu com o estado {(int)response.StatusCode}.");
            Stream stream=await response.Content.ReadAsStreamAsync(cancellationToken);
            using var _=stream;
            using JsonDocument document=await JsonDocument.ParseAsync(stream,default,cancellationToken);
            JsonElement json=document.RootElement;
            // A missing "nome" means no data. A non-empty "nif" from the response replaces the
            // typed identifier in the result.
            string name=JsonText(json,"nome"),rate=JsonText(json,"nif");
            if(string.IsNullOrWhiteSpace(name))return new ErpTaxIdResult(false,"",taxId,"","","","","","","","O endpoint Zenvitor não devolveu dados para este NIF.");
            return new ErpTaxIdResult(true,name,string.IsNullOrWhiteSpace(rate)?taxId:rate,JsonText(json,"telefone"),JsonText(json,"email"),JsonText(json,"morada"),JsonText(json,"localidade"),JsonText(json,"provincia"),JsonText(json,"pais"),JsonText(json,"estadoContribuinte"),"NIF validado pelo endpoint Zenvitor.");
        }
        catch(OperationCanceledException){throw;}
        catch(Exception ex)
        {
            // Network errors and malformed JSON become an invalid result with the exception
            // message. The client timeout raises TaskCanceledException, an
            // OperationCanceledException, so it is rethrown by the clause above.
            return new ErpTaxIdResult(false,"",taxId,"","","","","","","","Não foi possível consultar o endpoint Zenvitor: " + ex.Message);
        }
    }

    /// <summary>
    /// Posts the nine digits to the VIES REST service and treats the number as valid only when the
    /// response's "valid" is JSON true. A valid result carries the "PT"-prefixed number, the
    /// returned name and address, and Portugal as country.
    /// </summary>
    private async Task<ErpTaxIdResult> ValidatePortugalAsync(string taxId,CancellationToken cancellationToken)
    {
        string number=taxId.StartsWith("PT",StringComparison.OrdinalIgnoreCase)?taxId[2..]:taxId;
        if(!Regex.IsMatch(number,"^\\d{9}$")||!HasPortugueseNifChecksum(number))
            return Invalid(taxId,"O NIF português não tem um formato ou dígito de controlo válido.");

        var request=new { countryCode="PT",vatNumber=number };
        try
        {
            using var response=await Client.PostAsJsonAsync(ServiceUrl("URL_VIES","https://ec.europa.eu/taxation_customs/vies/rest-api/check-vat-number"),request,cancellationToken);
            if(!response.IsSuccessStatusCode)return Invalid(taxId,$"O VIES respondeu com o estado {(int)response.StatusCode}.");
            Stream stream=await response.Content.ReadAsStreamAsync(cancellationToken);
            using var _=stream;
            using JsonDocument document=await JsonDocument.ParseAsync(stream,default,cancellationToken);
            JsonElement json=document.RootElement;
            // A missing property, false, or a non-boolean value all count as not confirmed.
            if(!json.TryGetProperty("valid",out var valid)||valid.ValueKind!=JsonValueKind.True)return Invalid(taxId,"O VIES não confirmou este número de IVA português.");
            string name=JsonText(json,"name");string address=JsonText(json,"address");
            return new ErpTaxIdResult(true,name,"PT" + number,"","",address,"","","Portugal","VIES: válido","NIF/VAT confirmado online pelo VIES da Comissão Europeia.");
        }
        catch(OperationCanceledException){throw;}
        catch(Exception ex){return Invalid(taxId,"Não foi possível consultar o VIES: " + ex.Message);}
    }

    private static ErpTaxIdResult ValidateBrazil(string taxId)
    {
        // Only digits are kept: 11 digits are checked as CPF, 14 as CNPJ, and any other length is
        // invalid. A valid result carries the bare digits.
        string digits=Regex.Replace(taxId,"\\D","");
        bool valid=digits.Length==11?HasCpfChecksum(digits):digits.Length==14&&HasCnpjChecksum(digits);
        return valid?FormatOnly(digits,"Brasil",(digits.Length==11?"CPF":"CNPJ") + " com dígitos de controlo válidos. A API oficial exige credenciais de entidade conveniada.") :Invalid(taxId,"O CPF/CNPJ não tem um formato ou dígito de controlo válido.");
    }

    /// <summary>
    /// Requires 18 characters from the alphabet below, after uppercasing. The last character must
    /// equal the one derived from the first 17.
    /// </summary>
    private static ErpTaxIdResult ValidateChina(string taxId)
    {
        const string alphabet="0123456789ABCDEFGHJKLMNPQRTUWXY";
        string code=taxId.ToUpperInvariant();
        int[] weights={1,3,9,27,19,26,16,17,20,29,25,13,8,24,10,30,28};
        if(code.Length!=18||code.Any(c=>!alphabet.Contains(c)))return Invalid(taxId,"O Código de Crédito Social chinês deve conter 18 caracteres válidos.");
        int sum=0;
        for(int i=0;i<17;i++)sum+=alphabet.IndexOf(code[i])*weights[i];
        // A weighted sum whose remainder mod 31 is 5 selects alphabet[26], 'T'. A remainder of 0
        // gives (31-0)%31 = 0, so '0'.
        char expected=alphabet[(31-(sum%31))%31];
        return code[17]==expected?FormatOnly(code,"China","Código de Crédito Social com dígito de controlo válido; não existe consulta oficial pública integrada."):Invalid(taxId,"O dígito de controlo do Código de Crédito Social chinês não é válido.");
    }

    private static ErpTaxIdResult ValidateSouthAfrica(string taxId)
    {
        // Non-digits are dropped first, so "4 123-456 789" is checked as "4123456789".
        string normalized=Regex.Replace(taxId,"\\D","");
        bool valid=Regex.IsMatch(normalized,"^4\\d{9}$");
        return valid?FormatOnly(normalized,"África do Sul","Formato VAT válido. A confirmação SARS é interactiva e não disponibiliza API pública para o POS.") :Invalid(taxId,"O VAT sul-africano deve conter 10 dígitos e começar por 4.");
    }

    private static ErpTaxIdResult ValidateLebanon(string taxId)
    {
        // Only letters and digits are kept, uppercased, and 5 to 12 of them are accepted.
        string normalized=Regex.Replace(taxId,"[^A-Za-z0-9]","").ToUpperInvariant();
        int length=normalized.Length;
        return length is >=5 and <=12?FormatOnly(normalized,"Líbano","Formato fiscal aceite; a consulta do Ministério das Finanças requer acesso ao portal e não expõe API pública."):Invalid(taxId,"O número fiscal libanês deve conter entre 5 e 12 caracteres.");
    }

    /// <summary>
    /// Expects exactly nine digits, which both callers ensure. The first eight digits are weighted
    /// 9 down to 2. For "123456789" the sum is 156, 156%11 is 2, and 11-2 gives the final 9, so it
    /// passes. Results of 10 or 11 become 0.
    /// </summary>
    private static bool HasPortugueseNifChecksum(string value)
    {
        int sum=0;
        for(int i=0;i<8;i++)sum+=(value[i]-'0') * (9-i);
        int expected=11-(sum%11);
        if(expected>=10)expected=0;
        return (value[8]-'0')==expected;
    }

    /// <summary>
    /// Identifiers of one repeated digit, like "11111111111", are rejected. The first check digit
    /// uses nine digits weighted 10..2, and the second uses ten digits weighted 11..2.
    /// </summary>
    private static bool HasCpfChecksum(string value)
    {
        if(value.Distinct().Count()==1)return false;
        int first=BrazilDigit(value,9,10);
        int second=BrazilDigit(value,10,11);
        return (value[9]-'0')==first&&(value[10]-'0')==second;
    }

    /// <summary>
    /// Computes 11 minus the remainder mod 11 and maps results of 10 or 11 to 0.
    /// </summary>
    private static int BrazilDigit(string value,int length,int initialWeight)
    {
        int sum=0;
        for(int i=0;i<length;i++)sum+=(value[i]-'0') * (initialWeight-i);
        int remainder=11-(sum%11);
        return remainder<10?remainder:0;
    }

    /// <summary>
    /// Each check digit is 0 when the remainder mod 11 is below 2, and 11 minus the remainder
    /// otherwise.
    /// </summary>
    private static bool HasCnpjChecksum(string value)
    {
        if(value.Distinct().Count()==1)return false;
        int[] firstWeights={5,4,3,2,9,8,7,6,5,4,3,2};
        int[] secondWeights={6,5,4,3,2,9,8,7,6,5,4,3,2};
        int Digit(string text,int[] weights){int sum=0;for(int i=0;i<weights.Length;i++)sum+=(text[i]-'0') * weights[i];int r=sum%11;return r<2?0:11-r;}
        return (value[12]-'0')==Digit(value,firstWeights)&&(value[13]-'0')==Digit(value,secondWeights);
    }

    /// <summary>
    /// Both helpers echo the given identifier and fill no name. Invalid marks it not valid, and
    /// FormatOnly marks it valid with only the country set.
    /// </summary>
    private static ErpTaxIdResult Invalid(string taxId,string message)=> new(false,"",taxId,"","","","","","","Não validado",message);
    private static ErpTaxIdResult FormatOnly(string taxId,string country,string message)=> new(true,"",taxId,"","","","","",country,"Formato verificado",message);

    /// <summary>
    /// Scrapes the first number inside a bold tag after a 68pt font style. Commas become dots, so
    /// "12,5" reads as 12.5. Any exception, cancellation included, yields 0, as do an empty
    /// identifier and a page without a match.
    /// </summary>
    public async Task<decimal> ReadOnlinePointsAsync(string taxId,CancellationToken cancellationToken=default)
    {
        taxId=NormalizeTaxId(taxId);
        if(taxId.Length==0) return 0m;
        try
        {
            string requestUrl=ServiceUrl("URL_PONTOS","https://pontos.loyalty-portal.example/pontos/cliente/") + Uri.EscapeDataString(taxId);
            string html=await Client.GetStringAsync(requestUrl,cancellationToken);
            var match=Regex.Match(html,"font-size\\s*:\\s*68pt[^>]*>\\s*<b>\\s*([\\d\\.,-]+)",RegexOptions.IgnoreCase);
            if(!match.Success)return 0m;
            return decimal.TryParse(match.Groups[1].Value.Replace(',','.'),NumberStyles.Number,CultureInfo.InvariantCulture,out decimal points)?points:0m;
        }
        catch{return 0m;}
    }

    /// <summary>
    /// The final argument is always 0, and every SELECT feeding this must return all the columns
    /// named here.
    /// </summary>
    private static ErpCustomer MapCustomer(OdbcDataReader reader)=> new(
        Integer(reader,"ID"),Text(reader,"CODIGO"),Text(reader,"NOME"),Text(reader,"NIF"),Text(reader,"M_Telefone"),
        Text(reader,"M_Email"),Text(reader,"M_Morada"),Decimal(reader,"SaldoActual"),Decimal(reader,"LimiteCred"),
        Decimal(reader,"Pontos"),0m);

    private OdbcConnection OpenConnection()=>AccessOdbcConnectionFactory.Open(_configuration,true);

    // Endereços dos serviços online nas definições da empresa: ZenvitorERP - {empresa}\SERVICOS.
    private string ServiceUrl(string name,string fallback)
    {
        // A missing key, a missing value, or a blank value all fall back to the built-in address.
        using var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey($"Software\\VB and VBA Program Settings\\ZenvitorERP - {_configuration.CompanyId}\\SERVICOS");
        string value=Convert.ToString(key?.GetValue(name))?.Trim()??string.Empty;
        return value.Length>0?value:fallback;
    }

    /// <summary>
    /// Strips whitespace, hyphens, dots and slashes: " 500-100.200/3 " becomes "5001002003", and
    /// null becomes "".
    /// </summary>
    private static string NormalizeTaxId(string? value)=> Regex.Replace(value?.Trim()??string.Empty,"[\\s\\-\\./]","");

    /// <summary>
    /// A stored value that normalizes to empty never matches, even against an empty request.
    /// </summary>
    internal static bool TaxIdMatches(string storedTaxId,string requestedTaxId)
        => NormalizeTaxId(storedTaxId).Length>0 && NormalizeTaxId(storedTaxId)==NormalizeTaxId(requestedTaxId);

    /// <summary>
    /// Putting % between characters lets stored separators sit anywhere: "123" becomes "%1%2%3%".
    /// The pattern over-matches, which is why TaxIdMatches confirms each hit.
    /// </summary>
    internal static string BuildTaxIdLikePattern(string normalizedTaxId)
        => "%" + string.Join("%",normalizedTaxId.ToCharArray()) + "%";

    private static HttpClient CreateClient()
    {
        var client=new HttpClient{Timeout=TimeSpan.FromSeconds(15)};
        client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("ZenvitorPosGourmet","1.0"));
        return client;
    }

    /// <summary>
    /// Missing or null properties give "", and non-string values use their raw JSON text.
    /// </summary>
    private static string JsonText(JsonElement root,string name)=>
        root.TryGetProperty(name,out JsonElement value)&&value.ValueKind!=JsonValueKind.Null?value.ToString().Trim():string.Empty;

    /// <summary>
    /// Every parameter is named "?" because ODBC binds by position. The size is set only when
    /// positive, and null values are sent as DBNull.
    /// </summary>
    private static void Add(OdbcCommand command,OdbcType type,object value,int size=0)
    {
        var parameter=command.Parameters.Add("?",type);
        if(size>0)parameter.Size=size;
        parameter.Value=value??DBNull.Value;
    }
    /// <summary>
    /// Maps DBNull to null so the helpers below can apply their defaults: "" for text, 0 for
    /// numbers, and null for non-date values.
    /// </summary>
    private static object? Value(OdbcDataReader reader,string name)=>reader[name]==DBNull.Value?null:reader[name];
    private static string Text(OdbcDataReader reader,string name)=>Convert.ToString(Value(reader,name))?.Trim()??string.Empty;
    private static int Integer(OdbcDataReader reader,string name)=>Convert.ToInt32(Value(reader,name)??0);
    private static decimal Decimal(OdbcDataReader reader,string name)=>Convert.ToDecimal(Value(reader,name)??0m);
    private static DateTime? Date(OdbcDataReader reader,string name)=>Value(reader,name) is DateTime value?value:null;
}
