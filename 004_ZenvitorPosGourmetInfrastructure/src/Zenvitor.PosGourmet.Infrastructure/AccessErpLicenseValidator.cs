/*
 * Reads the ERP license over a read-only ODBC connection and combines the latest LICENCA row, the
 * LICENCA_MODULOS rows, this workstation's LICENCA_POSTOS row and the NIF of the unit owning the
 * configured warehouse. Read always sets LicenseRecordAuthentic and WorkstationAuthenticated to
 * false. RequireValidForDocumentClosing and ReadCompanyModules both build on Read's result.
 * EnsureCurrentWorkstationRegistered is the only method that writes, and it inserts a workstation
 * row only when none exists.
 */
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Lê a licença da empresa nas tabelas LICENCA, LICENCA_MODULOS e LICENCA_POSTOS do Zenvitor ERP.
/// A autenticidade do registo só pode ser confirmada com a chave de verificação do fabricante, que não faz
/// parte desta árvore: nenhum registo é dado como autêntico e a emissão de documentos fica recusada.
/// </summary>
public sealed class AccessErpLicenseValidator
{
    /// <summary>
    /// Checked against both the licensed module names and the workstation's semicolon-separated
    /// module list.
    /// </summary>
    private const string PosModuleCode = "P";
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpLicenseValidator(ZenvitorErpConfiguration configuration)
        => _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

    public ErpLicenseValidationResult Read()
    {
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);
        // Tax number of the unit that owns the configured warehouse, or empty when there is none.
        var fiscalTaxPayer = Scalar(connection,
            "SELECT TOP 1 U.NIF FROM SUB_UNIDADES AS S INNER JOIN UNIDADES AS U ON U.ID=S.UNIDADE_ID WHERE S.ID=?",
            _configuration.WarehouseId);
        // Only the row with the highest ID is read.
        using var command = new OdbcCommand("SELECT TOP 1 HASH,CLIENTE,CONTRIBUINTE,DATAINICIO,DATAFIM FROM LICENCA ORDER BY ID DESC", connection);
        using var reader = command.ExecuteReader();
        // Without a license row, every field is empty or false except the warehouse tax number,
        // and the result carries a not-found message.
        if (!reader.Read())
            return new(string.Empty, string.Empty, string.Empty, null, null, 0, string.Empty, string.Empty, string.Empty,
                false, false, false, false, fiscalTaxPayer, "A licença do Zenvitor ERP não foi encontrada nesta empresa.");
        var hash = Text(reader, 0);
        var client = Text(reader, 1);
        var taxPayer = Text(reader, 2);
        var start = reader.IsDBNull(3) ? (DateTime?)null : Convert.ToDateTime(reader.GetValue(3));
        var end = reader.IsDBNull(4) ? (DateTime?)null : Convert.ToDateTime(reader.GetValue(4));
        // The reader is closed before further commands run on the same connection.
        reader.Close();
        var modules = ReadModules(connection);
        var (workstationId, serial, workstationModules) = ReadWorkstation(connection);
        var registered = string.Join(";", modules.Select(ErpCompanyModuleOverview.ModuleName));
        // A blank license tax number never matches; otherwise it is compared case-insensitively
        // with the warehouse unit's number.
        var fiscalMatches = taxPayer.Length > 0 && string.Equals(taxPayer, fiscalTaxPayer, StringComparison.OrdinalIgnoreCase);
        // The POS module must be among the registered modules and also in this workstation's list.
        // The list match ignores case, so "A;p" contains it, while the module name comparison is
        // exact.
        var posLicensed = modules.Any(m => ErpCompanyModuleOverview.ModuleName(m) == PosModuleCode)
            && workstationModules.Split(';').Contains(PosModuleCode, StringComparer.OrdinalIgnoreCase);
        return new(hash, client, taxPayer, start, end, workstationId, serial, workstationModules, registered,
            LicenseRecordAuthentic: false, WorkstationAuthenticated: false, posLicensed, fiscalMatches, fiscalTaxPayer,
            "Não foi possível confirmar a autenticidade da licença do Zenvitor ERP. A emissão de documentos está bloqueada.");
    }

    /// <summary>
    /// Throws InvalidOperationException with the result message when the result does not allow
    /// issuing documents.
    /// </summary>
    public ErpLicenseValidationResult RequireValidForDocumentClosing()
    {
        var result = Read();
        if (!result.CanIssueDocuments) throw new InvalidOperationException(result.Message);
        return result;
    }

    /// <summary>
    /// Reads the license first, then opens a second connection for the modules. Missing start or
    /// end dates are passed as DateTime.MinValue.
    /// </summary>
    public ErpCompanyModuleOverview ReadCompanyModules()
    {
        var license = Read();
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);
        return ErpCompanyModuleOverview.Build(license.LicenseRecordAuthentic, license.FiscalIdentityMatches,
            license.StartDate ?? DateTime.MinValue, license.EndDate ?? DateTime.MinValue, ReadModules(connection), DateTime.Today);
    }

    /// <summary>Regista este posto na lista de postos da licença; não decide nada sobre a validade.</summary>
    public void EnsureCurrentWorkstationRegistered()
    {
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, readOnly: false);
        // The insert is skipped when a row for this workstation name already exists.
        if (ReadWorkstation(connection).Id > 0) return;
        using var insert = new OdbcCommand("INSERT INTO LICENCA_POSTOS (POSTO,SERIAL,MODULOS,DATAREGISTO) VALUES (?,?,?,?)", connection);
        insert.Parameters.Add("@posto", OdbcType.VarChar, 100).Value = PosWorkstationIdentity.LegacyWorkstation;
        insert.Parameters.Add("@serial", OdbcType.VarChar, 100).Value = Environment.MachineName.ToUpperInvariant();
        // The new row starts with an empty module list, so Read reports the POS module as not
        // licensed for this workstation.
        insert.Parameters.Add("@modulos", OdbcType.VarChar, 255).Value = string.Empty;
        insert.Parameters.Add("@data", OdbcType.DateTime).Value = DateTime.Now;
        insert.ExecuteNonQuery();
    }

    private static List<ErpCompanyLicenseModule> ReadModules(OdbcConnection connection)
    {
        using var command = new OdbcCommand("SELECT CODIGO,MODULO_ID,DESCRICAO,DATAINICIO,DATAFIM,ASSINATURA FROM LICENCA_MODULOS ORDER BY MODULO_ID", connection);
        using var reader = command.ExecuteReader();
        var modules = new List<ErpCompanyLicenseModule>();
        while (reader.Read())
            modules.Add(new(Text(reader, 0), reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)), Text(reader, 2),
                reader.IsDBNull(3) ? null : Convert.ToDateTime(reader.GetValue(3)),
                reader.IsDBNull(4) ? null : Convert.ToDateTime(reader.GetValue(4)),
                Text(reader, 5).Length > 0));
        return modules;
    }

    private static (long Id, string Serial, string Modules) ReadWorkstation(OdbcConnection connection)
    {
        using var command = new OdbcCommand("SELECT TOP 1 ID,SERIAL,MODULOS FROM LICENCA_POSTOS WHERE POSTO=?", connection);
        command.Parameters.Add("@posto", OdbcType.VarChar, 100).Value = PosWorkstationIdentity.LegacyWorkstation;
        using var reader = command.ExecuteReader();
        // Returns id 0 with an empty serial and module list when the workstation has no row.
        return reader.Read() ? (Convert.ToInt64(reader.GetValue(0)), Text(reader, 1), Text(reader, 2)) : (0, string.Empty, string.Empty);
    }

    private static string Scalar(OdbcConnection connection, string sql, int id)
    {
        using var command = new OdbcCommand(sql, connection);
        command.Parameters.Add("@id", OdbcType.Int).Value = id;
        // A null result becomes empty text.
        return Convert.ToString(command.ExecuteScalar())?.Trim() ?? string.Empty;
    }

    private static string Text(OdbcDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal))?.Trim() ?? string.Empty;
}
