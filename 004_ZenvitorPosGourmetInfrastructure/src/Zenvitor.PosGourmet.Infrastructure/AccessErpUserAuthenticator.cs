/*
 * Authenticates POS operators against the ERP's UTILIZADOR table over ODBC and manages first-login
 * password changes. All user lookups go through ReadUser, which looks up the trimmed login and
 * rejects users who are inactive or lack POS access before the password is examined. Authenticate
 * compares the stored password ordinally and builds a session from the configured warehouse and
 * the workstation's cash register type. DetectInitialPasswordRequirement and ChangePassword drive
 * the forced-change flow, and ChangePassword clears PASSWORD_INICIAL when it writes the new value.
 */
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Autentica os operadores do POS na tabela UTILIZADOR do Zenvitor ERP. A palavra-passe está em
/// UTILIZADOR.PASSWORD tal como o ERP a guarda; PASSWORD_INICIAL marca a palavra-passe atribuída pelo ERP,
/// que tem de ser substituída no primeiro início de sessão.
/// </summary>
public sealed class AccessErpUserAuthenticator : IOperatorCredentialAuthenticator
{
    /// <summary>
    /// ReadUser reads these columns by position (6 LOGIN_TIPO, 7 UtilizaPOS, 8 PASSWORD, 9
    /// PASSWORD_INICIAL), so reordering them breaks the reads.
    /// </summary>
    private const string UserSql = """
        SELECT U.ID, U.LOGIN_NOME, U.NOME, U.NIVEL_ID, U.PERFIL, P.NOME AS PerfilNome,
         U.LOGIN_TIPO, U.UtilizaPOS, U.[PASSWORD], U.PASSWORD_INICIAL
         FROM UTILIZADOR AS U LEFT JOIN UTILIZADOR_PERFIL AS P ON U.PERFIL=P.ID
         WHERE U.LOGIN_NOME=?
        """;
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpUserAuthenticator(ZenvitorErpConfiguration configuration) => _configuration = configuration;

    public IReadOnlyList<ErpLoginUser> ReadPosUsers()
    {
        using var c = OpenConnection(readOnly: true);
        // Uses the same active-and-POS filter that ReadUser enforces, sorted by name; columns 0 to
        // 5 map to the ErpLoginUser fields.
        using var cmd = new OdbcCommand("""
            SELECT U.ID, U.LOGIN_NOME, U.NOME, U.NIVEL_ID, U.PERFIL, P.NOME AS PerfilNome
             FROM UTILIZADOR AS U LEFT JOIN UTILIZADOR_PERFIL AS P ON U.PERFIL=P.ID
             WHERE U.LOGIN_TIPO=0 AND U.UtilizaPOS<>0
             ORDER BY U.NOME
            """, c);
        // A primeira utilização no Access pode demorar para aquecer o motor ODBC.
        cmd.CommandTimeout = 20;
        using var r = cmd.ExecuteReader();
        var users = new List<ErpLoginUser>();
        while (r.Read())
            users.Add(new ErpLoginUser(Integer(r, 0), Text(r, 1), Text(r, 2), Integer(r, 3), Integer(r, 4), Text(r, 5)));
        return users;
    }

    public ErpUserSession Authenticate(string loginName, string credential)
    {
        using var c = OpenConnection(readOnly: true);
        // An unknown login and a wrong password produce the same message. An empty stored password
        // requires a change before any comparison is made.
        var user = ReadUser(c, null, loginName)
            ?? throw new OperatorLoginDeniedException(OperatorLoginDenial.InvalidCredential, "Utilizador ou palavra-passe incorrectos.");
        if (user.Password.Length == 0) throw new ErpPasswordChangeRequiredException(ErpInitialPasswordReason.EmptyPassword);
        // The comparison is ordinal, so it is case-sensitive, and a null credential counts as an
        // empty string.
        if (!string.Equals(user.Password, credential ?? string.Empty, StringComparison.Ordinal))
            throw new OperatorLoginDeniedException(OperatorLoginDenial.InvalidCredential, "Utilizador ou palavra-passe incorrectos.");
        // The initial-password flag is raised only after the password has matched.
        if (user.InitialPassword) throw new ErpPasswordChangeRequiredException(ErpInitialPasswordReason.OriginalPassword);
        var workstation = PosWorkstationIdentity.CurrentOperationalWorkstation;
        // The cash register type comes from ReadWorkstationCashRegisterTypeId on the same
        // connection and is 0 when none is configured.
        return new ErpUserSession(user.Id, user.LoginName, user.DisplayName, user.Level, user.ProfileId, user.ProfileName,
            _configuration.WarehouseId, ReadWorkstationCashRegisterTypeId(c, workstation), workstation);
    }

    /// <summary>Indica se a conta ainda tem de definir a palavra-passe (sem palavra-passe, ou a inicial do ERP confirmada por <paramref name="credential"/>).</summary>
    public ErpInitialPasswordReason? DetectInitialPasswordRequirement(string loginName, string credential)
    {
        using var c = OpenConnection(readOnly: true);
        var user = ReadUser(c, null, loginName)
            ?? throw new OperatorLoginDeniedException(OperatorLoginDenial.NoAccess, "O utilizador já não existe no Zenvitor ERP.");
        // An empty stored password is reported whatever the credential is. OriginalPassword is
        // reported only when the account is flagged and the credential matches.
        if (user.Password.Length == 0) return ErpInitialPasswordReason.EmptyPassword;
        return user.InitialPassword && string.Equals(user.Password, credential ?? string.Empty, StringComparison.Ordinal)
            ? ErpInitialPasswordReason.OriginalPassword
            : null;
    }

    public void ChangePassword(string loginName, string existingPassword, string newPassword, ErpInitialPasswordReason? initialReason)
    {
        newPassword ??= string.Empty;
        // A password of only spaces is rejected, but the length rule counts the untrimmed value,
        // so "ab c" (4 characters) is accepted.
        if (newPassword.Trim().Length == 0) throw new InvalidOperationException("Introduza a nova palavra-passe.");
        if (newPassword.Length < 4) throw new InvalidOperationException("A nova palavra-passe deve ter pelo menos 4 caracteres.");
        using var c = OpenConnection(readOnly: false);
        using var t = c.BeginTransaction();
        var user = ReadUser(c, t, loginName)
            ?? throw new OperatorLoginDeniedException(OperatorLoginDenial.NoAccess, "O utilizador já não existe no Zenvitor ERP.");
        // With EmptyPassword, existingPassword is ignored; every other case requires the current
        // password to match.
        if (initialReason == ErpInitialPasswordReason.EmptyPassword)
        {
            // Sem palavra-passe anterior só se aceita quando a conta de facto não a tem.
            if (user.Password.Length > 0)
                throw new InvalidOperationException("A conta já tem palavra-passe. Introduza a palavra-passe actual para a alterar.");
        }
        else if (!string.Equals(user.Password, existingPassword ?? string.Empty, StringComparison.Ordinal))
            throw new OperatorLoginDeniedException(OperatorLoginDenial.InvalidCredential, "A palavra-passe actual está incorrecta.");
        if (string.Equals(user.Password, newPassword, StringComparison.Ordinal))
            throw new InvalidOperationException("A nova palavra-passe deve ser diferente da actual.");
        // Writes the new password and clears PASSWORD_INICIAL in one update, which must affect
        // exactly one row before the commit.
        using var update = Command("UPDATE UTILIZADOR SET [PASSWORD]=?, PASSWORD_INICIAL=? WHERE ID=?", c, t, newPassword, false, user.Id);
        if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível gravar a nova palavra-passe.");
        t.Commit();
    }

    private static UserRow? ReadUser(OdbcConnection c, OdbcTransaction? t, string loginName)
    {
        using var cmd = Command(UserSql, c, t, (loginName ?? string.Empty).Trim());
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // A null PASSWORD becomes an empty string. A null LOGIN_TIPO counts as 1 and is therefore
        // rejected by the access check that follows.
        var user = new UserRow(Integer(r, 0), Text(r, 1), Text(r, 2), Integer(r, 3), Integer(r, 4), Text(r, 5),
            r.IsDBNull(8) ? string.Empty : Convert.ToString(r.GetValue(8)) ?? string.Empty, Boolean(r, 9));
        // LOGIN_TIPO=0 é o utilizador activo; UtilizaPOS dá acesso ao POS.
        if ((r.IsDBNull(6) ? 1 : Integer(r, 6)) != 0 || !Boolean(r, 7))
            throw new OperatorLoginDeniedException(OperatorLoginDenial.NoAccess, "O utilizador não está activo ou não tem acesso ao POS.");
        return user;
    }

    /// <summary>
    /// Takes the highest-ID row for this workstation. Returns 0 when there is no row, the value is
    /// null, or the query raises an OdbcException.
    /// </summary>
    private static int ReadWorkstationCashRegisterTypeId(OdbcConnection c, string workstation)
    {
        try
        {
            using var cmd = Command("SELECT TOP 1 TIPO_CAIXA_ID FROM POSGOURMET_POSTO_CAIXA WHERE POSTO=? ORDER BY ID DESC", c, null, workstation);
            var value = cmd.ExecuteScalar();
            return value is null or DBNull ? 0 : Convert.ToInt32(value);
        }
        catch (OdbcException)
        {
            // A tabela POSGOURMET_* é criada pelo POS na primeira abertura de turnos; até lá não há caixa do posto.
            return 0;
        }
    }

    private sealed record UserRow(int Id, string LoginName, string DisplayName, int Level, int ProfileId, string ProfileName, string Password, bool InitialPassword);

    private OdbcConnection OpenConnection(bool readOnly) => AccessOdbcConnectionFactory.Open(_configuration, readOnly);

    private static OdbcCommand Command(string sql, OdbcConnection c, OdbcTransaction? t, params object?[] values)
    {
        var cmd = new OdbcCommand(sql, c, t); cmd.CommandTimeout = 40;
        foreach (var v in values) cmd.Parameters.AddWithValue("@p", v ?? DBNull.Value);
        return cmd;
    }
    /// <summary>
    /// Null becomes "" and other values are trimmed, so the display and login names come back
    /// without padding.
    /// </summary>
    private static string Text(OdbcDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i))?.Trim() ?? "";
    private static int Integer(OdbcDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
    private static bool Boolean(OdbcDataReader r, int i)
    {
        if (r.IsDBNull(i)) return false;
        var value = r.GetValue(i);
        // Accepts either a bool or a numeric flag, so any non-zero number (for example -1) is true
        // and 0 is false.
        return value is bool b ? b : Convert.ToDecimal(value) != 0;
    }
}
