/*
 * Turns ODBC failures into messages for the user and checks a company's database configuration.
 * Both checks walk the exception and its inner chain, matching SQLSTATE codes on OdbcException
 * errors or text in any message. IM004 means the driver is registered but failed to start, while
 * IM002 or similar wording means it is missing. For a missing driver, UserMessage looks up the
 * driver key in the 32-bit and 64-bit registry views to tell a bitness mismatch apart from a
 * driver that is not installed.
 */
using System.IO;
using System.Data.Odbc;
using Microsoft.Win32;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Converte falhas técnicas do ODBC em mensagens acionáveis para o utilizador final.
/// </summary>
public static class AccessOdbcDiagnostics
{
    private const string DriverName = "Microsoft Access Driver (*.mdb, *.accdb)";
    private const string DriverRegistryPath = @"SOFTWARE\ODBC\ODBCINST.INI\" + DriverName;

    public static string UserMessage(Exception exception)
    {
        var bitness = Environment.Is64BitProcess ? "64" : "32";
        // The start-up failure is tested first, so an exception that matches both the IM004 and
        // IM002 patterns gets the IM004 message.
        if (IsDriverInitializationFailure(exception))
        {
            return $"O controlador Microsoft Access de {bitness} bits está registado, mas não conseguiu iniciar (ODBC IM004). "
                + $"Repare ou reinstale o Microsoft Access Runtime/Database Engine de {bitness} bits e reinicie o Windows.";
        }
        // An exception that is not a driver problem keeps its own message unchanged.
        if (!IsMissingDriver(exception))
            return exception.Message;

        var matchingDriver = IsDriverInstalled(Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32);
        var oppositeDriver = IsDriverInstalled(Environment.Is64BitProcess ? RegistryView.Registry32 : RegistryView.Registry64);

        // Example: a 32-bit process that finds the driver only under the 64-bit view gets false
        // and true here, so the message reports a 32-bit process and a 64-bit driver.
        if (!matchingDriver && oppositeDriver)
        {
            var expected = Environment.Is64BitProcess ? "32" : "64";
            return $"A aplicação está a executar em {bitness} bits, mas o controlador Microsoft Access encontrado é de {expected} bits. "
                + "A aplicação e o controlador ODBC precisam da mesma arquitetura. Instale ou repare o Microsoft Access Runtime/Database Engine de 32 bits.";
        }

        // Reached when neither view has the driver, or when the matching view has it but the error
        // still looks like a missing driver.
        return $"O controlador ODBC «{DriverName}» de {bitness} bits não está instalado. "
            + (Environment.Is64BitOperatingSystem
                ? "Confirme a instalação de 32 bits em C:\\Windows\\SysWOW64\\odbcad32.exe."
                : "Instale o Microsoft Access Database Engine/Runtime correspondente antes de abrir a aplicação.");
    }

    /// <summary>
    /// Valida a ligação durante a configuração da empresa. Isto impede guardar uma
    /// configuração aparentemente válida que falhará no arranque ou na primeira operação.
    /// </summary>
    public static void VerifyConnection(ZenvitorErpConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The file is checked first, so a wrong path gives a FileNotFoundException rather than an
        // ODBC error.
        if (!File.Exists(configuration.DatabasePath))
            throw new FileNotFoundException("A base de dados configurada para a empresa não foi encontrada.", configuration.DatabasePath);

        // The connection is opened read-only only to prove that it works, and it is disposed at
        // once.
        using var _ = AccessOdbcConnectionFactory.Open(configuration, readOnly: true);
    }

    public static bool IsDriverProblem(Exception exception)
        => IsDriverInitializationFailure(exception) || IsMissingDriver(exception);

    private static bool IsMissingDriver(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is OdbcException odbc && odbc.Errors.Cast<OdbcError>().Any(error => error.SQLState == "IM002"))
                return true;
            // Text matching catches failures that are not OdbcException or that carry the code
            // only in their message.
            if (current.Message.Contains("IM002", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("Nenhum controlador predefinido", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("no default driver", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("Can't open lib", StringComparison.OrdinalIgnoreCase)) // unixODBC
                return true;
        }
        return false;
    }

    private static bool IsDriverInitializationFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is OdbcException odbc && odbc.Errors.Cast<OdbcError>().Any(error => error.SQLState == "IM004"))
                return true;
            if (current.Message.Contains("IM004", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("SQLAllocHandle", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static bool IsDriverInstalled(RegistryView view)
    {
        // 32-bit Windows has no 64-bit view, so that lookup reports the driver as absent without
        // touching the registry.
        if (!Environment.Is64BitOperatingSystem && view == RegistryView.Registry64)
            return false;
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var driver = hive.OpenSubKey(DriverRegistryPath);
            return driver is not null;
        }
        catch
        {
            return false;
        }
    }
}
