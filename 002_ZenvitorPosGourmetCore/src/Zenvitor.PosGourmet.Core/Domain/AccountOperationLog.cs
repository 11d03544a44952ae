/*
 * Data shapes for three account workflows: a visibility scope made of a cash register type and an
 * operator level, a batch request that moves accounts to another shift and register type, and an
 * exclusive operation lock held by one owner. Transfers and locks each have an audit type whose
 * fields hold both the before and after values, such as source and destination shift or previous
 * and new owner. A transfer request lists each account with the UpdatedAt value the caller
 * expects, and the result pairs the accounts with their audit rows. Only the scope record carries
 * logic, and the rest are plain holders.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.PosGourmet.Core.Domain;

/// <summary>Linha explícita de visibilidade do POS.</summary>
public sealed record AccountVisibilityScope(int CashRegisterTypeId, int OperatorLevel)
{
    /// <summary>
    /// Built from 0 and int.MaxValue, which is exactly the pair IsUnrestricted accepts, so
    /// Unrestricted.IsUnrestricted is true.
    /// </summary>
    public static AccountVisibilityScope Unrestricted { get; } =
        new(0, int.MaxValue);

    /// <summary>
    /// Any register type id of zero or below passes, but the level must equal int.MaxValue exactly:
    /// (-1, int.MaxValue) is unrestricted, while (0, 100) is not.
    /// </summary>
    public bool IsUnrestricted =>
        CashRegisterTypeId <= 0 && OperatorLevel == int.MaxValue;
}

/// <summary>Item de uma transferência administrativa em lote.</summary>
public sealed record AccountShiftTransferItem(
    Guid AccountId,
    DateTime ExpectedUpdatedAt);

public sealed class AccountShiftTransferRequest
{
    /// <summary>
    /// Each new request gets its own Guid unless the caller assigns one.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public List<AccountShiftTransferItem> Accounts { get; set; } = new();
    public int DestinationShiftId { get; set; }
    public int DestinationCashRegisterTypeId { get; set; }
    public string DestinationCashRegisterTypeName { get; set; } = string.Empty;
    public int OperatorId { get; set; }
    public string Workstation { get; set; } = string.Empty;
    public string OperatorName { get; set; } = string.Empty;
    public AccountShiftTransferReason Reason { get; set; }
    public bool KeepOperationLock { get; set; }
}

public sealed record AccountShiftTransferResult(
    IReadOnlyList<Account> Accounts,
    IReadOnlyList<AccountShiftTransferAudit> Audits);

public sealed class AccountShiftTransferAudit
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OperationId { get; set; }
    public Guid AccountId { get; set; }
    public int AccountNumber { get; set; }
    public int SourceShiftId { get; set; }
    public int DestinationShiftId { get; set; }
    public int SourceCashRegisterTypeId { get; set; }
    public string SourceCashRegisterTypeName { get; set; } = string.Empty;
    public int DestinationCashRegisterTypeId { get; set; }
    public string DestinationCashRegisterTypeName { get; set; } = string.Empty;
    public string Workstation { get; set; } = string.Empty;
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = string.Empty;
    public AccountShiftTransferReason Reason { get; set; }
    public DateTime PreviousUpdatedAt { get; set; }
    public DateTime NewUpdatedAt { get; set; }
    /// <summary>
    /// Defaults to the local time taken when the object is constructed, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>Concessão operacional exclusiva de uma conta.</summary>
public sealed class AccountOperationLock
{
    public Guid AccountId { get; set; }
    public Guid OwnerId { get; set; }
    public string Workstation { get; set; } = string.Empty;
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
    public DateTime AcquiredAt { get; set; }
    public DateTime LastRenewedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime AccountUpdatedAt { get; set; }
}

public sealed class AccountOperationLockAudit
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AccountId { get; set; }
    public Guid PreviousOwnerId { get; set; }
    public string PreviousWorkstation { get; set; } = string.Empty;
    public int PreviousOperatorId { get; set; }
    public string PreviousOperatorName { get; set; } = string.Empty;
    public Guid NewOwnerId { get; set; }
    public string NewWorkstation { get; set; } = string.Empty;
    public int NewOperatorId { get; set; }
    public string NewOperatorName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime PreviousUpdatedAt { get; set; }
    public DateTime NewUpdatedAt { get; set; }
    /// <summary>
    /// Unlike the transfer audit, this has no default, so it stays DateTime.MinValue unless set.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
