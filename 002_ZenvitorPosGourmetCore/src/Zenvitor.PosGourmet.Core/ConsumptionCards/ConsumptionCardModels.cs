/*
 * Holds the consumption card domain records: the card, the sessions opened on it during a shift,
 * and the ledger movements that change its balances. The aggregate bundles one card with its
 * optional session and its movement list, and derives both balances from those movements. The
 * actor and document reference records carry who performed an operation and which receipt or
 * document it produced.
 */
using Zenvitor.PosGourmet.Core.Contracts;

namespace Zenvitor.PosGourmet.Core.ConsumptionCards;

public sealed class ConsumptionCard
{
    public int Id { get; set; }
    public string SerialNumber { get; set; } = string.Empty;
    public string DisplayNumber { get; set; } = string.Empty;
    public ConsumptionCardStatus Status { get; set; }
    public Guid? ActiveSessionId { get; set; }
    public int Revision { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Uses SerialNumber when DisplayNumber is empty or whitespace, so the masked text comes from
    /// whichever of the two is filled.
    /// </summary>
    public string MaskedNumber => CardSerialNormalizer.Mask(string.IsNullOrWhiteSpace(DisplayNumber) ? SerialNumber : DisplayNumber);
}

public sealed class ConsumptionCardSession
{
    public Guid Id { get; set; }
    public int CardId { get; set; }
    public int ShiftId { get; set; }
    public ConsumptionCardSessionStatus Status { get; set; }

    public int OpenedByOperatorId { get; set; }
    public string OpenedByOperatorName { get; set; } = string.Empty;
    public string OpenedAtWorkstation { get; set; } = string.Empty;
    public DateTime OpenedAt { get; set; }
    public int ClosedByOperatorId { get; set; }
    public string ClosedByOperatorName { get; set; } = string.Empty;
    public DateTime? ClosedAt { get; set; }
    public string CloseReason { get; set; } = string.Empty;
    public int FiscalDocumentId { get; set; }
}

/// <summary>
/// One ledger entry, recording both the available and the financial balance before and after the
/// amount was applied; a reversal points back to the movement it undoes through
/// ReversalOfMovementId.
/// </summary>
public sealed class ConsumptionCardMovement
{
    public Guid Id { get; set; }
    public Guid OperationId { get; set; }
    public Guid SessionId { get; set; }
    public ConsumptionCardMovementType Type { get; set; }
    public decimal Amount { get; set; }
    public decimal AvailableBalanceBefore { get; set; }
    public decimal AvailableBalanceAfter { get; set; }
    public decimal FinancialBalanceBefore { get; set; }
    public decimal FinancialBalanceAfter { get; set; }
    public int ShiftId { get; set; }
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = string.Empty;
    public string Workstation { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int ReceiptId { get; set; }
    public int DocumentId { get; set; }
    public Guid? ReversalOfMovementId { get; set; }
}

public sealed class ConsumptionCardAggregate
{
    public ConsumptionCard Card { get; init; } = new();
    public ConsumptionCardSession? Session { get; init; }
    /// <summary>
    /// Defaults to an empty array, so the balance properties have a list to replay even when no
    /// movements are supplied.
    /// </summary>
    public IReadOnlyList<ConsumptionCardMovement> Movements { get; init; } = Array.Empty<ConsumptionCardMovement>();

    // Balances are always replayed from the immutable ledger; callers cannot replace the persisted projection.
    public decimal AvailableBalance => ConsumptionCardBalances.Available(Movements);
    public decimal FinancialBalance => ConsumptionCardBalances.Financial(Movements);
}

public sealed record ConsumptionCardActor(int OperatorId, string OperatorName, string Workstation)
{
    /// <summary>
    /// Returns a copy with blanks filled and spacing trimmed. An empty name for operator 7 becomes
    /// Operador #7, and an empty workstation becomes this machine's name in upper case. A
    /// workstation that is given is also trimmed and upper-cased, so " caixa1 " turns into CAIXA1.
    /// </summary>
    public ConsumptionCardActor Normalized() => new(
        OperatorId,
        string.IsNullOrWhiteSpace(OperatorName) ? $"Operador #{OperatorId}" : OperatorName.Trim(),
        string.IsNullOrWhiteSpace(Workstation) ? Environment.MachineName.ToUpperInvariant() : Workstation.Trim().ToUpperInvariant());
}

public sealed record ConsumptionCardDocumentReference(
    int ReceiptId = 0,
    int DocumentId = 0,
    string Number = "");
