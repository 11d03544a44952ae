/*
 * Stores consumption cards, their sessions and their movements in three Access tables over ODBC,
 * and reads each card back as an aggregate: the card row, its active session and that session's
 * movements. Each public method opens its own connection. OpenSession, AppendMovement and Transfer
 * each run one transaction that checks the caller's expected revision, raises REVISAO with a
 * conditional UPDATE and commits. The card is then reread through FindById, so the caller gets the
 * new revision to pass on its next write. Movement writes first probe for rows already stored, so
 * a redelivered request leaves the card unchanged. The other methods query the tables directly and
 * rely on EnsureSchema having created them.
 */
using System.Data;
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.ConsumptionCards;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Concurrency rests on the card's REVISAO column: a caller must present the revision it last read,
/// and any successful write raises it by one. A stale caller therefore gets ConcurrencyError and
/// must reread the card.
/// </summary>
public sealed class AccessConsumptionCardRepository : IConsumptionCardRepository
{
    /// <summary>
    /// Every SQL statement in this class builds its table names from these three constants, so
    /// renaming one here renames it everywhere in this class.
    /// </summary>
    public const string CardsTable = "POS_CARTOES";
    public const string SessionsTable = "POS_CARTAO_SESSOES";
    public const string MovementsTable = "POS_CARTAO_MOVIMENTOS";
    /// <summary>
    /// Read by Open every time a connection is created; no connection is kept between calls.
    /// </summary>
    private readonly ZenvitorErpConfiguration _configuration;

    /// <summary>
    /// A null configuration fails here, at construction, rather than on the first Open.
    /// </summary>
    public AccessConsumptionCardRepository(ZenvitorErpConfiguration configuration) => _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

    /// <summary>
    /// Uses a read-only connection. The &amp;&amp; chain stops at the first missing table, so the
    /// result is true only when all three tables answer a query.
    /// </summary>
    public bool SchemaExists()
    {
        using var connection = Open(readOnly: true);
        return TableExists(connection, CardsTable) && TableExists(connection, SessionsTable)
               && TableExists(connection, MovementsTable);
    }

    /// <summary>
    /// Opens a writable connection because tables and indexes may be created. Each table is passed
    /// with its CREATE statement and its column list, and the cards table also gets UPDATEs. Those
    /// UPDATEs fill nulls in columns that the CREATE statement declares NOT NULL: ESTADO 0, REVISAO
    /// 1, and both dates set to Now().
    /// </summary>
    public void EnsureSchema()
    {
        using var connection = Open(readOnly: false);
        // Cria apenas as tabelas/índices que faltem.
        AccessSchemaRepair.EnsureTable(connection, CardsTable, $@"CREATE TABLE {CardsTable} (
 ID COUNTER CONSTRAINT PK_{CardsTable} PRIMARY KEY,
 SERIAL_NUMERO VARCHAR(128) NOT NULL,
 NUMERO_VISIVEL VARCHAR(80) NOT NULL,
 ESTADO SMALLINT NOT NULL,
 SESSAO_ATIVA_GUID VARCHAR(36),
 REVISAO INTEGER NOT NULL,
 CRIADO_EM DATETIME NOT NULL,
 ALTERADO_EM DATETIME NOT NULL)", new[]
        {
            new AccessSchemaRepair.Column("ID", "COUNTER"),
            new AccessSchemaRepair.Column("SERIAL_NUMERO", "VARCHAR(128)"),
            new AccessSchemaRepair.Column("NUMERO_VISIVEL", "VARCHAR(80)"),
            new AccessSchemaRepair.Column("ESTADO", "SMALLINT"),
            new AccessSchemaRepair.Column("SESSAO_ATIVA_GUID", "VARCHAR(36)"),
            new AccessSchemaRepair.Column("REVISAO", "INTEGER"),
            new AccessSchemaRepair.Column("CRIADO_EM", "DATETIME"),
            new AccessSchemaRepair.Column("ALTERADO_EM", "DATETIME")
        }, new[]
        {
            $"UPDATE [{CardsTable}] SET ESTADO=0 WHERE ESTADO Is Null",
            $"UPDATE [{CardsTable}] SET REVISAO=1 WHERE REVISAO Is Null",
            $"UPDATE [{CardsTable}] SET CRIADO_EM=Now() WHERE CRIADO_EM Is Null",
            $"UPDATE [{CardsTable}] SET ALTERADO_EM=Now() WHERE ALTERADO_EM Is Null"
        });
        // The unique index on SERIAL_NUMERO backs, at the database level, the duplicate check that
        // Register performs in code.
        AccessSchemaRepair.EnsureIndex(connection, CardsTable, "UX_POS_CARTOES_SERIAL",
            $"CREATE UNIQUE INDEX UX_POS_CARTOES_SERIAL ON {CardsTable} (SERIAL_NUMERO)");
        // A session row keeps the card id and the shift id. The closing fields are nullable, so an
        // open session is stored with them empty.
        AccessSchemaRepair.EnsureTable(connection, SessionsTable, $@"CREATE TABLE {SessionsTable} (
 ID COUNTER CONSTRAINT PK_{SessionsTable} PRIMARY KEY,
 SESSAO_GUID VARCHAR(36) NOT NULL,
 CARTAO_ID INTEGER NOT NULL,
 TURNO_ID INTEGER NOT NULL,
 ESTADO SMALLINT NOT NULL,
 ABERTO_OPERADOR_ID INTEGER NOT NULL,
 ABERTO_OPERADOR_NOME VARCHAR(120),
 ABERTO_POSTO VARCHAR(120),
 ABERTO_EM DATETIME NOT NULL,
 FECHADO_OPERADOR_ID INTEGER,
 FECHADO_OPERADOR_NOME VARCHAR(120),
 FECHADO_EM DATETIME,
 MOTIVO_FECHO VARCHAR(255),
 DOCUMENTO_FISCAL_ID INTEGER)", new[]
        {
            new AccessSchemaRepair.Column("ID", "COUNTER"),
            new AccessSchemaRepair.Column("SESSAO_GUID", "VARCHAR(36)"),
            new AccessSchemaRepair.Column("CARTAO_ID", "INTEGER"),
            new AccessSchemaRepair.Column("TURNO_ID", "INTEGER"),
            new AccessSchemaRepair.Column("ESTADO", "SMALLINT"),
            new AccessSchemaRepair.Column("ABERTO_OPERADOR_ID", "INTEGER"),
            new AccessSchemaRepair.Column("ABERTO_OPERADOR_NOME", "VARCHAR(120)"),
            new AccessSchemaRepair.Column("ABERTO_POSTO", "VARCHAR(120)"),
            new AccessSchemaRepair.Column("ABERTO_EM", "DATETIME"),
            new AccessSchemaRepair.Column("FECHADO_OPERADOR_ID", "INTEGER"),
            new AccessSchemaRepair.Column("FECHADO_OPERADOR_NOME", "VARCHAR(120)"),
            new AccessSchemaRepair.Column("FECHADO_EM", "DATETIME"),
            new AccessSchemaRepair.Column("MOTIVO_FECHO", "VARCHAR(255)"),
            new AccessSchemaRepair.Column("DOCUMENTO_FISCAL_ID", "INTEGER")
        });
        // SESSAO_GUID must be unique, because the card row and the movements point to a session
        // only by this GUID.
        AccessSchemaRepair.EnsureIndex(connection, SessionsTable, "UX_POS_CARTAO_SESSOES_GUID",
            $"CREATE UNIQUE INDEX UX_POS_CARTAO_SESSOES_GUID ON {SessionsTable} (SESSAO_GUID)");
        AccessSchemaRepair.EnsureIndex(connection, SessionsTable, "IX_POS_CARTAO_SESSOES_CARD",
            $"CREATE INDEX IX_POS_CARTAO_SESSOES_CARD ON {SessionsTable} (CARTAO_ID, TURNO_ID)");
        // Movement rows carry the available and financial balances both before and after the
        // change. Reading them back therefore does not require replaying earlier movements.
        AccessSchemaRepair.EnsureTable(connection, MovementsTable, $@"CREATE TABLE {MovementsTable} (
 ID COUNTER CONSTRAINT PK_{MovementsTable} PRIMARY KEY,
 MOVIMENTO_GUID VARCHAR(36) NOT NULL,
 OPERACAO_GUID VARCHAR(36) NOT NULL,
 SESSAO_GUID VARCHAR(36) NOT NULL,
 TIPO SMALLINT NOT NULL,
 VALOR CURRENCY NOT NULL,
 SALDO_DISP_ANTES CURRENCY NOT NULL,
 SALDO_DISP_DEPOIS CURRENCY NOT NULL,
 SALDO_FIN_ANTES CURRENCY NOT NULL,
 SALDO_FIN_DEPOIS CURRENCY NOT NULL,
 TURNO_ID INTEGER NOT NULL,
 OPERADOR_ID INTEGER NOT NULL,
 OPERADOR_NOME VARCHAR(120),
 POSTO VARCHAR(120),
 CRIADO_EM DATETIME NOT NULL,
 RECIBO_ID INTEGER,
 DOCUMENTO_ID INTEGER,
 ESTORNO_DE_GUID VARCHAR(36),
 DESCRICAO VARCHAR(255))", new[]
        {
            new AccessSchemaRepair.Column("ID", "COUNTER"),
            new AccessSchemaRepair.Column("MOVIMENTO_GUID", "VARCHAR(36)"),
            new AccessSchemaRepair.Column("OPERACAO_GUID", "VARCHAR(36)"),
            new AccessSchemaRepair.Column("SESSAO_GUID", "VARCHAR(36)"),
            new AccessSchemaRepair.Column("TIPO", "SMALLINT"),
            new AccessSchemaRepair.Column("VALOR", "CURRENCY"),
            new AccessSchemaRepair.Column("SALDO_DISP_ANTES", "CURRENCY"),
            new AccessSchemaRepair.Column("SALDO_DISP_DEPOIS", "CURRENCY"),
            new AccessSchemaRepair.Column("SALDO_FIN_ANTES", "CURRENCY"),
            new AccessSchemaRepair.Column("SALDO_FIN_DEPOIS", "CURRENCY"),
            new AccessSchemaRepair.Column("TURNO_ID", "INTEGER"),
            new AccessSchemaRepair.Column("OPERADOR_ID", "INTEGER"),
            new AccessSchemaRepair.Column("OPERADOR_NOME", "VARCHAR(120)"),
            new AccessSchemaRepair.Column("POSTO", "VARCHAR(120)"),
            new AccessSchemaRepair.Column("CRIADO_EM", "DATETIME"),
            new AccessSchemaRepair.Column("RECIBO_ID", "INTEGER"),
            new AccessSchemaRepair.Column("DOCUMENTO_ID", "INTEGER"),
            new AccessSchemaRepair.Column("ESTORNO_DE_GUID", "VARCHAR(36)"),
            new AccessSchemaRepair.Column("DESCRICAO", "VARCHAR(255)")
        });
        // The unique MOVIMENTO_GUID index also rejects a duplicate movement insert at the database
        // level, beyond the check made by MovementExists.
        AccessSchemaRepair.EnsureIndex(connection, MovementsTable, "UX_POS_CARTAO_MOVIMENTOS_GUID",
            $"CREATE UNIQUE INDEX UX_POS_CARTAO_MOVIMENTOS_GUID ON {MovementsTable} (MOVIMENTO_GUID)");
        // This index matches ReadMovements, which filters on SESSAO_GUID and orders by CRIADO_EM.
        AccessSchemaRepair.EnsureIndex(connection, MovementsTable, "IX_POS_CARTAO_MOVIMENTOS_SESSION",
            $"CREATE INDEX IX_POS_CARTAO_MOVIMENTOS_SESSION ON {MovementsTable} (SESSAO_GUID, CRIADO_EM)");
        // This index matches the Transfer probe, which counts the rows for one OPERACAO_GUID.
        AccessSchemaRepair.EnsureIndex(connection, MovementsTable, "IX_POS_CARTAO_MOVIMENTOS_OP",
            $"CREATE INDEX IX_POS_CARTAO_MOVIMENTOS_OP ON {MovementsTable} (OPERACAO_GUID)");
    }

    /// <summary>
    /// Expects the serial in the normalized form that Register stored, since the comparison is a
    /// plain equality. It returns null when no card matches, and otherwise the full aggregate read
    /// on the same connection.
    /// </summary>
    public ConsumptionCardAggregate? FindBySerial(string normalizedSerialNumber)
    {
        using var connection = Open(readOnly: true);
        using var command = Command($"SELECT TOP 1 ID FROM {CardsTable} WHERE SERIAL_NUMERO=?", connection, null, normalizedSerialNumber);
        object? value = command.ExecuteScalar();
        if (value is null || value is DBNull)
        {
            return null;
        }

        return ReadAggregate(connection, null, Convert.ToInt32(value));
    }

    /// <summary>
    /// Checks with CardExists first because ReadAggregate throws on a missing card. Callers get
    /// null instead of an exception.
    /// </summary>
    public ConsumptionCardAggregate? FindById(int cardId)
    {
        using var connection = Open(readOnly: true);
        return CardExists(connection, null, cardId) ? ReadAggregate(connection, null, cardId) : null;
    }

    /// <summary>
    /// Only a card's currently referenced session counts, because the join goes through
    /// SESSAO_ATIVA_GUID. A card whose active session belongs to another shift, or is no longer
    /// Open, is left out.
    /// </summary>
    public IReadOnlyList<ConsumptionCardAggregate> ReadOpenCards(int shiftId)
    {
        // Cartões cuja sessão activa pertence ao turno indicado e ainda está aberta,
        // ordenados pelo número visível.
        using var connection = Open(readOnly: true);
        using var command = Command(
            $"SELECT C.ID FROM {CardsTable} AS C INNER JOIN {SessionsTable} AS S\n" +
            $" ON C.SESSAO_ATIVA_GUID=S.SESSAO_GUID WHERE S.TURNO_ID=? AND S.ESTADO=? ORDER BY C.NUMERO_VISIVEL",
            connection, null, shiftId, (int)ConsumptionCardSessionStatus.Open);
        // The matching ids are gathered first, and each id is then loaded as a full aggregate on
        // the same read-only connection.
        var ids = new List<int>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ids.Add(Convert.ToInt32(reader[0]));
        }
        return ids.Select(id => ReadAggregate(connection, null, id)).ToList();
    }

    /// <summary>
    /// The count check inside the transaction gives a readable error for a duplicate serial. The
    /// unique index created in EnsureSchema would also reject the insert.
    /// </summary>
    public ConsumptionCardAggregate Register(string normalizedSerialNumber, string displayNumber, ConsumptionCardActor actor)
    {
        using var connection = Open(readOnly: false);
        using var transaction = connection.BeginTransaction();
        using (var exists = Command($"SELECT Count(*) FROM {CardsTable} WHERE SERIAL_NUMERO=?", connection, transaction, normalizedSerialNumber))
        {
            if (Convert.ToInt32(exists.ExecuteScalar() ?? 0) != 0)
            {
                throw new InvalidOperationException("Já existe um cartão com este número de série.");
            }
        }
        // A new card starts Ready, with no active session (DBNull) and revision 1. Both timestamps
        // are set to the same instant.
        var now = DateTime.Now;
        using (var command = Command($"INSERT INTO {CardsTable}\n (SERIAL_NUMERO,NUMERO_VISIVEL,ESTADO,SESSAO_ATIVA_GUID,REVISAO,CRIADO_EM,ALTERADO_EM)\n VALUES (?,?,?,?,?,?,?)",
            connection, transaction, normalizedSerialNumber, displayNumber, (int)ConsumptionCardStatus.Ready, DBNull.Value, 1, now, now))
        {
            command.ExecuteNonQuery();
        }
        // @@IDENTITY returns the COUNTER value produced by the insert on this connection. It is
        // read before Commit, while the transaction is still active.
        int id = Identity(connection, transaction);
        transaction.Commit();
        // The reread runs on a new connection after commit, so it returns what was actually
        // stored.
        return FindById(id) ?? throw new InvalidOperationException("O cartão registado não pôde ser relido.");
    }

    /// <summary>
    /// Creates a new session row and points the card at it, in one transaction. For example,
    /// expectedRevision 3 leaves the card InUse at revision 4 with SESSAO_ATIVA_GUID set to the new
    /// GUID.
    /// </summary>
    public ConsumptionCardAggregate OpenSession(
        int cardId, int expectedRevision, int shiftId, ConsumptionCardActor actor)
    {
        using var connection = Open(readOnly: false);
        using var transaction = connection.BeginTransaction();
        var current = ReadAggregate(connection, transaction, cardId);
        // The revision is checked on the read so that a stale caller fails before anything is
        // inserted.
        RequireRevision(current.Card, expectedRevision);
        // The method refuses only when the referenced session is Open. A card whose last session
        // is closed, or whose session row cannot be found, may be opened again.
        if (current.Session?.Status == ConsumptionCardSessionStatus.Open)
        {
            throw new InvalidOperationException("O cartão já possui uma sessão activa.");
        }
        // Cada abertura gera um GUID novo de sessão.
        var sessionId = Guid.NewGuid();
        var now = DateTime.Now;
        using (var command = Command($"INSERT INTO {SessionsTable}\n (SESSAO_GUID,CARTAO_ID,TURNO_ID,ESTADO,ABERTO_OPERADOR_ID,ABERTO_OPERADOR_NOME,ABERTO_POSTO,ABERTO_EM)\n VALUES (?,?,?,?,?,?,?,?)",
            connection, transaction, sessionId.ToString("D"), cardId, shiftId, (int)ConsumptionCardSessionStatus.Open,
            actor.OperatorId, actor.OperatorName, actor.Workstation, now))
        {
            command.ExecuteNonQuery();
        }
        // WHERE REVISAO=? repeats the revision check at write time. If another station changed the
        // card after the read, no row matches and the method throws. Disposing the uncommitted
        // transaction then rolls back the session insert as well.
        using (var command = Command($"UPDATE {CardsTable} SET ESTADO=?,SESSAO_ATIVA_GUID=?,REVISAO=REVISAO+1,ALTERADO_EM=?\n WHERE ID=? AND REVISAO=?",
            connection, transaction, (int)ConsumptionCardStatus.InUse, sessionId.ToString("D"), now, cardId, expectedRevision))
        {
            if (command.ExecuteNonQuery() != 1)
            {
                throw ConcurrencyError();
            }
        }
        transaction.Commit();
        return FindById(cardId) ?? throw new InvalidOperationException("A sessão criada não pôde ser relida.");
    }

    /// <summary>
    /// The duplicate probe runs before the revision check. A retried delivery with an old
    /// expectedRevision therefore returns the current card instead of a concurrency error.
    /// </summary>
    public ConsumptionCardAggregate AppendMovement(
        int cardId, int expectedRevision, ConsumptionCardMovement movement)
    {
        using var connection = Open(readOnly: false);
        using var transaction = connection.BeginTransaction();
        if (MovementExists(connection, transaction,
            movement.Id, movement.OperationId, movement.Type, movement.SessionId))
        {
            // Reentrega idempotente: não volta a mexer no cartão.
            transaction.Rollback();
            return FindById(cardId) ?? throw new InvalidOperationException("O cartão não foi encontrado.");
        }
        // These checks must pass, in this order, before the card is touched: the card exists, its
        // revision matches, and the movement targets its open active session in the same shift.
        ConsumptionCardAggregate aggregate = ReadAggregate(connection, transaction, cardId);
        RequireRevision(aggregate.Card, expectedRevision);
        RequireActiveSession(aggregate, movement);
        // The revision is raised before the movement is inserted, and both commit together. A
        // failure in either step leaves neither change stored.
        IncrementRevision(connection, transaction, cardId, expectedRevision, movement.CreatedAt);
        InsertMovement(connection, transaction, movement);
        transaction.Commit();
        return FindById(cardId) ?? throw new InvalidOperationException("O movimento gravado não pôde ser relido.");
    }

    /// <summary>
    /// Writes a pair of movements, one per card, in a single transaction. The source movement's
    /// OperationId is used as the shared operation key.
    /// </summary>
    public (ConsumptionCardAggregate Source, ConsumptionCardAggregate Destination) Transfer(
        int sourceCardId, int sourceExpectedRevision, ConsumptionCardMovement sourceMovement,
        int destinationCardId, int destinationExpectedRevision, ConsumptionCardMovement destinationMovement)
    {
        using var connection = Open(readOnly: false);
        using var transaction = connection.BeginTransaction();
        // A chave comum de idempotência é a OperationId.
        using (var probe = Command($"SELECT Count(*) FROM {MovementsTable} WHERE OPERACAO_GUID=?", connection, transaction, sourceMovement.OperationId.ToString("D")))
        {
            // The count can mean three things. Two rows means the transfer is already stored, so
            // the current state of both cards is returned. One row, or any count other than 0 and
            // 2, is treated as a partial transfer and raises an error. Zero means the transfer
            // goes ahead.
            int stored = Convert.ToInt32(probe.ExecuteScalar() ?? 0);
            if (stored == 2)
            {
                transaction.Rollback();
                return (FindById(sourceCardId)!, FindById(destinationCardId)!);
            }

            if (stored != 0)
            {
                throw new InvalidOperationException(
                    "A transferência ficou incompleta e necessita de regularização.");
            }
        }
        // Both cards are read and validated before either is updated, so a bad revision or session
        // on either card stops the whole transfer.
        ConsumptionCardAggregate source = ReadAggregate(connection, transaction, sourceCardId);
        ConsumptionCardAggregate destination = ReadAggregate(connection, transaction, destinationCardId);
        RequireRevision(source.Card, sourceExpectedRevision);
        RequireRevision(destination.Card, destinationExpectedRevision);
        RequireActiveSession(source, sourceMovement);
        RequireActiveSession(destination, destinationMovement);
        // Ordem estável de actualização para evitar bloqueios cruzados.
        foreach ((int id, int revision) in new[] { (sourceCardId, sourceExpectedRevision), (destinationCardId, destinationExpectedRevision) }.OrderBy(x => x.Item1))
        {
            // Both cards take the source movement's CreatedAt as ALTERADO_EM. If the two ids are
            // equal, the second update finds the revision already raised and throws
            // ConcurrencyError.
            IncrementRevision(connection, transaction, id, revision, sourceMovement.CreatedAt);
        }
        InsertMovement(connection, transaction, sourceMovement);
        InsertMovement(connection, transaction, destinationMovement);
        transaction.Commit();
        return (FindById(sourceCardId)!, FindById(destinationCardId)!);
    }

    /// <summary>
    /// Throws if the card row is missing. FindById and FindBySerial therefore check for the card
    /// first, while the write paths let the exception end the transaction.
    /// </summary>
    private ConsumptionCardAggregate ReadAggregate(OdbcConnection connection, OdbcTransaction? transaction, int cardId)
    {
        ConsumptionCard card;
        using (var command = Command($"SELECT ID,SERIAL_NUMERO,NUMERO_VISIVEL,ESTADO,SESSAO_ATIVA_GUID,REVISAO,CRIADO_EM,ALTERADO_EM\n FROM {CardsTable} WHERE ID=?", connection, transaction, cardId))
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read())
            {
                throw new InvalidOperationException("Cartão não encontrado.");
            }
            card = new ConsumptionCard
            {
                Id = Integer(reader, 0), SerialNumber = Text(reader, 1), DisplayNumber = Text(reader, 2),
                Status = (ConsumptionCardStatus)Integer(reader, 3), ActiveSessionId = NullableGuid(reader, 4),
                Revision = Integer(reader, 5), CreatedAt = Date(reader, 6), UpdatedAt = Date(reader, 7)
            };
        }
        // If the card points to a session GUID with no stored row, the session stays null and the
        // movement list comes back empty.
        ConsumptionCardSession? session = null;
        if (card.ActiveSessionId.HasValue)
        {
            // Apenas a sessão activa é guardada na linha do cartão.
            using var command = Command($"SELECT SESSAO_GUID,CARTAO_ID,TURNO_ID,ESTADO,ABERTO_OPERADOR_ID,\n ABERTO_OPERADOR_NOME,ABERTO_POSTO,ABERTO_EM,FECHADO_OPERADOR_ID,FECHADO_OPERADOR_NOME,FECHADO_EM,\n MOTIVO_FECHO,DOCUMENTO_FISCAL_ID FROM {SessionsTable} WHERE SESSAO_GUID=?", connection, transaction, card.ActiveSessionId.Value.ToString("D"));
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                // Integer maps null to 0, so an open session has ClosedByOperatorId 0 and
                // FiscalDocumentId 0. ClosedAt, which uses NullableDate, stays null.
                session = new ConsumptionCardSession
                {
                    Id = Guid.Parse(Text(reader, 0)), CardId = Integer(reader, 1), ShiftId = Integer(reader, 2),
                    Status = (ConsumptionCardSessionStatus)Integer(reader, 3), OpenedByOperatorId = Integer(reader, 4),
                    OpenedByOperatorName = Text(reader, 5), OpenedAtWorkstation = Text(reader, 6), OpenedAt = Date(reader, 7),
                    ClosedByOperatorId = Integer(reader, 8), ClosedByOperatorName = Text(reader, 9), ClosedAt = NullableDate(reader, 10),
                    CloseReason = Text(reader, 11), FiscalDocumentId = Integer(reader, 12)
                };
            }
        }
        // Only the movements of the active session are loaded; movements from earlier sessions of
        // the card are not part of the aggregate.
        IReadOnlyList<ConsumptionCardMovement> movements = session is null ? new List<ConsumptionCardMovement>() : ReadMovements(connection, transaction, session.Id);
        return new ConsumptionCardAggregate { Card = card, Session = session, Movements = movements };
    }

    /// <summary>
    /// Movements are returned in CRIADO_EM order, with ID breaking ties. Two movements stamped with
    /// the same time therefore keep their insertion order.
    /// </summary>
    private static List<ConsumptionCardMovement> ReadMovements(OdbcConnection connection, OdbcTransaction? transaction, Guid sessionId)
    {
        using var command = Command($"SELECT MOVIMENTO_GUID,OPERACAO_GUID,SESSAO_GUID,TIPO,VALOR,\n SALDO_DISP_ANTES,SALDO_DISP_DEPOIS,SALDO_FIN_ANTES,SALDO_FIN_DEPOIS,TURNO_ID,OPERADOR_ID,\n OPERADOR_NOME,POSTO,CRIADO_EM,RECIBO_ID,DOCUMENTO_ID,ESTORNO_DE_GUID,DESCRICAO\n FROM {MovementsTable} WHERE SESSAO_GUID=? ORDER BY CRIADO_EM,ID", connection, transaction, sessionId.ToString("D"));
        var values = new List<ConsumptionCardMovement>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            values.Add(new ConsumptionCardMovement
            {
                Id = Guid.Parse(Text(reader, 0)), OperationId = Guid.Parse(Text(reader, 1)), SessionId = Guid.Parse(Text(reader, 2)),
                Type = (ConsumptionCardMovementType)Integer(reader, 3), Amount = Decimal(reader, 4),
                AvailableBalanceBefore = Decimal(reader, 5), AvailableBalanceAfter = Decimal(reader, 6),
                FinancialBalanceBefore = Decimal(reader, 7), FinancialBalanceAfter = Decimal(reader, 8),
                ShiftId = Integer(reader, 9), OperatorId = Integer(reader, 10), OperatorName = Text(reader, 11),
                Workstation = Text(reader, 12), CreatedAt = Date(reader, 13), ReceiptId = Integer(reader, 14),
                DocumentId = Integer(reader, 15), ReversalOfMovementId = NullableGuid(reader, 16), Description = Text(reader, 17)
            });
        }
        return values;
    }

    /// <summary>
    /// Values are bound in the same order as the column list, because ODBC matches ? placeholders
    /// by position. A null ReversalOfMovementId is written as DBNull; Command turns any other null
    /// into DBNull.
    /// </summary>
    private static void InsertMovement(OdbcConnection connection, OdbcTransaction transaction, ConsumptionCardMovement value)
    {
        using var command = Command($"INSERT INTO {MovementsTable}\n (MOVIMENTO_GUID,OPERACAO_GUID,SESSAO_GUID,TIPO,VALOR,SALDO_DISP_ANTES,SALDO_DISP_DEPOIS,\n SALDO_FIN_ANTES,SALDO_FIN_DEPOIS,TURNO_ID,OPERADOR_ID,OPERADOR_NOME,POSTO,CRIADO_EM,\n RECIBO_ID,DOCUMENTO_ID,ESTORNO_DE_GUID,DESCRICAO) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
            connection, transaction, value.Id.ToString("D"), value.OperationId.ToString("D"),
            value.SessionId.ToString("D"), (int)value.Type, value.Amount,
            value.AvailableBalanceBefore, value.AvailableBalanceAfter,
            value.FinancialBalanceBefore, value.FinancialBalanceAfter,
            value.ShiftId, value.OperatorId, value.OperatorName, value.Workstation, value.CreatedAt,
            value.ReceiptId, value.DocumentId,
            value.ReversalOfMovementId?.ToString("D") is { } parent ? parent : DBNull.Value,
            value.Description);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Exactly one row must change. Zero rows means the card is missing or its revision moved on,
    /// and both cases are reported as ConcurrencyError.
    /// </summary>
    private static void IncrementRevision(OdbcConnection connection, OdbcTransaction transaction, int cardId, int expectedRevision, DateTime changedAt)
    {
        using var command = Command($"UPDATE {CardsTable} SET REVISAO=REVISAO+1,ALTERADO_EM=? WHERE ID=? AND REVISAO=?", connection, transaction, changedAt, cardId, expectedRevision);
        if (command.ExecuteNonQuery() != 1)
        {
            throw ConcurrencyError();
        }
    }

    private static void RequireRevision(ConsumptionCard card, int expectedRevision) { if (card.Revision != expectedRevision) { throw ConcurrencyError(); } }
    /// <summary>
    /// Checks the card's active session GUID, the session's Open status, and the shift. For
    /// example, a movement for shift 7 against a session opened in shift 8 is rejected even when
    /// the GUIDs match.
    /// </summary>
    private static void RequireActiveSession(ConsumptionCardAggregate aggregate, ConsumptionCardMovement movement)
    {
        if (aggregate.Card.ActiveSessionId != movement.SessionId || aggregate.Session?.Status != ConsumptionCardSessionStatus.Open || aggregate.Session.ShiftId != movement.ShiftId)
        {
            throw new InvalidOperationException("A sessão activa do cartão foi alterada.");
        }
    }
    /// <summary>
    /// A row counts as a duplicate when its movement GUID matches, or when its operation, type and
    /// session all match. A retry that carries a fresh movement GUID for the same operation is
    /// therefore still detected.
    /// </summary>
    private static bool MovementExists(OdbcConnection connection, OdbcTransaction? transaction, Guid movementId, Guid operationId, ConsumptionCardMovementType type, Guid sessionId)
    {
        using var command = Command($"SELECT Count(*) FROM {MovementsTable}\n WHERE MOVIMENTO_GUID=? OR (OPERACAO_GUID=? AND TIPO=? AND SESSAO_GUID=?)", connection, transaction, movementId.ToString("D"), operationId.ToString("D"), (int)type, sessionId.ToString("D"));
        return Convert.ToInt32(command.ExecuteScalar() ?? 0) != 0;
    }
    /// <summary>
    /// Uses Count(*) rather than reading the row, so FindById can return null instead of reaching
    /// ReadAggregate's exception.
    /// </summary>
    private static bool CardExists(OdbcConnection connection, OdbcTransaction? transaction, int id) { using var command = Command($"SELECT Count(*) FROM {CardsTable} WHERE ID=?", connection, transaction, id); return Convert.ToInt32(command.ExecuteScalar() ?? 0) != 0; }
    /// <summary>
    /// Any OdbcException from the probe query is read as a missing table, so a connection or
    /// permission error also makes the table look absent.
    /// </summary>
    private static bool TableExists(OdbcConnection connection, string table) { try { using var command = new OdbcCommand($"SELECT TOP 1 * FROM {table}", connection); command.ExecuteScalar(); return true; } catch (OdbcException) { return false; } }
    private static bool IndexExists(OdbcConnection connection, string table, string index) { try { return connection.GetSchema("Indexes").Rows.Cast<DataRow>().Any(row => string.Equals(Convert.ToString(row["TABLE_NAME"]), table, StringComparison.OrdinalIgnoreCase) && string.Equals(Convert.ToString(row["INDEX_NAME"]), index, StringComparison.OrdinalIgnoreCase)); } catch { return false; } }
    private OdbcConnection Open(bool readOnly) => AccessOdbcConnectionFactory.Open(_configuration, readOnly);
    private static void Execute(OdbcConnection connection, string sql) { using var command = new OdbcCommand(sql, connection) { CommandTimeout = 60 }; command.ExecuteNonQuery(); }
    private static int Identity(OdbcConnection connection, OdbcTransaction transaction) { using var command = new OdbcCommand("SELECT @@IDENTITY", connection, transaction); return Convert.ToInt32(command.ExecuteScalar()); }
    private static InvalidOperationException ConcurrencyError() => new("O cartão foi alterado noutro posto. Volte a passá-lo no leitor.");
    private static OdbcCommand Command(string sql, OdbcConnection connection, OdbcTransaction? transaction, params object?[] values) { var command = new OdbcCommand(sql, connection, transaction) { CommandTimeout = 40 }; foreach (object? value in values) { command.Parameters.AddWithValue("@p", value ?? DBNull.Value); } return command; }
    /// <summary>
    /// Null columns read as 0, so callers cannot tell a stored 0 from a missing value.
    /// </summary>
    private static int Integer(OdbcDataReader reader, int index) => reader.IsDBNull(index) ? 0 : Convert.ToInt32(reader[index]);
    private static decimal Decimal(OdbcDataReader reader, int index) => reader.IsDBNull(index) ? 0 : Convert.ToDecimal(reader[index]);
    /// <summary>
    /// Trims surrounding spaces and turns null into an empty string, so GUID text read this way can
    /// be passed straight to Guid.Parse.
    /// </summary>
    private static string Text(OdbcDataReader reader, int index) => reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader[index])?.Trim() ?? string.Empty;
    /// <summary>
    /// A null date reads as DateTime.MinValue, not as an exception.
    /// </summary>
    private static DateTime Date(OdbcDataReader reader, int index) => reader.IsDBNull(index) ? DateTime.MinValue : Convert.ToDateTime(reader[index]);
    private static DateTime? NullableDate(OdbcDataReader reader, int index) => reader.IsDBNull(index) ? null : Convert.ToDateTime(reader[index]);
    /// <summary>
    /// Null or blank text gives null. Any other text must be a valid GUID, or Guid.Parse throws.
    /// </summary>
    private static Guid? NullableGuid(OdbcDataReader reader, int index) => !reader.IsDBNull(index) && !string.IsNullOrWhiteSpace(Text(reader, index)) ? Guid.Parse(Text(reader, index)) : null;
}
