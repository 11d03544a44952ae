/*
 * Reads and writes the kitchen display (KDS) Access database over ODBC. The static helpers locate
 * that file next to the ERP database, naming it after the active unit's NIF and unit id.
 * EnsureDatabase creates the file through ADOX COM when it is missing, then repairs the schema for
 * both table generations (KDS_ and POS_KDS_) and seeds defaults. The read methods first probe
 * which tables exist and merge both generations, keeping the KDS_ row when a ticket appears twice.
 * Status changes normalise the old and new vocabularies, then update ticket, items and event log
 * in one transaction that only applies if the stored status still matches the one read earlier.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Runtime.InteropServices;
using Zenvitor.PosGourmet.Core;

/// <summary>Repositório da base KDS local, criada e consultada via Access ODBC.</summary>
public sealed class LegacyKdsRepository : ILegacyKdsRepository, ITableReservationReader
{
    /// <summary>Estados que o monitor pode gravar.</summary>
    private static readonly HashSet<string> WritableStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "PENDENTE", "PREPARACAO", "PRONTO", "ENTREGUE", "CONCLUIDO", "CANCELADO",
    };

    /// <summary>
    /// Absolute path fixed at construction; it is the only instance state, and every connection and
    /// file check uses it.
    /// </summary>
    private readonly string _databasePath;

    /// <summary>Inicializa o repositório usando o caminho resolvido pela configuração.</summary>
    public LegacyKdsRepository(string databasePath)
    {
        // Blank or whitespace paths are rejected up front. A relative path is made absolute
        // against the current directory at construction time, not when first used.
        if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentException("O caminho da base KDS é obrigatório.", nameof(databasePath));
        _databasePath = Path.GetFullPath(databasePath);
    }

    /// <summary>Caminho completo da base KDS da empresa ativa.</summary>
    public string DatabasePath => _databasePath;

    /// <summary>Resolve o caminho legado da base KDS: zenvitordb_kds_{NIF}-{unidade}.mdb.</summary>
    public static string ResolveDatabasePath(ZenvitorErpConfiguration configuration)
    {
        // The KDS file lives in the same folder as the company's ERP database.
        var folder = Path.GetDirectoryName(configuration.DatabasePath) ?? throw new InvalidOperationException("A pasta da base da empresa não é válida.");
        // The key lookup opens the ERP database and runs first. If it throws, no path is returned,
        // even when a file with the older company-id name is present.
        var operationalKey = ResolveOperationalCompanyKey(configuration);
        var canonical = Path.Combine(folder, $"zenvitordb_kds_{operationalKey}.mdb");
        // Preference order is the canonical NIF-unit name, then the older name built from
        // CompanyId. If neither file exists, the canonical path is returned so that EnsureDatabase
        // creates the file under the new name.
        if (File.Exists(canonical)) return Path.GetFullPath(canonical);
        var legacyNumericKey = Path.Combine(folder, $"zenvitordb_kds_empresa-{configuration.CompanyId}.mdb");
        return File.Exists(legacyNumericKey) ? Path.GetFullPath(legacyNumericKey) : canonical;
    }

    /// <summary>Determina a chave NIF-Unidade da empresa ativa.</summary>
    public static string ResolveOperationalCompanyKey(ZenvitorErpConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Opens the ERP database described by the configuration, not the KDS file.
        using var connection = AccessOdbcConnectionFactory.Open(configuration, true);
        // Finds the sub-unit row whose ID is the configured WarehouseId, and gets the NIF from its
        // parent unit. Because of the LEFT JOIN, a sub-unit with no matching unit still returns a
        // row, but with a null NIF.
        const string sql = "SELECT TOP 1 U.NIF, S.UNIDADE_ID\n FROM SUB_UNIDADES AS S LEFT JOIN UNIDADES AS U ON U.ID=S.UNIDADE_ID WHERE S.ID=?";
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 15 };
        command.Parameters.Add("@warehouse", OdbcType.Int).Value = configuration.WarehouseId;
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("Não foi possível determinar a unidade fiscal para localizar a base KDS.");
        var nif = Text(reader, 0); var company = Integer(reader, 1);
        // A missing NIF or a unit id of zero or less is rejected rather than producing a partial
        // name. Example: NIF "123456789" with UNIDADE_ID 2 yields the key "123456789-2".
        if (string.IsNullOrWhiteSpace(nif) || company <= 0) throw new InvalidOperationException("A empresa ativa não possui NIF e unidade válidos para localizar a base KDS.");
        return $"{nif}-{company}";
    }

    /// <summary>Cria e inicializa a base KDS com as tabelas e índices compatíveis com a migração.</summary>
    public bool EnsureDatabase(string companyKey)
    {
        // Whether the file existed is captured before creation, so the return value is true only
        // on the call that actually created the file.
        var created = !File.Exists(_databasePath);
        if (created) CreateAccessDatabase();
        using var connection = OpenConnection(readOnly: false);
        // Schema repair and seeding run on every call, including for existing files. Seeding only
        // inserts into empty tables, so repeated calls do not duplicate rows.
        EnsureSchema(connection);
        SeedConfiguration(connection, companyKey);
        return created;
    }

    /// <summary>Lê os destinos activos e visíveis no monitor.</summary>
    public IReadOnlyList<LegacyKdsDestination> ReadDestinations()
    {
        using var connection = OpenConnection(readOnly: true);
        // Prefers the newer KDS_DESTINOS table and falls back to POS_KDS_DESTINOS when it is
        // absent. Both tables share the Codigo, Nome, Ordem, Ativo and MonitorAtivo columns.
        var tableName = TableNames(connection).Contains("KDS_DESTINOS") ? "KDS_DESTINOS" : "POS_KDS_DESTINOS";
        // A null Ativo or MonitorAtivo fails the <>0 test, so only rows with both flags set are
        // returned.
        const string sql = "SELECT Codigo, Nome, Ordem FROM [{0}] WHERE Ativo<>0 AND MonitorAtivo<>0 ORDER BY Ordem, Codigo";
        using var command = new OdbcCommand(string.Format(sql, tableName), connection) { CommandTimeout = 10 };
        using var reader = command.ExecuteReader();
        var result = new List<LegacyKdsDestination>();
        while (reader.Read()) result.Add(new LegacyKdsDestination(Text(reader, 0), Text(reader, 1), Integer(reader, 2)));
        return result;
    }

    /// <summary>Lê todos os tickets KDS, deduplicando registos duplicados pelo UUID do ticket.</summary>
    public IReadOnlyList<LegacyKdsTicket> ReadTickets()
    {
        using var connection = OpenConnection(readOnly: true);
        // The tables are probed once, and each generation is read only when its ticket table
        // exists. Each ticket keeps its SourcePrefix so that later writes go back to the same
        // generation.
        var tables = TableNames(connection);
        var tickets = new List<LegacyKdsTicket>();
        if (tables.Contains("KDS_TICKETS")) tickets.AddRange(ReadTickets(connection, "KDS_", extended: true));
        if (tables.Contains("POS_KDS_TICKETS")) tickets.AddRange(ReadTickets(connection, "POS_KDS_", extended: false));
        // Duplicates are grouped by UUID, case-insensitively. A ticket with no UUID is keyed by
        // command code, destination and the round-trip SentAt text. Within a group the KDS_ row
        // ranks 0 and wins over the POS_KDS_ row. The final list is sorted by sent time, then ID.
        return tickets
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Uuid) ? $"{x.CommandCode}|{x.Destination}|{x.SentAt:O}" : x.Uuid, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(x => x.SourcePrefix.Equals("KDS_", StringComparison.OrdinalIgnoreCase) ? 0 : 1).First())
            .OrderBy(x => x.SentAt).ThenBy(x => x.Id).ToList();
    }

    /// <summary>Lê reservas da base local KDS, partilhada com o monitor.</summary>
    public IReadOnlyList<PosTableReservation> ReadReservations(int? tableId = null)
    {
        // A null tableId passes this check and means every table. An explicit value of zero or
        // less is rejected.
        if (tableId is <= 0) throw new ArgumentOutOfRangeException(nameof(tableId));
        // Unlike EnsureDatabase, this path never creates the file or the table. It fails with a
        // specific exception instead.
        if (!File.Exists(_databasePath)) throw new FileNotFoundException("A base local de reservas ainda não foi criada pelo KDS/Sincronizador.", _databasePath);
        using var connection = OpenConnection(readOnly: true);
        if (!TableNames(connection).Contains("KDS_RESERVAS")) throw new InvalidOperationException("A base KDS ainda não contém a tabela KDS_RESERVAS.");
        // Soft-deleted rows are excluded; a null Deleted counts as not deleted.
        var sql = "SELECT ID, ReservaCodigo, Estado, DataReserva, NrPessoas,\n ClienteNome, ClienteTelefone, ClienteEmail, MesaID, MesaNome, SalaNome,\n Preferencias, Observacoes, Origem, SyncStatus, UpdatedAt\n FROM KDS_RESERVAS\n WHERE ([Deleted]=0 OR [Deleted] Is Null)";
        // The MesaID filter is only appended when a table is requested, so the parameter is only
        // added in that same case.
        if (tableId.HasValue) sql += " AND MesaID=?";
        sql += " ORDER BY DataReserva, ID";
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 10 };
        if (tableId.HasValue) command.Parameters.Add("@table", OdbcType.Int).Value = tableId.Value;
        using var reader = command.ExecuteReader();
        var result = new List<PosTableReservation>();
        // Column ordinals 0 to 14 map in order onto the constructor. UpdatedAt, at ordinal 15, is
        // set through the initializer.
        while (reader.Read()) result.Add(new PosTableReservation(
            Integer(reader, 0), Text(reader, 1), Text(reader, 2), Date(reader, 3), Integer(reader, 4),
            Text(reader, 5), Text(reader, 6), Text(reader, 7), Integer(reader, 8), Text(reader, 9), Text(reader, 10),
            Text(reader, 11), Text(reader, 12), Text(reader, 13), Text(reader, 14)) { UpdatedAt = Date(reader, 15) });
        return result;
    }

    /// <summary>Avança o ticket para o próximo estado operacional do monitor.</summary>
    public string AdvanceTicket(LegacyKdsTicket ticket)
    {
        var current = NormalizeStatus(ticket.Status);
        // Moves forward one step: PENDENTE to PREPARACAO to PRONTO to ENTREGUE. ENTREGUE,
        // CONCLUIDO and CANCELADO map to themselves, so ChangeTicketStatus returns without
        // writing. An unrecognised status such as "X" also maps to itself, but it fails the
        // writable check and throws.
        var target = current switch { "PENDENTE" => "PREPARACAO", "PREPARACAO" => "PRONTO", "PRONTO" => "ENTREGUE", _ => current };
        return ChangeTicketStatus(ticket, target);
    }

    /// <summary>Altera o estado do ticket e dos itens não removidos de forma atómica, com auditoria.</summary>
    public string ChangeTicketStatus(LegacyKdsTicket ticket, string targetStatus)
    {
        var current = NormalizeStatus(ticket.Status);
        var target = NormalizeStatus(targetStatus);
        // The writable check runs before the equality check, so a ticket whose own status is
        // outside the list can never be changed to that same status.
        if (!WritableStatuses.Contains(target)) throw new ArgumentOutOfRangeException(nameof(targetStatus), $"O estado KDS '{targetStatus}' não é suportado.");
        // When nothing changes, the ticket's raw stored text is returned rather than the
        // normalised name.
        if (target == current) return ticket.Status;
        using var connection = OpenConnection();
        // The table probe happens before the transaction starts. Its result later decides whether
        // an event row is written.
        var tables = TableNames(connection);
        using var transaction = connection.BeginTransaction();
        var ticketTable = ticket.SourcePrefix + "TICKETS";
        var itemTable = ticket.SourcePrefix + "TICKET_ITENS";
        var eventTable = ticket.SourcePrefix + "EVENTOS";
        // Entering a state fills each earlier timestamp only if it is still null, and clears every
        // later one. For example, going from PRONTO back to PREPARACAO keeps IniciadoEm and clears
        // ProntoEm. CANCELADO only stamps CanceladoEm and leaves the other timestamps as they
        // were.
        var timestampAssignments = target switch
        {
            "PENDENTE" => ", IniciadoEm=Null, ProntoEm=Null, EntregueEm=Null, CanceladoEm=Null",
            "PREPARACAO" => ", IniciadoEm=IIf(IniciadoEm Is Null, Now(), IniciadoEm), ProntoEm=Null, EntregueEm=Null, CanceladoEm=Null",
            "PRONTO" => ", IniciadoEm=IIf(IniciadoEm Is Null, Now(), IniciadoEm), ProntoEm=IIf(ProntoEm Is Null, Now(), ProntoEm), EntregueEm=Null, CanceladoEm=Null",
            "ENTREGUE" or "CONCLUIDO" => ", IniciadoEm=IIf(IniciadoEm Is Null, Now(), IniciadoEm), ProntoEm=IIf(ProntoEm Is Null, Now(), ProntoEm), EntregueEm=IIf(EntregueEm Is Null, Now(), EntregueEm), CanceladoEm=Null",
            "CANCELADO" => ", CanceladoEm=IIf(CanceladoEm Is Null, Now(), CanceladoEm)", _ => string.Empty,
        };
        // One timestamp is shared by the ticket, its items and the event row, so all three carry
        // the same instant.
        var now = DateTime.Now;
        // Optimistic check: the row must still hold the raw status that was read earlier. The
        // extra clause lets a null Estado match when the ticket was read with an empty status.
        using (var command = new OdbcCommand($"UPDATE [{ticketTable}] SET Estado=?, UpdatedAt=?, SyncStatus=?{timestampAssignments} WHERE ID=? AND (Estado=? OR (Estado Is Null AND ?=''))", connection, transaction) { CommandTimeout = 10 })
        {
            command.Parameters.Add("@status", OdbcType.NVarChar, 20).Value = target;
            command.Parameters.Add("@updated", OdbcType.DateTime).Value = now;
            command.Parameters.Add("@sync", OdbcType.NVarChar, 20).Value = "PENDING";
            command.Parameters.Add("@id", OdbcType.Int).Value = ticket.Id;
            // The same raw status is bound twice, because the WHERE clause uses two positional
            // placeholders.
            command.Parameters.Add("@old", OdbcType.NVarChar, 20).Value = ticket.Status;
            command.Parameters.Add("@oldNull", OdbcType.NVarChar, 20).Value = ticket.Status;
            // Anything other than exactly one updated row throws before Commit. The transaction is
            // then disposed uncommitted, so the item and event writes never happen.
            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("O ticket foi alterado por outro monitor. Actualize o quadro e tente novamente.");
        }
        // Only live lines follow the ticket's status. Removed lines, and those already marked
        // REMOVIDO, keep their state. The row count is not checked, so a ticket with no items is
        // fine.
        using (var command = new OdbcCommand($"UPDATE [{itemTable}] SET Estado=?, UpdatedAt=?, SyncStatus=?\n WHERE TicketID=? AND (LinhaRemovida=0 OR LinhaRemovida Is Null) AND (Estado Is Null OR Estado<>'REMOVIDO')", connection, transaction))
        {
            command.Parameters.Add("@status", OdbcType.NVarChar, 20).Value = target;
            command.Parameters.Add("@updated", OdbcType.DateTime).Value = now;
            command.Parameters.Add("@sync", OdbcType.NVarChar, 20).Value = "PENDING";
            command.Parameters.Add("@ticket", OdbcType.Int).Value = ticket.Id;
            command.ExecuteNonQuery();
        }
        // The audit row is written only when the generation's event table existed at probe time.
        if (tables.Contains(eventTable)) using (var command = new OdbcCommand($"INSERT INTO [{eventTable}]\n (TicketID, Evento, EstadoAnterior, EstadoNovo, DataHora, Origem, SyncStatus)\n VALUES (?, ?, ?, ?, ?, ?, ?)", connection, transaction))
        {
            command.Parameters.Add("@ticket", OdbcType.Int).Value = ticket.Id;
            command.Parameters.Add("@event", OdbcType.NVarChar, 30).Value = "ALTERAR_ESTADO";
            // The previous state is logged in its normalised form, not the raw text.
            command.Parameters.Add("@old", OdbcType.NVarChar, 20).Value = current;
            command.Parameters.Add("@new", OdbcType.NVarChar, 20).Value = target;
            command.Parameters.Add("@date", OdbcType.DateTime).Value = now;
            command.Parameters.Add("@origin", OdbcType.NVarChar, 20).Value = "KDS.CSHARP";
            command.Parameters.Add("@sync", OdbcType.NVarChar, 20).Value = "PENDING";
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return target;
    }

    /// <summary>Normaliza o vocabulário do KDS antigo e do novo para os estados operacionais.</summary>
    public static string NormalizeStatus(string? status)
    {
        // Null becomes empty. The text is upper-cased, then Portuguese accents are removed, so "Em
        // preparação" becomes "EM PREPARACAO" and maps to PREPARACAO.
        var normalized = (status ?? string.Empty).Trim().ToUpperInvariant()
            .Replace('Á', 'A').Replace('À', 'A').Replace('Ã', 'A').Replace('Â', 'A').Replace('É', 'E').Replace('Ê', 'E')
            .Replace('Í', 'I').Replace('Ó', 'O').Replace('Ô', 'O').Replace('Õ', 'O').Replace('Ú', 'U').Replace('Ç', 'C');
        // English names and the feminine CONCLUIDA are mapped to the Portuguese states. Anything
        // else, including the empty string, is returned as normalised text without mapping.
        return normalized switch
        {
            "SENT" or "PENDING" => "PENDENTE",
            "IN_PROGRESS" or "PREPARING" or "EM PREPARACAO" => "PREPARACAO",
            "READY" => "PRONTO", "SERVED" or "DELIVERED" => "ENTREGUE",
            "CLOSED" or "DONE" or "CONCLUIDA" => "CONCLUIDO",
            "CANCELED" or "CANCELLED" => "CANCELADO", _ => normalized,
        };
    }

    /// <summary>Executa a leitura de um conjunto de tabelas de ticket da mesma geração da base KDS.</summary>
    private IReadOnlyList<LegacyKdsTicket> ReadTickets(OdbcConnection connection, string prefix, bool extended)
    {
        var tableName = prefix + "TICKETS";
        // The extended (KDS_) generation has three more columns after Estado: MesaNome, SalaNome
        // and OperadorNome. The other generation omits them.
        var columns = extended
            ? "ID, TicketUUID, CodigoComanda, DestinoCodigo, Estado, MesaNome, SalaNome, OperadorNome, EnviadoEm, IniciadoEm, ProntoEm, EntregueEm, TempoAlvoMin, Prioridade, Observacoes"
            : "ID, TicketUUID, CodigoComanda, DestinoCodigo, Estado, EnviadoEm, IniciadoEm, ProntoEm, EntregueEm, TempoAlvoMin, Prioridade, Observacoes";
        using var command = new OdbcCommand($"SELECT {columns} FROM [{tableName}] WHERE Deleted=0 OR Deleted Is Null", connection) { CommandTimeout = 10 };
        using var reader = command.ExecuteReader();
        var rows = new List<(int Id, string Uuid, string Code, string Destination, string Status, string TableName, string RoomName, string OperatorName, DateTime SentAt, DateTime? StartedAt, DateTime? ReadyAt, DateTime? DeliveredAt, int TargetMin, int Priority, string Notes)>();
        while (reader.Read())
        {
            // Without those three columns, every later ordinal shifts down by three. For example,
            // EnviadoEm is read at 8 + (-3) = 5, and Observacoes at 14 - 3 = 11, the last of the
            // 12 columns.
            var offset = extended ? 0 : -3;
            rows.Add((Integer(reader, 0), Text(reader, 1), Text(reader, 2), Text(reader, 3), Text(reader, 4), extended ? Text(reader, 5) : string.Empty, extended ? Text(reader, 6) : string.Empty, extended ? Text(reader, 7) : string.Empty,
                Date(reader, 8 + offset) ?? DateTime.Now, Date(reader, 9 + offset), Date(reader, 10 + offset), Date(reader, 11 + offset), Integer(reader, 12 + offset), Integer(reader, 13 + offset), Text(reader, 14 + offset)));
        }
        // The rows are buffered and the reader closed first. Items are then read with one query
        // per ticket on the same connection, so only one reader is open on it at a time.
        reader.Close();
        return rows.Select(row => new LegacyKdsTicket(row.Id, prefix, row.Uuid, row.Code, row.Destination, row.Status, row.TableName, row.RoomName, row.OperatorName, row.SentAt, row.StartedAt, row.ReadyAt, row.DeliveredAt, row.TargetMin, row.Priority, row.Notes, ReadItems(connection, prefix, row.Id))).ToList();
    }

    /// <summary>Lê as linhas activas de um ticket; itens removidos ficam excluídos da prontidão.</summary>
    private static IReadOnlyList<LegacyKdsTicketItem> ReadItems(OdbcConnection connection, string prefix, int ticketId)
    {
        // Only Deleted rows are filtered out. Lines flagged LinhaRemovida are still returned, with
        // that flag read into the last item field.
        using var command = new OdbcCommand($"SELECT ID, Designacao, Quantidade, Unidade, Notas, Modificadores, LinhaRemovida\n FROM [{prefix}TICKET_ITENS] WHERE TicketID=? AND (Deleted=0 OR Deleted Is Null) ORDER BY ID", connection) { CommandTimeout = 10 };
        command.Parameters.Add("@ticket", OdbcType.Int).Value = ticketId;
        using var reader = command.ExecuteReader();
        var result = new List<LegacyKdsTicketItem>();
        while (reader.Read()) result.Add(new LegacyKdsTicketItem(Integer(reader, 0), Text(reader, 1), Decimal(reader, 2), Text(reader, 3), Text(reader, 4), Text(reader, 5), Boolean(reader, 6)));
        return result;
    }

    /// <summary>Cria o ficheiro mdb/accdb KDS com ADOX.Catalog por COM.</summary>
    private void CreateAccessDatabase()
    {
        // Creates any missing folders before creating the file. A path without a directory part is
        // rejected.
        var folder = Path.GetDirectoryName(_databasePath);
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("A pasta da base KDS não é válida.");
        Directory.CreateDirectory(folder);
        Type? adox = null;
        // The ProgID lookup yields null when ADOX is not registered, and both that case and Mono's
        // exception end in the same error.
        try { adox = Type.GetTypeFromProgID("ADOX.Catalog"); }
        catch (NotImplementedException) { } // Mono has no COM activation: ADOX is as absent there as where it is not installed
        var catalogType = adox ?? throw new InvalidOperationException("O componente Microsoft Data Access (ADOX) não está instalado.");
        // An .mdb file tries the Jet provider first, then ACE. Any other extension tries ACE only.
        var providers = Path.GetExtension(_databasePath).Equals(".mdb", StringComparison.OrdinalIgnoreCase)
            ? new[] { "Microsoft.Jet.OLEDB.4.0", "Microsoft.ACE.OLEDB.12.0" }
            : new[] { "Microsoft.ACE.OLEDB.12.0" };
        var failures = new List<Exception>();
        foreach (var provider in providers)
        {
            object? catalog = null;
            try
            {
                catalog = Activator.CreateInstance(catalogType) ?? throw new InvalidOperationException("Não foi possível iniciar o motor Microsoft Access.");
                // Catalog.Create is called late-bound through reflection on the COM type. The
                // connection string carries the provider, the target path and the engine type.
                catalogType.InvokeMember("Create", System.Reflection.BindingFlags.InvokeMethod, null, catalog, [$"Provider={provider};Data Source={_databasePath};Jet OLEDB:Engine Type=5;"]);
                // Returns on the first provider that succeeds. The finally block still releases
                // the COM object.
                return;
            }
            catch (Exception ex)
            {
                failures.Add(ex);
                // A failed attempt may leave a partial file, so it is deleted before the next
                // provider is tried.
                if (File.Exists(_databasePath)) File.Delete(_databasePath);
            }
            finally
            {
                if (catalog is not null && Marshal.IsComObject(catalog)) Marshal.FinalReleaseComObject(catalog);
            }
        }
        // This is reached only when every provider failed. Each attempt's exception is kept inside
        // the aggregate.
        throw new InvalidOperationException("Não foi possível criar a base KDS. Confirme os componentes Access/Jet de 32 bits e as permissões da pasta.",
            new AggregateException(failures));
    }

    /// <summary>
    /// With no argument the connection is writable. The read paths pass readOnly: true explicitly.
    /// </summary>
    private OdbcConnection OpenConnection(bool readOnly = false) => AccessOdbcConnectionFactory.Open(_databasePath, readOnly: readOnly);

    /// <summary>Cria as entidades KDS e mantém o schema legado.</summary>
    private static void EnsureSchema(OdbcConnection connection)
    {
        // The probed set is updated by EnsureTable as each table is handled, so it reflects every
        // table this pass has ensured.
        var tables = TableNames(connection);
        EnsureTable(connection, tables, "KDS_CONFIG", "CREATE TABLE KDS_CONFIG (\n ID COUNTER PRIMARY KEY, CompanyID TEXT(50), DbVersion LONG, Descricao TEXT(255), CreatedAt DATETIME, UpdatedAt DATETIME)");
        // Each DDL string is both the create statement and the source of the expected columns for
        // an existing table.
        EnsureDestinationTable(connection, tables, "KDS_DESTINOS"); EnsureEventTable(connection, tables, "KDS_EVENTOS");
        EnsureTicketTable(connection, tables, "KDS_TICKETS", extended: true); EnsureItemTable(connection, tables, "KDS_TICKET_ITENS");
        EnsureTable(connection, tables, "KDS_RESERVAS", "CREATE TABLE KDS_RESERVAS (\n ID COUNTER PRIMARY KEY, CompanyID TEXT(50), ReservaUUID TEXT(50), ReservaCodigo TEXT(50), Estado TEXT(20), DataReserva DATETIME,\n NrPessoas LONG, ClienteID TEXT(80), ClienteNome TEXT(120), ClienteTelefone TEXT(40), ClienteEmail TEXT(120), MesaID LONG,\n MesaCodigo TEXT(50), MesaNome TEXT(80), SalaID LONG, SalaNome TEXT(80), Preferencias TEXT(255), Observacoes MEMO, Origem TEXT(20),\n WebReservaID LONG, WebErpID TEXT(128), SyncUuid TEXT(50), SyncStatus TEXT(20), LastSyncedAt DATETIME, ContentHash TEXT(64),\n Deleted YESNO, CreatedAt DATETIME, UpdatedAt DATETIME, Alerta1HoraEnviado YESNO, Alerta1HoraEm DATETIME)");
        EnsureTable(connection, tables, "KDS_SYNC_MAP", "CREATE TABLE KDS_SYNC_MAP (\n ID COUNTER PRIMARY KEY, CompanyID TEXT(50), EntityType TEXT(50), LocalTable TEXT(80), LocalID TEXT(80), RemoteTable TEXT(80),\n RemoteID TEXT(80), RemoteErpID TEXT(128), Direction TEXT(20), SyncStatus TEXT(20), LastSyncedAt DATETIME, LastError MEMO,\n CreatedAt DATETIME, UpdatedAt DATETIME)");
        EnsureDestinationTable(connection, tables, "POS_KDS_DESTINOS"); EnsureEventTable(connection, tables, "POS_KDS_EVENTOS");
        EnsureTicketTable(connection, tables, "POS_KDS_TICKETS", extended: false); EnsureItemTable(connection, tables, "POS_KDS_TICKET_ITENS");
        // Index creation is attempted on every call. A failure, such as the index already
        // existing, is swallowed by TryExecute.
        TryExecute(connection, "CREATE INDEX IX_KDS_TICKETS_Estado ON KDS_TICKETS (Estado, DestinoCodigo, EnviadoEm)");
        TryExecute(connection, "CREATE INDEX IX_KDS_ITENS_Ticket ON KDS_TICKET_ITENS (TicketID)");
        TryExecute(connection, "CREATE INDEX IX_POS_KDS_TICKETS_Estado ON POS_KDS_TICKETS (Estado, DestinoCodigo, EnviadoEm)");
        TryExecute(connection, "CREATE INDEX IX_POS_KDS_ITENS_Ticket ON POS_KDS_TICKET_ITENS (TicketID)");
    }

    private static void EnsureDestinationTable(OdbcConnection connection, ISet<string> tables, string name)
        => EnsureTable(connection, tables, name, $"CREATE TABLE [{name}] (\n ID COUNTER PRIMARY KEY, Codigo TEXT(10), Nome TEXT(80), Descricao MEMO, Ativo YESNO, MonitorAtivo YESNO, ImpressoraID LONG,\n Ordem LONG, CorFundo LONG, CorTexto LONG, CreatedAt DATETIME, UpdatedAt DATETIME, SyncUuid TEXT(50), SyncStatus TEXT(20),\n LastSyncedAt DATETIME, ContentHash TEXT(64))");

    private static void EnsureEventTable(OdbcConnection connection, ISet<string> tables, string name)
        => EnsureTable(connection, tables, name, $"CREATE TABLE [{name}] (\n ID COUNTER PRIMARY KEY, TicketID LONG, TicketItemID LONG, Evento TEXT(30), EstadoAnterior TEXT(20), EstadoNovo TEXT(20),\n OperadorID LONG, OperadorWebID TEXT(50), DataHora DATETIME, Observacao MEMO, Origem TEXT(20), Payload MEMO,\n SyncUuid TEXT(50), SyncStatus TEXT(20), LastSyncedAt DATETIME)");

    private static void EnsureTicketTable(OdbcConnection connection, ISet<string> tables, string name, bool extended)
    {
        // The ticket table generations differ only in these columns. The extended one adds
        // MesaCodigo, MesaNome, SalaNome and OperadorNome, which ReadTickets reads for the KDS_
        // prefix.
        var mesaFields = extended ? "MesaCodigo TEXT(50), MesaNome TEXT(80), SalaID LONG, SalaNome TEXT(80)," : "SalaID LONG,";
        var operatorFields = extended ? "OperadorNome TEXT(120)," : string.Empty;
        EnsureTable(connection, tables, name, $"CREATE TABLE [{name}] (\n ID COUNTER PRIMARY KEY, CompanyID TEXT(50), TicketUUID TEXT(50), CodigoComanda TEXT(50), DocumentoID LONG, ContaID LONG,\n MesaID LONG, {mesaFields} CaixaID LONG, DestinoID LONG, DestinoCodigo TEXT(10), Estado TEXT(20), Origem TEXT(20),\n OperadorEnvioID LONG, OperadorEstadoID LONG, {operatorFields} OperadorWebID TEXT(50), EnviadoEm DATETIME, IniciadoEm DATETIME,\n ProntoEm DATETIME, EntregueEm DATETIME, CanceladoEm DATETIME, TempoAlvoMin LONG, Prioridade LONG, Observacoes MEMO,\n Snapshot MEMO, WebTicketID LONG, WebErpID TEXT(128), SyncUuid TEXT(50), SyncStatus TEXT(20), LastSyncedAt DATETIME,\n ContentHash TEXT(64), Deleted YESNO, CreatedAt DATETIME, UpdatedAt DATETIME)");
    }

    private static void EnsureItemTable(OdbcConnection connection, ISet<string> tables, string name)
        => EnsureTable(connection, tables, name, $"CREATE TABLE [{name}] (\n ID COUNTER PRIMARY KEY, TicketID LONG, FacturaItemPedidoID LONG, FacturaItemID LONG, DocumentoID LONG, ProdutoCodigo TEXT(50),\n ProdutoID LONG, Designacao TEXT(255), Quantidade DOUBLE, Unidade TEXT(20), PvpSemIva DOUBLE, TaxaIvaPerc DOUBLE,\n TotalSemIva DOUBLE, TotalIva DOUBLE, TotalComIva DOUBLE, DestinoCodigo TEXT(10), Estado TEXT(20), Notas MEMO,\n Modificadores MEMO, Snapshot MEMO, LinhaRemovida YESNO, DataRemovida DATETIME, MotivoID LONG, OperadorEstadoID LONG,\n WebTicketItemID LONG, WebItemID LONG, SyncUuid TEXT(50), SyncStatus TEXT(20), LastSyncedAt DATETIME, ContentHash TEXT(64),\n Deleted YESNO, CreatedAt DATETIME, UpdatedAt DATETIME)");

    private static void EnsureTable(OdbcConnection connection, ISet<string> tables, string name, string ddl)
    {
        // The column list is parsed from the same DDL that is passed in, so the expected columns
        // cannot differ from the create statement. An empty array is passed as the last argument.
        AccessSchemaRepair.EnsureTable(connection, name, ddl, ReadColumnDefinitions(ddl), Array.Empty<string>());
        // Records the table as present so later checks in the same pass see it.
        tables.Add(name);
    }

    /// <summary>Extrai as definições canónicas de colunas para a reparação incremental do Access.</summary>
    private static IReadOnlyList<AccessSchemaRepair.Column> ReadColumnDefinitions(string createSql)
    {
        // The column list lies between the first '(' and the last ')'. Type sizes such as TEXT(50)
        // have no commas, so splitting on commas yields one entry per column.
        var start = createSql.IndexOf('(');
        var end = createSql.LastIndexOf(')');
        if (start < 0 || end <= start) throw new InvalidOperationException("DDL KDS inválido.");
        return createSql[(start + 1)..end].Split(',')
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Select(value =>
            {
                // The name ends at the first whitespace. Newlines before the name were already
                // removed by the Trim above.
                var split = value.IndexOfAny([' ', '\t', '\r', '\n']);
                if (split <= 0) throw new InvalidOperationException("Campo KDS inválido: " + value);
                // Brackets are stripped from a quoted name. For example, "ID COUNTER PRIMARY KEY"
                // gives the name ID and, after the next step, the type COUNTER; "Codigo TEXT(10)"
                // gives Codigo and TEXT(10).
                var name = value[..split].Trim(['[', ']']);
                var type = value[(split + 1)..].Trim();
                var primaryKey = type.IndexOf(" PRIMARY KEY", StringComparison.OrdinalIgnoreCase);
                if (primaryKey >= 0) type = type[..primaryKey].Trim();
                return new AccessSchemaRepair.Column(name, type);
            })
            .ToList();
    }

    private static void SeedConfiguration(OdbcConnection connection, string companyKey)
    {
        // KDS_CONFIG receives its single row, version 1 with the company key, only while the table
        // is empty.
        using (var command = new OdbcCommand("SELECT Count(*) FROM KDS_CONFIG", connection))
            if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                using var insert = new OdbcCommand("INSERT INTO KDS_CONFIG (CompanyID, DbVersion, Descricao, CreatedAt, UpdatedAt) VALUES (?, 1, ?, ?, ?)", connection);
                insert.Parameters.Add("@company", OdbcType.NVarChar, 50).Value = companyKey;
                insert.Parameters.Add("@description", OdbcType.NVarChar, 255).Value = "Zenvitor KDS database";
                insert.Parameters.Add("@created", OdbcType.DateTime).Value = DateTime.Now;
                insert.Parameters.Add("@updated", OdbcType.DateTime).Value = DateTime.Now;
                insert.ExecuteNonQuery();
            }
        // Each destination table is seeded independently, and only when it has no rows. An
        // existing table, even one with a single row, is left untouched.
        foreach (var table in new[] { "KDS_DESTINOS", "POS_KDS_DESTINOS" })
        {
            using var command = new OdbcCommand($"SELECT Count(*) FROM [{table}]", connection);
            if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0) continue;
            // Seeds four destinations, P1 to P4, named "Produção 1" to "Produção 4". Ordem runs
            // from 1 to 4, and the active and monitor flags are set so that ReadDestinations
            // returns them.
            for (var index = 1; index <= 4; index++)
            {
                using var insert = new OdbcCommand($"INSERT INTO [{table}]\n (Codigo, Nome, Descricao, Ativo, MonitorAtivo, Ordem, CreatedAt, UpdatedAt, SyncStatus)\n VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", connection);
                insert.Parameters.Add("@code", OdbcType.NVarChar, 10).Value = $"P{index}";
                insert.Parameters.Add("@name", OdbcType.NVarChar, 80).Value = $"Produção {index}";
                insert.Parameters.Add("@description", OdbcType.NVarChar).Value = $"Destino de produção P{index}";
                insert.Parameters.Add("@active", OdbcType.Bit).Value = true;
                insert.Parameters.Add("@monitor", OdbcType.Bit).Value = true;
                insert.Parameters.Add("@order", OdbcType.Int).Value = index;
                insert.Parameters.Add("@created", OdbcType.DateTime).Value = DateTime.Now;
                insert.Parameters.Add("@updated", OdbcType.DateTime).Value = DateTime.Now;
                insert.Parameters.Add("@sync", OdbcType.NVarChar, 20).Value = "PENDING";
                insert.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// These 11 names are the only tables TableNames can ever report. A table outside this list is
    /// treated as absent by every method.
    /// </summary>
    private static readonly string[] KdsTables = { "KDS_CONFIG", "KDS_DESTINOS", "KDS_EVENTOS", "KDS_TICKETS", "KDS_TICKET_ITENS", "KDS_RESERVAS", "KDS_SYNC_MAP", "POS_KDS_DESTINOS", "POS_KDS_EVENTOS", "POS_KDS_TICKETS", "POS_KDS_TICKET_ITENS" };

    // Mono's OdbcConnection.GetSchema throws for every collection: probe the tables this repository uses.
    private static HashSet<string> TableNames(OdbcConnection connection)
        => KdsTables.Where(name => AccessSchemaRepair.TableExists(connection, name)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used only for index creation, where an existing index must not stop schema setup. Any ODBC
    /// error is ignored.
    /// </summary>
    private static void TryExecute(OdbcConnection connection, string sql)
    { try { using var command = new OdbcCommand(sql, connection); command.ExecuteNonQuery(); } catch (OdbcException) { /* Índice já existente ou indisponível no provedor. */ } }

    /// <summary>
    /// Null reads as an empty string, and other values are converted to text and trimmed.
    /// </summary>
    private static string Text(OdbcDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal))?.Trim() ?? string.Empty;

    /// <summary>
    /// Null reads as 0, so callers cannot tell a missing value from a real zero.
    /// </summary>
    private static int Integer(OdbcDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Null quantity reads as 0. The conversion uses invariant culture.
    /// </summary>
    private static decimal Decimal(OdbcDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? 0 : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Null stays null, so callers decide the fallback, as ReadTickets does for EnviadoEm.
    /// </summary>
    private static DateTime? Date(OdbcDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Null reads as false. Otherwise the stored value is converted to a boolean.
    /// </summary>
    private static bool Boolean(OdbcDataReader reader, int ordinal) => !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
}
