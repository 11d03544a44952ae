/*
 * Defines state values for online API health, the sync agent's company match and shift filtering.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public enum OnlineApiHealthState
{
    Healthy,
    NotConfigured,
    Unauthorized,
    Unavailable
}

public enum SyncAgentCompanyState
{
    Matching,
    NotRunning,
    Mismatch
}

public enum ErpShiftStatusFilter
{
    All,
    Open,
    Closed
}
