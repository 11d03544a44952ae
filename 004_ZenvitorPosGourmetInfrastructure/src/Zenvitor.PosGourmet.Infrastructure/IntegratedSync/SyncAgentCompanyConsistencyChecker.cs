/*
 * Holds a company consistency result: state, expected and optional running company ids, a message
 * and a status path, plus optional details defaulting to empty; IsMatching holds only for
 * Matching.
 */
using System;
using System.Text.Json;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record SyncAgentCompanyCheck(
    SyncAgentCompanyState State,
    int ExpectedCompanyId,
    int? RunningCompanyId,
    string Message,
    string StatusPath)
{
    public bool IsMatching => State == SyncAgentCompanyState.Matching;
    public string AgentState { get; init; } = string.Empty;
    public string AgentMessage { get; init; } = string.Empty;
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    public string InstanceKey { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public string RequestedBy { get; init; } = string.Empty;
}
