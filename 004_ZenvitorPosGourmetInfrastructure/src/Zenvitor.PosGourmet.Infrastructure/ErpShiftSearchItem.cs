/*
 * Holds one shift search row with register, times, workstation and operator, and derives a status
 * label from the closed flag.
 */
using Zenvitor.PosGourmet.Core;
using System.Data.Odbc;


namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpShiftSearchItem(
    int Id,
    int RegisterTypeId,
    string RegisterName,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    string Workstation,
    int OperatorId,
    string Operator,
    bool Closed,
    bool IsLatest
)
{
    /// <summary>
    /// Only Closed decides the label, not ClosedAt: true gives "FECHADO", false gives "ABERTO".
    /// </summary>
    public string Status => Closed ? "FECHADO" : "ABERTO";
}
