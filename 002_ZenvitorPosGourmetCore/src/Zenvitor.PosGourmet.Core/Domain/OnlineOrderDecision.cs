/*
 * Carries which lines of one online order were accepted or rejected, at what expected version, for
 * which table and account, and who decided when.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed record OnlineOrderDecision(
    string OrderId,
    int ExpectedVersion,
    IReadOnlyList<string> AcceptedLineIds,
    IReadOnlyList<string> RejectedLineIds,
    int TableId,
    Guid AccountId,
    int OperatorId,
    string Operator,
    DateTime DecidedAt);
