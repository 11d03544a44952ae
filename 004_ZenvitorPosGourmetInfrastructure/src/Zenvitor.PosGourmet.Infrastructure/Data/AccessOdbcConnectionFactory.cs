/*
 * Opens Access databases over ODBC by trying one or two driver names in turn and returning the
 * first connection that opens. The configuration overload only unpacks the path and credentials.
 * The string overload picks the driver list from the file extension and builds each connection
 * string through BuildConnectionString. It collects each failure, so when no driver works the
 * caller gets one InvalidOperationException whose inner AggregateException holds every attempt's
 * error.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Cria ligações ODBC ao Access usando o driver 32-bit requerido pelo Zenvitor Omni.
/// </summary>
public static class AccessOdbcConnectionFactory
{
    public const string AceDriver = "Microsoft Access Driver (*.mdb, *.accdb)";
    public const string JetDriver = "Microsoft Access Driver (*.mdb)";

    public static OdbcConnection Open(ZenvitorErpConfiguration configuration, bool readOnly)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return Open(configuration.DatabasePath, configuration.UserName, configuration.Password, readOnly);
    }

    public static OdbcConnection Open(string databasePath, string? userName = null, string? password = null, bool readOnly = false)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("O caminho da base de dados é obrigatório.", nameof(databasePath));

        // A .mdb file tries the older driver name first and then the combined one. Any other
        // extension, such as .accdb, gets only the combined driver.
        var drivers = Path.GetExtension(databasePath).Equals(".mdb", StringComparison.OrdinalIgnoreCase)
            ? new[] { JetDriver, AceDriver }
            : new[] { AceDriver };
        var failures = new List<Exception>();
        foreach (var driver in drivers)
        {
            var connection = new OdbcConnection(BuildConnectionString(databasePath, driver, userName, password, readOnly));
            try
            {
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                // A connection that failed to open is disposed here. Only a connection that opened
                // is returned, and the caller then owns it.
                connection.Dispose();
                failures.Add(ex);
            }
        }

        throw new InvalidOperationException(
            "Não foi possível abrir a base de dados com os controladores Access de 32 bits (" + string.Join(" ou ", drivers) + ").",
            new AggregateException(failures));
    }

    internal static string BuildConnectionString(string databasePath, string driver, string? userName, string? password, bool readOnly)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("O caminho da base de dados é obrigatório.", nameof(databasePath));
        if (string.IsNullOrWhiteSpace(driver))
            throw new ArgumentException("O controlador Access é obrigatório.", nameof(driver));

        // A blank user name becomes Admin and a null password becomes empty. Exclusive is always
        // 0, and readOnly maps to 1 or 0.
        return new OdbcConnectionStringBuilder
        {
            Driver = driver,
            ["Dbq"] = databasePath,
            ["Uid"] = string.IsNullOrWhiteSpace(userName) ? "Admin" : userName,
            ["Pwd"] = password ?? string.Empty,
            ["ReadOnly"] = readOnly ? "1" : "0",
            ["Exclusive"] = "0"
        }.ConnectionString;
    }
}
