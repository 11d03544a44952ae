/*
 * Summarises one dining table for the floor view. Label checks blocked first, then restricted
 * accounts, so a reservation shows only on a table with no open accounts.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed record TableStatus(
    DiningTable Table,
    int OpenAccounts,
    decimal Total,
    DateTime? LastUse,
    bool HasExternalAccounts)
{
    public bool HasRestrictedAccounts { get; init; }

    public string Label => Table.IsBlocked ? "BLOQUEADA"
        : HasRestrictedAccounts ? "OUTRA ZONA"
        : OpenAccounts <= 0 ? Table.IsReserved ? "RESERVADA" : "LIVRE" : "OCUPADA";
}
