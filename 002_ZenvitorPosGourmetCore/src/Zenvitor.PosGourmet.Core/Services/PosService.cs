/*
 * Loads the point-of-sale state once from the repository and keeps it in memory. It serves queries
 * over rooms, tables, open accounts, payment methods and document types, and provides operations
 * that create, discard, recover and annotate accounts. Visibility rules use an
 * AccountVisibilityScope, so operators see only accounts from their zone or opened by lower-level
 * operators, unless they are level 2 or 3. The product menu selection is held as a product-id set
 * plus cached family lists, and the caches are dropped whenever the menu changes. Mutating
 * operations finish through Save, Touch or MutateAtomically.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

public sealed partial class PosService
{
    private readonly IPosRepository _repository;
    private readonly PosState _state;
    /// <summary>
    /// Cached family list, set to null by SelectProductMenu so it is not reused after the menu
    /// changes.
    /// </summary>
    private IReadOnlyList<(int Id, string Name)>? _familyIndex;
    /// <summary>
    /// Sub-family lists keyed by an int id, cleared together with the family index when a menu is
    /// selected.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<(int Id, string Name)>> _subFamilyIndex = new();
    private Dictionary<int, (string Name, string Code)>? _productSearchIndex;
    private Dictionary<int, PosStockAvailability>? _stockProjectionCache;
    /// <summary>
    /// Set back to this default name whenever SelectProductMenu receives null.
    /// </summary>
    public string ActiveMenuName { get; private set; } = "Menu geral";
    /// <summary>
    /// Null means no menu restriction, and IsInSelectedMenu then accepts every product id.
    /// </summary>
    private HashSet<int>? _menuProductIds;

    public void SelectProductMenu(ProductMenu? menu)
    {
        // The property pattern matches only a non-null menu with Enabled false, so passing null
        // clears the selection instead of throwing.
        if (menu is { Enabled: false })
        {
            throw new InvalidOperationException("Este menu está desactivado.");
        }

        // Copying into a HashSet collapses duplicate ids and makes later Contains checks
        // constant-time.
        _menuProductIds = menu is null ? null : new HashSet<int>(menu.ProductIds);
        ActiveMenuName = menu?.Name ?? "Menu geral";
        // The family caches may hold lists from the previous menu, so both are reset here.
        _familyIndex = null;
        _subFamilyIndex.Clear();
    }

    private bool IsInSelectedMenu(int productId)
    {
        return _menuProductIds is null
               || _menuProductIds.Contains(productId);
    }

    private void RequireSelectedMenuProduct(int productId)
    {
        if (!IsInSelectedMenu(productId))
        {
            throw new InvalidOperationException("O artigo não pertence ao menu activo neste posto.");
        }
    }

    public PosService(IPosRepository repository)
    {
        _repository = repository;
        _state = repository.Load();
        // Purges abandoned accounts at startup. An account qualifies only if it is open, every
        // line is removed (All is true for an account with no lines), it has no payments, ERP
        // document, received amount or fiscal hash, and its table still exists. Accounts on
        // deleted tables are kept so RecoverAccountTable can move them later.
        var removedEmptyAccounts = _state.Accounts.RemoveAll(account => !account.IsClosed
                                                                       && account.Lines.All(line => line.IsRemoved)
                                                                       && account.Payments.Count == 0
                                                                       && account.ErpDocumentId <= 0
                                                                       && account.AmountReceived == 0m
                                                                       && string.IsNullOrEmpty(account.FiscalHash)
                                                                       && HasAvailableTable(account.TableId));
        // Persists only when something was actually removed, so a clean load causes no write.
        if (removedEmptyAccounts > 0)
        {
            Save();
        }
    }

    /// <summary>
    /// Builds a new list sorted by name on every access, so callers cannot reorder the stored
    /// rooms.
    /// </summary>
    public IReadOnlyList<Room> Rooms => _state.Rooms.OrderBy(x => x.Name).ToList();
    public IReadOnlyList<Product> Products => _state.Products;
    public IReadOnlyList<KdsTicket> KdsTickets => _state.KdsTickets.OrderByDescending(x => x.CreatedAt).ToList();

    /// <summary>
    /// Keeps only methods that support receipts. Ordering descending on a bool puts change-giving
    /// methods first, then sorts alphabetically by display name.
    /// </summary>
    public IReadOnlyList<PaymentMethod> PaymentMethods => _state.PaymentMethods
                                                                 .Where(x => x.SupportsReceipts)
                                                                 .OrderByDescending(x => x.AllowsChange)
                                                                 .ThenBy(x => x.DisplayName)
                                                                 .ToList();

    public IReadOnlyList<SalesDocumentType> SalesDocumentTypes => _state.SalesDocumentTypes.ToList();

    /// <summary>
    /// The null-coalesce covers state loaded without an audit list.
    /// </summary>
    public IReadOnlyList<AccountShiftTransferAudit> AccountShiftTransferAudits =>
        (_state.AccountShiftTransferAudits ?? new List<AccountShiftTransferAudit>()).OrderByDescending(x => x.CreatedAt).ToList();

    public IReadOnlyList<TableStatus> GetTables(int roomId)
    {
        // Numeric table names sort by value and non-numeric names go last via int.MaxValue, then
        // by name. For example, "10", "2" and "Bar" come out as 2, 10, Bar; a plain string sort
        // would put "10" before "2".
        return _state.Tables.Where(x => x.RoomId == roomId).OrderBy(x => int.TryParse(x.Name, out var n) ? n : int.MaxValue).ThenBy(x => x.Name).Select(table =>
        {
            var openAccounts = GetOpenAccounts(table.Id);
            return new TableStatus(table, openAccounts.Count, openAccounts.Sum(x => x.Total),
                openAccounts.Count == 0 ? null : openAccounts.Max(x => x.UpdatedAt), false);
        }).ToList();
    }

    public IReadOnlyList<TableStatus> GetTables(int roomId, AccountVisibilityScope scope)
    {
        return _state.Tables.Where(x => x.RoomId == roomId).OrderBy(x => int.TryParse(x.Name, out var n) ? n : int.MaxValue).ThenBy(x => x.Name).Select(table =>
        {
            var allOpen = GetOpenAccounts(table.Id);
            var openAccounts = allOpen.Where(x => CanViewAccount(x, scope)).ToList();
            // When accounts exist but none is visible to the scope, the table reports no count or
            // total and is flagged HasRestrictedAccounts, so it still reads as occupied.
            if (openAccounts.Count == 0 && allOpen.Count > 0)
            {
                return new TableStatus(table, 0, 0, null, false) { HasRestrictedAccounts = true };
            }
            return new TableStatus(table, openAccounts.Count, openAccounts.Sum(x => x.Total),
                openAccounts.Count == 0 ? null : openAccounts.Max(x => x.UpdatedAt), false);
        }).ToList();
    }

    public IReadOnlyList<Account> GetOpenAccounts(int tableId)
    {
        return _state.Accounts.Where(x => x.TableId == tableId && !x.IsClosed).OrderBy(x => x.Number).ToList();
    }

    public IReadOnlyList<Account> GetOpenAccounts(int tableId, AccountVisibilityScope scope)
    {
        return _state.Accounts.Where(x => x.TableId == tableId
                                          && !x.IsClosed
                                          && CanViewAccount(x, scope))
                     .OrderBy(x => x.Number)
                     .ToList();
    }

    public IReadOnlyList<Account> GetAllOpenAccounts()
    {
        return _state.Accounts.Where(x => !x.IsClosed).OrderBy(x => x.TableId).ThenBy(x => x.Number).ToList();
    }

    public IReadOnlyList<Account> GetAllOpenAccounts(AccountVisibilityScope scope, bool includeUnavailableTables = false)
    {
        return _state.Accounts
                     .Where(x => !x.IsClosed
                                 && CanViewAccount(x, scope))
                     .Where(x => HasAvailableTable(x.TableId)
                                 || (includeUnavailableTables
                                     && scope.OperatorLevel == 3))
                     .OrderBy(x => x.CashRegisterTypeName)
                     .ThenBy(x => x.TableId)
                     .ThenBy(x => x.Number)
                     .ToList();
    }

    public bool CanViewAccount(Account account, AccountVisibilityScope scope)
    {
        // An unrestricted scope or operator level 2 or 3 sees every account.
        if (scope.IsUnrestricted || scope.OperatorLevel is 2 or 3)
        {
            return true;
        }

        // Because && binds tighter than ||, an account is visible if it matches the scope's
        // positive zone id, or if a known (non-negative) opener level is below the scope's level.
        // For example, scope level 1 sees accounts opened at level 0, while accounts with level -1
        // never match this branch.
        return account.CashRegisterTypeId > 0
               && account.CashRegisterTypeId == scope.CashRegisterTypeId
               || account.OpenedByOperatorLevel >= 0
               && account.OpenedByOperatorLevel < scope.OperatorLevel;
    }

    public Account GetVisibleAccount(Guid id, AccountVisibilityScope scope)
    {
        var account = GetAccount(id);
        if (!CanViewAccount(account, scope))
        {
            throw new InvalidOperationException("Esta conta pertence a uma zona que não está autorizada para o operador.");
        }
        return account;
    }

    public Account CreateAccount(int tableId, bool ignoreErpTableLock = false)
    {
        ValidateTableForNewAccount(tableId, ignoreErpTableLock);

        // The current counter value becomes the account number, and the post-increment reserves
        // the next one.
        var account = new Account { Number = _state.NextAccountNumber++, TableId = tableId };
        _state.Accounts.Add(account);
        Save();
        return account;
    }

    public Account CreateAccountWithProduct(int tableId, int productId, IReadOnlyCollection<int>? selectedModifierIds = null, bool separateLine = false, bool ignoreErpTableLock = false, bool allowOutOfStock = false, int documentTypeId = 0, decimal quantity = 1m)
    {
        if (quantity <= 0) throw new InvalidOperationException("A quantidade deve ser superior a zero.");
        ValidateTableForNewAccount(tableId, ignoreErpTableLock);

        // The number is read without incrementing it. If the document type check or
        // AddProductToAccount throws, the counter is untouched and the account is never added.
        var account = new Account { Number = _state.NextAccountNumber, TableId = tableId, SalesDocumentTypeId = documentTypeId };
        // A documentTypeId of 0 skips the check; any other value must exist in the loaded document
        // types.
        if (documentTypeId != 0 && _state.SalesDocumentTypes.All(d => d.Id != documentTypeId)) { throw new InvalidOperationException("O tipo de documento não está autorizado para este perfil."); }
        AddProductToAccount(account, productId, quantity, selectedModifierIds, separateLine, allowOutOfStock);
        _state.NextAccountNumber++;
        _state.Accounts.Add(account);
        Touch(account, true);
        return account;
    }

    public Account GetAccount(Guid id)
    {
        return _state.Accounts.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Conta não encontrada.");
    }

    public void RemoveEmptyAccount(Guid id)
    {
        var account = RequireOpenAccount(id);
        // An account whose lines are all removed, or that has no lines, counts as empty.
        if (account.Lines.Any(line => !line.IsRemoved))
        {
            throw new InvalidOperationException("A conta ainda possui linhas activas e não pode ser removida como vazia.");
        }

        _state.Accounts.Remove(account);
        Save();
    }

    public void DiscardOpenDraft(Guid id)
    {
        var account = RequireOpenAccount(id);
        // Once an ERP document, a sales document number or a payment exists, the sale is past the
        // draft stage.
        if (account.ErpDocumentId > 0 || !string.IsNullOrWhiteSpace(account.SalesDocumentNumber) || account.Payments.Count > 0)
        {
            throw new InvalidOperationException("A venda já possui movimentos de fecho e não pode ser limpa como rascunho.");
        }
        if (account.Lines.Any(line => line.IsSent && !line.IsRemoved))
        {
            throw new InvalidOperationException("A venda possui artigos já enviados e não pode ser limpa integralmente.");
        }

        _state.Accounts.Remove(account);
        // Operation locks for the account are removed with it so none remain for a missing
        // account.
        _state.AccountOperationLocks.RemoveAll(value => value.AccountId == id);
        Save();
    }

    public DiningTable GetTable(int id) => RequireTable(id);

    public bool HasAvailableTable(int id)
    {
        return _state.Tables.Any(x => x.Id == id);
    }

    public void RefreshOperationalState()
    {
        // Runs MutateAtomically with a mutation that changes nothing and returns false.
        MutateAtomically(static _ => false);
    }

    public Account RecoverAccountTable(
        Guid accountId,
        DateTime expectedUpdatedAt,
        int destinationTableId,
        int operatorLevel,
        int operatorId,
        string operatorName)
    {
        // The level check runs before any state access, so lower levels fail without touching the
        // state.
        if (operatorLevel != 3)
        {
            throw new InvalidOperationException("A recuperação de mesas indisponíveis exige nível 3.");
        }
        MutateAtomically(state =>
        {
            // The state handed to the mutation is passed to ReplaceState before the account and
            // tables are looked up.
            ReplaceState(state);
            var account = RequireOpenAccount(accountId);
            // Acts as an optimistic concurrency check: the caller's timestamp must equal the
            // stored UpdatedAt exactly, or the recovery is refused.
            if (account.UpdatedAt != expectedUpdatedAt)
            {
                throw new InvalidOperationException("A conta foi alterada por outro posto. Actualize a conta antes de recuperar a mesa.");
            }
            if (_state.Tables.All(table => table.Id != destinationTableId))
            {
                throw new InvalidOperationException("A mesa de destino seleccionada não está disponível no posto actual.");
            }
            // The old table id and name are captured before TableId is overwritten below;
            // reversing the order would record the destination as the origin.
            account.RecoveryTableId = account.TableId;
            account.RecoveryTableName = account.TableName;
            account.RecoveryReason = "Mesa eliminada por nível 3; recuperada manualmente.";
            account.RecoveredBy = operatorId;
            account.RecoveredByName = operatorName.Trim();
            account.RecoveryAt = DateTime.Now;
            account.TableId = destinationTableId;
            Touch(account, false);
            return true;
        });
        // The account is fetched again after the mutation, so the caller gets the instance in the
        // current state.
        return GetAccount(accountId);
    }

    public void SetAccountShift(Guid accountId, int shiftId)
    {
        var account = RequireOpenAccount(accountId);
        if (shiftId <= 0)
        {
            throw new InvalidOperationException("O turno seleccionado não é válido.");
        }

        // Re-selecting the same shift returns early, so no Touch is triggered.
        if (account.ShiftId == shiftId)
        {
            return;
        }

        account.ShiftId = shiftId;
        Touch(account, true);
    }

    public void SetAccountAccessMetadata(
        Guid accountId,
        int shiftId,
        int cashRegisterTypeId,
        string cashRegisterTypeName,
        int operatorId,
        string operatorName,
        int operatorLevel)
    {
        var account = RequireOpenAccount(accountId);
        if (shiftId <= 0 || cashRegisterTypeId <= 0)
        {
            throw new InvalidOperationException("O turno ou a zona seleccionada não é válida.");
        }
        var changed = false;
        // Each field below is filled only while it is unset (id ≤ 0 or blank name), so existing
        // metadata is never overwritten. The changed flag ensures a single Touch at the end.
        if (account.ShiftId <= 0)
        {
            account.ShiftId = shiftId;
            changed = true;
        }
        if (account.CashRegisterTypeId <= 0)
        {
            account.CashRegisterTypeId = cashRegisterTypeId;
            // A blank zone name falls back to the id; for example, id 4 gives "Zona 4".
            account.CashRegisterTypeName = string.IsNullOrWhiteSpace(cashRegisterTypeName)
                ? $"Zona {cashRegisterTypeId}"
                : cashRegisterTypeName.Trim();
            changed = true;
        }
        // The opener is recorded only when both id and name are unset, and a blank operatorName
        // then throws.
        if (account.OpenedByOperatorId <= 0 && string.IsNullOrWhiteSpace(account.OpenedByOperatorName))
        {
            if (string.IsNullOrWhiteSpace(operatorName))
            {
                throw new InvalidOperationException("O operador que abriu a conta não foi identificado.");
            }
            account.OpenedByOperatorId = operatorId;
            account.OpenedByOperatorName = operatorName.Trim();
            // Negative levels are clamped, so -1 is stored as 0 and the account becomes visible to
            // level-1 scopes under CanViewAccount.
            account.OpenedByOperatorLevel = Math.Max(operatorLevel, 0);
            changed = true;
        }
        else if (account.OpenedByOperatorLevel < 0)
        {
            // An opener recorded with an unknown (negative) level gets the level supplied here.
            account.OpenedByOperatorLevel = Math.Max(operatorLevel, 0);
            changed = true;
        }
        // The origin snapshot is taken only once, after the shift and zone above may just have
        // been filled, so the first metadata call fixes the origin shift and zone.
        if (account.OriginShiftId <= 0 && account.ShiftId > 0)
        {
            account.OriginShiftId = account.ShiftId;
            account.OriginCashRegisterTypeId = account.CashRegisterTypeId;
            account.OriginCashRegisterTypeName = account.CashRegisterTypeName;
            changed = true;
        }
        if (changed)
        {
            Touch(account, true);
        }
    }
}
