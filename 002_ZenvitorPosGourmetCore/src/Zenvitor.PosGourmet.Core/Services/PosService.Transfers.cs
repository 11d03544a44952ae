/*
 * Moves order lines between open accounts: splitting one account into a new one, merging one
 * account into another, changing an account's table, and repricing lines from a price list. The
 * splitting, merging and repricing methods work on the in-memory `_state`. ApplyAccountTransfer is
 * the exception: it reloads the saved state through `_repository` and checks each account's
 * `UpdatedAt` against the caller's copy. It then rebuilds `_state.Accounts` and the operation logs
 * from deep copies of that saved state, applies every move and table change, and saves. If any
 * step throws, it restores those copies. The split paths share one rule for which lines count: not
 * removed, not a reversal, and quantity above zero.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

public sealed partial class PosService
{
    public Account SplitAccount(Guid accountId, IReadOnlyCollection<AccountLineSplit> selections)
    {
        var source = RequireOpenAccount(accountId);
        RequireDocumentPermission(source, x => x.CanSplitAccount,
            "Não tem permissão para dividir esta conta.");
        if (selections.Count == 0)
            throw new InvalidOperationException("Seleccione pelo menos uma quantidade para a nova conta.");
        // Selections that name the same line are summed and then rounded to three decimals. For
        // example, 1 and 1.5 on one line become 2.5, and a sum of 0.3335 becomes 0.334. Zero or
        // negative quantities are dropped here, so a request made only of them fails at the
        // `transferred.Count` check.
        var requested = selections
            .Where(x => x.Quantity > 0)
            .GroupBy(x => x.LineId)
            .ToDictionary(x => x.Key, x => decimal.Round(x.Sum(y => y.Quantity), 3, MidpointRounding.AwayFromZero));
        var transferred = new List<(OrderLine Line, decimal Quantity)>();
        foreach (var pair in requested)
        {
            // The lookup uses the same filter as IsTransferableLine, so removed, reversal or
            // zero-quantity lines cannot be split even if their id is selected.
            var line = source.Lines.FirstOrDefault(x =>
                           x.Id == pair.Key && !x.IsRemoved && !x.IsReversal && x.Quantity > 0)
                       ?? throw new InvalidOperationException("Uma das linhas seleccionadas já não está disponível para divisão.");
            if (pair.Value <= 0 || pair.Value > line.Quantity)
                throw new InvalidOperationException($"A quantidade indicada para «{line.Description}» não é válida.");
            transferred.Add((line, pair.Value));
        }
        if (transferred.Count == 0)
            throw new InvalidOperationException("Nenhuma linha foi seleccionada para a nova conta.");
        // At least one eligible line must stay in the source, either unselected or only partly
        // selected. With lines A (qty 2) and B (qty 1), selecting A:2 and B:1 leaves nothing and
        // throws, while A:1 and B:1 passes because A keeps 1.
        if (!source.Lines.Any(line =>
                !line.IsRemoved && !line.IsReversal && line.Quantity > 0 &&
                (!requested.TryGetValue(line.Id, out var selected) || selected < line.Quantity)))
            throw new InvalidOperationException("A divisão deve manter pelo menos uma linha na conta original.");
        // The new account takes its number from `_state.NextAccountNumber`, which is then
        // incremented. It copies table, shift, operator, customer, price list and sales document
        // fields from the source. The price overrides go into a new dictionary, so later changes
        // to one account's overrides do not affect the other.
        var destination = new Account
        {
            Number = _state.NextAccountNumber++,
            TableId = source.TableId,
            ShiftId = source.ShiftId,
            CashRegisterTypeId = source.CashRegisterTypeId,
            CashRegisterTypeName = source.CashRegisterTypeName,
            OriginShiftId = source.OriginShiftId,
            OriginCashRegisterTypeId = source.OriginCashRegisterTypeId,
            OriginCashRegisterTypeName = source.OriginCashRegisterTypeName,
            OpenedByOperatorId = source.OpenedByOperatorId,
            OpenedByOperatorName = source.OpenedByOperatorName,
            OpenedByOperatorLevel = source.OpenedByOperatorLevel,
            CustomerId = source.CustomerId,
            CustomerName = source.CustomerName,
            CustomerReference = source.CustomerReference,
            CustomerTaxId = source.CustomerTaxId,
            CustomerTaxCountryCode = source.CustomerTaxCountryCode,
            CustomerPhone = source.CustomerPhone,
            PriceListId = source.PriceListId,
            PriceListName = source.PriceListName,
            ProductPriceOverrides = new Dictionary<int, decimal>(source.ProductPriceOverrides ?? new()),
            SalesDocumentTypeId = source.SalesDocumentTypeId,
            StockWarehouseId = source.StockWarehouseId,
            SalesDocumentAbbreviation = source.SalesDocumentAbbreviation,
            SalesDocumentNumber = source.SalesDocumentNumber,
            SalesDocumentSaftSourceDocument = source.SalesDocumentSaftSourceDocument
        };
        foreach (var (sourceLine, splitQuantity) in transferred)
        {
            // When the whole quantity is taken, the same line object, with its Id, moves to the
            // new account. Otherwise the source keeps the remainder and the new account gets a
            // copy from CloneLine for the split quantity. For example, 4 units with 2.5 selected
            // leaves 1.5.
            if (splitQuantity == sourceLine.Quantity)
            {
                source.Lines.Remove(sourceLine);
                destination.Lines.Add(sourceLine);
                continue;
            }
            sourceLine.Quantity -= splitQuantity;
            var movedLine = CloneLine(sourceLine, splitQuantity);
            destination.Lines.Add(movedLine);
        }
        if (destination.Lines.Count == 0)
            throw new InvalidOperationException("Nenhuma linha foi transferida para a nova conta.");
        // The new account is added to state only after all lines are placed, so an exception in
        // the checks above adds no account.
        _state.Accounts.Add(destination);
        Touch(source, false);
        Touch(destination, true);
        return destination;
    }

    public void MergeAccounts(Guid sourceAccountId, Guid destinationAccountId)
    {
        var source = RequireOpenAccount(sourceAccountId);
        RequireDocumentPermission(source, x => x.CanMergeAccounts,
            "Não tem permissão para juntar contas neste documento.");
        var destination = RequireOpenAccount(destinationAccountId);
        // Merging needs two different accounts on the same table. The permission check runs
        // against the source account only.
        if (source.Id == destination.Id)
            throw new InvalidOperationException("A conta de destino não pode ser igual à conta de origem.");
        if (source.TableId != destination.TableId)
            throw new InvalidOperationException("Para juntar contas, seleccione outra conta aberta na mesma mesa.");

        // The source's lines are appended as they are after the destination's lines. The source is
        // then emptied and closed with a reason carrying the destination number padded to four
        // digits, such as "#0007". `MergedIntoAccountId` links it to the destination.
        destination.Lines.AddRange(source.Lines);
        source.Lines.Clear();
        source.IsClosed = true;
        source.ClosedAt = DateTime.Now;
        source.ClosedReason = $"Juntada à conta #{destination.Number:0000}";
        source.MergedIntoAccountId = destination.Id;
        source.UpdatedAt = DateTime.Now;
        Touch(destination, true);
    }

    public void ChangeAccountTable(Guid accountId, int destinationTableId, bool ignoreErpTableLock = false)
    {
        var account = RequireOpenAccount(accountId);
        RequireDocumentPermission(account, x => x.CanChangeTable,
            "Não tem permissão para trocar a mesa desta conta.");
        var destination = RequireTable(destinationTableId);
        // Moving an account to its current table, or to a blocked table, is refused before
        // `TableId` changes.
        if (destination.Id == account.TableId) throw new InvalidOperationException("A conta já está nesta mesa.");
        if (destination.IsBlocked) throw new InvalidOperationException("A mesa de destino está bloqueada.");
        account.TableId = destination.Id;
        Touch(account, true);
    }

    public int ApplyPriceList(Guid accountId, int priceListId, string priceListName, IReadOnlyDictionary<int, decimal> grossPrices,
        bool supervisorAuthorized = false)
    {
        var account = RequireOpenAccount(accountId);
        // When `supervisorAuthorized` is true, the caller's flag replaces the CanChangePrice
        // check.
        if (!supervisorAuthorized)
            RequireDocumentPermission(account, x => x.CanChangePrice,
                "Não tem permissão para alterar preços neste documento.");
        if (priceListId <= 0 || string.IsNullOrWhiteSpace(priceListName))
            throw new InvalidOperationException("Seleccione uma lista de preços válida.");
        if (grossPrices.Count == 0)
            throw new InvalidOperationException("A lista seleccionada não contém preços de artigos.");
        // Repricing is refused while any payment with `CountsAsReceived` set is on the account.
        if (account.Payments.Any(x => x.CountsAsReceived))
            throw new InvalidOperationException("Remova os pagamentos antes de trocar a lista de preços.");

        account.PriceListId = priceListId;
        account.PriceListName = priceListName.Trim();
        // The account's overrides are replaced entirely by the new list, keyed by product id, with
        // each price passed through Money.Round.
        account.ProductPriceOverrides = grossPrices.ToDictionary(x => x.Key, x => Money.Round(x.Value));
        var updatedLines = 0;
        foreach (var line in account.Lines.Where(x => !x.IsRemoved))
        {
            // Lines whose product is not in the list keep their current price and price list
            // fields. Only the lines that get a price are counted in the return value. Removed
            // lines are skipped, but reversal lines are not.
            if (!account.ProductPriceOverrides.TryGetValue(line.ProductId, out var price)) continue;
            line.UnitGrossPrice = price;
            line.PriceListId = priceListId;
            line.PriceListName = account.PriceListName;
            updatedLines++;
        }
        Touch(account, true);
        return updatedLines;
    }

    public AccountTransferResult ApplyAccountTransfer(AccountTransferRequest request)
    {
        // A null `RightAccountId` means the right side is a new account. Null never equals the
        // left Guid, so this check passes in that case.
        if (request.RightAccountId == request.LeftAccountId)
            throw new InvalidOperationException("Seleccione duas contas diferentes.");
        // Checks run against the saved state rather than `_state`. The left account must not be
        // reserved and must still carry the caller's `ExpectedLeftUpdatedAt`. The right account is
        // checked the same way only when the request names one.
        var persisted = _repository.Load();
        ValidateAccountNotReserved(persisted, request.LeftAccountId);
        ValidateAccountVersion(persisted, request.LeftAccountId, request.ExpectedLeftUpdatedAt, "esquerda");
        if (request.RightAccountId is Guid expectedRightAccount)
        {
            if (request.ExpectedRightUpdatedAt is null)
                throw new InvalidOperationException("Não foi recebida a versão da conta da direita.");
            ValidateAccountNotReserved(persisted, expectedRightAccount);
            ValidateAccountVersion(persisted, expectedRightAccount,
                request.ExpectedRightUpdatedAt.Value, "direita");
        }
        // Two snapshots are taken from the saved state. `accountsBefore` and `logsBefore` are kept
        // untouched for rollback, and `_state` works on separate copies. The next account number
        // takes the larger of the in-memory and saved values, so numbers already handed out in
        // memory are not issued again.
        var accountsBefore = DeepClone(persisted.Accounts);
        var logsBefore = DeepClone(persisted.AccountOperationLogs ?? new());
        var accountNumberBefore = persisted.NextAccountNumber;
        _state.Accounts = DeepClone(accountsBefore);
        _state.NextAccountNumber = Math.Max(_state.NextAccountNumber, persisted.NextAccountNumber);
        _state.AccountOperationLogs = DeepClone(logsBefore);
        try
        {
        var left = RequireOpenAccount(request.LeftAccountId);
        var right = request.RightAccountId is null ? null : RequireOpenAccount(request.RightAccountId.Value);
        var originalLeftTable = left.TableId;
        var originalRightTable = right?.TableId;
        var leftBefore = RequireTable(left.TableId).Name;
        var rightBefore = right is null ? string.Empty : RequireTable(right.TableId).Name;
        var details = new List<AccountOperationLogLine>();
        // Moves are grouped by source account and line, then summed and rounded to three decimals
        // the same way as in SplitAccount. Moves with zero or negative quantity are dropped.
        var moves = request.Moves.Where(x => x.Quantity > 0).GroupBy(x => new { x.SourceAccountId, x.LineId })
            .Select(x => new AccountTransferMove(
                x.Key.SourceAccountId, x.Key.LineId,
                decimal.Round(x.Sum(y => y.Quantity), 3, MidpointRounding.AwayFromZero))).ToList();
        if (right is null && moves.Any(x => x.SourceAccountId != left.Id))
            throw new InvalidOperationException("A nova conta apenas pode receber itens da conta da esquerda.");
        // A new right-hand account is created only when there is something to move. With no moves
        // and no right account, the request can only change the left table.
        if (moves.Count > 0 && right is null)
        {
            RequireDocumentPermission(left, x => x.CanSplitAccount,
                "Não tem permissão para dividir esta conta.");
            right = new Account
            {
                Number = _state.NextAccountNumber++,
                TableId = left.TableId,
                ShiftId = left.ShiftId,
                CashRegisterTypeId = left.CashRegisterTypeId,
                CashRegisterTypeName = left.CashRegisterTypeName,
                OriginShiftId = left.OriginShiftId,
                OriginCashRegisterTypeId = left.OriginCashRegisterTypeId,
                OriginCashRegisterTypeName = left.OriginCashRegisterTypeName,
                OpenedByOperatorId = left.OpenedByOperatorId,
                OpenedByOperatorName = left.OpenedByOperatorName,
                OpenedByOperatorLevel = left.OpenedByOperatorLevel,
                CustomerId = left.CustomerId,
                CustomerName = left.CustomerName,
                CustomerReference = left.CustomerReference,
                CustomerTaxId = left.CustomerTaxId,
                CustomerTaxCountryCode = left.CustomerTaxCountryCode,
                CustomerPhone = left.CustomerPhone,
                PriceListId = left.PriceListId,
                PriceListName = left.PriceListName,
                ProductPriceOverrides = new(left.ProductPriceOverrides ?? new()),
                SalesDocumentTypeId = left.SalesDocumentTypeId,
                StockWarehouseId = left.StockWarehouseId,
                SalesDocumentAbbreviation = left.SalesDocumentAbbreviation,
                SalesDocumentNumber = left.SalesDocumentNumber,
                SalesDocumentSaftSourceDocument = left.SalesDocumentSaftSourceDocument
            };
            _state.Accounts.Add(right);
        }
        foreach (var move in moves)
        {
            var sourceAccount = move.SourceAccountId == left.Id
                ? left
                : right is not null && move.SourceAccountId == right.Id
                    ? right
                    : throw new InvalidOperationException("A origem de um dos itens já não corresponde às contas abertas.");
            // Each move goes to the other side: a line from the left goes right, and anything else
            // goes left.
            var target = sourceAccount.Id == left.Id ? right : left;
            if (target is null) throw new InvalidOperationException("Seleccione a conta de destino.");
            // For an existing right account, each source needs CanTransferItems or
            // CanMergeAccounts. A new account was already covered by the CanSplitAccount check.
            if (request.RightAccountId is not null)
                RequireDocumentPermission(sourceAccount, x => x.CanTransferItems || x.CanMergeAccounts,
                    "Não tem permissão para transferir ou juntar itens deste documento.");
            var line = sourceAccount.Lines.FirstOrDefault(x =>
                x.Id == move.LineId && !x.IsRemoved && !x.IsReversal && x.Quantity > 0)
                       ?? throw new InvalidOperationException("Um dos itens foi removido ou já não está disponível para transferência.");
            // A requested quantity above the line's current quantity is reported as a change made
            // in another session.
            if (move.Quantity > line.Quantity)
                throw new InvalidOperationException($"A quantidade de «{line.Description}» foi alterada noutra sessão.");
            // The logged amount is worked out before the quantity is reduced, so it is prorated on
            // the original quantity. For example, a total of 12.00 on 3 units with 1 moved logs
            // 4.00.
            var amount = Money.Round(line.Total * move.Quantity / line.Quantity);
            if (move.Quantity == line.Quantity)
            {
                sourceAccount.Lines.Remove(line);
                target.Lines.Add(line);
            }
            else
            {
                line.Quantity -= move.Quantity;
                target.Lines.Add(CloneLine(line, move.Quantity));
            }
            details.Add(new AccountOperationLogLine
            {
                Direction = $"#{sourceAccount.Number:0000} > #{target.Number:0000}",
                Code = line.Code,
                Description = line.Description,
                Quantity = move.Quantity,
                Total = amount
            });
        }
        // Tables are applied only after all lines have moved, and the flags in the request are
        // passed through for each side.
        ApplyStagedTable(left, request.LeftTableId, request.IgnoreErpLockForLeftTable);
        if (right is not null) ApplyStagedTable(right, request.RightTableId, request.IgnoreErpLockForRightTable);
        // These flags are evaluated after the moves, so they describe the final contents of each
        // account.
        var leftHasLines = left.Lines.Any(IsTransferableLine);
        var rightHasLines = right?.Lines.Any(IsTransferableLine) ?? false;
        if (request.RightAccountId is null && !leftHasLines && moves.Count > 0)
            throw new InvalidOperationException("A divisão deve manter pelo menos um item na conta original.");
        if (request.RightAccountId is not null)
        {
            // A source that keeps items after giving some away needs CanTransferItems
            // specifically. CanMergeAccounts alone only allows a source to be emptied completely.
            if (leftHasLines && moves.Any(x => x.SourceAccountId == left.Id))
                RequireDocumentPermission(left, x => x.CanTransferItems,
                    "Não tem permissão para transferir parcialmente esta conta.");
            if (right is not null && rightHasLines && moves.Any(x => x.SourceAccountId == right.Id))
                RequireDocumentPermission(right, x => x.CanTransferItems,
                    "Não tem permissão para transferir parcialmente esta conta.");
        }
        // An account left with no eligible lines is closed into the other account. This happens
        // only when moves were made, so a change of table alone never closes an account.
        if (!leftHasLines && right is not null && moves.Count > 0)
            CloseMergedAccount(left, right);
        if (right is not null && !rightHasLines && moves.Count > 0)
            CloseMergedAccount(right, left);
        if (right is not null && !leftHasLines && !rightHasLines)
            throw new InvalidOperationException("A operação não pode deixar as duas contas sem itens.");
        // A newly created right account that ends with no eligible lines is removed from state and
        // not reported.
        if (right is not null && !rightHasLines && request.RightAccountId is null)
        {
            _state.Accounts.Remove(right);
            right = null;
        }
        var tablesChanged = left.TableId != originalLeftTable
            || right is not null && right.TableId != originalRightTable;
        // A request that neither moves items nor changes a table throws, and the catch below
        // restores the snapshots.
        if (details.Count == 0 && !tablesChanged)
            throw new InvalidOperationException("Não existem alterações para confirmar.");
        // One timestamp is shared by both accounts and the log. It becomes the `UpdatedAt` that
        // the next request must send back for ValidateAccountVersion to accept it.
        var updatedAt = DateTime.Now;
        left.UpdatedAt = updatedAt;
        if (right is not null) right.UpdatedAt = updatedAt;
        var log = new AccountOperationLog
        {
            CreatedAt = updatedAt,
            OperatorName = request.OperatorName,
            Operation = DescribeOperation(request, left, right, details),
            LeftAccountNumber = left.Number,
            LeftTableBefore = leftBefore,
            LeftTableAfter = RequireTable(left.TableId).Name,
            RightAccountNumber = right?.Number,
            RightTableBefore = rightBefore,
            RightTableAfter = right is null ? string.Empty : RequireTable(right.TableId).Name,
            Lines = details
        };
        _state.AccountOperationLogs.Add(log);
        // Save runs inside the try, so a failure while saving also rolls state back.
        Save();
        return new AccountTransferResult(left, right, log);
        }
        catch
        {
            // State is restored to the saved snapshot, not to whatever `_state` held before the
            // call. The number counter returns to the saved value. `throw;` keeps the original
            // exception.
            _state.Accounts = accountsBefore;
            _state.AccountOperationLogs = logsBefore;
            _state.NextAccountNumber = accountNumberBefore;
            throw;
        }
    }

    /// <summary>
    /// Makes a separate copy by serialising to JSON and back with System.Text.Json default options,
    /// so the copy shares no references with the value. A null result raises an error.
    /// </summary>
    private static T DeepClone<T>(T value)
        => System.Text.Json.JsonSerializer.Deserialize<T>(
               System.Text.Json.JsonSerializer.Serialize(value))
           ?? throw new InvalidOperationException("Não foi possível preparar a transacção de contas.");

    /// <summary>
    /// This is the eligibility rule used for the emptiness checks. SplitAccount and the move loop
    /// apply the same conditions inline.
    /// </summary>
    private static bool IsTransferableLine(OrderLine line)
        => !line.IsRemoved && !line.IsReversal && line.Quantity > 0;

    /// <summary>
    /// Optimistic concurrency check on the saved copy. The account must exist, be open, and have
    /// `UpdatedAt` exactly equal to the caller's value. `side` is inserted into the message to say
    /// which account failed.
    /// </summary>
    private static void ValidateAccountVersion(PosState persisted, Guid accountId, DateTime expected, string side)
    {
        var account = persisted.Accounts.FirstOrDefault(x => x.Id == accountId)
                      ?? throw new InvalidOperationException($"A conta da {side} já não existe. Reabra a gestão de contas.");
        if (account.IsClosed)
            throw new InvalidOperationException($"A conta da {side} já foi encerrada. A operação não foi gravada.");
        if (account.UpdatedAt != expected)
            throw new InvalidOperationException($"A conta da {side} foi alterada por outra operação. Recarregue as contas antes de confirmar.");
    }
}
