/*
 * Test helper that owns one KDS database file in a temp folder and the LegacyKdsRepository on it.
 * The constructor writes an empty file and then lets EnsureDatabase create the tables, which must
 * happen before any insert. InsertTicket writes rows the way another program would. Execute and
 * Row run raw SQL, and Ticket reads one ticket back through the repository. Each of these calls
 * opens and closes its own ODBC connection, and Dispose removes the folder.
 */
using System.Data.Odbc;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Kds;

/// <summary>
/// A company's KDS database in a temp folder, opened as the KDS program opens it: through the Access driver name
/// (on Linux the stubs/access-odbc stand-in, registered by stubs/erp/setup.sh). The file starts empty, as setup.sh
/// leaves it; LegacyKdsRepository.EnsureDatabase creates the tables. Tickets are the input another ERP program writes.
/// </summary>
public sealed class KdsDatabase : IDisposable
{
    private readonly TempFolder _folder = new();

    public KdsDatabase()
    {
        // The file name carries the same key that EnsureDatabase receives below.
        Path = _folder.File("zenvitordb_kds_500000000-1.mdb");
        File.WriteAllBytes(Path, Array.Empty<byte>());
        Repository = new LegacyKdsRepository(Path);
        Repository.EnsureDatabase("500000000-1");
    }

    public string Path { get; }

    public LegacyKdsRepository Repository { get; }

    public void Dispose() => _folder.Dispose();

    /// <summary>Writes a ticket and its lines as the ERP's sending program does; returns the ticket's ID.</summary>
    public int InsertTicket(string code, string destination, string status, DateTime sentAt, params (string Description, decimal Quantity, bool Removed)[] items)
        => InsertTicket("KDS_", Guid.NewGuid().ToString("N"), code, destination, status, sentAt, deleted: false, items);

    /// <summary>
    /// The prefix picks the table pair, KDS_ or POS_KDS_. Together with uuid and deleted, it lets
    /// tests write repeated and deleted tickets.
    /// </summary>
    public int InsertTicket(string prefix, string uuid, string code, string destination, string status, DateTime sentAt, bool deleted, params (string Description, decimal Quantity, bool Removed)[] items)
    {
        using var connection = AccessOdbcConnectionFactory.Open(Path);
        using (var command = new OdbcCommand($"INSERT INTO [{prefix}TICKETS] (TicketUUID, CodigoComanda, DestinoCodigo, Estado, EnviadoEm, TempoAlvoMin, Prioridade, Deleted) VALUES (?, ?, ?, ?, ?, ?, ?, ?)", connection))
        {
            command.Parameters.Add("@uuid", OdbcType.NVarChar, 50).Value = uuid;
            command.Parameters.Add("@code", OdbcType.NVarChar, 50).Value = code;
            command.Parameters.Add("@destination", OdbcType.NVarChar, 10).Value = destination;
            command.Parameters.Add("@status", OdbcType.NVarChar, 20).Value = status;
            command.Parameters.Add("@sent", OdbcType.DateTime).Value = sentAt;
            // Every ticket gets a target of 12 minutes and priority 0.
            command.Parameters.Add("@target", OdbcType.Int).Value = 12;
            command.Parameters.Add("@priority", OdbcType.Int).Value = 0;
            command.Parameters.Add("@deleted", OdbcType.Bit).Value = deleted;
            command.ExecuteNonQuery();
        }
        int id;
        // @@IDENTITY is read on the same connection that did the insert, so it returns the new
        // ticket's ID. The item rows and the caller both need that ID.
        using (var command = new OdbcCommand("SELECT @@IDENTITY", connection))
            id = Convert.ToInt32(command.ExecuteScalar());
        foreach (var item in items)
        {
            using var command = new OdbcCommand($"INSERT INTO [{prefix}TICKET_ITENS] (TicketID, Designacao, Quantidade, Estado, LinhaRemovida) VALUES (?, ?, ?, ?, ?)", connection);
            command.Parameters.Add("@ticket", OdbcType.Int).Value = id;
            command.Parameters.Add("@description", OdbcType.NVarChar, 255).Value = item.Description;
            // Quantity is sent as Double. The whole values used in tests, such as 1 and 2, convert
            // exactly.
            command.Parameters.Add("@quantity", OdbcType.Double).Value = (double)item.Quantity;
            // A removed line is stored as REMOVIDO, and every other line takes the ticket's
            // status.
            command.Parameters.Add("@status", OdbcType.NVarChar, 20).Value = item.Removed ? "REMOVIDO" : status;
            command.Parameters.Add("@removed", OdbcType.Bit).Value = item.Removed;
            command.ExecuteNonQuery();
        }
        return id;
    }

    public void Execute(string sql)
    {
        using var connection = AccessOdbcConnectionFactory.Open(Path);
        using var command = new OdbcCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>The first row of a query, as strings (Null as null).</summary>
    public string?[] Row(string sql)
    {
        using var connection = AccessOdbcConnectionFactory.Open(Path);
        using var command = new OdbcCommand(sql, connection);
        using var reader = command.ExecuteReader();
        // If the query returns no row, the test fails with the SQL as its message.
        Assert.True(reader.Read(), sql);
        // Every column goes through Convert.ToString, so a Count(*) comes back as "3".
        return Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i))).ToArray();
    }

    /// <summary>
    /// Single throws when the repository does not list the ticket, for example a deleted one.
    /// </summary>
    public LegacyKdsTicket Ticket(int id) => Repository.ReadTickets().Single(x => x.Id == id);
}
