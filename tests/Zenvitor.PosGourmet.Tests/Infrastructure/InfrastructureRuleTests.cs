/*
 * Unit tests for several Infrastructure pieces, each building its input in memory or in a
 * TempFolder and asserting either on return values or on what a fresh instance reads back from the
 * same file. The login store tests pin the lockout timing and the recent-operator list. The fiscal
 * rule tests pin which document types count as sales, how each type may be corrected and how
 * document numbers are printed. The catalogue tests cover the snapshot filter, the snapshot
 * store's integrity check and the per-station menu choice. The last group covers the online order
 * exchange file and the simulated payment terminal.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Infrastructure;

public class OperatorLoginAndFiscalRuleTests
{
    [Fact]
    public void Five_wrong_credentials_lock_the_operator_for_a_growing_time_and_a_success_clears_it()
    {
        using var folder = new TempFolder();
        var store = new OperatorLoginStore(folder.File("login.json"));
        var now = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
        // Four failures at the same instant leave no wait. The fifth sets 30 s and the sixth 60 s,
        // so the lockout starts at the fifth failure and grows with each further one.
        for (var attempt = 1; attempt <= 4; attempt++) store.Failed(7, now);
        Assert.Equal(0, store.RetryAfter(7, now));
        store.Failed(7, now);
        Assert.Equal(30, store.RetryAfter(7, now));
        store.Failed(7, now);
        // A new store on the same file also reads 60, so failures are kept in login.json and not
        // only in memory.
        Assert.Equal(60, new OperatorLoginStore(folder.File("login.json")).RetryAfter(7, now));
        store.Succeeded(7);
        Assert.Equal(0, store.RetryAfter(7, now));
        // After Succeeded, operator 7 heads RecentOperatorIds as another instance reads it from
        // the file.
        Assert.Equal(7, new OperatorLoginStore(folder.File("login.json")).Settings.RecentOperatorIds[0]);
    }

    /// <summary>
    /// Trailing spaces and lower case in the type are ignored, since "fr " counts. A financial
    /// effect of -1 counts like 1. A settlement flag, RC with no financial effect, or GT all give
    /// false.
    /// </summary>
    [Theory]
    [InlineData("FR", 1, false, true)]
    [InlineData("fr ", -1, false, true)]
    [InlineData("FR", 1, true, false)]
    [InlineData("RC", 0, false, false)]
    [InlineData("GT", 1, false, false)]
    public void Sales_are_accounted_fiscal_documents_with_financial_effect_and_no_settlement(string type, int financial, bool settlement, bool expected)
        => Assert.Equal(expected, ErpFinancialRules.ContributesToSales(type, financial, settlement));

    [Fact]
    public void Invoices_need_a_credit_note_while_receipts_and_notes_cancel_directly()
    {
        // FT needs a credit note and can't be cancelled directly, while "nc" in lower case is
        // accepted for direct cancellation.
        Assert.True(ErpFinancialRules.RequiresCreditNoteForCorrection("FT"));
        Assert.False(ErpFinancialRules.AllowsDirectCancellation("FT"));
        Assert.True(ErpFinancialRules.AllowsDirectCancellation("nc"));
    }

    [Fact]
    public void Fiscal_document_numbers_carry_series_unit_and_year_unless_electronic()
    {
        var date = new DateTime(2026, 3, 4);
        // Without the electronic marker the result is type, space, then series, unit and year run
        // together, a slash and the number: FR, FR, 1, 2026, /00042. With "FE" only the series and
        // number remain, and the series loses its trailing line break. The number "sem número"
        // yields an empty string.
        Assert.Equal("FR FR12026/00042", ErpFiscalDocumentNumber.Format("", "FR", "FR", 1, date, "00042"));
        Assert.Equal("FT A/7", ErpFiscalDocumentNumber.Format("FE", "FT", "A\r\n", 1, date, "7"));
        Assert.Equal(string.Empty, ErpFiscalDocumentNumber.Format("", "FR", "FR", 1, date, "sem número"));
    }
}

public class CatalogueAndMenuStoreTests
{
    /// <summary>
    /// Builds an available, stock-controlled product whose code is "P" plus the id. Stock defaults
    /// to 5, so only an explicit 0 makes a product out of stock.
    /// </summary>
    private static Product Product(int id, int family, decimal stock = 5m) => new()
    {
        Id = id, Code = "P" + id, Name = "Artigo " + id, FamilyId = family, ControlsStock = true, Stock = stock, IsAvailable = true
    };

    [Fact]
    public void Snapshot_filter_applies_the_station_families_stock_and_limit()
    {
        var configuration = new ZenvitorErpConfiguration
        {
            ExcludedFamilies = new HashSet<int> { 3 }, HideProductsWithoutStock = true, ProductLimit = 2, ProductImagesDirectory = "/imagens"
        };
        // Trace: product 2 drops for zero stock, and product 3 drops for excluded family 3 even
        // though 3 is in the station set. The limit of 2 then keeps 1 and 4 and cuts 5.
        var products = new[] { Product(1, 1), Product(2, 1, stock: 0m), Product(3, 3), Product(4, 2), Product(5, 2) };
        products[3].ImagePath = "p4.jpg";
        var result = PosCatalogSnapshotFilter.Apply(products, configuration, new HashSet<int> { 1, 2, 3 }, canIgnoreStock: false);
        Assert.Equal(new[] { 1, 4 }, result.Select(x => x.Id));
        // A relative image path is joined to ProductImagesDirectory and made absolute.
        Assert.Equal(Path.GetFullPath("/imagens/p4.jpg"), result[1].ImagePath);
        // With canIgnoreStock and no station family set, the zero-stock product 2 is kept.
        Assert.Contains(2, PosCatalogSnapshotFilter.Apply(products, configuration, null, canIgnoreStock: true).Select(x => x.Id));
    }

    [Fact]
    public void Snapshot_store_reads_back_what_it_published_and_refuses_a_changed_file()
    {
        using var folder = new TempFolder();
        var snapshot = new PosCatalogSnapshot(1, "EMP1", 1, DateTime.UtcNow.AddMinutes(-1), new[] { Product(1, 1) });
        PosCatalogSnapshotStore.Publish(folder.Path, snapshot);
        // The company code is asked for in lower case and still found.
        Assert.Equal("P1", PosCatalogSnapshotStore.Read(folder.Path, "emp1", 1).Products.Single().Code);
        // One appended space changes the published data file, and Read must then refuse it with an
        // InvalidDataException.
        File.AppendAllText(PosCatalogSnapshotStore.DataPath(folder.Path, "EMP1", 1), " ");
        var error = Assert.Throws<InvalidDataException>(() => PosCatalogSnapshotStore.Read(folder.Path, "EMP1", 1));
        Assert.StartsWith("Publicação de catálogo incompleta", error.Message);
    }

    [Fact]
    public void Menu_store_saves_menus_by_revision_and_remembers_the_station_choice()
    {
        using var folder = new TempFolder();
        var manager = new ErpUserSession(1, "ADMIN", "Administrador", 3, 1, "Administrador");
        // Menus are kept per company in the menus file, and the station's chosen menu in the
        // settings file.
        var store = new ProductMenuStore(folder.File("menus"), "EMP1", "POSTO1", folder.File("settings"));
        Assert.Empty(store.Read().Menus);
        var lunch = new ProductMenu { Name = "Almoço", ProductIds = new HashSet<int> { 1, 2 } };
        // A new menu saved against revision 0 comes back as revision 1. A second save that still
        // passes 0 is refused once the store has moved on.
        var saved = store.SaveMenu(0, lunch, manager);
        Assert.Equal(1, saved.Revision);
        Assert.Throws<InvalidOperationException>(() => store.SaveMenu(0, new ProductMenu { Name = "Jantar", ProductIds = new HashSet<int> { 1 } }, manager));
        var waiter = new ErpUserSession(2, "MARIA", "Maria", 1, 2, "Empregado");
        // The waiter session is refused the station choice, while the manager session may make it.
        Assert.Throws<InvalidOperationException>(() => store.SelectPost(lunch.Id, waiter));
        store.SelectPost(lunch.Id, manager);
        // The choice is stored per station: a new store for POSTO1 reads it back, and POSTO2 still
        // sees the company's menus.
        Assert.Equal(lunch.Id, new ProductMenuStore(folder.File("menus"), "EMP1", "POSTO1", folder.File("settings")).ReadPostMenuId());
        Assert.Equal("Almoço", new ProductMenuStore(folder.File("menus"), "EMP1", "POSTO2", folder.File("settings")).Read().Menus.Single().Name);
    }
}

public class OnlineExchangeAndTerminalTests
{
    [Fact]
    public void Exchange_store_keeps_the_orders_the_sync_agent_and_the_pos_write()
    {
        using var folder = new TempFolder();
        // The store is scoped to company 1. Company 2 in the same folder has its own empty state,
        // as the last assert shows.
        var store = new OnlineOrderExchangeStore(1, folder.Path);
        // Update hands the current state to the lambda and stores what it changed. The lambda's
        // return value, 0 here, is not checked.
        store.Update(state =>
        {
            state.Orders.Add(new OnlineOrder { Id = "A1", CompanyId = "1", Channel = OnlineOrderChannel.QrCode, Lines = { new OnlineOrderLine { Id = "L1", Quantity = 2m, UnitPrice = 900m } } });
            state.Outbox.Add(new OnlineOrderOutboxItem { Operation = "decision", EntityId = "A1" });
            return 0;
        });
        var read = new OnlineOrderExchangeStore(1, folder.Path).Read();
        // PendingTotal is quantity times unit price: 2 × 900 = 1 800.
        Assert.Equal(1_800m, read.Orders.Single().PendingTotal);
        // The file text still holds "QrCode", but the order reads back with channel Online.
        Assert.Equal(OnlineOrderChannel.Online, read.Orders.Single().Channel);
        Assert.Contains("\"QrCode\"", File.ReadAllText(store.FilePath));
        Assert.Equal("decision", read.Outbox.Single().Operation);
        Assert.Empty(new OnlineOrderExchangeStore(2, folder.Path).Read().Orders);
    }

    [Fact]
    public async Task Simulated_terminal_approves_after_its_delay_and_cancels_on_request()
    {
        // The Simulador provider yields a terminal whose payments start as Processing and turn
        // Approved after a delay. The test waits 2.1 s for that delay.
        var terminal = PaymentTerminalFactory.Create(new PaymentTerminalSetting { Enabled = true, Provider = "Simulador" })!;
        var started = await terminal.StartPaymentAsync(1_500m, "CONTA 1");
        Assert.Equal(TerminalPaymentStatus.Processing, started.Status);
        var cancelled = await terminal.StartPaymentAsync(700m, "CONTA 2");
        // Cancelling before the delay ends leaves that payment Cancelled instead of Approved.
        await terminal.CancelPaymentAsync(cancelled.TransactionId);
        await Task.Delay(2_100);
        Assert.Equal(TerminalPaymentStatus.Approved, (await terminal.GetPaymentAsync(started.TransactionId)).Status);
        Assert.Equal(TerminalPaymentStatus.Cancelled, (await terminal.GetPaymentAsync(cancelled.TransactionId)).Status);
        // An unknown transaction id reads back as Failed instead of throwing.
        Assert.Equal(TerminalPaymentStatus.Failed, (await terminal.GetPaymentAsync("desconhecida")).Status);
        // A disabled setting yields no terminal at all.
        Assert.Null(PaymentTerminalFactory.Create(new PaymentTerminalSetting { Enabled = false }));
    }
}
