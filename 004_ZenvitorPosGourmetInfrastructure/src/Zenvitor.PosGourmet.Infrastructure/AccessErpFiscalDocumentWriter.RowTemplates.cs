/*
 * Helpers for an Access ERP fiscal writer, run over ODBC. ReadExistingLink finds the fiscal
 * document already linked to a local account, and ValidateExisting accepts it only if it is
 * complete and matches the requested type and total. InsertLink records a new link inside the
 * caller's transaction. VerifyCommitted re-reads the link, the receipts and the removal archive
 * with no transaction. ReadTemplate, Insert and Identity copy an existing row's columns and values
 * into a new row and return its autonumber, while the remaining helpers build series, round fiscal
 * amounts and convert reader values.
 */
using Zenvitor.PosGourmet.Core.Domain;
using System.Data;
using System.Data.Odbc;
using System.Globalization;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
    /// <summary>
    /// Reads only the first link row for the account and returns null when there is none. The
    /// numerator is LEFT JOINed, so its columns may be null and become empty text, 0 or false
    /// through the reader helpers.
    /// </summary>
    private static ExistingFiscalIssue? ReadExistingLink(OdbcConnection connection, Guid accountId, OdbcTransaction? transaction = null)
    {
        using OdbcCommand command = Command("""
            SELECT L.DOCUMENT_ID,L.DOCUMENT_TYPE_ID,L.TOTAL,F.NUMERO,F.HASH,F.NUMERADOR_ID,
                F.SUB_UNIDADE_ID,F.DATA,T.TIPO,T.SAFTInvoiceType,N.PREFIXO,N.SUFIXO,N.POR_ARMAZEM,N.ANO
                FROM ((POSGOURMET_FISCAL_LINK AS L INNER JOIN FACTURAS AS F ON L.DOCUMENT_ID=F.ID)
                INNER JOIN FACTURAS_TIPO AS T ON F.TIPO_ID=T.ID)
                LEFT JOIN FACTURAS_NUMERADOR AS N ON F.NUMERADOR_ID=N.ID WHERE L.ACCOUNT_GUID=?
            """, connection, transaction, accountId.ToString("D"));
        using OdbcDataReader reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // Only the type id, TIPO and SAF-T type come from the row; the other arguments are fixed,
        // because BuildSeries only reads this object's SAF-T type and code here.
        DocumentTypeInfo selected = new(Integer(reader, "DOCUMENT_TYPE_ID"), Text(reader, "TIPO"), string.Empty, Text(reader, "SAFTInvoiceType"), string.Empty, -1, 0, true, true, true, false, false, false, false, false, false, 0, false);
        // The series year is taken from the document's DATA column, not from the current clock, so
        // a recovered document keeps the series it was issued under.
        string series = BuildSeries(new ReservedNumerator(Integer(reader, "NUMERADOR_ID"), Integer(reader, "NUMERO"), Text(reader, "PREFIXO"), Text(reader, "SUFIXO"), Boolean(reader, "POR_ARMAZEM"), 0, string.Empty), selected, Integer(reader, "SUB_UNIDADE_ID"), Date(reader, "DATA").Year);
        // The full number is the series, a slash and NUMERO; the type id and TOTAL are returned
        // alongside for ValidateExisting.
        return new(new ErpFiscalIssueResult(Integer(reader, "DOCUMENT_ID"), Integer(reader, "NUMERO"), $"{series}/{Integer(reader, "NUMERO")}", Text(reader, "HASH"), Integer(reader, "NUMERADOR_ID"), true, 0), Integer(reader, "DOCUMENT_TYPE_ID"), Decimal(reader, "TOTAL"));
    }

    private static ErpFiscalIssueResult ValidateExisting(ExistingFiscalIssue existing, Account account, SalesDocumentType selectedType)
    {
        // A link whose document id or number is not positive, or whose hash is shorter than 128
        // characters, is treated as a partial issue and rejected instead of issuing a second
        // document.
        if (existing.Result.DocumentId <= 0 || existing.Result.FiscalNumber <= 0 || existing.Result.FiscalHash.Length < 128) throw new InvalidOperationException("A conta possui um vínculo fiscal incompleto. Não foi emitido outro documento.");
        // Totals match within 0.011: a stored 100.00 against an account of 100.01 passes, but
        // 100.02 throws.
        if (existing.DocumentTypeId != selectedType.Id || Math.Abs(existing.Total - account.Total) > .011m) throw new InvalidOperationException("A conta já foi emitida com outro tipo ou total. Não foi emitido outro documento.");
        // Returns a copy of the stored result flagged as recovered; the record read from the
        // database is left unchanged.
        return existing.Result with { RecoveredFromPreviousCommit = true };
    }

    private static void InsertLink(OdbcConnection connection, OdbcTransaction transaction, Guid accountId, int documentId, int typeId, decimal total, DateTime now)
    {
        using OdbcCommand command = Command("INSERT INTO POSGOURMET_FISCAL_LINK (ACCOUNT_GUID,DOCUMENT_ID,DOCUMENT_TYPE_ID,TOTAL,CREATED_AT) VALUES (?,?,?,?,?)", connection, transaction, accountId.ToString("D"), documentId, typeId, total, now);
        // Anything other than exactly one inserted row aborts, so the caller's transaction never
        // commits without its link.
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível associar a conta local ao documento fiscal.");
    }

    private static void VerifyCommitted(OdbcConnection connection, Guid accountId, ErpFiscalIssueResult result, decimal total, int typeId, int expectedReversalCount, int orderDocumentTypeId)
    {
        using OdbcCommand command = Command("SELECT Count(*) FROM POSGOURMET_FISCAL_LINK AS L INNER JOIN FACTURAS AS F ON L.DOCUMENT_ID=F.ID WHERE L.ACCOUNT_GUID=? AND F.ID=? AND F.TIPO_ID=? AND F.NUMERO=? AND F.bloqueada<>0 AND Len(F.HASH)>=128 AND Abs(F.TOTAL-?)<0.011", connection, null, accountId.ToString("D"), result.DocumentId, typeId, result.FiscalNumber, total);
        // A null scalar counts as 0, which fails the exactly-one test.
        if (Convert.ToInt32(command.ExecuteScalar() ?? 0) != 1) throw new InvalidOperationException("O ERP confirmou a transacção, mas a verificação final do documento falhou. Não repita a venda; contacte o suporte.");
        using OdbcCommand receipts = Command("SELECT Count(*) FROM RECIBOS AS R LEFT JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID WHERE R.FACTURA_ID=? AND R.VALOR<>0 AND IIf(IsNull(R.BancoContaID),0,R.BancoContaID)>0 AND CM.ID Is Null", connection, null, result.DocumentId);
        if (Convert.ToInt32(receipts.ExecuteScalar() ?? 0) != 0) throw new InvalidOperationException("O documento foi emitido, mas existe pagamento sem movimento financeiro. Não repita a venda; contacte o suporte.");
        // With no expected reversals the removal archive is not checked, and the result's archive
        // id is not needed.
        if (expectedReversalCount <= 0) return;
        if (result.RemovalArchiveDocumentId <= 0) throw new InvalidOperationException("O documento foi emitido sem referência ao arquivo das linhas removidas. Não repita a venda; contacte o suporte.");
        using OdbcCommand removal = Command("""
            SELECT Count(*) FROM FACTURAS AS F INNER JOIN FACTURAS_ITENS AS FI ON F.ID=FI.FACTURA_ID
            WHERE F.ID=? AND F.DocOrigem=? AND F.TIPO_ID=? AND F.DocExterno='LINHAS REMOVIDAS'
            AND F.bloqueada<>0 AND (F.TipoFinanceiro=0 OR F.TipoFinanceiro Is Null) AND F.MovimentoStk=0
            AND FI.QUANT<0 AND FI.LinhaRemovida<>0 AND FI.FINANCEIRO_TIPO_ID=0
            """, connection, null, result.RemovalArchiveDocumentId, result.DocumentId, orderDocumentTypeId);
        // The count is of joined item rows, so the archive may contain more lines than expected
        // but not fewer.
        if (Convert.ToInt32(removal.ExecuteScalar() ?? 0) < expectedReversalCount) throw new InvalidOperationException("O documento foi emitido, mas o arquivo de remoções está incompleto. Não repita a venda; contacte o suporte.");
    }

    /// <summary>
    /// Copies the first row returned by sql as a template. When that query returns nothing,
    /// fallbackSql is tried once without a parameter; with no fallback, an empty result throws.
    /// </summary>
    private static RowTemplate ReadTemplate(OdbcConnection connection, OdbcTransaction transaction, string sql, string table, object? parameter = null, string? fallbackSql = null)
    {
        using OdbcCommand command = new(sql, connection, transaction) { CommandTimeout = 60 };
        // ODBC binds by position, so the single parameter fills the first ? in sql.
        if (parameter is not null) command.Parameters.AddWithValue("p0", parameter);
        using OdbcDataReader reader = command.ExecuteReader();
        if (!reader.Read()) return fallbackSql is null ? throw new InvalidOperationException($"A tabela {table} não contém uma linha modelo compatível.") : ReadTemplate(connection, transaction, fallbackSql, table);
        DataTable? schema = reader.GetSchemaTable() ?? throw new InvalidOperationException($"Não foi possível ler a estrutura de {table}.");
        List<ColumnSpec> columns = [];
        Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in schema.Rows)
        {
            string name = Convert.ToString(row["ColumnName"])!;
            // Autonumber columns are left out so the database assigns them on insert; Identity
            // reads the new value afterwards.
            bool autoIncrement = row["IsAutoIncrement"] is bool value && value;
            if (autoIncrement) continue;
            columns.Add(new(name, (Type)row["DataType"], row["ColumnSize"] is int size ? size : 0));
            // DBNull is kept as DBNull so that Insert writes NULL for it.
            values[name] = reader[name] is DBNull ? DBNull.Value : reader[name];
        }
        return new(columns, values);
    }

    private static void Insert(OdbcConnection connection, OdbcTransaction transaction, string table, IReadOnlyList<ColumnSpec> columns, IReadOnlyDictionary<string, object?> values)
    {
        using OdbcCommand command = new($"INSERT INTO [{table}] ({string.Join(',', columns.Select(x => $"[{x.Name}]"))}) VALUES ({string.Join(',', columns.Select(_ => "?"))})", connection, transaction) { CommandTimeout = 60 };
        foreach (var column in columns)
        {
            // Parameter names run p0, p1 and so on; only their order matters for ODBC.
            OdbcParameter parameter = command.Parameters.Add($"p{command.Parameters.Count}", OdbcTypeFor(column.Type));
            // String parameters take the schema's column size so the driver binds them with the
            // column's length.
            if (column.Type == typeof(string) && column.Size > 0) parameter.Size = column.Size;
            // A column missing from values, or holding null, is written as DBNull.
            parameter.Value = values.TryGetValue(column.Name, out object? value) ? value ?? DBNull.Value : DBNull.Value;
        }
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException($"Não foi possível inserir o registo em {table}.");
    }

    /// <summary>
    /// Types not listed, such as byte arrays, are bound as VarBinary.
    /// </summary>
    private static OdbcType OdbcTypeFor(Type type)
    {
        if (type == typeof(string)) return OdbcType.VarChar;
        if (type == typeof(int)) return OdbcType.Int;
        if (type == typeof(short)) return OdbcType.SmallInt;
        if (type == typeof(byte)) return OdbcType.TinyInt;
        if (type == typeof(bool)) return OdbcType.Bit;
        if (type == typeof(DateTime)) return OdbcType.DateTime;
        if (type == typeof(decimal)) return OdbcType.Decimal;
        if (type == typeof(float)) return OdbcType.Real;
        if (type == typeof(double)) return OdbcType.Double;
        if (type == typeof(Guid)) return OdbcType.UniqueIdentifier;
        return OdbcType.VarBinary;
    }

    /// <summary>
    /// Returns the last autonumber generated on this connection, so it must run right after Insert
    /// on the same connection and transaction.
    /// </summary>
    private static int Identity(OdbcConnection connection, OdbcTransaction transaction)
    {
        using OdbcCommand command = new("SELECT @@IDENTITY", connection, transaction);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private OdbcConnection Open(bool readOnly) => AccessOdbcConnectionFactory.Open(_configuration, readOnly);

    /// <summary>
    /// Values become parameters p0, p1 and so on, in argument order, which must match the order of
    /// the ? placeholders; null becomes DBNull.
    /// </summary>
    private static OdbcCommand Command(string sql, OdbcConnection connection, OdbcTransaction? transaction, params object?[] values)
    {
        OdbcCommand command = new(sql, connection, transaction) { CommandTimeout = 60 };
        foreach (object? value in values) command.Parameters.AddWithValue($"p{command.Parameters.Count}", value ?? DBNull.Value);
        return command;
    }

    private sealed record ColumnSpec(string Name, Type Type, int Size);
    private sealed record RowTemplate(IReadOnlyList<ColumnSpec> Columns, IReadOnlyDictionary<string, object?> Values);
    private sealed record HeaderValues(Dictionary<string, object?> Values);

    private sealed partial record ShiftInfo(int Id, int SubUnitId, int OperatorId, string Workstation, int OriginAccount1, int OriginAccount2, int OriginAccount3);

    /// <summary>
    /// Maps a numerator row; missing or null columns fall back to 0, empty text, DateTime.MinValue
    /// or false.
    /// </summary>
    private static NumeratorRow ReadNumerator(OdbcDataReader reader) => new(
        Integer(reader, "ID"), Integer(reader, "TIPODOC"), Integer(reader, "ARMAZEMID"), Integer(reader, "ANO"),
        Text(reader, "PREFIXO"), Text(reader, "SUFIXO"), Integer(reader, "NUMERO"), Date(reader, "DATAINICIAL"),
        Date(reader, "DATAFINAL"), Date(reader, "DataUltimo"), Integer(reader, "idUltimo"), Text(reader, "hashUltimo"), Boolean(reader, "POR_ARMAZEM"));

    /// <summary>
    /// A per-warehouse numerator gives the SAF-T type, a space, then code, sub-unit id and year.
    /// Otherwise prefix and suffix follow the code, with the year used when the suffix is blank.
    /// With SAF-T "FT", code "FR", prefix "A" and a blank suffix, the result is "FT FRA" followed
    /// by the year. Trim drops the leading space when the SAF-T type is empty.
    /// </summary>
    private static string BuildSeries(ReservedNumerator numerator, DocumentTypeInfo type, int subUnitId, int year)
    {
        if (numerator.PerWarehouse) return $"{type.SaftInvoiceType} {type.Code}{subUnitId}{year}".Trim();
        string suffix = string.IsNullOrWhiteSpace(numerator.Suffix) ? year.ToString(CultureInfo.InvariantCulture) : numerator.Suffix.Trim();
        return $"{type.SaftInvoiceType} {type.Code}{numerator.Prefix.Trim()}{suffix}".Trim();
    }

    private static decimal FiscalRoundDown(decimal value, int decimals)
    {
        decimal factor = Pow10(decimals);
        // Truncates toward zero: 2.349 at 2 decimals becomes 234.9, floored to 234, giving 2.34;
        // -2.349 gives -2.34.
        return Math.Sign(value) * decimal.Floor(Math.Abs(value) * factor) / factor;
    }

    private static decimal FiscalRoundUp(decimal value, int decimals)
    {
        decimal factor = Pow10(decimals);
        // Rounds away from zero. The tiny subtraction keeps exact values unchanged, so 2.34 stays
        // 2.34, while 2.341 becomes 234.1, rounded up to 235, giving 2.35. Zero stays zero because
        // Math.Sign(0) is 0.
        return Math.Sign(value) * decimal.Ceiling(Math.Abs(value) * factor - .000000001m) / factor;
    }

    /// <summary>
    /// Zero or negative decimals give a factor of 1.
    /// </summary>
    private static decimal Pow10(int decimals)
    {
        decimal value = 1m;
        for (int index = 0; index < decimals; index++) value *= 10m;
        return value;
    }

    private static string PaymentDescription(PaymentLine line)
    {
        // Appends the terminal approval code when present, then cuts the text to 50 characters.
        string value = string.IsNullOrWhiteSpace(line.TerminalApprovalCode) ? line.MethodName : $"{line.MethodName} {line.TerminalApprovalCode}";
        return value.Length <= 50 ? value : value[..50];
    }

    /// <summary>
    /// A blank session workstation falls back to the machine name; both are upper-cased.
    /// </summary>
    private static string Workstation(ErpUserSession user) => string.IsNullOrWhiteSpace(user.Workstation) ? Environment.MachineName.ToUpperInvariant() : user.Workstation.Trim().ToUpperInvariant();
    private static string Currency(IReadOnlyDictionary<string, object?> values, string field)
    {
        // The field is matched ignoring case; a missing, null, DBNull or blank value yields "AKZ".
        string? match = values.Keys.FirstOrDefault(x => x.Equals(field, StringComparison.OrdinalIgnoreCase));
        string value = match is null || values[match] is null || values[match] is DBNull ? string.Empty : Convert.ToString(values[match])?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(value) ? "AKZ" : value;
    }
    /// <summary>
    /// Only keys already present are set, matched ignoring case; unknown names are ignored, and
    /// null is stored as DBNull.
    /// </summary>
    private static void Set(IDictionary<string, object?> values, string name, object? value) { string? match = values.Keys.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)); if (match is not null) values[match] = value ?? DBNull.Value; }
    /// <summary>
    /// A column missing from the reader yields null instead of an exception.
    /// </summary>
    private static object? Value(OdbcDataReader reader, string name) { try { return reader[name] is DBNull ? null : reader[name]; } catch (IndexOutOfRangeException) { return null; } }
    private static string Text(OdbcDataReader reader, string name) => Convert.ToString(Value(reader, name))?.Trim() ?? string.Empty;
    private static int Integer(OdbcDataReader reader, string name) => Convert.ToInt32(Value(reader, name) ?? 0);
    private static decimal Decimal(OdbcDataReader reader, string name) => Convert.ToDecimal(Value(reader, name) ?? 0m);
    /// <summary>
    /// Non-date values are parsed with the current culture; missing or unparsable values become
    /// DateTime.MinValue.
    /// </summary>
    private static DateTime Date(OdbcDataReader reader, string name) => Value(reader, name) is DateTime date ? date : DateTime.TryParse(Convert.ToString(Value(reader, name)), out DateTime parsed) ? parsed : DateTime.MinValue;
    /// <summary>
    /// A bool is returned as-is, and any numeric text that is non-zero, such as -1, counts as true.
    /// Other text is false.
    /// </summary>
    private static bool Boolean(OdbcDataReader reader, string name) { object? value = Value(reader, name); return value is bool b ? b : decimal.TryParse(Convert.ToString(value), out decimal number) && number != 0; }
    /// <summary>
    /// Returns 1 in place of 0; every other value is returned unchanged.
    /// </summary>
    private static decimal NonZero(decimal value) => value == 0m ? 1m : value;
}
