/*
 * Turns order lines into per-product stock demand and checks it against stock minus what other
 * accounts already hold. Demand yields quantities for stock-controlled products and for components
 * moved by modifiers. Reserved adds up that demand over the other accounts in the same warehouse,
 * and Validate throws when proposed lines exceed what is left. Project builds one availability row
 * per tracked product. Components that exist only as modifiers get a Product built by Component. A
 * closed account counts only while its commit time is later than the product's stock observation
 * time.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

public static class PosStockPolicy
{
    /// <summary>
    /// ToDictionary throws if two products share an id.
    /// </summary>
    public static Dictionary<int, decimal> Demand(IEnumerable<OrderLine> lines, IReadOnlyList<Product> products)
        => Demand(lines, products.ToDictionary(p => p.Id));

    // Cálculo único para pré-verificação e geração de inventário; simula diretamente as linhas
    // propostas para impedir que uma quantidade já aceite anule a nova validação.
    private static Dictionary<int, decimal> Demand(IEnumerable<OrderLine> lines, IReadOnlyDictionary<int, Product> parents)
    {
        var demand = new Dictionary<int, decimal>();
        // Quantities accumulate per id, so a product reached through several lines, or as both a
        // line and a modifier component, adds up.
        void Add(int id, decimal quantity) => demand[id] = demand.GetValueOrDefault(id) + quantity;
        foreach (var line in lines.Where(l => !l.IsRemoved && !l.SuppressStockMovement))
        {
            var product = parents.GetValueOrDefault(line.ProductId);
            // UnitFactor 0 or below counts as 1; a line of 3 with factor 6 adds 18. A product
            // missing from the lookup adds nothing for itself, but its modifiers are still
            // checked.
            if (product is { ControlsStock: true })
                Add(line.ProductId, line.Quantity * (line.UnitFactor > 0 ? line.UnitFactor : 1));
            foreach (var modifier in line.Modifiers.Where(m => m.MovesStock))
            {
                var rule = product?.Modifiers.FirstOrDefault(m => m.Id == modifier.ModifierId);
                var component = parents.GetValueOrDefault(modifier.ProductId);
                // A component counts when it is unknown to the catalog or controls stock, and when
                // the parent has no matching rule or that rule moves stock; quantity 2 × 0.5 per
                // unit × factor 0→1 adds 1.
                if ((component is null || component.ControlsStock) && (rule is null || rule.MovesStock))
                    Add(modifier.ProductId, line.Quantity * modifier.QuantityPerUnit * (modifier.StockUnitFactor > 0 ? modifier.StockUnitFactor : 1));
            }
        }
        // Drops totals of zero or below, such as those netted out by negative quantities.
        return demand.Where(p => p.Value > 0).ToDictionary(p => p.Key, p => p.Value);
    }

    public static Product? FindStockProduct(IReadOnlyList<Product> products, int id)
    {
        // A catalog entry wins; otherwise the first parent in list order with a stock-moving
        // modifier for the id supplies a built component.
        if (products.FirstOrDefault(p => p.Id == id) is { } direct) return direct;
        foreach (var parent in products) if (parent.Modifiers.FirstOrDefault(m => m.ProductId == id && m.MovesStock) is { } modifier) return Component(parent, modifier);
        return null;
    }


    /// <summary>
    /// A closed, committed account always counts. Otherwise type 0 uses the first document type. A
    /// type that is not found compares null with 0, which is true, so the account counts.
    /// </summary>
    public static bool MovesStock(Account account, IReadOnlyList<SalesDocumentType> documents)
        => (account.IsClosed && account.StockCommittedAtUtc.HasValue)
            || (account.SalesDocumentTypeId == 0 ? documents.FirstOrDefault()?.StockMovementId : documents.FirstOrDefault(d => d.Id == account.SalesDocumentTypeId)?.StockMovementId) != 0;

    public static decimal Reserved(PosState state, Product product, Guid? excludingAccount = null, bool sentOnly = false)
        => Reserved(state, product, state.Products.ToDictionary(p => p.Id), excludingAccount, sentOnly);

    /// <summary>
    /// A null excludingAccount excludes no account. Warehouse 0 on either side matches any
    /// warehouse. Closed accounts committed at or before StockObservedAtUtc are skipped. sentOnly
    /// limits each account to sent lines.
    /// </summary>
    private static decimal Reserved(PosState state, Product product, IReadOnlyDictionary<int, Product> parents, Guid? excludingAccount, bool sentOnly = false)
        => state.Accounts.Where(a => a.Id != excludingAccount && (a.StockWarehouseId == 0 || product.StockWarehouseId == 0 || a.StockWarehouseId == product.StockWarehouseId)
                && (!a.IsClosed || (a.StockCommittedAtUtc is { } q && q > product.StockObservedAtUtc)) && MovesStock(a, state.SalesDocumentTypes))
            .Sum(a => Demand(sentOnly ? a.Lines.Where(l => l.IsSent) : a.Lines, parents).GetValueOrDefault(product.Id));

    public static void Validate(PosState state, Account account, SalesDocumentType document, IEnumerable<OrderLine>? proposed = null)
    {
        // Documents that move no stock, or may ignore it, are never checked.
        if (document.StockMovementId == 0 || document.CanIgnoreStock) return;
        var parents = state.Products.ToDictionary(p => p.Id);
        // proposed replaces the account's current lines, so the check runs on the lines about to
        // be saved.
        foreach (var requested in Demand(proposed ?? account.Lines, parents))
        {
            var product = FindStockProduct(state.Products, requested.Key)
                ?? throw new InvalidOperationException("Não foi possível consultar o stock de um artigo da conta. Actualize o catálogo.");
            if (account.StockWarehouseId > 0 && product.StockWarehouseId > 0 && account.StockWarehouseId != product.StockWarehouseId)
                throw new InvalidOperationException("O armazém da conta não corresponde ao stock consultado. Actualize a conta antes de continuar.");
            // Excludes this account so its earlier lines are not counted twice; with stock 10,
            // others holding 7 and 4 requested, available is 3 and the request fails.
            var available = product.Stock - Reserved(state, product, parents, account.Id);
            if (requested.Value > available)
                throw new InvalidOperationException($"Stock insuficiente para «{product.Name}»: disponível {Math.Max(0, available):0.###}; solicitado {requested.Value:0.###}. A operação não foi gravada.");
        }
    }

    public static List<PosStockAvailability> Project(PosState state)
    {
        var catalog = state.Products.ToDictionary(p => p.Id);
        // Only stock-controlled catalog products are tracked, plus stock-moving components with no
        // catalog entry; TryAdd keeps the first parent's version.
        var products = state.Products.Where(p => p.ControlsStock).ToDictionary(p => p.Id);
        foreach (var parent in state.Products)
            foreach (var modifier in parent.Modifiers.Where(m => m.MovesStock && m.ProductId > 0))
                if (!catalog.ContainsKey(modifier.ProductId)) products.TryAdd(modifier.ProductId, Component(parent, modifier));
        var reserved = new Dictionary<int, decimal>();
        var sent = new Dictionary<int, decimal>();
        // Unlike Reserved, closed accounts that were never committed are left out here.
        foreach (var account in state.Accounts.Where(a => MovesStock(a, state.SalesDocumentTypes) && (!a.IsClosed || a.StockCommittedAtUtc.HasValue)))
        {
            var all = Demand(account.Lines, catalog);
            var onSite = Demand(account.Lines.Where(l => l.IsSent), catalog);
            foreach (var demand in all)
            {
                if (!products.TryGetValue(demand.Key, out var product)
                    || account.StockWarehouseId > 0 && product.StockWarehouseId > 0 && account.StockWarehouseId != product.StockWarehouseId)
                    continue;
                // The same commit-versus-observation rule as Reserved, applied per product.
                if (account.IsClosed && account.StockCommittedAtUtc is { } q && q <= product.StockObservedAtUtc) continue;
                reserved[demand.Key] = reserved.GetValueOrDefault(demand.Key) + demand.Value;
                sent[demand.Key] = sent.GetValueOrDefault(demand.Key) + onSite.GetValueOrDefault(demand.Key);
            }
        }
        // Available subtracts all reserved demand, not just sent lines, and may go negative.
        return products.Values.Select(p => new PosStockAvailability(p.Id, p.StockWarehouseId, p.Stock, reserved.GetValueOrDefault(p.Id), sent.GetValueOrDefault(p.Id), p.Stock - reserved.GetValueOrDefault(p.Id))).ToList();
    }

    /// <summary>
    /// The component takes the parent's warehouse and is always stock-controlled. It uses the
    /// modifier's observation time unless that is default, then the parent's.
    /// </summary>
    private static Product Component(Product parent, ProductModifier modifier) => new()
    {
        Id = modifier.ProductId, Name = modifier.Description, Code = modifier.Code, Stock = modifier.Stock,
        ControlsStock = true, StockWarehouseId = parent.StockWarehouseId,
        StockObservedAtUtc = modifier.StockObservedAtUtc != default ? modifier.StockObservedAtUtc : parent.StockObservedAtUtc
    };
}
