/*
 * Stores restaurant table reservations in a local KDS Access database over ODBC, reading table and
 * room data from the ERP database named by the configuration. Each write (insert, full update or
 * status change) opens its own KDS transaction and checks the column contract first. Updates use
 * optimistic concurrency: the stored UpdatedAt must match the caller's value, and the UPDATE's
 * WHERE clause repeats that match inside the transaction. After commit, the earliest upcoming
 * active reservation is copied onto the affected MESAS rows in the ERP. Reservations are then
 * re-read through the KDS reader and returned with any projection warning.
 */
using System.Data;
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class AccessTableReservationManager : ITableReservationRepository, ITableReservationReader
{
    /// <summary>
    /// Canonical status values accepted by NormalizeReservationStatus. The projection query treats
    /// CANCELLED, NO_SHOW and COMPLETED as closed, so PENDING, CONFIRMED and SEATED reservations
    /// mark a table as reserved.
    /// </summary>
    private static readonly HashSet<string> WritableStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "PENDING", "CONFIRMED", "SEATED", "CANCELLED", "NO_SHOW", "COMPLETED"
    };
    private readonly ZenvitorErpConfiguration _configuration;
    /// <summary>
    /// Built from the KDS path. It supplies DatabasePath for OpenKds and the reservation list
    /// re-read after every write.
    /// </summary>
    private readonly LegacyKdsRepository _reader;
    public AccessTableReservationManager(ZenvitorErpConfiguration configuration, string databasePath)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _reader = new(databasePath);
    }

    public string DatabasePath => _reader.DatabasePath;

    /// <summary>
    /// Checks that a transaction on the given KDS copy really rolls back. It inserts a marker row,
    /// always rolls back in the finally block, then counts the marker outside the transaction. A
    /// count other than zero throws.
    /// </summary>
    public static void ValidateRollback(string kdsDatabasePath)
    {
        if (string.IsNullOrWhiteSpace(kdsDatabasePath) || !File.Exists(kdsDatabasePath))
            throw new FileNotFoundException("Informe uma cópia existente da base KDS para o ensaio de rollback.", kdsDatabasePath);
        // A fresh GUID per call means the verification count can only match this probe's row.
        // "ROLLBACK-" plus 32 hex digits is 41 characters, within the 50-character parameter.
        var marker = $"ROLLBACK-{Guid.NewGuid():N}";
        using var connection = AccessOdbcConnectionFactory.Open(kdsDatabasePath, readOnly: false);
        using (var transaction = connection.BeginTransaction())
        {
            try
            {
                // Runs before the insert, so a KDS file missing contract columns fails here rather
                // than partway through the probe.
                EnsureWriteContract(connection, transaction);
                using var insert = new OdbcCommand("""
INSERT INTO KDS_RESERVAS
 (ReservaCodigo, Estado, SyncStatus, [Deleted], CreatedAt, UpdatedAt)
 VALUES (?, 'PENDING', 'PENDING', 0, ?, ?)
""", connection, transaction);
                Add(insert, OdbcType.NVarChar, marker, 50);
                Add(insert, OdbcType.DateTime, DateTime.Now);
                Add(insert, OdbcType.DateTime, DateTime.Now);
                if (insert.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("A sonda transacional não conseguiu inserir a linha temporária.");
            }
            finally { transaction.Rollback(); }
        }
        // Runs on the same connection after the transaction block has ended, so it sees only what
        // was actually kept.
        using var verify = new OdbcCommand("SELECT Count(*) FROM KDS_RESERVAS WHERE ReservaCodigo=?", connection);
        Add(verify, OdbcType.NVarChar, marker, 50);
        if (Convert.ToInt32(verify.ExecuteScalar()) != 0)
            throw new InvalidOperationException("O rollback da base KDS deixou uma reserva temporária persistida.");
    }

    public IReadOnlyList<PosTableReservation> ReadReservations(int? tableId = null) => _reader.ReadReservations(tableId);

    /// <summary>
    /// The LEFT JOIN keeps tables whose SALA has no SALAS match; their SalaID reads as 0 through
    /// Integer. MESA serves as both code and name, and a negative or null LUGARES becomes 0.
    /// </summary>
    public IReadOnlyList<PosReservationTable> ReadReservationTables()
    {
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);
        using OdbcCommand command = new("""
SELECT M.ID, M.MESA, M.SALA, M.LUGARES, S.ID AS SalaID
 FROM MESAS AS M LEFT JOIN SALAS AS S ON M.SALA=S.SALA
 ORDER BY M.SALA, M.MESA, M.ID
""", connection) { CommandTimeout = 20 };
        using OdbcDataReader reader = command.ExecuteReader();
        List<PosReservationTable> rows = [];
        while (reader.Read())
        {
            string code = Text(reader, "MESA");
            rows.Add(new PosReservationTable(Integer(reader, "ID"), code, code, Integer(reader, "SalaID"),
                Text(reader, "SALA"), Math.Max(Integer(reader, "LUGARES"), 0)));
        }
        return rows;
    }

    /// <summary>
    /// An Id of zero or less inserts a new reservation; any other Id updates that row under the
    /// concurrency check. Validation and the ERP table lookup happen before the KDS connection
    /// opens, so a bad draft or missing table writes nothing.
    /// </summary>
    public PosReservationWriteResult SaveReservation(PosReservationDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ValidateDraft(draft);
        PosReservationTable table = ReadTable(draft.TableId);
        string companyId = LegacyKdsRepository.ResolveOperationalCompanyKey(_configuration);
        // An empty draft status falls back to CONFIRMED. Any unsupported value throws
        // (ValidateDraft has already checked this).
        string status = NormalizeReservationStatus(draft.Status, "CONFIRMED");
        DateTime now = DateTime.Now;
        // Stays 0 on insert. UpdateTableProjection drops ids of 0 or less, so only the new table
        // is refreshed.
        int sourceTableId = 0;
        int reservationId = draft.Id;
        using (var connection = OpenKds(readOnly: false))
        {
            // Commit is the last step inside the block, so any exception before it leaves nothing
            // committed in KDS.
            using var transaction = connection.BeginTransaction();
            EnsureWriteContract(connection, transaction);
            if (draft.Id <= 0)
            {
                // Generated on the same transaction, so the uniqueness count also sees rows
                // written in this transaction.
                string code = CreateReservationCode(connection, transaction, companyId, now);
                using var insert = new OdbcCommand("""
INSERT INTO KDS_RESERVAS
 (CompanyID, ReservaUUID, ReservaCodigo, Estado, DataReserva, NrPessoas,
  ClienteID, ClienteNome, ClienteTelefone, ClienteEmail,
  MesaID, MesaCodigo, MesaNome, SalaID, SalaNome,
  Preferencias, Observacoes, Origem, SyncUuid, SyncStatus,
  Alerta1HoraEnviado, [Deleted], CreatedAt, UpdatedAt)
 VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
""", connection, transaction);
                // ODBC binds "?" placeholders by position, so these Add calls must follow the
                // column list exactly; the parameter names are not used.
                Add(insert, OdbcType.NVarChar, companyId, 50);
                Add(insert, OdbcType.NVarChar, Guid.NewGuid().ToString("N"), 50);
                Add(insert, OdbcType.NVarChar, code, 50);
                Add(insert, OdbcType.NVarChar, status, 20);
                Add(insert, OdbcType.DateTime, draft.ReservationAt);
                Add(insert, OdbcType.Int, Math.Max(draft.People, 1));
                // ClienteID is always written as an empty string; only the customer name, phone
                // and email come from the draft.
                Add(insert, OdbcType.NVarChar, string.Empty, 80);
                Add(insert, OdbcType.NVarChar, draft.CustomerName.Trim(), 120);
                Add(insert, OdbcType.NVarChar, draft.CustomerPhone.Trim(), 40);
                Add(insert, OdbcType.NVarChar, draft.CustomerEmail.Trim(), 120);
                Add(insert, OdbcType.Int, table.Id);
                Add(insert, OdbcType.NVarChar, table.Code, 50);
                Add(insert, OdbcType.NVarChar, table.Name, 80);
                Add(insert, OdbcType.Int, table.RoomId);
                Add(insert, OdbcType.NVarChar, table.RoomName, 80);
                Add(insert, OdbcType.NVarChar, draft.Preferences.Trim(), 255);
                Add(insert, OdbcType.Text, draft.Notes.Trim());
                Add(insert, OdbcType.NVarChar, "ERP", 20);
                Add(insert, OdbcType.NVarChar, Guid.NewGuid().ToString("N"), 50);
                Add(insert, OdbcType.NVarChar, "PENDING", 20);
                Add(insert, OdbcType.Bit, false);
                Add(insert, OdbcType.Bit, false);
                Add(insert, OdbcType.DateTime, now);
                Add(insert, OdbcType.DateTime, now);
                insert.ExecuteNonQuery();
                using OdbcCommand identity = new("SELECT @@IDENTITY", connection, transaction);
                // @@IDENTITY is read on the same connection right after the insert, giving the
                // autonumber ID used to find the row when re-reading.
                reservationId = Convert.ToInt32(identity.ExecuteScalar());
            }
            else
            {
                // Throws if the row is missing or soft-deleted. It also captures the previous
                // table, so moving a reservation refreshes both the old table and the new one.
                CurrentReservation current = ReadCurrent(connection, transaction, draft.Id);
                sourceTableId = current.TableId;
                // Compares the caller's timestamp with the stored one, allowing 0.9 s. The WHERE
                // clause below then matches exactly on the stored value, so a write between this
                // read and the UPDATE still affects 0 rows.
                EnsureNotStale(current.UpdatedAt, draft.ExpectedUpdatedAt);
                using OdbcCommand update = new("""
UPDATE KDS_RESERVAS SET
 CompanyID=?, Estado=?, DataReserva=?, NrPessoas=?, ClienteNome=?, ClienteTelefone=?, ClienteEmail=?,
 MesaID=?, MesaCodigo=?, MesaNome=?, SalaID=?, SalaNome=?, Preferencias=?, Observacoes=?,
 SyncStatus='PENDING', [Deleted]=0, UpdatedAt=?
 WHERE ID=? AND (UpdatedAt=? OR (UpdatedAt Is Null AND ? Is Null))
""", connection, transaction);
                Add(update, OdbcType.NVarChar, companyId, 50);
                Add(update, OdbcType.NVarChar, status, 20);
                Add(update, OdbcType.DateTime, draft.ReservationAt);
                Add(update, OdbcType.Int, Math.Max(draft.People, 1));
                Add(update, OdbcType.NVarChar, draft.CustomerName.Trim(), 120);
                Add(update, OdbcType.NVarChar, draft.CustomerPhone.Trim(), 40);
                Add(update, OdbcType.NVarChar, draft.CustomerEmail.Trim(), 120);
                Add(update, OdbcType.Int, table.Id);
                Add(update, OdbcType.NVarChar, table.Code, 50);
                Add(update, OdbcType.NVarChar, table.Name, 80);
                Add(update, OdbcType.Int, table.RoomId);
                Add(update, OdbcType.NVarChar, table.RoomName, 80);
                Add(update, OdbcType.NVarChar, draft.Preferences.Trim(), 255);
                Add(update, OdbcType.Text, draft.Notes.Trim());
                Add(update, OdbcType.DateTime, now);
                Add(update, OdbcType.Int, draft.Id);
                // The two identical values fill the "UpdatedAt=?" and "? Is Null" placeholders.
                // When the stored value is null, equality is never true, so only the Is Null
                // branch can match.
                AddNullableDate(update, current.UpdatedAt);
                AddNullableDate(update, current.UpdatedAt);
                if (update.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("A reserva foi alterada pelo sincronizador ou por outro posto. Atualize a lista e tente novamente.");
            }
            // The commit happens before the projection, so a projection failure cannot undo the
            // saved reservation.
            transaction.Commit();
        }
        string warning = UpdateTableProjection([sourceTableId, table.Id]);
        // Single needs exactly one entry with this id in the full list from the reader; otherwise
        // it throws even though the write is already committed.
        return new PosReservationWriteResult(ReadReservations().Single(x => x.Id == reservationId), warning);
    }

    /// <summary>
    /// Changes only Estado, SyncStatus, [Deleted] and UpdatedAt, under the same stale check as
    /// SaveReservation. No draft validation runs here.
    /// </summary>
    public PosReservationWriteResult ChangeReservationStatus(int reservationId, DateTime? expectedUpdatedAt, string targetStatus)
    {
        if (reservationId <= 0)
            throw new ArgumentOutOfRangeException(nameof(reservationId));
        // No default is passed, so a blank target status throws instead of falling back.
        string status = NormalizeReservationStatus(targetStatus);
        DateTime now = DateTime.Now;
        int tableId;
        using (var connection = OpenKds(readOnly: false))
        using (var transaction = connection.BeginTransaction())
        {
            EnsureWriteContract(connection, transaction);
            CurrentReservation current = ReadCurrent(connection, transaction, reservationId);
            tableId = current.TableId;
            EnsureNotStale(current.UpdatedAt, expectedUpdatedAt);
            using OdbcCommand update = new("""
UPDATE KDS_RESERVAS
 SET Estado=?, SyncStatus='PENDING', [Deleted]=0, UpdatedAt=?
 WHERE ID=? AND (UpdatedAt=? OR (UpdatedAt Is Null AND ? Is Null))
""", connection, transaction);
            Add(update, OdbcType.NVarChar, status, 20);
            Add(update, OdbcType.DateTime, now);
            Add(update, OdbcType.Int, reservationId);
            AddNullableDate(update, current.UpdatedAt);
            AddNullableDate(update, current.UpdatedAt);
            if (update.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("A reserva foi alterada pelo sincronizador ou por outro posto. Atualize a lista e tente novamente.");
            transaction.Commit();
        }
        // The table does not change here, so only the reservation's current table is refreshed.
        string warning = UpdateTableProjection([tableId]);
        return new PosReservationWriteResult(ReadReservations().Single(x => x.Id == reservationId), warning);
    }

    /// <summary>
    /// Trims and upper-cases the input, then maps Portuguese and alternate spellings to a canonical
    /// value. Example: " concluída " becomes "CONCLUÍDA", then "COMPLETED". Unmapped values such as
    /// "ANULADA" pass through unchanged and fail the set check below.
    /// </summary>
    public static string NormalizeReservationStatus(string? status, string? defaultStatus = null)
    {
        string normalized = (status ?? string.Empty).Trim().ToUpperInvariant();
        normalized = normalized switch
        {
            "PENDENTE" => "PENDING",
            "CONFIRMADA" or "CONFIRMADO" => "CONFIRMED",
            "SENTADA" or "OCUPADA" => "SEATED",
            "CANCELADA" or "CANCELED" => "CANCELLED",
            "FALTOU" => "NO_SHOW",
            "CONCLUIDA" or "CONCLUÍDA" or "CONCLUIDO" or "CONCLUÍDO" or "FINISHED" => "COMPLETED",
            _ => normalized
        };
        // The default applies only when the input is blank, and it is used as given, without
        // upper-casing. The set is case-insensitive, so "confirmed" passes and is returned in
        // lower case.
        if (normalized.Length == 0 && !string.IsNullOrWhiteSpace(defaultStatus))
            normalized = defaultStatus;
        if (!WritableStatuses.Contains(normalized))
            throw new ArgumentOutOfRangeException(nameof(status), $"O estado de reserva '{status}' não é suportado pelo contrato KDS.");
        return normalized;
    }

    /// <summary>
    /// Lengths are measured after Trim, matching the trimmed values written. The limits equal the
    /// parameter sizes used in the insert and update.
    /// </summary>
    private void ValidateDraft(PosReservationDraft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.CustomerName)) throw new InvalidOperationException("Indique o nome do cliente.");
        if (draft.TableId <= 0) throw new InvalidOperationException("Selecione a mesa da reserva.");
        // default here is DateTime.MinValue, the value of an unset date.
        if (draft.ReservationAt == default) throw new InvalidOperationException("Indique uma data e hora válida.");
        if (draft.People <= 0) throw new InvalidOperationException("O número de pessoas deve ser superior a zero.");
        if (draft.CustomerName.Trim().Length > 120) throw new InvalidOperationException("O nome do cliente não pode exceder 120 caracteres.");
        if (draft.CustomerPhone.Trim().Length > 40) throw new InvalidOperationException("O telefone não pode exceder 40 caracteres.");
        if (draft.CustomerEmail.Trim().Length > 120) throw new InvalidOperationException("O e-mail não pode exceder 120 caracteres.");
        if (draft.Preferences.Trim().Length > 255) throw new InvalidOperationException("As preferências não podem exceder 255 caracteres.");
        // Called only to validate; the result is discarded and SaveReservation normalizes again.
        NormalizeReservationStatus(draft.Status, "CONFIRMED");
    }

    /// <summary>
    /// Reads from the ERP database, not KDS. The returned code, name, room and room id are copied
    /// into the reservation row.
    /// </summary>
    private PosReservationTable ReadTable(int tableId)
    {
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);
        using OdbcCommand command = new("""
SELECT TOP 1 M.ID, M.MESA, M.SALA, M.LUGARES, S.ID AS SalaID
 FROM MESAS AS M LEFT JOIN SALAS AS S ON M.SALA=S.SALA WHERE M.ID=?
""", connection) { CommandTimeout = 15 };
        Add(command, OdbcType.Int, tableId);
        using OdbcDataReader reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("A mesa selecionada já não existe no Zenvitor ERP.");
        string code = Text(reader, "MESA");
        return new(Integer(reader, "ID"), code, code, Integer(reader, "SalaID"), Text(reader, "SALA"),
            Math.Max(Integer(reader, "LUGARES"), 0));
    }

    /// <summary>
    /// For each distinct positive table id, finds the earliest future active reservation in KDS. It
    /// then writes the reserved flag, customer name and date to MESAS in a single ERP transaction.
    /// Any exception is turned into a warning string; an empty string means success.
    /// </summary>
    private string UpdateTableProjection(IEnumerable<int> tableIds)
    {
        try
        {
            using var kds = OpenKds(readOnly: true);
            using var erp = AccessOdbcConnectionFactory.Open(_configuration, readOnly: false);
            using var transaction = erp.BeginTransaction();
            // Example: [0, 7] refreshes only table 7, and [5, 5] refreshes table 5 once.
            foreach (int id in tableIds.Where(x => x > 0).Distinct())
            {
                using OdbcCommand lookup = new("""
SELECT TOP 1 ClienteNome, DataReserva FROM KDS_RESERVAS
 WHERE MesaID=? AND ([Deleted]=0 OR [Deleted] Is Null)
 AND (Estado Is Null OR Estado Not In ('CANCELLED','CANCELED','CANCELADA','NO_SHOW','ANULADA','COMPLETED','CONCLUIDA','CONCLUÍDA'))
 AND DataReserva>=? ORDER BY DataReserva, ID
""", kds) { CommandTimeout = 15 };
                Add(lookup, OdbcType.Int, id);
                // Only reservations at or after the current time count, so a table whose
                // reservations are all in the past gets Reservada false, an empty name and a null
                // date.
                Add(lookup, OdbcType.DateTime, DateTime.Now);
                using var reader = lookup.ExecuteReader();
                bool reserved = reader.Read();
                string name = reserved ? Text(reader, "ClienteNome") : string.Empty;
                DateTime? date = reserved && !reader.IsDBNull(reader.GetOrdinal("DataReserva")) ? Convert.ToDateTime(reader["DataReserva"]) : null;
                // Closed before the ERP update.
                reader.Close();
                using OdbcCommand update = new("UPDATE MESAS SET Reservada=?, ReservaNome=?, ReservaDataHora=? WHERE ID=?", erp, transaction);
                Add(update, OdbcType.Bit, reserved);
                Add(update, OdbcType.NVarChar, name, 120);
                // A null date clears ReservaDataHora when no upcoming reservation exists.
                update.Parameters.Add("@date", OdbcType.DateTime).Value = date.HasValue ? date.Value : DBNull.Value;
                Add(update, OdbcType.Int, id);
                update.ExecuteNonQuery();
            }
            transaction.Commit();
            return string.Empty;
        }
        catch (Exception ex)
        {
            return "A reserva foi gravada na base KDS, mas a indicação imediata na ficha da mesa não pôde ser atualizada. " + ex.Message;
        }
    }

    /// <summary>
    /// Soft-deleted rows count as missing. A null MesaID reads as 0, which UpdateTableProjection
    /// then skips.
    /// </summary>
    private static CurrentReservation ReadCurrent(OdbcConnection connection, OdbcTransaction transaction, int id)
    {
        using OdbcCommand command = new("SELECT TOP 1 MesaID, UpdatedAt FROM KDS_RESERVAS WHERE ID=? AND ([Deleted]=0 OR [Deleted] Is Null)", connection, transaction);
        Add(command, OdbcType.Int, id);
        using OdbcDataReader reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("A reserva já não existe na base KDS.");
        return new(Integer(reader, "MesaID"), NullableDate(reader, "UpdatedAt"));
    }

    /// <summary>
    /// Both null passes. One null and the other not throws. Otherwise the values must be within 0.9
    /// s: stored 12:00:00.4 against expected 12:00:00 passes (0.4 s), while 12:00:01 against
    /// 12:00:00 throws (1 s).
    /// </summary>
    private static void EnsureNotStale(DateTime? current, DateTime? expected)
    {
        if (current is null && expected is null) return;
        if (current.HasValue && expected.HasValue && Math.Abs((current.Value - expected.Value).TotalSeconds) < 0.9) return;
        throw new InvalidOperationException("A reserva foi alterada pelo sincronizador ou por outro posto. Atualize a lista antes de continuar.");
    }

    /// <summary>
    /// Selects every column the writes rely on. A missing column makes ExecuteReader throw before
    /// any write runs. No rows are read, so an empty table still passes.
    /// </summary>
    private static void EnsureWriteContract(OdbcConnection connection, OdbcTransaction transaction)
    {
        using OdbcCommand command = new("""
SELECT TOP 1 CompanyID, ReservaUUID, ReservaCodigo, Estado, DataReserva,
 NrPessoas, ClienteNome, MesaID, SyncUuid, SyncStatus, [Deleted], UpdatedAt FROM KDS_RESERVAS
""", connection, transaction);
        using var _ = command.ExecuteReader();
    }

    /// <summary>
    /// The code has the form ERP-{company}-{yyyyMMddHHmmss}-{random 1000–9999}, keeping only
    /// letters and digits from the company key (for example "A B-1" becomes "AB1"). It makes up to
    /// 20 attempts, then throws.
    /// </summary>
    private static string CreateReservationCode(OdbcConnection connection, OdbcTransaction transaction, string companyId, DateTime now)
    {
        string safeCompany = new(companyId.Where(char.IsLetterOrDigit).ToArray());
        for (int attempt = 0; attempt < 20; attempt++)
        {
            string code = $"ERP-{safeCompany}-{now:yyyyMMddHHmmss}-{System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 10000)}";
            using OdbcCommand exists = new("SELECT Count(*) FROM KDS_RESERVAS WHERE ReservaCodigo=?", connection, transaction);
            Add(exists, OdbcType.NVarChar, code, 50);
            if (Convert.ToInt32(exists.ExecuteScalar()) == 0) return code;
        }
        throw new InvalidOperationException("Não foi possível gerar um código único para a reserva.");
    }

    /// <summary>
    /// A missing KDS file raises FileNotFoundException naming the path, before any ODBC connection
    /// is tried.
    /// </summary>
    private OdbcConnection OpenKds(bool readOnly)
    {
        if (!File.Exists(DatabasePath)) throw new FileNotFoundException("A base local de reservas ainda não foi criada pelo KDS/Sincronizador.", DatabasePath);
        return AccessOdbcConnectionFactory.Open(DatabasePath, readOnly: readOnly);
    }

    private static void Add(OdbcCommand command, OdbcType type, object? value, int size = 0)
    {
        var parameter = size > 0 ? command.Parameters.Add("@p", type, size) : command.Parameters.Add("@p", type);
        parameter.Value = value ?? DBNull.Value;
    }
    private static void AddNullableDate(OdbcCommand command, DateTime? value) =>
        command.Parameters.Add("@date", OdbcType.DateTime).Value = value.HasValue ? value.Value : DBNull.Value;
    /// <summary>
    /// Maps DBNull to null so Text, Integer and NullableDate can apply their own defaults.
    /// </summary>
    private static object? Value(OdbcDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);
    }
    /// <summary>
    /// A null column gives an empty string; other values are converted and trimmed.
    /// </summary>
    private static string Text(OdbcDataReader reader, string name) => Convert.ToString(Value(reader, name))?.Trim() ?? string.Empty;
    /// <summary>
    /// A null column gives 0.
    /// </summary>
    private static int Integer(OdbcDataReader reader, string name) => Convert.ToInt32(Value(reader, name) ?? 0);
    private static DateTime? NullableDate(OdbcDataReader reader, string name)
    {
        object? value = Value(reader, name);
        return value is null ? null : Convert.ToDateTime(value);
    }
    /// <summary>
    /// Holds the stored table id and UpdatedAt, read inside the write transaction for the stale
    /// check and the projection refresh.
    /// </summary>
    private sealed record CurrentReservation(int TableId, DateTime? UpdatedAt);
}
