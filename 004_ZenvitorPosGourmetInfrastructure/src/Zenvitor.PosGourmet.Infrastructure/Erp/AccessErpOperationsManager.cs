/*
 * Reads and writes the POS's rooms, tables, per-workstation visibility of rooms and product
 * families, the cash-register type bound to each workstation, and cash shifts, all in an Access
 * database over ODBC. Methods that touch the database open a connection through OpenConnection and
 * dispose it before returning, so no connection is held between calls. SaveRoom, the visibility
 * and register-type saves, OpenShift and CloseShift each run their writes in one transaction that
 * is committed only at the end. Shift rules depend on the user's Level (the code tells apart 0 or
 * less, 1, 2 and 3 or more), on the workstation's saved register type and on the server prefix of
 * the shift's workstation. The only state kept between calls is the shift chosen for sales, which
 * later reads drop once that shift closes or is no longer the highest shift ID.
 */
using System.Data.Odbc;
using System.Text;
using Zenvitor.PosGourmet.Core;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class AccessErpOperationsManager
{
    /// <summary>
    /// Handed to the connection factory on every OpenConnection call.
    /// </summary>
    private readonly ZenvitorErpConfiguration _configuration;
    /// <summary>
    /// Shift picked for sales by UseShiftForSales, UseSharedShiftForSales or OpenShift. Null means
    /// sales fall back to the latest open shift of CurrentWorkstation. CloseShift clears it for the
    /// shift it closes, and ReadOpenShiftIdForSales clears it once it is no longer valid. It lives
    /// only in this instance and is not stored in the database.
    /// </summary>
    private int? _selectedShiftForSalesId;
    /// <summary>
    /// Counts a shift's documents still in progress: not blocked, not annulled, never Tipo_ID -100,
    /// and Tipo_ID -102 only when its absolute total exceeds 0.0001. A -102 document with a total
    /// of 0 or null is left out, while one of 0.01 counts. ReadShift and CloseShift share it, each
    /// binding the shift ID as the single parameter.
    /// </summary>
    private const string OpenAccountsSql = """
        SELECT Count(F.ID) FROM FACTURAS AS F
         WHERE F.Caixa_ID=? AND (F.Bloqueada=0 OR F.Bloqueada Is Null)
         AND (F.Anulada=0 OR F.Anulada Is Null)
         AND F.Tipo_ID<>-100
         AND (F.Tipo_ID<>-102 OR Abs(IIf(IsNull(F.TOTAL),0,F.TOTAL))>0.0001)
        """;

    /// <summary>
    /// Workstation name used for shifts and for the register-type binding; the comparisons against
    /// it elsewhere ignore case.
    /// </summary>
    public string CurrentWorkstation => PosWorkstationIdentity.CurrentOperationalWorkstation;
    /// <summary>
    /// Name that ReadRooms and ReadFamilies expand into
    /// PosWorkstationIdentity.CurrentRoomVisibilityCandidates.
    /// </summary>
    public string CurrentRoomVisibilityWorkstation => PosWorkstationIdentity.CurrentRoomVisibilityWorkstation;

    /// <summary>
    /// The three application tables are ensured on every construction, each with its own writable
    /// connection, before any other method can query them.
    /// </summary>
    public AccessErpOperationsManager(ZenvitorErpConfiguration configuration)
    {
        _configuration = configuration;
        EnsureStationRoomsTable();
        EnsureStationFamiliesTable();
        EnsureWorkstationRegisterTable();
    }

    /// <summary>
    /// Builds the list of known workstation names from the current visibility workstation plus the
    /// names found in the room-visibility table, the family-visibility table and the shift table.
    /// </summary>
    public IReadOnlyList<string> ReadWorkstations()
    {
        using var c = OpenConnection(true);
        // Seeded with the current visibility workstation so that it appears even when no table
        // mentions it. The case-insensitive set merges names that differ only by case.
        var items = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { CurrentRoomVisibilityWorkstation };
        // A failing query on either visibility table only leaves that table's names out and the
        // method goes on. The shift-table query further down has no such guard, so its failure
        // reaches the caller.
        try
        {
            // `POSTO & ''` turns null into an empty string, so the length test drops both null and
            // blank names.
            using var visibleCommand = new OdbcCommand(
                "SELECT DISTINCT POSTO FROM POSGOURMET_POSTO_SALAS WHERE Len(Trim(POSTO & ''))>0",
                c);
            using var existing = visibleCommand.ExecuteReader();
            while (existing.Read())
            {
                items.Add(Text(existing, 0));
            }
        }
        catch
        {
        }

        try
        {
            using var visibleCommand = new OdbcCommand(
                "SELECT DISTINCT POSTO FROM POSGOURMET_POSTO_FAMILIAS WHERE Len(Trim(POSTO & ''))>0",
                c);
            using var existing = visibleCommand.ExecuteReader();
            while (existing.Read())
            {
                items.Add(Text(existing, 0));
            }
        }
        catch
        {
        }

        using var workstationCommand = new OdbcCommand(
            "SELECT DISTINCT POSTO FROM SUB_UNIDADES_CAIXAS WHERE Len(Trim(POSTO & ''))>0", c);
        using var workstationReader = workstationCommand.ExecuteReader();
        while (workstationReader.Read())
        {
            items.Add(Text(workstationReader, 0));
        }
        // Sorted with the default string comparer into a new list.
        return items.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Returns every room, each flagged visible or hidden for the given workstation.
    /// </summary>
    public IReadOnlyList<ErpRoomItem> ReadRooms(string workstation)
    {
        using var c = OpenConnection(readOnly: true);
        var visibleRooms = new HashSet<int>();
        // When the name equals the current visibility workstation, several candidate names are
        // tried in order. Any other name is looked up on its own.
        var candidates = workstation.Equals(CurrentRoomVisibilityWorkstation, StringComparison.OrdinalIgnoreCase)
            ? PosWorkstationIdentity.CurrentRoomVisibilityCandidates
            : [workstation];
        // The first candidate that has any saved row wins and the loop stops there. Its rows with
        // VISIVEL true become the visible set.
        foreach (var candidate in candidates)
        {
            var candidateHasSavedConfiguration = false;
            using var cmd = new OdbcCommand(
                "SELECT SALA_ID, VISIVEL FROM POSGOURMET_POSTO_SALAS WHERE POSTO=?", c);
            cmd.Parameters.Add("@station", OdbcType.VarChar, 100).Value = candidate;
            using var readerSaved = cmd.ExecuteReader();
            while (readerSaved.Read())
            {
                candidateHasSavedConfiguration = true;
                if (Boolean(readerSaved, 1))
                {
                    visibleRooms.Add(Integer(readerSaved, 0));
                }
            }
            if (candidateHasSavedConfiguration)
            {
                break;
            }
        }

        // A saved configuration exists when visible rows were found or when any candidate has a
        // mapping row at all, even one where every room is hidden. Without one every room is
        // visible; with one only the listed visible rooms are. Example: a candidate has rows for
        // rooms 1 and 2, both VISIVEL false, so visibleRooms stays empty, the mapping is still
        // found, and both rooms come back hidden.
        var hasSavedConfiguration = visibleRooms.Count > 0 || HasRoomVisibilityMapping(c, candidates);
        using var reader = new OdbcCommand("SELECT ID, SALA, DESCRICAO FROM SALAS ORDER BY SALA", c).ExecuteReader();
        var rooms = new List<ErpRoomItem>();
        while (reader.Read())
        {
            rooms.Add(new ErpRoomItem(Integer(reader, 0), Text(reader, 1), Text(reader, 2),
                !hasSavedConfiguration || visibleRooms.Contains(Integer(reader, 0))));
        }
        return rooms;
    }

    /// <summary>
    /// Returns true as soon as one candidate has a row in POSGOURMET_POSTO_SALAS. Returns false
    /// when none has a row or the candidate list is empty.
    /// </summary>
    private static bool HasRoomVisibilityMapping(OdbcConnection connection, IEnumerable<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            using var command = Command(
                "SELECT Count(*) FROM POSGOURMET_POSTO_SALAS WHERE POSTO=?", connection, null, candidate);
            if (Convert.ToInt32(command.ExecuteScalar()) > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lists the tables of one room, each with its count of open accounts.
    /// </summary>
    public IReadOnlyList<ErpTableItem> ReadTables(int roomId)
    {
        using var c = OpenConnection(true);
        // Tables are linked to rooms by the SALA text, not by ID, so renaming a room must also
        // rewrite MESAS.SALA (SaveRoom does this). Contas counts the invoices on the table that
        // are not annulled, not blocked and not closed, with null flags counting as 0. Val(M.MESA)
        // sorts numeric names by value, so "2" comes before "10", and the text breaks ties.
        using var cmd = new OdbcCommand("""
            SELECT M.ID, S.ID, M.SALA, M.MESA, M.LUGARES, M.Bloqueada,
             (SELECT Count(F.ID) FROM FACTURAS AS F WHERE F.MesaID=M.ID AND (F.Anulada=0 OR F.Anulada Is Null) AND (F.bloqueada=0 OR F.bloqueada Is Null) AND (F.Fechado=0 OR F.Fechado Is Null)) AS Contas
             FROM MESAS AS M INNER JOIN SALAS AS S ON M.SALA=S.SALA WHERE S.ID=? ORDER BY Val(M.MESA), M.MESA
            """, c);
        cmd.Parameters.Add("@room", OdbcType.Int).Value = roomId;
        using var r = cmd.ExecuteReader();
        var items = new List<ErpTableItem>();
        while (r.Read())
        {
            items.Add(new ErpTableItem(
                Integer(r, 0), Integer(r, 1), Text(r, 2), Text(r, 3), Integer(r, 4),
                Boolean(r, 5), Integer(r, 6)));
        }
        return items;
    }

    /// <summary>
    /// Creates a room when id is 0 or less, otherwise renames and updates it. Returns the room's
    /// ID.
    /// </summary>
    public int SaveRoom(int id, string name, string description)
    {
        name = name.Trim();
        // The name is trimmed, and a blank name is refused before any connection opens.
        if (name.Length == 0) throw new InvalidOperationException("Introduza o nome da sala.");
        using var c = OpenConnection(false);
        using var t = c.BeginTransaction();
        // The duplicate check ignores case through UCase and excludes the room being edited.
        // Saving a room under its own name with only a case change therefore passes.
        using var duplicate = Command(
            "SELECT Count(*) FROM SALAS WHERE UCase(SALA)=UCase(?) AND ID<>?", c, t, name, id);
        if (Convert.ToInt32(duplicate.ExecuteScalar()) > 0) throw new InvalidOperationException("Já existe uma sala com este nome.");
        if (id <= 0)
        {
            using (var insert = Command(
                "INSERT INTO SALAS (SALA, DESCRICAO, NivelAutorizacao) VALUES (?, ?, 0)", c, t, name, description.Trim()))
            {
                insert.ExecuteNonQuery();
            }
            // @@IDENTITY is read on the same connection and transaction right after the insert, so
            // it returns the counter value assigned to that insert.
            using var identity = new OdbcCommand("SELECT @@IDENTITY", c, t);
            id = Convert.ToInt32(identity.ExecuteScalar());
        }
        else
        {
            // The old name must be read before SALAS changes, because tables reference their room
            // by name. MESAS rows are moved to the new name first, then SALAS is updated. Both
            // steps share the transaction, so if either fails, disposing t without a commit undoes
            // both.
            using var allocationCommand = Command("SELECT SALA FROM SALAS WHERE ID=?", c, t, id);
            var oldName = Convert.ToString(allocationCommand.ExecuteScalar()) ?? string.Empty;
            using var tables = Command("UPDATE MESAS SET SALA=? WHERE SALA=?", c, t, name, oldName);
            tables.ExecuteNonQuery();
            using var update = Command("UPDATE SALAS SET SALA=?, DESCRICAO=? WHERE ID=?", c, t, name, description.Trim(), id);
            update.ExecuteNonQuery();
        }
        t.Commit();
        return id;
    }

    /// <summary>
    /// Refused while any table still references the room's name. Otherwise the room's visibility
    /// rows are removed for every workstation, and then the room itself is deleted.
    /// </summary>
    public void DeleteRoom(int id)
    {
        using var c = OpenConnection(false);
        using (var count = Command("SELECT Count(*) FROM MESAS AS M INNER JOIN SALAS AS S ON M.SALA=S.SALA WHERE S.ID=?", c, null, id))
            if (Convert.ToInt32(count.ExecuteScalar()) > 0) throw new InvalidOperationException("Remova ou transfira primeiro as mesas desta sala.");
        using (var station = Command("DELETE FROM POSGOURMET_POSTO_SALAS WHERE SALA_ID=?", c, null, id))
            station.ExecuteNonQuery();
        using var delete = Command("DELETE FROM SALAS WHERE ID=?", c, null, id);
        delete.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates a table when id is 0 or less, otherwise updates it. MESAS.SALA stores the room's
    /// name looked up from roomId, not the ID.
    /// </summary>
    public int SaveTable(int id, int roomId, string name, int seats, bool blocked)
    {
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Introduza o nome ou número da mesa.");
        using var c = OpenConnection(false);
        using var roomCommand = Command("SELECT SALA FROM SALAS WHERE ID=?", c, null, roomId);
        // `as string` gives null when no room has this ID or its SALA is null, and either case
        // raises "Sala inválida".
        var roomName = roomCommand.ExecuteScalar() as string ?? throw new InvalidOperationException("Sala inválida.");
        // A table name must be unique within its room, ignoring case, with the table being edited
        // excluded from the check.
        using var duplicate = Command(
            "SELECT Count(*) FROM MESAS WHERE UCase(SALA)=UCase(?) AND UCase(MESA)=UCase(?) AND ID<>?", c, null, roomName, name, id);
        if (Convert.ToInt32(duplicate.ExecuteScalar()) > 0) throw new InvalidOperationException("Já existe esta mesa na sala.");
        if (id <= 0)
        {
            // New tables start not reserved and not occupied. Seats below 1 are stored as 1, so 0
            // or -3 both become 1.
            using (var insert = Command("INSERT INTO MESAS (SALA, MESA, LUGARES, RESERVADA, OCUPADA, Bloqueada, NivelAutorizacao) VALUES (?, ?, ?, 0, 0, ?, 0)", c, null, roomName, name, Math.Max(seats, 1), blocked))
                insert.ExecuteNonQuery();
            // @@IDENTITY on the same connection returns the new table's counter value.
            using var identity = new OdbcCommand("SELECT @@IDENTITY", c);
            return Convert.ToInt32(identity.ExecuteScalar());
        }
        // Because SALA is rewritten from roomId, an update can also move the table to another
        // room.
        using var update = Command("UPDATE MESAS SET SALA=?, MESA=?, LUGARES=?, Bloqueada=? WHERE ID=?", c, null, roomName, name, Math.Max(seats, 1), blocked, id);
        update.ExecuteNonQuery();
        return id;
    }

    public void DeleteTable(int id)
    {
        using var c = OpenConnection(false);
        // Uses the same open-account conditions as the Contas column in ReadTables. The delete
        // runs only when that count is zero.
        using (var open = Command("SELECT Count(*) FROM FACTURAS WHERE MesaID=? AND (Anulada=0 OR Anulada Is Null) AND (bloqueada=0 OR bloqueada Is Null) AND (Fechado=0 OR Fechado Is Null)", c, null, id))
            if (Convert.ToInt32(open.ExecuteScalar()) > 0) throw new InvalidOperationException("A mesa tem contas abertas e não pode ser removida.");
        using var cmd = Command("DELETE FROM MESAS WHERE ID=?", c, null, id);
        cmd.ExecuteNonQuery();
    }

    public void SaveRoomVisibility(string workstation, IEnumerable<int> visibleRoomIds)
    {
        // The workstation is trimmed and upper-cased, so every save writes rows under one spelling
        // of the name.
        workstation = workstation.Trim().ToUpperInvariant();
        if (workstation.Length == 0) throw new InvalidOperationException("Indique o posto.");
        using var c = OpenConnection(false);
        using var t = c.BeginTransaction();
        // ToHashSet drops duplicate IDs before the rows are rewritten.
        ReplaceRoomVisibility(c, t, workstation, visibleRoomIds.ToHashSet());
        t.Commit();
    }

    /// <summary>
    /// Same candidate and fallback rules as ReadRooms, with one difference. A saved configuration
    /// here is only rows read for the first matching candidate, and there is no extra mapping
    /// query. Only families with UtilizaPOS&lt;&gt;0 are listed.
    /// </summary>
    public IReadOnlyList<ErpFamilyVisibilityItem> ReadFamilies(string workstation)
    {
        using var c = OpenConnection(true);
        var visible = new HashSet<int>();
        var hasSavedConfiguration = false;
        var candidates = workstation.Equals(CurrentRoomVisibilityWorkstation, StringComparison.OrdinalIgnoreCase)
            ? PosWorkstationIdentity.CurrentRoomVisibilityCandidates
            : [workstation];
        foreach (var candidate in candidates)
        {
            using var cmd = new OdbcCommand(
                    "SELECT FAMILIA_ID, VISIVEL FROM POSGOURMET_POSTO_FAMILIAS WHERE POSTO=?", c);
            cmd.Parameters.Add("@station", OdbcType.VarChar, 100).Value = candidate;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                hasSavedConfiguration = true;
                if (Boolean(reader, 1))
                {
                    visible.Add(Integer(reader, 0));
                }
            }
            // Stops at the first candidate that returned any row, even if every row was hidden.
            if (hasSavedConfiguration)
            {
                break;
            }
        }
        // Ordered by DESCRICAO, falling back to NOME when the description is null or blank, then
        // by NOME.
        using var families = new OdbcCommand("""
            SELECT ID, NOME, DESCRICAO FROM PRODUTOS_GRUPOS
             WHERE UtilizaPOS<>0 ORDER BY IIf(IsNull(DESCRICAO) Or Len(Trim(DESCRICAO))=0,NOME,DESCRICAO),NOME
            """, c);
        using var familyReader = families.ExecuteReader();
        var items = new List<ErpFamilyVisibilityItem>();
        while (familyReader.Read())
        {
            var id = Integer(familyReader, 0);
            items.Add(new ErpFamilyVisibilityItem(id, Text(familyReader, 1), Text(familyReader, 2),
                !hasSavedConfiguration || visible.Contains(id)));
        }
        return items;
    }

    /// <summary>
    /// Family-only counterpart of SaveRoomVisibility, with the same normalisation and full
    /// replacement.
    /// </summary>
    public void SaveFamilyVisibility(string workstation, IEnumerable<int> visibleFamilyIds)
    {
        workstation = workstation.Trim().ToUpperInvariant();
        if (workstation.Length == 0) throw new InvalidOperationException("Indique o posto.");
        using var c = OpenConnection(false);
        using var t = c.BeginTransaction();
        ReplaceFamilyVisibility(c, t, workstation, visibleFamilyIds.ToHashSet());
        t.Commit();
    }

    /// <summary>
    /// Replaces both lists under one transaction, so either both replacements are committed or
    /// neither is.
    /// </summary>
    public void SaveStationVisibility(
        string workstation,
        IEnumerable<int> visibleRoomIds,
        IEnumerable<int> visibleFamilyIds)
    {
        workstation = workstation.Trim().ToUpperInvariant();
        if (workstation.Length == 0) throw new InvalidOperationException("Indique o posto.");
        using var c = OpenConnection(false);
        using var t = c.BeginTransaction();
        ReplaceRoomVisibility(c, t, workstation, visibleRoomIds.ToHashSet());
        ReplaceFamilyVisibility(c, t, workstation, visibleFamilyIds.ToHashSet());
        t.Commit();
    }

    /// <summary>
    /// Candidates are users with LOGIN_TIPO 0 and UtilizaPOS non-zero, highest level first and then
    /// by name. CanGenerateWaiterQrFor filters them.
    /// </summary>
    public IReadOnlyList<ErpLoginUser> ReadWaiterQrOperators(ErpUserSession currentUser)
    {
        using var c = OpenConnection(true);
        using var cmd = new OdbcCommand("""
            SELECT U.ID, U.LOGIN_NOME, U.NOME, U.NIVEL_ID, U.PERFIL, P.NOME AS PerfilNome
             FROM UTILIZADOR AS U LEFT JOIN UTILIZADOR_PERFIL AS P ON U.PERFIL=P.ID
             WHERE U.LOGIN_TIPO=0 AND U.UtilizaPOS<>0
             ORDER BY U.NIVEL_ID DESC, U.NOME
            """, c);
        // A primeira utilização no Access pode demorar para aquecer o motor ODBC.
        cmd.CommandTimeout = 20;
        using var r = cmd.ExecuteReader();
        var users = new List<ErpLoginUser>();
        while (r.Read())
        {
            var candidate = new ErpLoginUser(
                Integer(r, 0), Text(r, 1), Text(r, 2), Integer(r, 3), Integer(r, 4), Text(r, 5));
            if (CanGenerateWaiterQrFor(currentUser, candidate)) users.Add(candidate);
        }
        // The current user is always in the list. If the query did not return them, for example
        // because they fall outside its filters, they are inserted first from the session data.
        if (users.All(candidate => candidate.Id != currentUser.Id))
        {
            users.Insert(0, new ErpLoginUser(
                currentUser.Id, currentUser.LoginName, currentUser.DisplayName,
                currentUser.Level, currentUser.ProfileId, currentUser.ProfileName));
        }
        return users;
    }

    /// <summary>
    /// The current user may always pick themselves. Example: a level 3 user can pick users of
    /// levels 2, 1 or 0 but not another level 3 user. A level 2 user can pick levels 1 or 0. Users
    /// of level 1 or 0 can pick only themselves.
    /// </summary>
    public static bool CanGenerateWaiterQrFor(ErpUserSession currentUser, ErpLoginUser candidate)
    {
        if (candidate.Id == currentUser.Id)
        {
            return true;
        }

        // Superuser e administrador podem associar pessoal atual; em ambos os casos
        // recusa autoridades iguais ou superiores, incluindo qualquer outro superuser.
        return currentUser.Level is 2 or 3 && candidate.Level < currentUser.Level;
    }

    public IReadOnlyList<ErpCashRegisterType> ReadCashRegisterTypes()
    {
        using var c = OpenConnection(readOnly: true);
        // Only rows of Caixas with ID greater than 0 are returned, ordered by ID.
        using var reader = new OdbcCommand("SELECT ID, CAIXA, DESCRICAO FROM Caixas WHERE ID>0 ORDER BY ID", c).ExecuteReader();
        var items = new List<ErpCashRegisterType>();
        while (reader.Read())
        {
            items.Add(new ErpCashRegisterType(Integer(reader, 0), Text(reader, 1), Text(reader, 2)));
        }
        return items;
    }

    /// <summary>
    /// Null or blank means the current workstation; any other name is trimmed and upper-cased. The
    /// newest row by ID decides. The result is 0 when there is no row or the value is null, and
    /// callers treat 0 or less as "no zone configured".
    /// </summary>
    public int ReadWorkstationCashRegisterTypeId(string? workstation = null)
    {
        workstation = string.IsNullOrWhiteSpace(workstation)
            ? CurrentWorkstation
            : workstation.Trim().ToUpperInvariant();
        using var c = OpenConnection(readOnly: true);
        using var cmd = Command(
            "SELECT TOP 1 TIPO_CAIXA_ID FROM POSGOURMET_POSTO_CAIXA WHERE POSTO=? ORDER BY ID DESC",
            c, null, workstation);
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Users below level 2 are refused. The register type's existence is checked inside the same
    /// transaction as the write, and only the current workstation is rebound.
    /// </summary>
    public void SaveWorkstationCashRegisterType(ErpUserSession user, int registerTypeId)
    {
        if (user.Level < 2)
        {
            throw new InvalidOperationException(
                "Apenas operadores de nível 2 ou 3 podem configurar a zona deste posto.");
        }

        using var c = OpenConnection(readOnly: false);
        using var t = c.BeginTransaction();
        RequireCashRegisterType(c, t, registerTypeId);
        SaveWorkstationCashRegisterType(c, t, CurrentWorkstation, registerTypeId);
        t.Commit();
    }

    /// <summary>
    /// Returns -1 for an id of 0 or less, an unknown user or a null level, which keeps these cases
    /// apart from a real level 0.
    /// </summary>
    public int ReadOperatorLevel(int operatorId)
    {
        if (operatorId <= 0)
        {
            return -1;
        }
        using var c = OpenConnection(readOnly: true);
        using var cmd = Command("SELECT TOP 1 NIVEL_ID FROM UTILIZADOR WHERE ID=?", c, null, operatorId);
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? -1 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Returns the newest open shift of the given workstation, or null if there is none. Open means
    /// FECHADO is 0 or null and DATA_FECHO is null. The full summary with totals comes from
    /// ReadShift on a second connection.
    /// </summary>
    public ErpShiftSummary? ReadOpenShift(string workstation)
    {
        using var c = OpenConnection(readOnly: true);
        using var cmd = Command(
            "SELECT TOP 1 ID FROM SUB_UNIDADES_CAIXAS WHERE POSTO=? AND (FECHADO=0 OR FECHADO Is Null) AND DATA_FECHO Is Null ORDER BY ID DESC",
            c, null, workstation);
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? null : ReadShift(Convert.ToInt32(value));
    }

    /// <summary>
    /// Returns the open shifts of the user's sub-unit on the current server, newest first, each
    /// reread through ReadShift.
    /// </summary>
    public IReadOnlyList<ErpShiftSummary> ReadOpenShiftsForCurrentServer(
        ErpUserSession user,
        int? registerTypeId = null)
    {
        using var c = OpenConnection(readOnly: true);
        var sql = new StringBuilder("""
            SELECT ID FROM SUB_UNIDADES_CAIXAS
             WHERE SUB_UNIDADE_ID=? AND POSTO LIKE ? AND (FECHADO=0 OR FECHADO Is Null) AND DATA_FECHO Is Null
            """);
        // Parameters must be added in the same order as the '?' markers, because ODBC binds them
        // by position. A SubUnitId of 0 or less is treated as 1. The LIKE pattern is the current
        // server name, a backslash, then any suffix.
        var parameters = new List<(OdbcType Type, object Value)>
        {
            (OdbcType.Int, Math.Max(user.SubUnitId, 1)),
            (OdbcType.VarChar, PosWorkstationIdentity.CurrentServer + "\\%")
        };
        // The register-type filter applies only to a positive value; null or 0 lists every type.
        if (registerTypeId is > 0)
        {
            sql.Append(" AND TipoCAIXAid=?");
            parameters.Add((OdbcType.Int, registerTypeId.Value));
        }

        sql.Append(" ORDER BY ID DESC");
        using var cmd = new OdbcCommand(sql.ToString(), c);
        // O filtro por posto pode demorar alguns segundos no primeiro processamento.
        cmd.CommandTimeout = 20;
        foreach (var parameter in parameters)
        {
            cmd.Parameters.Add("@p", parameter.Type).Value = parameter.Value;
        }
        using var reader = cmd.ExecuteReader();
        var ids = new List<int>();
        while (reader.Read())
        {
            ids.Add(Integer(reader, 0));
        }

        return ids.Select(id => ReadShift(id)).ToList();
    }

    /// <summary>
    /// Passing false for includeFinancialTotals skips the totals queries in ReadShift.
    /// </summary>
    public ErpShiftSummary? ReadOpenShiftForSales(bool includeFinancialTotals = true)
    {
        var shiftId = ReadOpenShiftIdForSales();
        return shiftId is null ? null : ReadShift(shiftId.Value, includeFinancialTotals);
    }

    /// <summary>
    /// Resolves which shift sales should use on this workstation.
    /// </summary>
    public int? ReadOpenShiftIdForSales()
    {
        using var c = OpenConnection(readOnly: true);
        // A selected shift is kept only while it is still open and still has the highest ID in the
        // table. Example: 57 is selected and another workstation opens 58, so 57 is dropped. The
        // fallback below then applies, and it may return 57 again if 57 belongs to this
        // workstation.
        if (_selectedShiftForSalesId is not null)
        {
            using var selected = Command("""
                SELECT Count(*) FROM SUB_UNIDADES_CAIXAS
                 WHERE ID=? AND (FECHADO=0 OR FECHADO Is Null) AND DATA_FECHO Is Null
                """, c, null, _selectedShiftForSalesId.Value);
            if (Convert.ToInt32(selected.ExecuteScalar() ?? 0) > 0
                && _selectedShiftForSalesId.Value == ReadLatestShiftId(c))
            {
                return _selectedShiftForSalesId.Value;
            }

            _selectedShiftForSalesId = null;
        }

        // Fallback: the newest open shift of CurrentWorkstation, or null.
        using var cmd = Command("SELECT TOP 1 ID FROM SUB_UNIDADES_CAIXAS WHERE POSTO=? AND (FECHADO=0 OR FECHADO Is Null) AND DATA_FECHO Is Null ORDER BY ID DESC", c, null, CurrentWorkstation);
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? null : Convert.ToInt32(value);
    }

    public IReadOnlyList<ErpShiftSearchItem> SearchShifts(ErpUserSession user, ErpShiftSearchCriteria criteria)
    {
        // Users of level 0 or less get an empty result without a query.
        if (user.Level <= 0)
        {
            return [];
        }

        // The period is applied as start inclusive and end exclusive on DATA_ABERTURA.
        var (start, end) = criteria.ValidatedPeriod();
        using var c = OpenConnection(readOnly: true);
        var sql = new StringBuilder("""
            SELECT S.ID, S.TipoCAIXAid, C.CAIXA, S.DATA_ABERTURA, S.HORA_ABERTURA,
             S.DATA_FECHO, S.HORA_FECHO, S.POSTO, S.UTILIZADOR_ID, U.NOME, S.FECHADO
             FROM (SUB_UNIDADES_CAIXAS AS S LEFT JOIN Caixas AS C ON S.TipoCAIXAid=C.ID)
             LEFT JOIN UTILIZADOR AS U ON S.UTILIZADOR_ID=U.ID
             WHERE S.DATA_ABERTURA>=? AND S.DATA_ABERTURA<?
            """);
        var parameters = new List<(OdbcType Type, object Value)>
        {
            (OdbcType.DateTime, start), (OdbcType.DateTime, end)
        };
        // Level 1 users are forced to the workstation's register type and criteria.RegisterTypeId
        // is ignored. If the workstation has no type configured, they get an empty result. Other
        // levels use the criteria, where null or 0 means every type.
        var registerTypeId = user.Level == 1
            ? ReadWorkstationCashRegisterTypeId()
            : criteria.RegisterTypeId ?? 0;
        if (user.Level == 1 && registerTypeId <= 0)
        {
            return [];
        }

        // Level 1 users are also limited to their sub-unit (at least 1) and the current server's
        // prefix. This clause is appended before the type clause so the parameter order matches
        // the markers.
        if (user.Level == 1)
        {
            sql.Append(" AND S.SUB_UNIDADE_ID=? AND S.POSTO LIKE ?");
            parameters.Add((OdbcType.Int, Math.Max(user.SubUnitId, 1)));
            parameters.Add((OdbcType.VarChar, PosWorkstationIdentity.CurrentServer + "\\%"));
        }
        if (registerTypeId > 0)
        {
            sql.Append(" AND S.TipoCAIXAid=?");
            parameters.Add((OdbcType.Int, registerTypeId));
        }
        // Open means not flagged closed and without a close date. Closed means flagged or dated.
        // Any other Status adds no clause.
        if (criteria.Status == ErpShiftStatusFilter.Open)
        {
            sql.Append(" AND (S.FECHADO=0 OR S.FECHADO Is Null) AND S.DATA_FECHO Is Null");
        }
        if (criteria.Status == ErpShiftStatusFilter.Closed)
        {
            sql.Append(" AND (S.FECHADO<>0 OR S.DATA_FECHO Is Not Null)");
        }
        sql.Append(" ORDER BY S.ID DESC");
        using var cmd = new OdbcCommand(sql.ToString(), c) { CommandTimeout = 40 };
        foreach (var parameter in parameters)
        {
            cmd.Parameters.Add("@p", parameter.Type).Value = parameter.Value;
        }
        // The latest ID is read once so that each row can be flagged as the latest shift or not.
        var latestShiftId = ReadLatestShiftId(c);
        using var r = cmd.ExecuteReader();
        var results = new List<ErpShiftSearchItem>();
        while (r.Read())
        {
            // The opening time comes from DATA_ABERTURA, else HORA_ABERTURA, else
            // DateTime.MinValue.
            var opened = DateTimeValue(r, 3, DateTimeValue(r, 4, DateTime.MinValue));
            var closedDate = NullableDate(r, 5);
            var closedTime = NullableDate(r, 6);
            // The close time is the date part of DATA_FECHO plus the time of day of HORA_FECHO. A
            // missing HORA_FECHO gives midnight. A missing DATA_FECHO gives null whatever
            // HORA_FECHO holds.
            var closed = closedDate?.Date.Add(closedTime?.TimeOfDay ?? TimeSpan.Zero);
            var item = new ErpShiftSearchItem(
                Integer(r, 0), Integer(r, 1), Text(r, 2), opened, closed,
                Text(r, 7), Integer(r, 8), Text(r, 9), Boolean(r, 10) || closed is not null,
                Integer(r, 0) == latestShiftId);
            // The search text is matched against a line of ID, register, operator, workstation and
            // status. Rows that do not match are read and then skipped.
            if (TextSearch.Contains($"{item.Id} {item.RegisterName} {item.Operator} {item.Workstation} {item.Status}", criteria.Search))
                results.Add(item);
        }
        return results;
    }

    /// <summary>
    /// Checks run in order: the shift must be open, it must be the newest shift in the whole table,
    /// then the level rules below apply.
    /// </summary>
    public ErpShiftSummary UseShiftForSales(ErpUserSession user, int shiftId)
    {
        var shift = ReadShift(shiftId);
        if (shift.Closed)
            throw new InvalidOperationException("Apenas um turno ainda aberto pode ser utilizado para faturação.");
        if (shift.Id != ReadLatestShiftId())
            throw new InvalidOperationException("Apenas o último turno registado pode ser retomado para faturação.");
        // Below level 2, the shift must belong to the current server and to the workstation's
        // configured, non-zero register type. Level 2 and above skip both checks.
        if (user.Level < 2)
        {
            if (!PosWorkstationIdentity.BelongsToServer(
                    shift.Workstation, PosWorkstationIdentity.CurrentServer))
            {
                throw new InvalidOperationException(
                    "O turno pertence a outro servidor e não pode ser utilizado nesta sessão.");
            }

            var workstationRegisterTypeId = ReadWorkstationCashRegisterTypeId();
            if (workstationRegisterTypeId <= 0 || shift.RegisterTypeId != workstationRegisterTypeId)
            {
                throw new InvalidOperationException("O turno não pertence à zona configurada neste posto.");
            }
        }
        // Users of level 0 or less must also own the shift and be on its workstation. A level 0
        // user is refused a shift opened by another operator even on the same workstation.
        if (user.Level <= 0 && (shift.OperatorId != user.Id
             || !shift.Workstation.Equals(CurrentWorkstation, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("O operador não pode utilizar este turno para faturação.");
        // The choice is remembered only in this instance, and ReadOpenShiftIdForSales keeps
        // honouring it while it stays valid.
        _selectedShiftForSalesId = shift.Id;
        return shift;
    }

    /// <summary>
    /// Shared variant: the server and sub-unit checks apply to every level, and there is no
    /// operator or workstation ownership check.
    /// </summary>
    public ErpShiftSummary UseSharedShiftForSales(ErpUserSession user, int shiftId)
    {
        var shift = ReadShift(shiftId);
        if (shift.Closed)
        {
            throw new InvalidOperationException("Apenas um turno ainda aberto pode ser partilhado.");
        }
        if (shift.Id != ReadLatestShiftId())
        {
            throw new InvalidOperationException("Apenas o último turno registado pode ser utilizado para faturação.");
        }
        if (!PosWorkstationIdentity.BelongsToServer(shift.Workstation, PosWorkstationIdentity.CurrentServer))
        {
            throw new InvalidOperationException(
                "O turno pertence a outro servidor e não pode ser partilhado nesta sessão.");
        }
        // ReadShiftSubUnitId returns 0 when the value is missing. That never equals the clamped
        // value of at least 1, so a missing sub-unit is always refused.
        if (ReadShiftSubUnitId(shift.Id) != Math.Max(user.SubUnitId, 1))
        {
            throw new InvalidOperationException("O turno pertence a outra filial/empresa operacional.");
        }
        if (user.Level < 2)
        {
            var workstationRegisterTypeId = ReadWorkstationCashRegisterTypeId();
            if (workstationRegisterTypeId <= 0 || shift.RegisterTypeId != workstationRegisterTypeId)
            {
                throw new InvalidOperationException("O turno não pertence à zona configurada neste utilizador.");
            }
        }

        _selectedShiftForSalesId = shift.Id;
        return shift;
    }

    private int ReadShiftSubUnitId(int shiftId)
    {
        using var c = OpenConnection(readOnly: true);
        using var command = Command(
            "SELECT TOP 1 SUB_UNIDADE_ID FROM SUB_UNIDADES_CAIXAS WHERE ID=?", c, null, shiftId);
        var value = command.ExecuteScalar();
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Users of level 0 or less get an empty result. maximum is clamped to 1..500 and written into
    /// the SQL as a number, so 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    public IReadOnlyList<ErpShiftSummary> ReadShiftsForReprint(ErpUserSession user, int maximum = 150)
    {
        if (user.Level <= 0)
        {
        return [];
        }

        using var c = OpenConnection(readOnly: true);
        var sql = $"SELECT TOP {Math.Clamp(maximum,1,500)} ID FROM SUB_UNIDADES_CAIXAS";
        // Level 1 users need a configured register type and are limited to it, their sub-unit and
        // the server prefix. Higher levels see the newest shifts of every workstation.
        var registerTypeId = user.Level == 1 ? ReadWorkstationCashRegisterTypeId() : 0;
        if (user.Level == 1 && registerTypeId <= 0)
        {
            return [];
        }
        if (user.Level == 1)
        {
            sql += " WHERE TipoCAIXAid=? AND SUB_UNIDADE_ID=? AND POSTO LIKE ?";
        }

        sql += " ORDER BY ID DESC";
        using var cmd = new OdbcCommand(sql, c)
        {
            // Mantém o primeiro carregamento do separador bem acima do timeout padrão.
            CommandTimeout = 40
        };
        // Parameters are added in the order of the placeholders in the WHERE clause.
        if (user.Level == 1)
        {
            cmd.Parameters.Add("@register", OdbcType.Int).Value = registerTypeId;
            cmd.Parameters.Add("@subUnit", OdbcType.Int).Value = Math.Max(user.SubUnitId, 1);
            cmd.Parameters.Add("@server", OdbcType.VarChar, 100).Value =
                PosWorkstationIdentity.CurrentServer + "\\%";
        }

        using var reader = cmd.ExecuteReader();
        var ids = new List<int>();
        while (reader.Read())
        {
            ids.Add(Integer(reader, 0));
        }

        // Each ID is reread with full totals, each on its own connection.
        return ids.Select(id => ReadShift(id)).ToList();
    }

    public bool HasOpenShiftForSales()
    {
        return ReadOpenShiftIdForSales() is not null;
    }

    /// <summary>
    /// Decision order: a closed shift can never be closed. Level 3 and above may close any shift.
    /// Other users must be on the shift's workstation, after which level 2 is allowed. Below level
    /// 2 the register type must match the configured one; level 1 is then allowed, and level 0 or
    /// less only for their own shifts.
    /// </summary>
    public bool CanCloseShift(ErpUserSession user, ErpShiftSummary shift)
    {
        if (shift.Closed)
        {
            return false;
        }
        if (user.Level >= 3)
        {
            return true;
        }
        if (!shift.Workstation.Equals(CurrentWorkstation, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (user.Level == 2)
        {
            return true;
        }
        var workstationRegisterTypeId = ReadWorkstationCashRegisterTypeId();
        if (workstationRegisterTypeId <= 0 || shift.RegisterTypeId != workstationRegisterTypeId)
        {
            return false;
        }
        return user.Level == 1 || shift.OperatorId == user.Id;
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so the rule is level 2 and above, or level 1 with a
    /// matching register type. The register-type query runs only for level 1.
    /// </summary>
    public bool CanReprintShift(ErpUserSession user, ErpShiftSummary shift)
        => user.Level >= 2
           || user.Level == 1
           && shift.RegisterTypeId == ReadWorkstationCashRegisterTypeId();

    public ErpShiftSummary OpenShift(ErpUserSession user, int registerTypeId, decimal openingBalance)
    {
        // Refused whenever ReadOpenShiftIdForSales resolves any shift, including the latest open
        // shift of this workstation.
        if (ReadOpenShiftIdForSales() is not null)
            throw new InvalidOperationException("Já existe um turno aberto seleccionado para faturação.");
        if (registerTypeId <= 0)
            throw new InvalidOperationException("Seleccione o tipo de caixa.");
        // One timestamp fills both the opening date and the opening time columns.
        var now = DateTime.Now;
        using var c = OpenConnection(readOnly: false);
        using var t = c.BeginTransaction();
        // The navigation-key check is called first, on the same connection and transaction, before
        // any write.
        AccessErpPosPermissionReader.RequireNavigationKey(
            c,
            t,
            user,
            "TesourariaCaixasAbertura",
            "abrir turnos");
        RequireCashRegisterType(c, t, registerTypeId);
        var workstationRegisterTypeId = ReadWorkstationCashRegisterTypeId(c, t, CurrentWorkstation);
        // Below level 2, the workstation must already have a register type and the chosen one must
        // match it. Level 2 and above instead save the chosen type as the workstation's type,
        // which then binds later users of level 1 or 0.
        if (user.Level < 2)
        {
            if (workstationRegisterTypeId <= 0)
            {
                throw new InvalidOperationException(
                    "Este posto ainda não tem uma zona configurada. Um operador de nível 2 ou 3 deve abrir primeiro o turno e escolher a zona.");
            }
            if (registerTypeId != workstationRegisterTypeId)
            {
                throw new InvalidOperationException(
                    "Este operador apenas pode abrir o tipo de caixa definido neste posto.");
            }
        }
        else
        {
            SaveWorkstationCashRegisterType(c, t, CurrentWorkstation, registerTypeId);
        }
        // The next ID is the maximum plus one, with an empty table counting as 0. Max 41 gives 42,
        // and an empty table gives 1. It is read in the same transaction as the insert.
        using var idCommand = new OdbcCommand("SELECT IIf(IsNull(Max(ID)),0,Max(ID))+1 FROM SUB_UNIDADES_CAIXAS", c, t);
        var id = Convert.ToInt32(idCommand.ExecuteScalar());
        // The new shift opens with SALDO_FECHO, NumerarioValor and NumerarioDiferenca at 0, ABERTO
        // true and FECHADO false, and a sub-unit of at least 1.
        using var cmd = Command("""
            INSERT INTO SUB_UNIDADES_CAIXAS
             (ID, SUB_UNIDADE_ID, DATA_ABERTURA, UTILIZADOR_ID, HORA_ABERTURA, SALDO_ABERTURA, SALDO_FECHO, POSTO, ABERTO, FECHADO, TipoCAIXAid, NumerarioValor, NumerarioDiferenca)
             VALUES (?, ?, ?, ?, ?, ?, 0, ?, ?, ?, ?, 0, 0)
            """,
            c, t, id, Math.Max(user.SubUnitId, 1), now, user.Id, now, openingBalance, CurrentWorkstation, true, false, registerTypeId);
        cmd.ExecuteNonQuery();
        t.Commit();
        // The selection is set only after the commit, so a failed insert leaves the previous
        // selection unchanged. The shift is then reread.
        _selectedShiftForSalesId = id;
        return ReadShift(id);
    }

    public ErpShiftSummary ReadShift(int id, bool includeFinancialTotals = true)
    {
        using var c = OpenConnection(readOnly: true);
        using var cmd = Command("""
            SELECT S.ID, S.TipoCAIXAid, C.CAIXA, S.DATA_ABERTURA, S.HORA_ABERTURA, S.DATA_FECHO, S.HORA_FECHO, S.POSTO,
             U.NOME, S.SALDO_ABERTURA, S.NumerarioValor, S.NumerarioDiferenca, S.FECHADO, S.UTILIZADOR_ID
             FROM (SUB_UNIDADES_CAIXAS AS S LEFT JOIN Caixas AS C ON S.TipoCAIXAid=C.ID) LEFT JOIN UTILIZADOR AS U ON S.UTILIZADOR_ID=U.ID WHERE S.ID=?
            """, c, null, id);
        using var r = cmd.ExecuteReader();
        // An unknown ID throws rather than returning null.
        if (!r.Read()) throw new InvalidOperationException("Turno não encontrado.");
        var opened = DateTimeValue(r, 3, DateTimeValue(r, 4, DateTime.MinValue));
        var closedDate = NullableDate(r, 5);
        var closedTime = NullableDate(r, 6);
        DateTime? closed = closedDate?.Date.Add(closedTime?.TimeOfDay ?? TimeSpan.Zero);
        // Without totals, sales, cash, numerary, document count, quantity and open accounts are
        // all 0, but every header field is still filled.
        if (!includeFinancialTotals)
        {
            return new ErpShiftSummary(Integer(r,0),Integer(r,1),Text(r,2),opened,closed,Text(r,7),Integer(r,13),Text(r,8),Decimal(r,9),0,0,0,0,0,0,Decimal(r,10),Decimal(r,11),Boolean(r,12));
        }
        // Sales multiply TOTAL (null as 0) by the negated FINANCEIRO_TIPO_ID. A type -1 document
        // of 20 adds 20, and a type 1 document of 20 subtracts 20. The rest of the filter comes
        // from ErpFinancialRules.SalesDocumentFilter for the alias FT.
        var sales = ScalarDecimal(c, """
            SELECT Sum(IIf(IsNull(F.TOTAL),0,F.TOTAL)*(-FT.FINANCEIRO_TIPO_ID))
             FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID
             WHERE F.Caixa_ID=? AND (F.Anulada=0 OR F.Anulada Is Null) AND 
            """ + ErpFinancialRules.SalesDocumentFilter("FT"), id);
        // Cash is summed in two disjoint parts. Receipts with movement lines add the VALOR_MDA1 of
        // their non-annulled lines. Receipts without lines add VALOR times the rate, where a null
        // or 0 rate counts as 1: VALOR 10 at rate 0 gives 10, and at rate 1.5 gives 15.
        var cash = ScalarDecimal(c, """
            SELECT Sum(CM.VALOR_MDA1)
             FROM RECIBOS AS R INNER JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID
             WHERE R.CAIXAPAG_ID=? AND (R.ANULADO=0 OR R.ANULADO Is Null)
             AND (CM.anulado=0 OR CM.anulado Is Null)
            """, id);
        cash += ScalarDecimal(c, """
            SELECT Sum(R.VALOR*IIf(IsNull(R.TAXA_CONVERSAO) OR R.TAXA_CONVERSAO=0,1,R.TAXA_CONVERSAO))
             FROM RECIBOS AS R LEFT JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID
             WHERE R.CAIXAPAG_ID=? AND CM.ID Is Null AND (R.ANULADO=0 OR R.ANULADO Is Null)
            """, id);
        // This fallback runs only when both parts give zero. It sums item total, VAT and ValorIPC
        // (nulls as 0) over blocked, non-annulled documents outside types -100 and -102, skipping
        // removed lines.
        if (cash == 0)
        {
            // Compatibilidade com versões do ERP que registam o valor do
            // pagamento, mas não replicam a linha para CONTAS_MOVIMENTOS.
            cash = ScalarDecimal(c, """
                SELECT Sum(IIf(IsNull(FI.TOTAL_ITEM),0,FI.TOTAL_ITEM)+IIf(IsNull(FI.IVA_Valor),0,FI.IVA_Valor)+IIf(IsNull(FI.ValorIPC),0,FI.ValorIPC))
                 FROM FACTURAS AS F INNER JOIN FACTURAS_ITENS AS FI ON F.ID=FI.FACTURA_ID
                 WHERE F.Caixa_ID=? AND F.Bloqueada<>0 AND (F.Anulada=0 OR F.Anulada Is Null)
                 AND F.Tipo_ID NOT IN (-100,-102)
                 AND (FI.LinhaRemovida=0 OR FI.LinhaRemovida Is Null)
                 AND (FI.docTipoID NOT IN (-100,-102) OR FI.docTipoID Is Null)
                """, id);
        }
        // Numerary uses the same two-part split, limited to payment methods with Rubrica 'NU' or a
        // TIPO that starts with 'Numer'.
        var numerary = ScalarDecimal(c, """
            SELECT Sum(CM.VALOR_MDA1)
             FROM (PAGAMENTOS_MODO AS PM INNER JOIN RECIBOS AS R ON PM.ID=R.PAGAMENTO_ID)
             INNER JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID
             WHERE R.CAIXAPAG_ID=? AND (R.ANULADO=0 OR R.ANULADO Is Null)
             AND (CM.anulado=0 OR CM.anulado Is Null)
             AND (PM.Rubrica='NU' OR PM.TIPO Like 'Numer%')
            """, id);
        numerary += ScalarDecimal(c, """
            SELECT Sum(R.VALOR*IIf(IsNull(R.TAXA_CONVERSAO) OR R.TAXA_CONVERSAO=0,1,R.TAXA_CONVERSAO))
             FROM (PAGAMENTOS_MODO AS PM INNER JOIN RECIBOS AS R ON PM.ID=R.PAGAMENTO_ID)
             LEFT JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID
             WHERE R.CAIXAPAG_ID=? AND CM.ID Is Null AND (R.ANULADO=0 OR R.ANULADO Is Null)
             AND (PM.Rubrica='NU' OR PM.TIPO Like 'Numer%')
            """, id);
        // Counts blocked, non-annulled documents that pass
        // ErpFinancialRules.AccountedDocumentFilter.
        var documentCount = ScalarInt(c, """
            SELECT Count(F.ID)
             FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID
             WHERE F.Caixa_ID=? AND (F.Anulada=0 OR F.Anulada Is Null) AND F.Bloqueada<>0
             AND 
            """ + ErpFinancialRules.AccountedDocumentFilter("FT"), id);
        // Quantity is signed the same way as sales. Removed lines and lines of types -100 or -102
        // are excluded.
        var fiscalQuantity = ScalarDecimal(c, """
            SELECT Sum(FI.QUANT*(-FT.FINANCEIRO_TIPO_ID))
             FROM (FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID)
             INNER JOIN FACTURAS_ITENS AS FI ON F.ID=FI.FACTURA_ID
             WHERE F.Caixa_ID=? AND (F.Anulada=0 OR F.Anulada Is Null)
             AND 
            """ + ErpFinancialRules.SalesDocumentFilter("FT") + """

             AND (FI.LinhaRemovida=0 OR FI.LinhaRemovida Is Null)
             AND (FI.docTipoID NOT IN (-100,-102) OR FI.docTipoID Is Null)
            """, id);
        var openAccounts = ScalarInt(c, OpenAccountsSql, id);
        // Column 13 is the operator ID. Columns 10 and 11 are the stored counted cash and its
        // difference.
        return new ErpShiftSummary(Integer(r, 0), Integer(r, 1), Text(r, 2), opened, closed,
            Text(r, 7), Integer(r, 13), Text(r,8), Decimal(r,9), sales, cash, numerary,
            documentCount, fiscalQuantity, openAccounts, Decimal(r,10), Decimal(r,11), Boolean(r,12));
    }

    /// <summary>
    /// Returns per-payment-method totals for a shift, merged from receipts with and without
    /// movement lines.
    /// </summary>
    public IReadOnlyList<ErpShiftPayment> ReadShiftPayments(int id)
    {
        using var c = OpenConnection(readOnly: true);
        var totals = new Dictionary<int, (string Type, string Description, decimal Total)>();

        using (var settled = Command("""
            SELECT PM.ID, PM.TIPO, PM.DESCRICAO, Sum(CM.VALOR_MDA1) AS Total
             FROM (PAGAMENTOS_MODO AS PM INNER JOIN RECIBOS AS R ON PM.ID=R.PAGAMENTO_ID)
             INNER JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID
             WHERE R.CAIXAPAG_ID=? AND (R.ANULADO=0 OR R.ANULADO Is Null)
             AND (CM.anulado=0 OR CM.anulado Is Null)
             GROUP BY PM.ID, PM.TIPO, PM.DESCRICAO
             ORDER BY PM.TIPO
            """, c, null, id))
        using (var reader = settled.ExecuteReader())
        {
            while (reader.Read())
            {
                AddShiftPayment(
                    totals,
                    Integer(reader, 0),
                    Text(reader, 1),
                    Text(reader, 2),
                    Decimal(reader, 3));
            }
        }

        // Receipts without movement lines add onto the same method key as the settled ones.
        using (var unaccounted = Command("""
            SELECT PM.ID, PM.TIPO, PM.DESCRICAO,
             Sum(R.VALOR*IIf(IsNull(R.TAXA_CONVERSAO) OR R.TAXA_CONVERSAO=0,1,R.TAXA_CONVERSAO)) AS Total
             FROM (PAGAMENTOS_MODO AS PM INNER JOIN RECIBOS AS R ON PM.ID=R.PAGAMENTO_ID)
             LEFT JOIN CONTAS_MOVIMENTOS AS CM ON R.ID=CM.RECIBO_ID
             WHERE R.CAIXAPAG_ID=? AND CM.ID Is Null AND (R.ANULADO=0 OR R.ANULADO Is Null)
             GROUP BY PM.ID, PM.TIPO, PM.DESCRICAO
             ORDER BY PM.TIPO
            """, c, null, id))
        using (var reader = unaccounted.ExecuteReader())
        {
            while (reader.Read())
            {
                AddShiftPayment(
                    totals,
                    Integer(reader, 0),
                    Text(reader, 1),
                    Text(reader, 2),
                    Decimal(reader, 3));
            }
        }

        // Zero totals are dropped after merging. A method with 40 from movement lines and -40 from
        // receipts without lines disappears. The rest are sorted by label, ignoring case in the
        // current culture.
        return totals
            .Select(x => new ErpShiftPayment(
                ShiftPaymentLabel(x.Key, x.Value.Type, x.Value.Description),
                x.Value.Total))
            .Where(x => x.Total != 0)
            .OrderBy(x => x.Method, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A sub-unit of 0 or less returns an empty list without a query. Otherwise the sub-unit's
    /// M_Fax text is read and parsed.
    /// </summary>
    public IReadOnlyList<string> ReadCompanyWhatsAppContacts(int subUnitId)
    {
        if (subUnitId <= 0)
        {
            return [];
        }

        using var c = OpenConnection(readOnly: true);
        using var cmd = new OdbcCommand("SELECT TOP 1 M_Fax FROM SUB_UNIDADES WHERE ID=?", c);
        cmd.CommandTimeout = 20;
        cmd.Parameters.Add("@subUnit", OdbcType.Int).Value = subUnitId;
        return ParseCompanyWhatsAppContacts(
            Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty);
    }

    /// <summary>
    /// A null value gives an empty list. "A; B/A" yields the candidates A, B and A, and duplicates
    /// collapse once their validated values are equal. The result is sorted by ordinal comparison.
    /// </summary>
    internal static IReadOnlyList<string> ParseCompanyWhatsAppContacts(string? value)
    {
        var numbers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in (value ?? string.Empty)
            .Split([';', ',', '/', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()).Where(entry => entry.Length > 0))
        {
            try
            {
                // The value returned by ValidateRequest is stored, not the raw candidate. Entries
                // it rejects with InvalidOperationException are skipped, while any other exception
                // reaches the caller.
                numbers.Add(ZenvitorWhatsAppService.ValidateRequest(candidate, "Fecho de caixa"));
            }
            catch (InvalidOperationException)
            {
            }
        }

        return numbers
            .OrderBy(number => number, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Adds a value to a method's running total. The first non-blank type and the first non-blank
    /// description are kept.
    /// </summary>
    private static void AddShiftPayment(
        IDictionary<int, (string Type, string Description, decimal Total)> totals,
        int methodId,
        string type,
        string description,
        decimal value)
    {
        if (totals.TryGetValue(methodId, out var existing))
        {
            totals[methodId] = (
                string.IsNullOrWhiteSpace(existing.Type) ? type : existing.Type,
                string.IsNullOrWhiteSpace(existing.Description) ? description : existing.Description,
                existing.Total + value);
            return;
        }

        totals[methodId] = (type, description, value);
    }

    /// <summary>
    /// Type "A" with description "B" gives "A · B". When both are "A", in any case, the result is
    /// "A". When only one is non-blank, that one is used. When both are blank, method 7 gives
    /// "Modalidade #7", and an id of 0 or less gives the fixed text.
    /// </summary>
    private static string ShiftPaymentLabel(int methodId, string type, string description)
    {
        type = type.Trim();
        description = description.Trim();
        if (type.Length > 0 && description.Length > 0
            && !type.Equals(description, StringComparison.CurrentCultureIgnoreCase))
        {
            return $"{type} · {description}";
        }

        if (type.Length > 0)
        {
            return type;
        }

        if (description.Length > 0)
        {
            return description;
        }

        return methodId > 0
            ? $"Modalidade #{methodId}"
            : "Modalidade não identificada";
    }

    public ErpShiftSummary CloseShift(ErpUserSession user, int id, decimal physicalCash, bool allowOpenAccounts)
    {
        // The shift and its totals are read on a separate connection before the transaction
        // starts. This snapshot drives the permission check and the closing figures.
        var current = ReadShift(id);
        if (current.Closed) throw new InvalidOperationException("Este turno já está fechado.");
        if (!CanCloseShift(user, current))
            throw new InvalidOperationException("O seu nível não permite fechar este turno.");
        // A counted 150 with an opening balance of 100 and a cash total of 45 gives 5. The
        // difference is negative when cash is short.
        var difference = physicalCash - current.OpeningBalance - current.CashTotal;
        var now = DateTime.Now;
        using var c = OpenConnection(readOnly: false);
        using var transaction = c.BeginTransaction();
        // The navigation-key check runs first inside the transaction.
        AccessErpPosPermissionReader.RequireNavigationKey(
            c,
            transaction,
            user,
            "TesourariaCaixasFecho",
            "fechar turnos");
        // Zero-total -102 documents that are not yet blocked or annulled are marked blocked before
        // the count. Because this happens inside the transaction, it is undone when the close is
        // refused.
        using (var remove = Command("""
            UPDATE FACTURAS SET Bloqueada=1
             WHERE Caixa_ID=? AND Tipo_ID=-102 AND (Bloqueada=0 OR Bloqueada Is Null)
             AND (Anulada=0 OR Anulada Is Null) AND IIf(IsNull(TOTAL),0,TOTAL)=0
            """, c, transaction, id)) remove.ExecuteNonQuery();
        // The count runs in the same transaction, so it sees the update above. It refuses the
        // close unless allowOpenAccounts is true.
        var openAccounts = ScalarInt(c, transaction, OpenAccountsSql, id);
        if (openAccounts > 0 && !allowOpenAccounts)
            throw new InvalidOperationException("Existem pedidos ou contas por finalizar. É necessária autorização para fechar o turno.");
        // The WHERE clause repeats the open condition, so only a still-open row can change.
        // DATA_FECHO gets today's date and HORA_FECHO the full timestamp. SALDO_FECHO takes
        // ReceivedTotal from the snapshot read before the close.
        using var cmd = Command("""
            UPDATE SUB_UNIDADES_CAIXAS SET DATA_FECHO=?, HORA_FECHO=?, SALDO_FECHO=?, NumerarioValor=?, NumerarioDiferenca=?, ABERTO=?, FECHADO=?
             WHERE ID=? AND (FECHADO=0 OR FECHADO Is Null) AND DATA_FECHO Is Null
            """, c, transaction, now.Date, now, current.ReceivedTotal, physicalCash, difference, false, true, id);
        // Zero rows means the shift was closed elsewhere in the meantime. Throwing disposes the
        // transaction uncommitted, which also discards the blocking update.
        if (cmd.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException(
                "O turno foi alterado por outro posto e não pôde ser encerrado.");
        }
        transaction.Commit();
        // The selection is cleared only after a successful commit.
        if (_selectedShiftForSalesId == id)
        {
            _selectedShiftForSalesId = null;
        }
        // The result is the snapshot with its close fields overwritten, not a reread. OpenAccounts
        // is the count just taken.
        return current with { ClosedAt = now, OpenAccounts = openAccounts, PhysicalCash = physicalCash, CashDifference = difference, Closed = true };
    }

    private int ReadLatestShiftId()
    {
        using var c = OpenConnection(readOnly: true);
        return ReadLatestShiftId(c);
    }

    /// <summary>
    /// Returns the highest ID in the table, or 0 when the table is empty. It serves as the "latest
    /// shift" across all workstations.
    /// </summary>
    private static int ReadLatestShiftId(OdbcConnection connection)
    {
        using var command = new OdbcCommand(
            "SELECT IIf(IsNull(Max(ID)),0,Max(ID)) FROM SUB_UNIDADES_CAIXAS", connection);
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// Passes the table name, its create statement, the expected columns and a statement that sets
    /// null VISIVEL to True, which the visibility readers then treat as visible.
    /// </summary>
    private void EnsureStationRoomsTable()
    {
        // A tabela POSGOURMET_* é administrada pela aplicação, não pelo ERP.
        using var c = OpenConnection(readOnly: false);
        AccessSchemaRepair.EnsureTable(
            c,
            "POSGOURMET_POSTO_SALAS",
            "CREATE TABLE POSGOURMET_POSTO_SALAS (ID COUNTER PRIMARY KEY, POSTO VARCHAR(100), SALA_ID INTEGER, VISIVEL BIT)",
            new[]
            {
                new AccessSchemaRepair.Column("ID", "COUNTER"),
                new AccessSchemaRepair.Column("POSTO", "VARCHAR(100)"),
                new AccessSchemaRepair.Column("SALA_ID", "INTEGER"),
                new AccessSchemaRepair.Column("VISIVEL", "BIT")
            },
            "UPDATE POSGOURMET_POSTO_SALAS SET VISIVEL=True WHERE VISIVEL Is Null");
    }

    private void EnsureStationFamiliesTable()
    {
        // A tabela POSGOURMET_* é administrada pela aplicação, não pelo ERP.
        using var c = OpenConnection(readOnly: false);
        AccessSchemaRepair.EnsureTable(
            c,
            "POSGOURMET_POSTO_FAMILIAS",
            "CREATE TABLE POSGOURMET_POSTO_FAMILIAS (ID COUNTER PRIMARY KEY, POSTO VARCHAR(100), FAMILIA_ID INTEGER, VISIVEL BIT)",
            new[]
            {
                new AccessSchemaRepair.Column("ID", "COUNTER"),
                new AccessSchemaRepair.Column("POSTO", "VARCHAR(100)"),
                new AccessSchemaRepair.Column("FAMILIA_ID", "INTEGER"),
                new AccessSchemaRepair.Column("VISIVEL", "BIT")
            },
            "UPDATE POSGOURMET_POSTO_FAMILIAS SET VISIVEL=True WHERE VISIVEL Is Null");
    }

    /// <summary>
    /// Rewrites the workstation's rows so that every current room gets exactly one row, flagged
    /// visible when its ID is in the set. IDs in the set that are not rooms are ignored. With rooms
    /// 1, 2 and 3 and the set {2, 9}, the rows are (1, false), (2, true) and (3, false).
    /// </summary>
    private static void ReplaceRoomVisibility(
        OdbcConnection connection,
        OdbcTransaction transaction,
        string workstation,
        ISet<int> visible)
    {
        using (var delete = Command("DELETE FROM POSGOURMET_POSTO_SALAS WHERE POSTO=?", connection, transaction, workstation))
            delete.ExecuteNonQuery();
        using var rooms = new OdbcCommand("SELECT ID FROM SALAS", connection, transaction);
        using var reader = rooms.ExecuteReader();
        var ids = new List<int>();
        while (reader.Read()) ids.Add(Integer(reader, 0));
        // The IDs are buffered in a list and the reader is closed before the inserts run on the
        // same connection and transaction.
        reader.Close();
        foreach (var roomId in ids)
        {
            using var insert = Command(
                "INSERT INTO POSGOURMET_POSTO_SALAS (POSTO, SALA_ID, VISIVEL) VALUES (?, ?, ?)",
                connection, transaction, workstation, roomId, visible.Contains(roomId));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same rewrite for families, but only those with UtilizaPOS&lt;&gt;0 get a row, matching the
    /// families ReadFamilies lists.
    /// </summary>
    private static void ReplaceFamilyVisibility(
        OdbcConnection connection,
        OdbcTransaction transaction,
        string workstation,
        ISet<int> visible)
    {
        using (var delete = Command("DELETE FROM POSGOURMET_POSTO_FAMILIAS WHERE POSTO=?", connection, transaction, workstation))
            delete.ExecuteNonQuery();
        using var families = new OdbcCommand("SELECT ID FROM PRODUTOS_GRUPOS WHERE UtilizaPOS<>0", connection, transaction);
        using var reader = families.ExecuteReader();
        var ids = new List<int>();
        while (reader.Read()) ids.Add(Integer(reader, 0));
        reader.Close();
        foreach (var familyId in ids)
        {
            using var insert = Command(
                "INSERT INTO POSGOURMET_POSTO_FAMILIAS (POSTO, FAMILIA_ID, VISIVEL) VALUES (?, ?, ?)",
                connection, transaction, workstation, familyId, visible.Contains(familyId));
            insert.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// No fix-up statement is passed for this table.
    /// </summary>
    private void EnsureWorkstationRegisterTable()
    {
        // A tabela POSGOURMET_* é administrada pela aplicação, não pelo ERP.
        using var connection = OpenConnection(readOnly: false);
        AccessSchemaRepair.EnsureTable(
            connection,
            "POSGOURMET_POSTO_CAIXA",
            "CREATE TABLE POSGOURMET_POSTO_CAIXA (ID COUNTER PRIMARY KEY, POSTO VARCHAR(100), TIPO_CAIXA_ID INTEGER, ALTERADO_EM DATETIME)",
            new[]
            {
                new AccessSchemaRepair.Column("ID", "COUNTER"),
                new AccessSchemaRepair.Column("POSTO", "VARCHAR(100)"),
                new AccessSchemaRepair.Column("TIPO_CAIXA_ID", "INTEGER"),
                new AccessSchemaRepair.Column("ALTERADO_EM", "DATETIME")
            });
    }

    /// <summary>
    /// Transactional read used by OpenShift. Returns 0 when the workstation has no row or the value
    /// is null.
    /// </summary>
    private static int ReadWorkstationCashRegisterTypeId(
        OdbcConnection connection,
        OdbcTransaction transaction,
        string workstation)
    {
        using var command = Command(
            "SELECT TOP 1 TIPO_CAIXA_ID FROM POSGOURMET_POSTO_CAIXA WHERE POSTO=? ORDER BY ID DESC",
            connection, transaction, workstation);
        var value = command.ExecuteScalar();
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Deleting before inserting leaves one row per workstation, stamped with the local time.
    /// </summary>
    private static void SaveWorkstationCashRegisterType(
        OdbcConnection connection,
        OdbcTransaction transaction,
        string workstation,
        int registerTypeId)
    {
        using (var delete = Command(
            "DELETE FROM POSGOURMET_POSTO_CAIXA WHERE POSTO=?",
            connection, transaction, workstation))
        {
            delete.ExecuteNonQuery();
        }

        using var insert = Command(
            "INSERT INTO POSGOURMET_POSTO_CAIXA (POSTO, TIPO_CAIXA_ID, ALTERADO_EM) VALUES (?, ?, ?)",
            connection, transaction, workstation, registerTypeId, DateTime.Now);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Throws when no Caixas row has this ID, inside the caller's transaction.
    /// </summary>
    private static void RequireCashRegisterType(
        OdbcConnection connection,
        OdbcTransaction transaction,
        int registerTypeId)
    {
        using var command = Command(
            "SELECT Count(*) FROM Caixas WHERE ID=?", connection, transaction, registerTypeId);
        if (Convert.ToInt32(command.ExecuteScalar() ?? 0) <= 0)
        {
            throw new InvalidOperationException("O tipo de caixa seleccionado já não existe.");
        }
    }

    /// <summary>
    /// The readOnly flag is passed to the factory. The caller owns the returned connection and
    /// disposes it.
    /// </summary>
    private OdbcConnection OpenConnection(bool readOnly) =>
        AccessOdbcConnectionFactory.Open(_configuration, readOnly);

    private static OdbcCommand Command(string sql, OdbcConnection c, OdbcTransaction? t, params object?[] values)
    {
        var cmd = new OdbcCommand(sql, c, t); cmd.CommandTimeout = 40;
        foreach (var v in values) cmd.Parameters.AddWithValue("@p", v ?? DBNull.Value);
        return cmd;
    }
    /// <summary>
    /// Returns 0 for no row or NULL. A Sum over no rows gives NULL, which becomes 0. It runs
    /// without a transaction.
    /// </summary>
    private static decimal ScalarDecimal(OdbcConnection c, string sql, int id)
    { using var cmd = Command(sql, c, null, id); var v = cmd.ExecuteScalar(); return v is null or DBNull ? 0 : Convert.ToDecimal(v); }
    private static int ScalarInt(OdbcConnection c, string sql, int id)
    { using var cmd = Command(sql, c, null, id); var v = cmd.ExecuteScalar(); return v is null or DBNull ? 0 : Convert.ToInt32(v); }
    /// <summary>
    /// Transactional overload used by CloseShift, so the count sees that transaction's uncommitted
    /// update.
    /// </summary>
    private static int ScalarInt(OdbcConnection c, OdbcTransaction t, string sql, int id)
    { using var cmd = Command(sql, c, t, id); var v = cmd.ExecuteScalar(); return v is null or DBNull ? 0 : Convert.ToInt32(v); }
    /// <summary>
    /// Null gives "", and any other value is converted to text and trimmed.
    /// </summary>
    private static string Text(OdbcDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i))?.Trim() ?? "";
    private static int Integer(OdbcDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
    private static decimal Decimal(OdbcDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToDecimal(r.GetValue(i));
    /// <summary>
    /// Null gives false, and a bool is returned as is. Other values are read as numbers, where
    /// non-zero is true: -1 or 1 gives true and 0 gives false.
    /// </summary>
    private static bool Boolean(OdbcDataReader r, int i)
    {
        if (r.IsDBNull(i)) return false;
        var value = r.GetValue(i);
        return value is bool b ? b : Convert.ToDecimal(value) != 0;
    }
    /// <summary>
    /// Returns the fallback when the column is null, otherwise the converted value.
    /// </summary>
    private static DateTime DateTimeValue(OdbcDataReader r, int i, DateTime fallback) => r.IsDBNull(i) ? fallback : Convert.ToDateTime(r.GetValue(i));
    private static DateTime? NullableDate(OdbcDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDateTime(r.GetValue(i));
}
