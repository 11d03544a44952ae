/*
 * Covers several services: resolving a product's modifiers, choosing the document type for an
 * account, copying order lines, picking account prices, and keeping the in-memory state and its
 * stock projection in step with the repository. Changes go through MutateAtomically, which hands
 * the reloaded state to ReplaceState. ReplaceState copies each collection into the existing _state
 * and clears the stock projection cache. Save rebuilds that projection before persisting, and
 * GetAvailableStock fills the cache lazily between saves. Stock checks run only while an account
 * has no ERP document id, because RegisterCommittedFiscalIssue sets one when the fiscal document
 * is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
namespace Zenvitor.PosGourmet.Core.Services;
public sealed partial class PosService
{
    /// <summary>
    /// Returns every mandatory modifier plus the optional ones whose ids were selected. Ids that
    /// match no modifier are ignored. For example, with mandatory A, optional B selected and
    /// optional C not selected, the result is A and B. Unless ignoreStock is set, a blocked
    /// mandatory modifier or a blocked selected optional one throws rather than being silently
    /// dropped.
    /// </summary>
    private static List<SelectedModifier> ResolveModifiers(Product product, IReadOnlyCollection<int>? selectedModifierIds, bool ignoreStock = false)
    {
        // A null selection becomes an empty set, so only mandatory modifiers can pass the filter
        // below.
        var selected = selectedModifierIds?.ToHashSet() ?? new HashSet<int>();
        var mandatoryBlocked = product.Modifiers.FirstOrDefault(x => !ignoreStock && !x.IsOptional && x.IsBlockedByStock);
        if (mandatoryBlocked != null)
        {
            throw new InvalidOperationException($"Não é possível vender este artigo: o modificador obrigatório '{mandatoryBlocked.Description}' não tem stock suficiente.");
        }
        var optionalBlocked = !ignoreStock && product.Modifiers.Any(m => m.IsOptional && selected.Contains(m.Id) && m.IsBlockedByStock);
        if (optionalBlocked)
        {
            throw new InvalidOperationException("Um dos modificadores seleccionados não tem stock suficiente.");
        }
        // With ignoreStock, blocked modifiers are kept. A modifier with ShowValue false is copied
        // with a gross price of 0, so it adds nothing to the line price.
        return product.Modifiers
            .Where(x => (ignoreStock || !x.IsBlockedByStock) && (!x.IsOptional || selected.Contains(x.Id)))
            .Select(x => new SelectedModifier
            {
                ModifierId = x.Id,
                ProductId = x.ProductId,
                Code = x.Code,
                Description = x.Description,
                Unit = x.Unit,
                QuantityPerUnit = x.QuantityPerUnit,
                StockUnitFactor = x.StockUnitFactor,
                UnitGrossPrice = x.ShowValue ? x.GrossPrice : 0,
                VatRate = x.VatRate,
                IsOptional = x.IsOptional,
                ShowOnDocument = x.ShowOnDocument,
                MovesStock = x.MovesStock
            }).ToList();
    }
    /// <summary>
    /// Resolves the account's document type and throws the caller's message when the predicate
    /// rejects it.
    /// </summary>
    private SalesDocumentType RequireDocumentPermission(Account account, Func<SalesDocumentType, bool> allowed, string message)
    {
        var documentType = ResolveDocumentType(account);
        if (!allowed(documentType)) throw new InvalidOperationException(message);
        return documentType;
    }
    /// <summary>
    /// Falls back to the first known document type when the account's id matches none, including id
    /// 0. It throws only when no document types exist at all.
    /// </summary>
    private SalesDocumentType ResolveDocumentType(Account account)
    {
        return _state.SalesDocumentTypes.FirstOrDefault(x => x.Id == account.SalesDocumentTypeId)
            ?? _state.SalesDocumentTypes.FirstOrDefault()
            ?? throw new InvalidOperationException("Não existe tipo de documento disponível para validar a operação.");
    }
    /// <summary>
    /// Only id 0 uses the fallback in ResolveDocumentType. A nonzero id missing from the state
    /// throws instead of validating stock against some other document.
    /// </summary>
    private SalesDocumentType ResolveStockDocumentType(Account account)
    {
        return account.SalesDocumentTypeId == 0
            ? ResolveDocumentType(account)
            : _state.SalesDocumentTypes.FirstOrDefault(d => d.Id == account.SalesDocumentTypeId) ?? throw new InvalidOperationException("O documento desta conta não está autorizado para o operador. Seleccione um documento autorizado antes de lançar ou enviar artigos.");
    }
    /// <summary>
    /// Builds a copy of the line with a new quantity but does not copy its Id. The slot lists and
    /// the modifiers are new objects, so editing the copy leaves the source line's lists untouched.
    /// </summary>
    private static OrderLine CloneLine(OrderLine source, decimal quantity)
    {
        return new OrderLine
        {
            ProductId = source.ProductId,
            Code = source.Code,
            Description = source.Description,
            Unit = source.Unit,
            UnitFactor = source.UnitFactor,
            PriceLevel = source.PriceLevel,
            Quantity = quantity,
            UnitGrossPrice = source.UnitGrossPrice,
            PriceListId = source.PriceListId,
            PriceListName = source.PriceListName,
            VatRate = source.VatRate,
            DiscountPercent = source.DiscountPercent,
            IsSent = source.IsSent,
            SuppressStockMovement = source.SuppressStockMovement,
            Notes = source.Notes,
            ImagePath = source.ImagePath,
            ProductionDestination = source.ProductionDestination,
            HasExplicitProductionRouting = source.HasExplicitProductionRouting,
            CommandPrinterSlots = source.CommandPrinterSlots.ToList(),
            KdsMonitorSlots = source.KdsMonitorSlots.ToList(),
            Modifiers = source.Modifiers.Select(x => new SelectedModifier
            {
                ModifierId = x.ModifierId,
                ProductId = x.ProductId,
                Code = x.Code,
                Description = x.Description,
                Unit = x.Unit,
                QuantityPerUnit = x.QuantityPerUnit,
                StockUnitFactor = x.StockUnitFactor,
                UnitGrossPrice = x.UnitGrossPrice,
                VatRate = x.VatRate,
                IsOptional = x.IsOptional,
                ShowOnDocument = x.ShowOnDocument,
                MovesStock = x.MovesStock
            }).ToList()
        };
    }
    /// <summary>
    /// A null override dictionary makes the comparison false, so the product's own gross price is
    /// used. An override of 0 is still honoured.
    /// </summary>
    private static decimal ResolveAccountProductPrice(Account account, Product product)
    {
        return account.ProductPriceOverrides?.TryGetValue(product.Id, out var price) == true
            ? price
            : product.GrossPrice;
    }
    /// <summary>
    /// Executa a mutação de forma atómica quando o repositório o suporta;
    /// caso contrário carrega, altera e grava o estado sob bloqueio do repositório.
    /// </summary>
    private PosState MutateAtomically(Func<PosState, bool> mutation)
    {
        PosState state;
        // An atomic repository does the load, mutate and save itself.
        if (_repository is IAtomicPosRepository atomicRepository)
        {
            state = atomicRepository.UpdateAtomically(mutation);
        }
        else
        {
            // Locking on the repository object serialises concurrent load-mutate-save cycles in
            // this process. The state is saved only when the mutation reports a change, but it is
            // adopted either way.
            lock (_repository)
            {
                state = _repository.Load();
                if (mutation(state)) _repository.Save(state);
            }
        }
        ReplaceState(state);
        return state;
    }
    /// <summary>
    /// Assigns into the existing _state object instead of replacing the reference, and turns null
    /// collections into empty lists. The projection cache is dropped because it was derived from
    /// the old collections.
    /// </summary>
    private void ReplaceState(PosState state)
    {
        _stockProjectionCache = null;
        _state.StockAvailability = state.StockAvailability ?? new();
        _state.Rooms = state.Rooms ?? new();
        _state.Tables = state.Tables ?? new();
        _state.Products = state.Products ?? new();
        _state.PaymentMethods = state.PaymentMethods ?? new();
        _state.SalesDocumentTypes = state.SalesDocumentTypes ?? new();
        _state.Accounts = state.Accounts ?? new();
        _state.AccountOperationLogs = state.AccountOperationLogs ?? new();
        _state.AccountShiftTransferAudits = state.AccountShiftTransferAudits ?? new();
        _state.AccountOperationLocks = state.AccountOperationLocks ?? new();
        _state.AccountOperationLockAudits = state.AccountOperationLockAudits ?? new();
        _state.KdsTickets = state.KdsTickets ?? new();
        _state.NextAccountNumber = state.NextAccountNumber;
        _state.NextKdsTicketNumber = state.NextKdsTicketNumber;
    }
    /// <summary>
    /// Passing save false lets a caller stamp several changes and persist them once.
    /// </summary>
    private void Touch(Account account, bool save = true)
    {
        account.UpdatedAt = DateTime.Now;
        if (save) Save();
    }
    /// <summary>
    /// The first call after the cache is cleared projects all products. A product missing from the
    /// projection falls back to stock minus reservations; for example, stock 10 with 3 reserved
    /// gives 7. An unknown product throws.
    /// </summary>
    public decimal GetAvailableStock(int productId)
    {
        _stockProjectionCache ??= PosStockPolicy.Project(_state).ToDictionary(p => p.ProductId);
        if (_stockProjectionCache.TryGetValue(productId, out var projection)) return projection.AvailableQuantity;
        var p = PosStockPolicy.FindStockProduct(_state.Products, productId) ?? throw new InvalidOperationException("Artigo não encontrado para consultar o stock.");
        return p.Stock - PosStockPolicy.Reserved(_state, p, null, false);
    }
    /// <summary>
    /// A documentTypeId of 0 uses the account's own document type, while a nonzero id must exist in
    /// the state. Accounts already linked to an ERP document are not rechecked.
    /// </summary>
    public void ValidateAccountStock(Guid accountId, int documentTypeId = 0)
    {
        var account = RequireOpenAccount(accountId);
        var documentType = documentTypeId == 0
            ? ResolveStockDocumentType(account)
            : _state.SalesDocumentTypes.FirstOrDefault(d => d.Id == documentTypeId) ?? throw new InvalidOperationException("Documento não autorizado para validar o stock.");
        if (account.ErpDocumentId <= 0) PosStockPolicy.Validate(_state, account, documentType, null);
    }
    /// <summary>
    /// Calling again with the same document id only refreshes the number and hash.
    /// StockCommittedAtUtc keeps its first value. Nothing is saved here.
    /// </summary>
    public void RegisterCommittedFiscalIssue(Guid accountId, int documentId, string documentNumber, string fiscalHash)
    {
        if (documentId <= 0 || string.IsNullOrWhiteSpace(documentNumber))
            throw new InvalidOperationException("A confirmação do documento fiscal é inválida.");
        var account = RequireOpenAccount(accountId);
        if (account.ErpDocumentId > 0 && account.ErpDocumentId != documentId)
            throw new InvalidOperationException("A conta já está vinculada a outro documento fiscal.");
        account.ErpDocumentId = documentId;
        account.SalesDocumentNumber = documentNumber;
        account.FiscalHash = fiscalHash;
        account.StockCommittedAtUtc ??= DateTime.UtcNow;
    }
    /// <summary>
    /// Products are matched by their own Id and modifiers by their ProductId. Entries absent from
    /// the dictionary keep their previous stock and observation time.
    /// </summary>
    public void RefreshCurrentStock(IReadOnlyDictionary<int, decimal> stocks, DateTime observedAtUtc)
    {
        _stockProjectionCache = null;
        foreach (var product in _state.Products)
        {
            if (stocks.TryGetValue(product.Id, out var value))
            {
                product.Stock = value;
                product.StockObservedAtUtc = observedAtUtc;
            }
            foreach (var modifier in product.Modifiers)
                if (stocks.TryGetValue(modifier.ProductId, out value))
                {
                    modifier.Stock = value;
                    modifier.StockObservedAtUtc = observedAtUtc;
                }
        }
    }
    /// <summary>
    /// Validates the account as if the proposed line had replaced the original, so the original's
    /// quantity is not counted twice.
    /// </summary>
    private void ValidateProposedLine(Account account, OrderLine original, OrderLine proposed)
    {
        PosStockPolicy.Validate(_state, account, ResolveStockDocumentType(account), account.Lines.Where(l => l.Id != original.Id).Concat(new[] { proposed }));
    }
    private void Save()
    {
        // The full projection is cached, but only products with something reserved or sent are
        // stored in the state.
        var availability = PosStockPolicy.Project(_state);
        _state.StockAvailability = availability.Where(p => p.ReservedQuantity != 0 || p.SentQuantity != 0).ToList();
        _stockProjectionCache = availability.ToDictionary(p => p.ProductId);
        // If saving fails, the persisted state is reloaded to drop the unsaved changes. Any error
        // from that reload is swallowed so that the original exception is rethrown.
        try { _repository.Save(_state); }
        catch { try { ReplaceState(_repository.Load()); } catch { } throw; }
    }
}
