using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// The subset of VendaEspaco.Restaurant.ErpTable used by Store Tables.
/// </summary>
/// <param name="Id">VendaEspaco.Restaurant.Mesa id.</param>
/// <param name="RoomId">VendaEspaco.Restaurant.Salao id.</param>
/// <param name="RoomName">VendaEspaco.Restaurant.Salao name.</param>
/// <param name="Name">VendaEspaco.Restaurant.Mesa name.</param>
/// <param name="Seats">Approximate capacity derived from ERP table rotation.</param>
/// <param name="Blocked">True when the ERP table is disabled.</param>
/// <param name="OpenAccounts">Open account rows.</param>
public sealed record ErpTableItem(
    int Id,
    int RoomId,
    string RoomName,
    string Name,
    int Seats,
    bool Blocked,
    int OpenAccounts);

/// <summary>
/// The subset of VendaEspaco.Erp.TipoCaixaErp used by Store Tables.
/// </summary>
/// <param name="Id">VendaEspaco.Erp.TipoCaixaErp id.</param>
/// <param name="Name">ERP register type name.</param>
/// <param name="Description">ERP register description, falling back to the type name.</param>
public sealed record ErpCashRegisterType(
    int Id,
    string Name,
    string Description);

/// <summary>
/// The header-level read-only backoffice set used by Store Tables.
/// </summary>
/// <param name="Id">VendaEspaco.Erp.Caixa id.</param>
/// <param name="RegisterTypeId">VendaEspaco.Erp.TipoCaixaErp id.</param>
/// <param name="RegisterName">ERP register type name.</param>
/// <param name="OpenedAt">Adjusted field DataHoraAbertura.</param>
/// <param name="ClosedAt">Adjusted field DataHoraFecho, if closed.</param>
/// <param name="Workstation">Nomecaixa.</param>
/// <param name="OperatorId">Opera row id.</param>
/// <param name="Operator">Opera name, falling back to login.</param>
/// <param name="OpeningBalance">SaldoInicial.</param>
/// <param name="SalesTotal">Positive sales amount in Venda.PassagemResumo.</param>
/// <param name="ReceivedTotal">Positive non-sales payment amount plus cash withdrawals.</param>
/// <param name="CashTotal">Positive cash payment amount inside ReceivedTotal.</param>
/// <param name="Documents">Sales document count from PassagemResumo.</param>
/// <param name="Items">Signed net item quantity from PassagemResumo.</param>
/// <param name="OpenAccounts">Open Passagem header count.</param>
/// <param name="PhysicalCash">SaldoReal, when populated.</param>
/// <param name="CashDifference">ERP DiferencaValor, or PhysicalCash - OpeningBalance - CashTotal.</param>
/// <param name="Closed">True when ClosedAt is populated.</param>
public sealed record ErpShiftSummary(
    int Id,
    int RegisterTypeId,
    string RegisterName,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    string Workstation,
    int OperatorId,
    string Operator,
    decimal OpeningBalance,
    decimal SalesTotal,
    decimal ReceivedTotal,
    decimal CashTotal,
    int Documents,
    decimal Items,
    int OpenAccounts,
    decimal PhysicalCash,
    decimal CashDifference,
    bool Closed);

/// <summary>
/// One grouped payment method in Venda.PagamentoResumo for a shift.
/// </summary>
/// <param name="Method">Payment method name.</param>
/// <param name="Total">Sum of PagamentoResumo.ValorPagamento.</param>
public sealed record ErpShiftPayment(
    string Method,
    decimal Total);

/// <summary>
/// Read-only search predicate for VendaEspaco.Erp.Caixa. Dates are treated as
/// calendar days; only the date part is used.
/// </summary>
/// <param name="From">Inclusive calendar day.</param>
/// <param name="To">Inclusive calendar day.</param>
/// <param name="Search">Text to search for.</param>
/// <param name="RegisterTypeId">Optional VendaEspaco.Erp.TipoCaixaErp filter.</param>
/// <param name="Status">Open, closed, or all.</param>
public sealed record ErpShiftSearchCriteria(
    DateTime From,
    DateTime To,
    string Search = "",
    int? RegisterTypeId = null,
    ErpShiftStatusFilter Status = ErpShiftStatusFilter.All)
{
    /// <summary>
    /// Validates the inclusive period and returns the exclusive end date.
    /// </summary>
    /// <returns>Normalized inclusive start and exclusive end.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the window is
    /// inverted or wider than one calendar month.</exception>
    public (DateTime StartInclusive, DateTime EndExclusive) ValidatedPeriod()
    {
        // Time of day is dropped, so a From at 18:00 counts from 00:00 of that day.
        var start = From.Date;
        var para = To.Date;
        // To is inclusive, so the exclusive end is the following day. From equal to To gives a
        // one-day window.
        var end = para.AddDays(1);
        // end <= start means To is before From and the query cannot produce a useful window.
        if (end <= start)
        {
            throw new InvalidOperationException("O período de pesquisa é inválido.");
        }
        // Calendar-month boundary.
        if (end > start.AddMonths(1))
        {
            // The limit is one calendar month after the start, not a fixed number of days.
            // Starting on the 1st, To can be at most the month's last day. Starting on the 31st
            // before a 30-day month, AddMonths clamps to the 30th, so To can be at most the 29th.
            throw new InvalidOperationException("A pesquisa de turnos não pode abranger mais de um mês.");
        }

        // This is a half-open range, for use as >= start and < end.
        return (start, end);
    }
}
