/*
 * Tests the product reader and the price-list manager on the sample company, which has a
 * restaurant warehouse and a take-away warehouse. Every test gets a fresh database. Admin and
 * Manager are plain session values shared by all tests. Manager's profile may edit restaurant
 * prices but may not create take-away prices, and profile 3 sees only the restaurant list.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>The back office's product sheet and price lists, on the sample company (restaurant and take-away warehouses).</summary>
public sealed class ErpProductTests : IDisposable
{
    private static readonly ErpUserSession Admin = ErpDatabase.User(1, 3, 1, "Administração");
    private static readonly ErpUserSession Manager = ErpDatabase.User(2, 2, 2, "Gerência");
    private readonly ErpDatabase _erp = new(sampleCompany: true);

    public void Dispose() => _erp.Dispose();

    [Fact]
    public void The_product_sheet_reads_families_taxes_choices_and_a_product_with_its_price_stock_routing_and_modifiers()
    {
        var products = new AccessErpProductManager(_erp.Configuration);

        // Families come back in the order 1, 4, 5, 2, 3, not in id order.
        var families = products.ReadFamilies();
        Assert.Equal(new[] { 1, 4, 5, 2, 3 }, families.Select(x => x.Id));
        Assert.Equal(6, families.Single(x => x.Id == 2).ProductCount);
        Assert.Equal(new[] { 6, 4, 5 }, products.ReadSubFamilies(2).Select(x => x.Id));
        Assert.Equal(new[] { 4, 3, 2, 1 }, products.ReadProductTypes().Select(x => x.Id));
        // With empty text and the two filters the only match is PRA001. The text BATATA with no
        // filters matches ACO002.
        Assert.Equal(new[] { "PRA001" }, products.SearchProductChoices("", 7, 2, 4).Select(x => x.Code));
        Assert.Equal(new[] { "ACO002" }, products.SearchProductChoices("BATATA", 7, null, null).Select(x => x.Code));

        var steak = products.ReadProduct(7);
        // The price is gross of VAT: 9690 at 14% is 8500 net (8500 × 1.14 = 9690).
        Assert.Equal(("PRA003", 9690m, 14m, 0m), (steak.Code, steak.GrossPrice, steak.VatRate, steak.Stock));
        Assert.Equal(new ErpProductRouting(true, false, false, false, true, false, false, false), steak.Routing);
        // The two side dishes are optional with quantity 1. The raw material MP001 is mandatory at
        // a quarter unit.
        Assert.Equal(new[] { ("ACO001", 1m, true), ("ACO002", 1m, true), ("MP001", 0.25m, false) },
            steak.Modifiers.Select(x => (x.ProductCode, x.Quantity, x.Optional)));
        Assert.Equal(48m, products.ReadProduct(1).Stock);
        Assert.Equal("O artigo já não existe no Zenvitor ERP.", Assert.Throws<InvalidOperationException>(() => products.ReadProduct(99)).Message);
    }

    [Fact]
    public void Price_lists_are_the_warehouses_the_profile_may_see_and_inherit_the_origin_warehouse_prices()
    {
        var prices = new AccessErpPriceListManager(_erp.Configuration);

        var lists = prices.ReadPriceLists(Manager.ProfileId);
        // Both lists take their prices from list 1, so take-away inherits the restaurant prices.
        // Only list 1 is this station's warehouse and editable by the manager, and neither list
        // allows the manager to add prices.
        Assert.Equal(new[] { (1, 1, true, 13, false, true), (2, 1, false, 13, false, false) },
            lists.Select(x => (x.Id, x.PriceSourceId, x.IsCurrentWarehouse, x.ProductPriceCount, x.CanAdd, x.CanEdit)));
        Assert.Equal(new[] { 1 }, prices.ReadPriceLists(3).Select(x => x.Id));
        var takeAway = prices.ReadBaseGrossPrices(2, Manager.ProfileId);
        Assert.Equal((285m, 912m), (takeAway[12], takeAway[1]));
        var coffee = prices.ReadProductPrice(12, 2, Manager.ProfileId);
        Assert.Equal((true, 285m, "UN"), (coffee.HasExplicitPrice, coffee.GrossPrice1, coffee.Unit1));
        Assert.False(prices.ReadProductPrice(1, 2, Manager.ProfileId).HasExplicitPrice);
        // Profile 3 cannot see list 2, so reading from it is refused.
        Assert.Equal("A lista de preços seleccionada não existe ou não está disponível para o seu perfil.",
            Assert.Throws<InvalidOperationException>(() => prices.ReadProductPrice(1, 2, 3)).Message);
    }

    [Fact]
    public void A_price_change_is_stored_without_VAT_and_rolled_back_to_the_previous_price_or_to_none()
    {
        var prices = new AccessErpPriceListManager(_erp.Configuration);

        // 1140 gross at 14% is stored as 1000 net in PVP1, and reading it back gives 1140 again.
        prices.SaveProductPrices(1, 1, 1140m, 0m, 0m, Manager);
        Assert.Equal("1000", _erp.Scalar("SELECT PVP1 FROM PRODUTOS_PRECOS WHERE PRODUTO_ID=1 AND SUB_UNIDADE_ID=1"));
        Assert.Equal(1140m, prices.ReadProductPrice(1, 1, Manager.ProfileId).GrossPrice1);
        // Admin creates take-away's first explicit price for product 1: 1026 gross, 900 net.
        prices.SaveProductPrices(1, 2, 1026m, 0m, 0m, Admin);
        Assert.Equal(1026m, prices.ReadProductPrice(1, 2, Admin.ProfileId).GrossPrice1);

        // The manager's rollback restores the previous 912. Admin's rollback removes the price it
        // created, so a second rollback finds nothing to undo and returns false.
        Assert.True(prices.RollbackLastProductPriceChange(1, 1, Manager));
        Assert.True(prices.RollbackLastProductPriceChange(1, 2, Admin));
        Assert.False(prices.RollbackLastProductPriceChange(1, 2, Admin));
        Assert.Equal(912m, prices.ReadProductPrice(1, 1, Manager.ProfileId).GrossPrice1);
        Assert.False(prices.ReadProductPrice(1, 2, Admin.ProfileId).HasExplicitPrice);

        // Creating a take-away price needs its own right, while a profile without the article
        // price right is refused on every list.
        Assert.Equal("O perfil «Gerência» não permite criar preços em «Take-away».",
            Assert.Throws<InvalidOperationException>(() => prices.SaveProductPrices(1, 2, 1000m, 0m, 0m, Manager)).Message);
        Assert.Equal("O perfil «Sala» não permite alterar preços de artigos.",
            Assert.Throws<InvalidOperationException>(() => prices.SaveProductPrices(1, 1, 1000m, 0m, 0m, ErpDatabase.User(3, 1, 3))).Message);
        // Only the original restaurant row at 800 net is left, so neither refused save wrote
        // anything.
        Assert.Equal(new[] { "1", "800" }, _erp.Row("SELECT Count(*), Max(PVP1) FROM PRODUTOS_PRECOS WHERE PRODUTO_ID=1"));
    }
}
