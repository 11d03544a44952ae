namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Represents the outcome of a reservation write.
/// </summary>
/// <param name="Reservation">Updated reservation state.</param>
/// <param name="ProjectionWarning">Non-fatal warnings from the table projection refresh.</param>
public sealed record PosReservationWriteResult(PosTableReservation Reservation, string ProjectionWarning = "");
