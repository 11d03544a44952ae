/*
 * Reads the hotel stays that are current on a given day from the ERP database, over a read-only
 * ODBC connection, and maps each row to an immutable ErpHotelStay. When hotel management is turned
 * off in the configuration, the reader returns an empty list without opening a connection. The
 * query keeps reservation rooms whose check-in to check-out span contains the date, or whose
 * check-out falls on that day, in states 2 and 3, ordered by room number and guest name. Small
 * converter helpers turn null columns into an empty string, zero or DateTime.MinValue, so no field
 * of a stay is ever null.
 */
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Immutable ERP hotel reservation occupancy row.
/// </summary>
public sealed record ErpHotelStay(
    int ReservationRoomId,
    int ReservationId,
    int RoomId,
    string RoomNumber,
    string RoomGroup,
    int GuestId,
    string GuestName,
    int CustomerId,
    string CustomerName,
    int Guests,
    int StatusId,
    string Status,
    DateTime CheckIn,
    DateTime CheckOut,
    bool RoomConsumptionAuthorized);

/// <summary>Loads ERP room occupancy and its consumption modality.</summary>
public sealed class AccessErpHotelReader
{
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpHotelReader(ZenvitorErpConfiguration configuration) => _configuration = configuration;

    public bool Enabled => _configuration.HotelManagementEnabled;

    public IReadOnlyList<ErpHotelStay> ReadCurrentStays(DateTime date)
    {
        if (!Enabled) return Array.Empty<ErpHotelStay>();
        using var connection = OpenReadOnlyConnection();
        using var command = new OdbcCommand(
            """
            SELECT DISTINCT Q.ID AS QuartoID,Q.Numero,Q.Nome AS Grupo,
             RE.Descricao AS EstadoDescricao,RQ.HospedeID,RQ.HospedeNome,R.ClienteID,R.ClienteNome,
             R.ModalidadeID,RQ.NumAdultos+RQ.NumCriancas+RQ.NumBebes AS PAX,RQ.EstadoID,
             RQ.ID AS ReservaQuartoID,RQ.ReservaID,RQ.rDataCheckIn AS CheckIn,RQ.rDataCheckOut AS CheckOut
             FROM (((HTReservasQuartos AS RQ
             INNER JOIN HTReservasEstado AS RE ON RQ.EstadoID=RE.ID)
             INNER JOIN HTQuartos AS Q ON RQ.QuartoID=Q.ID)
             INNER JOIN Clientes AS C ON RQ.HospedeID=C.ID)
             INNER JOIN HTReservas AS R ON RQ.ReservaID=R.ID
             WHERE ((? BETWEEN RQ.rDataCheckIn AND RQ.rDataCheckOut) OR DateValue(RQ.rDataCheckOut)=?)
             AND RQ.EstadoID IN (2,3) ORDER BY Q.Numero,RQ.HospedeNome
            """,
            connection)
        { CommandTimeout = 30 };
        // ODBC binds "?" placeholders by position, not by parameter name, so the same date is
        // added twice, in the order the two placeholders appear. Using date.Date drops the time
        // part.
        command.Parameters.Add("@date1", OdbcType.Date).Value = date.Date;
        command.Parameters.Add("@date2", OdbcType.Date).Value = date.Date;
        using var reader = command.ExecuteReader();
        var rows = new List<ErpHotelStay>();
        while (reader.Read())
            rows.Add(new ErpHotelStay(
                Integer(reader, "ReservaQuartoID"), Integer(reader, "ReservaID"),
                Integer(reader, "QuartoID"), Text(reader, "Numero"), Text(reader, "Grupo"),
                Integer(reader, "HospedeID"), Text(reader, "HospedeNome"), Integer(reader, "ClienteID"),
                Text(reader, "ClienteNome"), Integer(reader, "PAX"), Integer(reader, "EstadoID"),
                Text(reader, "EstadoDescricao"), Date(reader, "CheckIn"), Date(reader, "CheckOut"),
                Integer(reader, "ModalidadeID") != 0));
        return rows;
    }

    private OdbcConnection OpenReadOnlyConnection() =>
        AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);

    /// <summary>
    /// Maps DBNull to null so the helpers below can substitute their defaults.
    /// </summary>
    private static object? Value(OdbcDataReader reader, string name) =>
        reader[name] is DBNull ? null : reader[name];
    /// <summary>
    /// Trims padding from the text, and returns an empty string for null.
    /// </summary>
    private static string Text(OdbcDataReader reader, string name) =>
        System.Convert.ToString(Value(reader, name))?.Trim() ?? string.Empty;
    /// <summary>
    /// Returns 0 for null. In SQL, a sum is null when any of its terms is null, so PAX reads as 0
    /// if any of the three guest counts is null.
    /// </summary>
    private static int Integer(OdbcDataReader reader, string name) =>
        System.Convert.ToInt32(Value(reader, name) ?? 0);
    /// <summary>
    /// Returns DateTime.MinValue for a null date instead of throwing.
    /// </summary>
    private static DateTime Date(OdbcDataReader reader, string name) =>
        System.Convert.ToDateTime(Value(reader, name) ?? DateTime.MinValue);
}
