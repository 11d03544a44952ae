using System.Data.Odbc;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>
/// A company's Zenvitor ERP database in a temp folder, made as stubs/erp/setup.sh makes it (stubs/erp/schema.sql,
/// and stubs/erp/sample.sql when the test wants the sample company, run by the sqlite3 CLI) and opened by the code
/// through the Access driver name (the stubs/access-odbc stand-in, registered by setup.sh). The test's own rows follow
/// the schema. Configuration is what ZenvitorErpConfiguration would read for company 1, warehouse 1.
/// </summary>
public sealed class ErpDatabase : IDisposable
{
    /// <summary>The company and its restaurant warehouse: what every ERP company has.</summary>
    public const string Company = "INSERT INTO UNIDADES (ID, NIF) VALUES (1, '5417123450');\n"
        + "INSERT INTO SUB_UNIDADES (ID, UNIDADE_ID, NOME, DESCRICAO, OrigemStock) VALUES (1, 1, 'Restaurante', 'Sala', 0);\n";

    private readonly TempFolder _folder = new();

    public ErpDatabase(bool sampleCompany = false, string rows = "")
    {
        var stubs = StubsFolder();
        var script = _folder.File("create.sql");
        // Test rows run after the schema and the sample company, so they may change or drop what
        // those created; the newline keeps them from joining the last sample statement.
        System.IO.File.WriteAllText(script, System.IO.File.ReadAllText(Path.Combine(stubs, "schema.sql"))
            + (sampleCompany ? System.IO.File.ReadAllText(Path.Combine(stubs, "sample.sql")) : string.Empty) + "\n" + rows);
        DatabasePath = _folder.File("zenvitordb.accdb");
        // -bail makes sqlite3 stop at the first failing statement and exit non-zero, so a bad
        // schema or test row fails the test here with sqlite's error text rather than later in the
        // code under test.
        using (var sqlite = Process.Start(new ProcessStartInfo("sqlite3", $"-bail \"{DatabasePath}\" \".read '{script}'\"")
               { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!)
        {
            // Stdout is drained in the background while stderr is read, so neither pipe can fill
            // and block sqlite3 before it exits.
            var output = sqlite.StandardOutput.ReadToEndAsync();
            var error = sqlite.StandardError.ReadToEnd();
            sqlite.WaitForExit();
            output.Wait();
            Assert.True(sqlite.ExitCode == 0, error);
        }
        Configuration = new ZenvitorErpConfiguration
        {
            CompanyId = 1, CompanyName = "Restaurante de Teste", DatabasePath = DatabasePath, WarehouseId = 1,
            ProductImagesDirectory = _folder.File("Imagens")
        };
    }

    public string DatabasePath { get; }

    public ZenvitorErpConfiguration Configuration { get; }

    public string File(string name) => _folder.File(name);

    /// <summary>The company's own fiscal signing key (RSA, XML), as the ERP install holds it; named in the configuration.</summary>
    public void AddSigningKey()
    {
        using var rsa = new RSACryptoServiceProvider(1024);
        Configuration.FiscalSigningKeyPath = File("chave-assinatura.xml");
        // ToXmlString(true) writes the private parameters too, which the readiness check requires.
        System.IO.File.WriteAllText(Configuration.FiscalSigningKeyPath, rsa.ToXmlString(true));
    }

    public void Dispose() => _folder.Dispose();

    public void Execute(params string[] statements)
    {
        // Each statement runs in order on one connection, with no transaction: statements before a
        // failing one stay applied.
        using var connection = AccessOdbcConnectionFactory.Open(DatabasePath);
        foreach (var sql in statements)
        {
            using var command = new OdbcCommand(sql, connection);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>The first row of a query, as strings (Null as null).</summary>
    public string?[] Row(string sql)
    {
        using var connection = AccessOdbcConnectionFactory.Open(DatabasePath);
        using var command = new OdbcCommand(sql, connection);
        using var reader = command.ExecuteReader();
        // The SQL is the failure message when the query returns no row.
        Assert.True(reader.Read(), sql);
        return Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i))).ToArray();
    }

    public string? Scalar(string sql) => Row(sql)[0];

    /// <summary>An operator session as AccessErpUserAuthenticator opens it.</summary>
    public static ErpUserSession User(int id, int level, int profileId, string profileName = "Sala")
        => new(id, "OP" + id, "Operador " + id, level, profileId, profileName, 1, 0, PosWorkstationIdentity.CurrentOperationalWorkstation);

    /// <summary>
    /// Searches upward from the source file's folder (fixed at compile time), then from the
    /// assembly folder, so the stubs are found whether or not the sources sit beside the build
    /// output.
    /// </summary>
    private static string StubsFolder([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { Path.GetDirectoryName(source), AppDomain.CurrentDomain.BaseDirectory })
            for (var folder = start; !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
                if (System.IO.File.Exists(Path.Combine(folder, "stubs", "erp", "schema.sql")))
                    return Path.Combine(folder, "stubs", "erp");
        throw new FileNotFoundException("stubs/erp/schema.sql was not found above the test sources or assembly.");
    }
}
