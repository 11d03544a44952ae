/*
 * Splits reservations into reading, optionally for one table id, and saving a draft.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public interface ITableReservationReader
{
    IReadOnlyList<PosTableReservation> ReadReservations(int? tableId = null);
}

public interface ITableReservationRepository
{
    PosReservationWriteResult SaveReservation(PosReservationDraft draft);
}
