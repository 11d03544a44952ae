/*
 * Holds the summary record of report totals and pending accounts.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpReportSummary(int DocumentCount, decimal SalesTotal, int PendingAccounts, decimal PendingTotal);
