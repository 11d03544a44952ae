using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>The POS catalogue read from the sample company: rooms, tables, products, payment methods, document types.</summary>
public sealed class ErpCatalogueTests : IDisposable
{
    /// <summary>
    /// The sample company database, whose rows give the counts and prices below.
    /// </summary>
    private readonly ErpDatabase _erp = new(sampleCompany: true);

    public void Dispose() => _erp.Dispose();

    [Fact]
    public void The_catalogue_holds_the_POS_families_at_the_warehouse_price_with_VAT_and_recipe_modifiers()
    {
        using var reader = new AccessErpCatalogReader(_erp.Configuration);
        var catalogue = reader.Read();

        Assert.Equal(new[] { "Esplanada", "Sala Principal" }, catalogue.Rooms.Select(x => x.Name));
        Assert.Equal(10, catalogue.Tables.Count);
        var e4 = catalogue.Tables.Single(x => x.Name == "E4");
        Assert.True(e4.IsBlocked);
        Assert.Equal(catalogue.Rooms[0].Id, e4.RoomId);
        Assert.Equal(13, catalogue.Products.Count);
        // MP001 is a raw material: it is left out of the products but still appears as a steak
        // modifier.
        Assert.DoesNotContain(catalogue.Products, x => x.Code == "MP001");
        var cola = catalogue.Products.Single(x => x.Code == "BEB001");
        Assert.Equal((912m, 14m, 48m, true, true), (cola.GrossPrice, cola.VatRate, cola.Stock, cola.ControlsStock, cola.IsFavorite));
        Assert.Equal(new[] { 2, 2 }, cola.CommandPrinterSlots.Concat(cola.KdsMonitorSlots));
        Assert.Equal(420m, catalogue.Products.Single(x => x.Code == "BEB004").GrossPrice);
        var steak = catalogue.Products.Single(x => x.Code == "PRA003");
        Assert.Equal(("Cozinha Grelha", 9690m), (steak.ProductionDestination, steak.GrossPrice));
        Assert.Equal(new[] { ("ACO001", true, 912m, false), ("ACO002", true, 1140m, false), ("MP001", false, 0m, true) },
            steak.Modifiers.Select(x => (x.Code, x.IsOptional, x.GrossPrice, x.MovesStock)));
        Assert.Equal(5m, steak.Modifiers.Single(x => x.Code == "MP001").Stock); // a raw material has no price row, but its stock
        // The order is the one read from the database, not ascending ids.
        Assert.Equal(new[] { 1, 3, 2 }, catalogue.PaymentMethods.Select(x => x.Id));
        Assert.True(catalogue.PaymentMethods[1].IsCurrentAccount);
        // Only document type 5 is configured for the POS, so the catalogue holds just that one.
        var onlyConfigured = Assert.Single(catalogue.SalesDocumentTypes);
        Assert.Equal((5, "FR", true), (onlyConfigured.Id, onlyConfigured.Abbreviation, onlyConfigured.RequiresSettlement));
    }

    [Fact]
    public void An_operator_gets_the_sales_documents_of_their_profile_and_level_and_products_by_configured_family_and_stock()
    {
        _erp.Configuration.ExcludedFamilies = new HashSet<int> { 1 };
        _erp.Configuration.HideProductsWithoutStock = true;
        // -1 is Access's true, so PRA002 controls stock and has a negative quantity.
        _erp.Execute("INSERT INTO PRODUTOS_STOCK (SUB_UNIDADE_ID, P_CODIGO, QUANT) VALUES (1, 'PRA002', -1)",
            "UPDATE PRODUTOS SET MOVIMENTA_STOCK=-1 WHERE CODIGO='PRA002'");

        using var admin = new AccessErpCatalogReader(_erp.Configuration, ErpDatabase.User(1, 3, 1));
        using var waiter = new AccessErpCatalogReader(_erp.Configuration, ErpDatabase.User(3, 1, 3));

        Assert.Equal(new[] { "PC", "FT", "FR" }, admin.ReadPermittedSalesDocumentTypes().Select(x => x.Abbreviation));
        var fr = Assert.Single(waiter.ReadPermittedSalesDocumentTypes());
        Assert.Equal(("FR", true, false, true, false), (fr.Abbreviation, fr.CanChangeQuantity, fr.CanChangePrice, fr.CanSplitAccount, fr.CanIgnoreStock));
        var products = waiter.Read().Products;
        Assert.DoesNotContain(products, x => x.FamilyId == 1);
        Assert.DoesNotContain(products, x => x.Code == "PRA002");
        // The same configuration does not hide PRA002 from the admin's reader.
        Assert.Contains(admin.Read().Products, x => x.Code == "PRA002");
    }

    [Fact]
    public void A_station_without_rooms_is_refused_below_level_3()
    {
        // Holds only the company rows: no rooms, tables or products.
        using var empty = new ErpDatabase(rows: ErpDatabase.Company);

        Assert.Equal("Não existem salas visíveis/configuradas neste posto. Solicite a verificação ao administrador.",
            Assert.Throws<InvalidOperationException>(() => new AccessErpCatalogReader(empty.Configuration, ErpDatabase.User(3, 1, 3)).Read()).Message);
        var catalogue = new AccessErpCatalogReader(empty.Configuration, ErpDatabase.User(1, 3, 1)).Read();
        Assert.Empty(catalogue.Rooms);
        Assert.Equal(1, Assert.Single(catalogue.PaymentMethods).Id);
    }

    [Fact]
    public void The_shared_catalogue_is_exported_per_warehouse_with_its_own_prices_and_stock()
    {
        using var root = new TempFolder();
        var published = new List<int>();

        // Each warehouse exported is reported through the callback, in order.
        PosCatalogSnapshotExporter.Export($"Dbq={_erp.DatabasePath}", "5417123450-1", root.Path, _erp.Configuration.ProductImagesDirectory, published.Add);

        Assert.Equal(new[] { 1, 2 }, published);
        var takeAway = PosCatalogSnapshotStore.Read(root.Path, "5417123450-1", 2).Products;
        // Warehouse 2 carries its own price for CAF001.
        Assert.Equal(285m, takeAway.Single(x => x.Code == "CAF001").GrossPrice);
        var beer = takeAway.Single(x => x.Code == "BEB003");
        Assert.Equal((0m, false), (beer.Stock, beer.AllowsSaleWithoutStock));
        // A company id other than the database's tax entity refuses the export.
        Assert.Equal("CompanyId do snapshot não corresponde à entidade fiscal ERP.",
            Assert.Throws<InvalidDataException>(() => PosCatalogSnapshotExporter.Export($"Dbq={_erp.DatabasePath}", "5417123450-2", root.Path, "")).Message);
    }
}
