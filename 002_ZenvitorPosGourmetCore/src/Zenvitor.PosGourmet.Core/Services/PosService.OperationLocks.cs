/*
 * Keeps per-account operation reservations (locks) and moves open accounts between shifts and
 * zones. Every change runs as a callback passed to MutateAtomically, and each callback returns
 * whether it changed anything. Most callbacks first drop locks whose ExpiresAt has passed, so a
 * stale reservation never blocks another owner. Optimistic concurrency rests on Account.UpdatedAt:
 * callers pass the value they last saw, and any mismatch aborts. Takeover and shift transfer push
 * UpdatedAt forward, so other holders' later renewals fail. A payment flow is expected to acquire
 * a lock, renew it while working, optionally change its purpose, and finally release it.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

public sealed partial class PosService
{
    /// <summary>
    /// Lists open accounts on some other positive shift but in the same zone, ordered by shift then
    /// account number, as candidates to move into destinationShiftId. For example, destination
    /// shift 7 in zone 2 returns open zone-2 accounts on shifts such as 5 or 6, but none on shift 7
    /// or on shift 0.
    /// </summary>
    public IReadOnlyList<Account> GetCompatibleOpenAccountsForShift(int destinationShiftId, int cashRegisterTypeId)
    {
        if (destinationShiftId <= 0 || cashRegisterTypeId <= 0)
        {
            // Non-positive ids cannot match any real shift or zone, so the query is skipped
            // entirely.
            return Array.Empty<Account>();
        }

        // Runs a callback that changes nothing and reports no change before _state is read below.
        MutateAtomically(_ => false);

        return _state.Accounts
            .Where(account =>
                !account.IsClosed
                && account.ShiftId > 0
                && account.ShiftId != destinationShiftId
                && account.CashRegisterTypeId == cashRegisterTypeId)
            .OrderBy(account => account.ShiftId)
            .ThenBy(account => account.Number)
            .ToList();
    }

    /// <summary>
    /// Creates a lock for ownerId or, if that owner already holds one, extends it; a lock held by a
    /// different owner makes the call throw. The account must still exist, be open and carry
    /// exactly expectedUpdatedAt. Acquiring does not change UpdatedAt.
    /// </summary>
    public void AcquireAccountOperationLock(
        Guid accountId,
        DateTime expectedUpdatedAt,
        Guid ownerId,
        string workstation,
        int operatorId,
        string operatorName,
        string purpose,
        TimeSpan? duration = null)
    {
        // An empty owner id would make the ownership checks here and in
        // ReleaseAccountOperationLock meaningless.
        if (ownerId == Guid.Empty)
        {
            throw new InvalidOperationException("A operação de bloqueio não é válida.");
        }

        DateTime now = DateTime.Now;
        MutateAtomically(state =>
        {
            state.AccountOperationLocks ??= [];
            // Purging before the lookup lets an expired lock from another owner be replaced
            // instead of rejected. Comparison is <=, so a lock taken at 12:00 with the default 20
            // minutes is already gone at exactly 12:20.
            state.AccountOperationLocks.RemoveAll(value => value.ExpiresAt <= now);
            Account account = state.Accounts.FirstOrDefault(value => value.Id == accountId)
                ?? throw new InvalidOperationException("A conta já não existe. Actualize as contas abertas.");
            if (account.IsClosed)
            {
                throw new InvalidOperationException("A conta já foi encerrada por outra operação.");
            }

            // A mismatch means another operation saved the account after this caller loaded it.
            if (account.UpdatedAt != expectedUpdatedAt)
            {
                throw new InvalidOperationException(
                    "A conta foi alterada por outra operação. Reabra-a antes de iniciar o pagamento.");
            }

            AccountOperationLock? existing = state.AccountOperationLocks.FirstOrDefault(value => value.AccountId == accountId);
            if (existing is not null && existing.OwnerId != ownerId)
            {
                // Names the blocking holder by operator name, falling back to the workstation when
                // no name was stored.
                string owner = string.IsNullOrWhiteSpace(existing.OperatorName)
                    ? existing.Workstation
                    : existing.OperatorName;
                throw new InvalidOperationException(
                    $"A conta está em {existing.Purpose.ToLowerInvariant()} por {owner}. Aguarde a conclusão da operação.");
            }

            // Defaults to 20 minutes when no duration is given.
            DateTime expiresAt = now.Add(duration ?? TimeSpan.FromMinutes(20));
            if (existing is null)
            {
                state.AccountOperationLocks.Add(new AccountOperationLock
                {
                    AccountId = accountId,
                    OwnerId = ownerId,
                    Workstation = workstation.Trim(),
                    OperatorId = operatorId,
                    OperatorName = operatorName.Trim(),
                    Purpose = purpose.Trim(),
                    AcquiredAt = now,
                    LastRenewedAt = now,
                    ExpiresAt = expiresAt,
                    AccountUpdatedAt = account.UpdatedAt
                });
            }
            else
            {
                // Same owner: only the expiry and the UpdatedAt snapshot are refreshed, while
                // purpose, workstation and operator stay as first recorded.
                existing.LastRenewedAt = now;
                existing.ExpiresAt = expiresAt;
                existing.AccountUpdatedAt = account.UpdatedAt;
            }

            return true;
        });
    }

    // Além de ler a reserva activa, limpa as reservas expiradas.
    public AccountOperationLock? GetAccountOperationLock(Guid accountId)
    {
        DateTime now = DateTime.Now;
        MutateAtomically(state =>
        {
            state.AccountOperationLocks ??= [];
            // Reports a change only when something was purged, so a plain read stays a no-op.
            return state.AccountOperationLocks.RemoveAll(value => value.ExpiresAt <= now) > 0;
        });

        // Read after the purge, so an expired lock is never returned.
        return _state.AccountOperationLocks.FirstOrDefault(value => value.AccountId == accountId);
    }

    // A renovação também valida se a conta continua a mesma; se outro posto a
    // alterou, o chamador pode interromper o pagamento sem o reactivar.
    public void RenewAccountOperationLock(Guid accountId, DateTime expectedUpdatedAt, Guid ownerId, TimeSpan? duration = null)
    {
        DateTime now = DateTime.Now;
        MutateAtomically(state =>
        {
            state.AccountOperationLocks ??= [];
            state.AccountOperationLocks.RemoveAll(value => value.ExpiresAt <= now);
            Account account = state.Accounts.FirstOrDefault(value => value.Id == accountId)
                ?? throw new InvalidOperationException("A conta já não existe. Recarregue as contas abertas.");
            AccountOperationLock? existing = state.AccountOperationLocks.FirstOrDefault(value => value.AccountId == accountId);
            // Ownership is checked before the account state, so losing the lock to a takeover
            // reports the reservation message rather than the changed-account one.
            if (existing is null || existing.OwnerId != ownerId)
            {
                throw new InvalidOperationException(
                    "Esta conta deixou de estar reservada para este posto. Recarregue-a antes de continuar.");
            }
            // A closed account counts as changed too, so renewal stops once another workstation
            // has finished it.
            if (account.IsClosed || account.UpdatedAt != expectedUpdatedAt)
            {
                throw new InvalidOperationException(
                    "A conta foi alterada noutro posto. Recarregue-a antes de continuar.");
            }
            existing.LastRenewedAt = now;
            existing.ExpiresAt = now.Add(duration ?? TimeSpan.FromMinutes(20));
            existing.AccountUpdatedAt = account.UpdatedAt;
            return true;
        });
    }

    /// <summary>
    /// Renames the purpose of the caller's live lock and extends it by a fixed 20 minutes. Setting
    /// "emissão fiscal" here is what makes TakeOverAccountOperationLock refuse the account.
    /// </summary>
    public void ChangeAccountOperationLockPurpose(Guid accountId, DateTime expectedUpdatedAt, Guid ownerId, string purpose)
    {
        MutateAtomically(state =>
        {
            Account account = state.Accounts.FirstOrDefault(value => value.Id == accountId)
                ?? throw new InvalidOperationException("A conta já não existe. Recarregue as contas abertas.");
            // No purge happens here; the expiry filter ignores a lapsed lock instead, so an
            // expired lock fails the owner check.
            AccountOperationLock? existing = (state.AccountOperationLocks ?? []).FirstOrDefault(
                value => value.AccountId == accountId && value.ExpiresAt > DateTime.Now);
            // Any of the three failures gets the same message, which states the document was not
            // issued.
            if (existing is null || existing.OwnerId != ownerId || account.UpdatedAt != expectedUpdatedAt)
            {
                throw new InvalidOperationException(
                    "Esta conta deixou de estar reservada para este posto. O documento não foi emitido.");
            }

            existing.Purpose = purpose.Trim();
            existing.LastRenewedAt = DateTime.Now;
            existing.ExpiresAt = DateTime.Now.AddMinutes(20);
            existing.AccountUpdatedAt = account.UpdatedAt;
            return true;
        });
    }

    // Transfere uma reserva activa para um novo dono. A posse anterior e os
    // postos/utilizadores envolvidos ficam no registo de auditoria.
    public Account TakeOverAccountOperationLock(Guid accountId, DateTime expectedUpdatedAt, Guid newOwnerId, string workstation, int operatorId, string operatorName, string reason)
    {
        if (newOwnerId == Guid.Empty)
        {
            throw new InvalidOperationException("A nova reserva não é válida.");
        }

        MutateAtomically(state =>
        {
            state.AccountOperationLocks ??= [];
            state.AccountOperationLockAudits ??= [];
            DateTime now = DateTime.Now;
            state.AccountOperationLocks.RemoveAll(value => value.ExpiresAt <= now);
            Account account = state.Accounts.FirstOrDefault(value => value.Id == accountId)
                ?? throw new InvalidOperationException("A conta já não existe. Recarregue as contas abertas.");
            // The taker must have loaded the current version of an open account.
            if (account.IsClosed || account.UpdatedAt != expectedUpdatedAt)
            {
                throw new InvalidOperationException("A conta foi alterada. Recarregue-a antes de assumir a utilização.");
            }

            AccountOperationLock current = state.AccountOperationLocks.FirstOrDefault(value => value.AccountId == accountId)
                ?? throw new InvalidOperationException("A reserva anterior já expirou. Volte a abrir o pagamento normalmente.");
            // A lock marked for fiscal issuing cannot be taken over, whatever its letter case.
            if (current.Purpose.Equals("emissão fiscal", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A conta está a concluir uma emissão fiscal e não pode ser assumida neste momento.");
            }

            DateTime previousUpdatedAt = account.UpdatedAt;
            // Forces UpdatedAt strictly forward even if the clock lags: previous 10:00:05 with now
            // 10:00:00 gives 10:00:05 plus one tick. The previous owner's expectedUpdatedAt then
            // no longer matches.
            account.UpdatedAt = now > previousUpdatedAt ? now : previousUpdatedAt.AddTicks(1);
            // Records who held the lock and both UpdatedAt values before the lock's fields are
            // overwritten below.
            state.AccountOperationLockAudits.Add(new AccountOperationLockAudit
            {
                AccountId = account.Id,
                PreviousOwnerId = current.OwnerId,
                PreviousWorkstation = current.Workstation,
                PreviousOperatorId = current.OperatorId,
                PreviousOperatorName = current.OperatorName,
                NewOwnerId = newOwnerId,
                NewWorkstation = workstation.Trim(),
                NewOperatorId = operatorId,
                NewOperatorName = operatorName.Trim(),
                Reason = reason.Trim(),
                PreviousUpdatedAt = previousUpdatedAt,
                NewUpdatedAt = account.UpdatedAt,
                CreatedAt = now
            });

            current.OwnerId = newOwnerId;
            current.Workstation = workstation.Trim();
            current.OperatorId = operatorId;
            current.OperatorName = operatorName.Trim();
            // Purpose goes back to payment and the 20-minute term restarts from now, as for a
            // fresh acquisition.
            current.Purpose = "pagamento";
            current.AcquiredAt = now;
            current.LastRenewedAt = now;
            current.ExpiresAt = now.AddMinutes(20);
            current.AccountUpdatedAt = account.UpdatedAt;
            return true;
        });

        return GetAccount(accountId);
    }

    // Só liberta a reserva do dono actual, para que um pagamento já concluído
    // ou anterior não apague a reserva activa de outra estação.
    public void ReleaseAccountOperationLock(Guid accountId, Guid ownerId)
    {
        if (ownerId == Guid.Empty)
        {
            // An empty owner cannot match any lock created here, so the mutation is skipped.
            return;
        }

        MutateAtomically(state =>
        {
            state.AccountOperationLocks ??= [];
            return state.AccountOperationLocks.RemoveAll(value => value.AccountId == accountId && value.OwnerId == ownerId) > 0;
        });
    }

    /// <summary>
    /// True only for an open account with positive destination ids whose shift or zone differs;
    /// destinationZoneId is compared with CashRegisterTypeId. For example, an account on shift 4,
    /// zone 2 needs a transfer to shift 4, zone 3 but not to shift 4, zone 2.
    /// </summary>
    public static bool RequiresShiftTransfer(Account account, int destinationShiftId, int destinationZoneId)
        => !account.IsClosed
           && destinationShiftId > 0
           && destinationZoneId > 0
           && (account.ShiftId != destinationShiftId || account.CashRegisterTypeId != destinationZoneId);

    /// <summary>
    /// Moves the listed accounts to the destination shift and zone, writing one audit per account
    /// actually moved. OperationId serves both as the request's idempotency key and as the lock
    /// owner for these accounts.
    /// </summary>
    public AccountShiftTransferResult TransferAccountsToShift(AccountShiftTransferRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.OperationId == Guid.Empty)
        {
            throw new InvalidOperationException("A transferência não possui identificador.");
        }
        if (request.DestinationShiftId <= 0 || request.DestinationCashRegisterTypeId <= 0)
        {
            throw new InvalidOperationException("O turno ou a zona de destino não é válida.");
        }

        if (request.Accounts.Count == 0)
        {
            throw new InvalidOperationException("Não existem contas para transferir.");
        }

        // Duplicate account ids are rejected before any state is touched.
        int distinctAccounts = request.Accounts.Select(value => value.AccountId).Distinct().Count();
        if (distinctAccounts != request.Accounts.Count)
        {
            throw new InvalidOperationException("A mesma conta foi indicada mais de uma vez.");
        }

        List<Guid> auditIds = [];
        MutateAtomically(state =>
        {
            state.AccountShiftTransferAudits ??= [];
            state.AccountOperationLocks ??= [];
            List<AccountShiftTransferAudit> existing = state.AccountShiftTransferAudits
                .Where(value => value.OperationId == request.OperationId)
                .ToList();
            // A repeated OperationId returns the earlier audits and changes nothing, so a retried
            // request is not applied twice.
            if (existing.Count > 0)
            {
                auditIds.AddRange(existing.Select(value => value.Id));
                return false;
            }

            DateTime now = DateTime.Now;
            state.AccountOperationLocks.RemoveAll(value => value.ExpiresAt <= now);
            List<Account> accounts = [];
            // All accounts are checked before any is changed, so one closed, locked or stale
            // account stops the whole batch unmodified.
            foreach (AccountShiftTransferItem item in request.Accounts)
            {
                Account account = state.Accounts.FirstOrDefault(value => value.Id == item.AccountId)
                    ?? throw new InvalidOperationException("Uma das contas já não existe. Actualize as contas abertas.");
                if (account.IsClosed)
                {
                    throw new InvalidOperationException($"A conta #{account.Number:0000} já foi encerrada.");
                }

                AccountOperationLock? lockValue = state.AccountOperationLocks.FirstOrDefault(value => value.AccountId == account.Id);
                // A lock owned by this same OperationId is accepted, so a retry or a multi-step
                // move can run while still holding it.
                if (lockValue is not null && lockValue.OwnerId != request.OperationId)
                {
                    throw new InvalidOperationException(
                        $"A conta #{account.Number:0000} está a ser utilizada noutro posto.");
                }

                if (account.UpdatedAt != item.ExpectedUpdatedAt)
                {
                    throw new InvalidOperationException(
                        $"A conta #{account.Number:0000} foi alterada por outra operação. A transferência não foi gravada.");
                }

                accounts.Add(account);
            }

            foreach (Account account in accounts)
            {
                // Accounts already at the destination get no audit and no UpdatedAt bump, but
                // still go through the lock handling below.
                if (account.ShiftId == request.DestinationShiftId
                    && account.CashRegisterTypeId == request.DestinationCashRegisterTypeId)
                {
                    continue;
                }

                DateTime previousUpdatedAt = account.UpdatedAt;
                int sourceShiftId = account.ShiftId;
                int sourceZoneId = account.CashRegisterTypeId;
                string sourceZoneName = account.CashRegisterTypeName;
                // Origin is only set on the first transfer, so later moves keep the account's very
                // first shift and zone.
                if (account.OriginShiftId <= 0)
                {
                    account.OriginShiftId = sourceShiftId;
                    account.OriginCashRegisterTypeId = sourceZoneId;
                    account.OriginCashRegisterTypeName = sourceZoneName;
                }

                account.ShiftId = request.DestinationShiftId;
                account.CashRegisterTypeId = request.DestinationCashRegisterTypeId;
                // Without a name, zone 3 is labelled "Zona 3".
                account.CashRegisterTypeName = string.IsNullOrWhiteSpace(request.DestinationCashRegisterTypeName)
                    ? $"Zona {request.DestinationCashRegisterTypeId}"
                    : request.DestinationCashRegisterTypeName.Trim();
                // Same strictly increasing UpdatedAt rule as in takeover, so other holders of the
                // old value are rejected.
                account.UpdatedAt = now > previousUpdatedAt ? now : previousUpdatedAt.AddTicks(1);
                var audit = new AccountShiftTransferAudit
                {
                    OperationId = request.OperationId,
                    AccountId = account.Id,
                    AccountNumber = account.Number,
                    SourceShiftId = sourceShiftId,
                    DestinationShiftId = account.ShiftId,
                    SourceCashRegisterTypeId = sourceZoneId,
                    SourceCashRegisterTypeName = sourceZoneName,
                    DestinationCashRegisterTypeId = account.CashRegisterTypeId,
                    DestinationCashRegisterTypeName = account.CashRegisterTypeName,
                    Workstation = request.Workstation.Trim(),
                    OperatorId = request.OperatorId,
                    OperatorName = request.OperatorName.Trim(),
                    Reason = request.Reason,
                    PreviousUpdatedAt = previousUpdatedAt,
                    NewUpdatedAt = account.UpdatedAt,
                    CreatedAt = now
                };
                state.AccountShiftTransferAudits.Add(audit);
                auditIds.Add(audit.Id);
            }

            // Keeping the lock gives each account a payment lock owned by OperationId for 20
            // minutes, or refreshes the one already there.
            if (request.KeepOperationLock)
            {
                foreach (Account account in accounts)
                {
                    AccountOperationLock? lockValue = state.AccountOperationLocks.FirstOrDefault(value => value.AccountId == account.Id);
                    if (lockValue is null)
                    {
                        state.AccountOperationLocks.Add(new AccountOperationLock
                        {
                            AccountId = account.Id,
                            OwnerId = request.OperationId,
                            Workstation = request.Workstation.Trim(),
                            OperatorId = request.OperatorId,
                            OperatorName = request.OperatorName.Trim(),
                            Purpose = "pagamento",
                            AcquiredAt = now,
                            LastRenewedAt = now,
                            ExpiresAt = now.AddMinutes(20),
                            AccountUpdatedAt = account.UpdatedAt
                        });
                    }
                    else
                    {
                        lockValue.LastRenewedAt = now;
                        lockValue.ExpiresAt = now.AddMinutes(20);
                        lockValue.AccountUpdatedAt = account.UpdatedAt;
                    }
                }
            }
            else
            {
                // Otherwise only locks owned by this operation are removed.
                state.AccountOperationLocks.RemoveAll(
                    value => accounts.Any(account => account.Id == value.AccountId) && value.OwnerId == request.OperationId);
            }

            return true;
        });

        // Accounts are re-read in request order; on a replay this returns their current state with
        // the earlier audits.
        IReadOnlyList<Account> updated = request.Accounts
            .Select(item => GetAccount(item.AccountId))
            .ToList();
        IReadOnlyList<AccountShiftTransferAudit> audits = _state.AccountShiftTransferAudits
            .Where(value => auditIds.Contains(value.Id))
            .ToList();
        return new AccountShiftTransferResult(updated, audits);
    }
}
