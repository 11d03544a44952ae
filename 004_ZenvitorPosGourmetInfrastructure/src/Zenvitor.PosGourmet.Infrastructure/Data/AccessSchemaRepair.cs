using System.Data.Odbc;
using System.Text.RegularExpressions;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Reparação mínima e explícita de bases Access antigas. Não recria tabelas antigas e nunca apaga
/// campos; apenas acrescenta estruturas necessárias ao contrato atual do ERP.
/// </summary>
internal static class AccessSchemaRepair
{
    /// <summary>
    /// Names are interpolated into DDL inside brackets, so only letters, digits and underscore are
    /// accepted, not starting with a digit: "Mesa_2" passes, "2Mesa" and "A]B" throw.
    /// </summary>
    private static readonly Regex IdentifierPattern = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    internal readonly record struct Column(string Name, string SqlType);

    /// <summary>
    /// A new table is built from createSql alone, so createSql must already hold every column. For
    /// an existing table only missing columns are added. Non-blank dataRepairs run in order in both
    /// cases and are not listed in the result.
    /// </summary>
    public static IReadOnlyList<string> EnsureTable(OdbcConnection connection, string table, string createSql, IReadOnlyList<Column> columns, params string[] dataRepairs)
    {
        RequireIdentifier(table);
        var repairs = new List<string>();
        if (!TableExists(connection, table))
        {
            Execute(connection, createSql);
            repairs.Add($"Tabela {table} criada");
        }
        else
        {
            repairs.AddRange(EnsureColumns(connection, table, columns));
        }

        foreach (var sql in dataRepairs.Where(sql => !string.IsNullOrWhiteSpace(sql)))
            Execute(connection, sql);
        return repairs;
    }

    public static IReadOnlyList<string> EnsureColumns(OdbcConnection connection, string table, IReadOnlyList<Column> columns)
    {
        RequireIdentifier(table);
        // Unlike EnsureTable, this never creates the table.
        if (!TableExists(connection, table))
            throw new InvalidOperationException($"A tabela estrutural {table} não existe e não pode ser reconstruída automaticamente.");

        var repairs = new List<string>();
        var available = ReadColumns(connection, table);
        // Names are compared ignoring case, so an existing "nome" satisfies a required "Nome".
        foreach (var column in columns.Where(column => !available.Contains(column.Name)))
        {
            RequireIdentifier(column.Name);
            try
            {
                Execute(connection, $"ALTER TABLE [{table}] ADD COLUMN [{column.Name}] {column.SqlType}");
            }
            catch (OdbcException) when (ReadColumns(connection, table).Contains(column.Name))
            {
                // O Access pode rejeitar o segundo DDL com o mesmo texto mesmo quando outra instância já
                // acrescentou o campo. Só considere a operação concluída se o schema provar isso.
            }
            // This is recorded even when another instance added the column, because the catch
            // filter accepts the error only once the schema shows the column. Any other ODBC error
            // propagates.
            repairs.Add($"Campo {table}.{column.Name} criado");
        }
        return repairs;
    }

    public static bool EnsureIndex(OdbcConnection connection, string table, string index, string createSql)
    {
        RequireIdentifier(table);
        RequireIdentifier(index);
        // Returns false only when the index is already visible; otherwise true, including when a
        // failed DDL was accepted as a duplicate.
        if (IndexExists(connection, table, index))
            return false;

        try
        {
            Execute(connection, createSql);
        }
        catch (OdbcException exception) when (IndexExists(connection, table, index) || IndexAlreadyExists(exception, index))
        {
            // O Access pode rejeitar a segunda execução com o mesmo texto do DDL em vez de expor
            // o estado idempotente através do schema ODBC. O schema continua a ser a prova.
        }
        return true;
    }

    /// <summary>Diferença testável e independente do Access para regras de schema.</summary>
    internal static IReadOnlyList<string> MissingColumns(IEnumerable<string> available, IEnumerable<Column> required)
    {
        // Example: available ["id", "NOME"] and required [Id, Nome, Preco] gives ["Preco"].
        var names = available.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return required.Where(column => !names.Contains(column.Name)).Select(column => column.Name).ToList();
    }

    private static HashSet<string> ReadColumns(OdbcConnection connection, string table)
    {
        // WHERE 1=0 with SchemaOnly yields the column names without reading any row.
        using var command = new OdbcCommand($"SELECT * FROM [{table}] WHERE 1=0", connection) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader(System.Data.CommandBehavior.SchemaOnly);
        return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    internal static bool TableExists(OdbcConnection connection, string table)
    {
        // Any ODBC error while reading the schema counts as a missing table, not just an unknown
        // name.
        try
        {
            ReadColumns(connection, table);
            return true;
        }
        catch (OdbcException)
        {
            return false;
        }
    }

    private static bool IndexExists(OdbcConnection connection, string table, string index)
    {
        try
        {
            // A row matches only when both the table name and the index name match, ignoring case.
            return connection.GetSchema("Indexes").Rows.Cast<System.Data.DataRow>().Any(row =>
                string.Equals(Convert.ToString(row["TABLE_NAME"]), table, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Convert.ToString(row["INDEX_NAME"]), index, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // O schema deste driver pode não expor índices; nesse caso a tentativa isolada de DDL
            // continua a ser a execução segura de reparação.
            return false;
        }
    }

    internal static bool IndexAlreadyExists(OdbcException exception, string index)
        => IsDuplicateIndexError(exception.Errors.Cast<OdbcError>().Select(error => error.SQLState), exception.Message, index);

    internal static bool IsDuplicateIndexError(IEnumerable<string?> sqlStates, string message, string index)
    {
        // O driver ACE localizado pode devolver HY511 (objeto duplicado) e mensagens localizadas tipo
        // "A tabela '<tab>' já tem um índice denominado '<index>'". Aceitar o estado canonico e o padrão de mensagem.
        if (sqlStates.Any(state => string.Equals(state, "HY511", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, "HYS11", StringComparison.OrdinalIgnoreCase)))
            return true;
        // The message must name this index and also contain a duplicate phrase. For example, "...
        // already has an index named 'IX_Mesa'" matches IX_Mesa but not IX_Prato.
        return message.Contains(index, StringComparison.OrdinalIgnoreCase)
            && (message.Contains("already has an index", StringComparison.OrdinalIgnoreCase)
                || message.Contains("already exists", StringComparison.OrdinalIgnoreCase)
                || message.Contains("já tem um índice", StringComparison.OrdinalIgnoreCase)
                || message.Contains("já possui um índice", StringComparison.OrdinalIgnoreCase)
                || message.Contains("já existe", StringComparison.OrdinalIgnoreCase));
    }

    private static void Execute(OdbcConnection connection, string sql)
    {
        // DDL and data repairs get 60 seconds, double the 30 allowed for schema reads.
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 60 };
        command.ExecuteNonQuery();
    }

    private static void RequireIdentifier(string value)
    {
        if (!IdentifierPattern.IsMatch(value))
            throw new ArgumentException($"Identificador Access inválido: {value}", nameof(value));
    }
}
