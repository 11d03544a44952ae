/*
 * Stores named product menus that can be switched on or off, with revision and audit data, and
 * decides which products are offered online. The catalog resolves its online menu id to an enabled
 * menu and filters the product list by that menu's product ids.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class ProductMenu
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public ProductMenuKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public HashSet<int> ProductIds { get; set; } = [];
}

public sealed class ProductMenuCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public string CompanyId { get; set; } = string.Empty;
    public long Revision { get; set; }
    public Guid? OnlineMenuId { get; set; }
    public long OnlineRevision { get; set; }
    public long PublishedOnlineRevision { get; set; }
    public DateTime? PublishedAtUtc { get; set; }
    public List<ProductMenu> Menus { get; set; } = [];
    public List<ProductMenuAudit> Audit { get; set; } = [];

    /// <summary>
    /// A null id means no menu and returns null. A non-null id that matches no menu, or matches
    /// only a disabled one, throws instead of falling back.
    /// </summary>
    public ProductMenu? Resolve(Guid? id)
        => id is null ? null : Menus.FirstOrDefault(x => x.Id == id && x.Enabled)
           ?? throw new InvalidOperationException("O menu seleccionado já não está disponível. Escolha outro menu ou o Menu geral.");

    public IReadOnlyList<Product> OnlineProducts(IEnumerable<Product> products)
    {
        var menu = Resolve(OnlineMenuId);
        var result = products.Where(p => menu is null || menu.ProductIds.Contains(p.Id)).ToList();
        // With no online menu, every product passes without checks. With a menu, at least one
        // result must be available and either not stock-controlled or holding stock above zero;
        // otherwise the call throws.
        if (menu is not null && !result.Any(p => p.IsAvailable && (!p.ControlsStock || p.Stock > 0m)))
            throw new InvalidOperationException("O menu online não tem artigos disponíveis. O último catálogo publicado foi conservado.");
        return result;
    }
}

public sealed record ProductMenuAudit(DateTime AtUtc, string Operator, string Action, Guid? MenuId);
