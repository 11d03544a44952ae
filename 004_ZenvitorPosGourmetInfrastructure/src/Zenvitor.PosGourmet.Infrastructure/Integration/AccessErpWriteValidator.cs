/*
 * Runs a write test against the Access ERP database through ODBC: it inserts one invoice document
 * and one line for a chosen table and product, commits them, reads them back, then deletes them.
 * The newest existing rows of FACTURAS and FACTURAS_ITENS act as templates, so each column keeps
 * the template's value unless the code overrides it. Both rows are found again through a unique
 * marker in VALEXT, which verification and both cleanup paths rely on. Each Insert must be
 * followed at once by Identity on the same connection and transaction so the identity read belongs
 * to the row just written.
 */
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class AccessErpWriteValidator
{
    private readonly ZenvitorErpConfiguration _configuration;
    public AccessErpWriteValidator(ZenvitorErpConfiguration configuration) => _configuration = configuration;
    /// <summary>
    /// Returns the ids of the written rows only after the commit has been confirmed and the cleanup
    /// has removed every row carrying the marker. Any failure after the document insert triggers a
    /// best-effort cleanup before the exception is rethrown.
    /// </summary>
    public ErpWriteValidationResult ValidateCommitAndCleanup()
    {
        var catalog = new AccessErpCatalogReader(_configuration).Read();
        // Candidate tables are those not blocked and with no external open accounts. Numeric names
        // sort first because true sorts above false when descending, then by room and name; for
        // example, "12", "3" and "Bar" in one room give "12" (string order puts "12" before "3").
        var table = catalog.Tables.Where(x => !x.IsBlocked && x.ExternalOpenAccounts == 0)
            .OrderByDescending(x => int.TryParse(x.Name, out _)).ThenBy(x => x.RoomId).ThenBy(x => x.Name)
            .FirstOrDefault() ?? throw new InvalidOperationException("Não existe uma mesa livre para o ensaio de escrita.");
        // Takes the lowest-id product with a positive price and a legacy key, since the line
        // stores that key in P_CODIGO.
        var product = catalog.Products.Where(x => x.GrossPrice > 0 && !string.IsNullOrWhiteSpace(x.LegacyKey))
            .OrderBy(x => x.Id).FirstOrDefault() ?? throw new InvalidOperationException("Não existe um artigo com preço para o ensaio de escrita.");
        // The GUID makes the marker unique per run, so cleanup deletes only this run's rows.
        var marker = $"CSHARP-{Guid.NewGuid():N}";
        // A single timestamp is taken so the document and line dates all match; both ids stay 0
        // until their inserts succeed, and the catch block tests documentId.
        var now = DateTime.Now; int documentId = 0, itemId = 0;
        using var connection = OpenConnection(false);
        try
        {
            // Templates are read before the transaction starts, and each reader is disposed when
            // ReadTemplate returns.
            var doc = ReadTemplate(connection, "SELECT TOP 1 * FROM FACTURAS WHERE TIPO_ID=-102 ORDER BY ID DESC", "FACTURAS");
            var line = ReadTemplate(connection, "SELECT TOP 1 * FROM FACTURAS_ITENS ORDER BY ID DESC", "FACTURAS_ITENS");
            using (var transaction = connection.BeginTransaction())
            {
            // Copies the template into a mutable case-insensitive dictionary; columns not set
            // below keep the template row's values.
            var v = doc.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            ResetTotals(v, doc.Columns);
            Set(v,"Numero",0);Set(v,"FORNECEDOR_ID",0);Set(v,"CLIENTE_ID",0);Set(v,"idFuncionario",0);Set(v,"CLIENTE_ALIAS",string.Empty);
            Set(v,"TIPO_ID",-102);Set(v,"DATA",now.Date);Set(v,"CONTRA_VALOR",false);Set(v,"DIAS_PAGAMENTO",0);Set(v,"NrIMPRESSOES",0);Set(v,"PAGAMENTO_ID",0);
            ZeroLike(v, doc.Columns, "NrEncomenda", "NrDocumento", "Nr_REM");
            // VALEXT holds the marker that VerifyCommitted and Cleanup search for.
            Set(v,"Anulada",false);Set(v,"Desconto",0m);Set(v,"Lancada",false);Set(v,"bloqueada",false);Set(v,"VALEXT",marker);Set(v,"HORA",now);
            Set(v,"C_Nome","TESTE POS GOURMET C#");Set(v,"C_NIF",string.Empty);Set(v,"OBS",$"VALIDACAO AUTOMATICA C# {now:yyyy-MM-dd HH:mm:ss}");
            Set(v,"ISeloProcessado",false);ZeroLike(v, doc.Columns, "DocOrigem","DocDestino","DocVendedorID","RECIBO_ID","IDOriginal","IDRegistoExportacao","idProcessamento","NUMERADOR_ID");
            Set(v,"Encargos",false);Set(v,"EncargosProcessados",false);Set(v,"ComissaoProcessada",false);Set(v,"PostoNome",Environment.MachineName+"-CSHARP");
            Set(v,"NrLinhas",1);Set(v,"MovimentoStk",false);Set(v,"ActualizaPCM",false);Set(v,"ActualizaPCU",false);Set(v,"MesaID",table.Id);
            Set(v,"EstadoActual","TESTE C#");Set(v,"UltimaUtilizacao",now);Set(v,"DATA_CRIACAO",now);Set(v,"DATA_GRAVACAO",now);Set(v,"DATA_PRIMEIRA_IMPRESSAO",DBNull.Value);
            Set(v,"DocNovo",false);Set(v,"Fechado",false);Set(v,"HASH",string.Empty);Set(v,"TOTAL",product.GrossPrice);
            // Net price is the gross price without VAT; for example, 12.30 at 23% gives 12.30 /
            // 1.23 = 10.00, and the VAT on the next line becomes 12.30 - 10.00 = 2.30. A zero rate
            // takes the gross price unchanged.
            var netDoc = product.VatRate == 0 ? product.GrossPrice : product.GrossPrice / (1 + product.VatRate / 100m);
            var vatDoc = Money.Round(product.GrossPrice - Money.Round(netDoc));
            Set(v,"total_IVA",vatDoc);
            Insert(connection, transaction, "FACTURAS", doc.Columns, v);
            // Must run right after the FACTURAS insert on the same transaction; the id is then
            // written into the line's FACTURA_ID.
            documentId = Identity(connection, transaction);

            var l = line.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            ResetTotals(l, line.Columns);
            Set(l,"FACTURA_ID",documentId);ZeroLike(l,line.Columns,"docNumero","docTipoID","docSerie","NrLote","COR");
            Set(l,"P_CODIGO",product.LegacyKey);Set(l,"DESCRICAO",product.Name);Set(l,"QUANT",1m);Set(l,"UN",product.Unit);Set(l,"DESCONTO",0m);
            // The unit prices get the unrounded net value, while TOTAL_ITEM below gets the rounded
            // one.
            Set(l,"DEB_CRE",false);Set(l,"PVP",netDoc);Set(l,"PVP0",netDoc);Set(l,"PUN",netDoc);Set(l,"LANCADO",false);
            Set(l,"OBS","VALIDACAO AUTOMATICA C#");Set(l,"P_MANUAL",false);Set(l,"MovStock",false);Set(l,"IPCprocessado",false);
            Set(l,"ArtigoEncargos",false);Set(l,"ArtigoEncargosProcessados",false);Set(l,"PCMprocessado",false);
            Set(l,"TOTAL_ITEM",Money.Round(netDoc));Set(l,"TOTAL_ITEM_DESCONTO",0m);Set(l,"TOTAL_PAGO_ITEM",0m);
            ZeroLike(l,line.Columns,"DocOrigem_ITEM","EncargosDocID","Veiculo_ID","Curso_Inscricao_ID","IDOriginal","IDRegistoExportacao");
            Set(l,"DataMov",now);Set(l,"DataInsercao",now);Set(l,"DataUltimaModificacao",now);Set(l,"LinhaNr",0);
            Set(l,"NivelDaLinha",0);Set(l,"StockActualizado",false);Set(l,"QuantidadeOriginal",1m);Set(l,"FactorConvOriginal",1m);
            Set(l,"Assemblagem",false);Set(l,"ImprimirEmDoc",true);Set(l,"ImprimirEmConsulta",true);Set(l,"ImprimirEmComanda",false);
            Set(l,"ArtigoPaiID",0);Set(l,"DocAnulado",false);Set(l,"IVA",product.VatRate);Set(l,"IVA_Valor",vatDoc);Set(l,"IVA_ID",product.VatId);
            Set(l,"linhaGUID",Guid.NewGuid().ToString("N").ToUpperInvariant());Set(l,"linhaRemovida",false);Set(l,"custoAssemblagem",0m);
            Insert(connection, transaction, "FACTURAS_ITENS", line.Columns, l);
            itemId = Identity(connection, transaction);
            // If anything fails before this commit, disposing the transaction rolls back both
            // inserts.
            transaction.Commit();
            }
            // Runs after the commit and outside any transaction, so it reads what was actually
            // stored.
            VerifyCommitted(connection, marker, documentId, itemId, table.Id, product.GrossPrice);
            Cleanup(connection, marker);
            // A nonzero count means the cleanup did not remove the document, so the method fails
            // rather than report success.
            if (ScalarInt(connection,null,"SELECT Count(*) FROM FACTURAS WHERE VALEXT=?",marker) != 0)
                throw new InvalidOperationException("O documento de validação foi escrito, mas a limpeza não pôde ser confirmada.");
            return new(documentId, itemId, table.Id, table.Name, product.Id, product.Name, product.GrossPrice, true);
        }
        catch
        {
            // Without a document id nothing can have been written, so there is nothing to delete.
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            if(documentId>0)
                try { Cleanup(connection,marker); } catch { }
            throw;
        }
    }

    private OdbcConnection OpenConnection(bool readOnly) => AccessOdbcConnectionFactory.Open(_configuration, readOnly);

    private sealed record ColumnSpec(string Name, Type Type, int Size);
    private sealed record TemplateRow(
        IReadOnlyList<ColumnSpec> Columns,
        IReadOnlyDictionary<string, object?> Values);

    /// <summary>
    /// Reads the first row of the query and pairs each column's schema (CLR type and size) with
    /// that row's value. Auto-increment columns are skipped, so the insert leaves the identity to
    /// the database. Throws when the table has no row.
    /// </summary>
    private static TemplateRow ReadTemplate(OdbcConnection connection, string sql, string table)
    {
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException($"A tabela {table} não contém uma linha modelo.");
        var schema = reader.GetSchemaTable() ?? throw new InvalidOperationException($"Não foi possível ler o esquema de {table}.");
        var columns = new List<ColumnSpec>();
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in schema.Rows)
        {
            var name = Convert.ToString(row["ColumnName"])!;
            if (row["IsAutoIncrement"] is bool autoIncrement && autoIncrement) continue;
            var type = (Type)row["DataType"];
            // Size is 0 when the schema gives no integer size, and Insert then leaves the
            // parameter size unset.
            var size = row["ColumnSize"] is int value ? value : 0;
            columns.Add(new ColumnSpec(name, type, size));
            var raw = reader[name];
            values[name] = raw is DBNull ? DBNull.Value : raw;
        }
        return new TemplateRow(columns, values);
    }

    private static void Insert(OdbcConnection connection, OdbcTransaction transaction, string table,
        IReadOnlyList<ColumnSpec> columns, IReadOnlyDictionary<string, object?> values)
    {
        // ODBC binds "?" markers by position, so parameters must be added in the same column order
        // as this list; the p-names are only labels.
        var names = string.Join(",", columns.Select(x => "[" + x.Name + "]"));
        var marks = string.Join(",", columns.Select(_ => "?"));
        using var command = new OdbcCommand($"INSERT INTO [{table}] ({names}) VALUES ({marks})", connection, transaction)
        { CommandTimeout = 60 };
        foreach (var column in columns)
        {
            var parameter = command.Parameters.Add($"p{command.Parameters.Count}", OdbcTypeFor(column.Type));
            // Only string parameters get a size, taken from the template schema.
            if (column.Type == typeof(string) && column.Size > 0) parameter.Size = column.Size;
            // A column missing from the values, or holding null, is written as DBNull.
            parameter.Value = values.TryGetValue(column.Name, out var value) ? value ?? DBNull.Value : DBNull.Value;
        }
        // Fails unless exactly one row was inserted.
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException($"A escrita em {table} não inseriu exactamente uma linha.");
    }

    private static int Identity(OdbcConnection connection, OdbcTransaction transaction)
    {
        // @@IDENTITY returns the last autonumber generated on this connection, so it must follow
        // the matching insert with no other insert in between.
        using var command = new OdbcCommand("SELECT @@IDENTITY", connection, transaction);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static void VerifyCommitted(OdbcConnection connection, string marker, int documentId, int itemId, int tableId, decimal total)
    {
        // The join ensures the line belongs to the document. The parameters fill the markers in
        // order: document id, line id, marker, table id, then total. The total must match within
        // 0.01 and the document must not be closed.
        var count = ScalarInt(connection, null, @"SELECT Count(*) FROM FACTURAS AS F INNER JOIN FACTURAS_ITENS AS I ON F.ID=I.FACTURA_ID
WHERE F.ID=? AND I.ID=? AND F.VALEXT=? AND F.MesaID=? AND F.Fechado=False AND Abs(F.TOTAL-?)<0.01",
            documentId, itemId, marker, tableId, total);
        if (count != 1) throw new InvalidOperationException("A confirmação da conta e da linha gravadas não corresponde aos valores enviados.");
    }

    private static void Cleanup(OdbcConnection connection, string marker)
    {
        // Both deletes share one transaction so either both are committed or neither is.
        using var transaction = connection.BeginTransaction();
        // Lines are deleted first: the subquery finds them through their document, so deleting
        // documents first would leave the lines orphaned.
        using (var lines = new OdbcCommand("DELETE FROM FACTURAS_ITENS WHERE FACTURA_ID IN (SELECT ID FROM FACTURAS WHERE VALEXT=?)", connection, transaction))
        { lines.Parameters.Add("marker", OdbcType.NVarChar).Value = marker; lines.ExecuteNonQuery(); }
        using var documents = new OdbcCommand("DELETE FROM FACTURAS WHERE VALEXT=?", connection, transaction);
        documents.Parameters.Add("marker", OdbcType.NVarChar).Value = marker; documents.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Pass a null transaction for reads made outside any transaction. Values bind to the "?"
    /// markers in the order given.
    /// </summary>
    private static int ScalarInt(OdbcConnection connection, OdbcTransaction? transaction, string sql, params object[] parameters)
    {
        using var command = new OdbcCommand(sql, connection, transaction);
        foreach (var item in parameters) command.Parameters.AddWithValue($"p{command.Parameters.Count}", item);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Sets numeric columns whose names start with TOTAL, and the fixed extra columns, to 0;
    /// callers then overwrite the totals they need, such as TOTAL.
    /// </summary>
    private static void ResetTotals(IDictionary<string, object?> values, IReadOnlyList<ColumnSpec> columns)
    {
        foreach (var column in columns.Where(x => x.Name.StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase))) if (IsNumeric(column.Type)) values[column.Name] = 0m;
        foreach (var extra in new[] { "ValExtPago", "VALExtMda2", "ValorSujeitoRetencao", "ValorSujeitoEncargos", "EncargosTotal", "ServicoTotal", "UltimaParcela", "IVA_cat_valor" }) Set(values, extra, 0m);
    }
    /// <summary>
    /// For each named column found in the schema and the values: strings become empty, numeric
    /// columns 0, and other types (dates, booleans) DBNull. Unknown names are ignored.
    /// </summary>
    private static void ZeroLike(IDictionary<string, object?> values, IReadOnlyList<ColumnSpec> columns, params string[] names)
    {
        foreach (var name in names)
        {
            var column = columns.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (column is not null && values.ContainsKey(column.Name))
                values[column.Name] = column.Type == typeof(string) ? string.Empty : IsNumeric(column.Type) ? 0 : DBNull.Value;
        }
    }
    /// <summary>
    /// Writes only keys that already exist, found case-insensitively, so names missing from the
    /// template schema are ignored; null is stored as DBNull.
    /// </summary>
    private static void Set(IDictionary<string, object?> values, string name, object? value)
    {
        var key = values.Keys.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (key is not null) values[key] = value ?? DBNull.Value;
    }
    private static bool IsNumeric(Type type) => type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long) ||
        type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    /// <summary>
    /// String and any unlisted type fall back to NVarChar.
    /// </summary>
    private static OdbcType OdbcTypeFor(Type type)
    {
        if (type == typeof(bool)) return OdbcType.Bit;
        if (type == typeof(byte)) return OdbcType.TinyInt;
        if (type == typeof(short)) return OdbcType.SmallInt;
        if (type == typeof(int)) return OdbcType.Int;
        if (type == typeof(long)) return OdbcType.BigInt;
        if (type == typeof(float)) return OdbcType.Real;
        if (type == typeof(double)) return OdbcType.Double;
        if (type == typeof(decimal)) return OdbcType.Decimal;
        if (type == typeof(DateTime)) return OdbcType.DateTime;
        if (type == typeof(byte[])) return OdbcType.Binary;
        return OdbcType.NVarChar;
    }
}
