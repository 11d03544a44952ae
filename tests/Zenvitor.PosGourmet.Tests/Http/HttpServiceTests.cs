using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Http;

/// <summary>The POS's calls to outside HTTP services, through its own classes, against stubs/http/server.py.</summary>
[Collection("HTTP stand-in")]
public sealed class HttpServiceTests(HttpStandIn standIn)
{
    /// <summary>
    /// The configuration carries only the company id the server expects.
    /// </summary>
    private static readonly ZenvitorErpConfiguration Company = new() { CompanyId = HttpStandIn.CompanyId };

    [Fact]
    public async Task Online_orders_check_the_api_publish_the_catalogue_and_open_a_qr_slot()
    {
        using var folder = new TempFolder();
        // The managers built here differ only in their API key. Each writes to the temporary
        // folder.
        OnlineOrderManager Manager(string key) => new(Company, new OnlineOrderingSetting
        {
            ApiBaseUrl = standIn.Url("pedidos/api/v1/"), MenuBaseUrl = standIn.Url("pedidos/menu/"), ApiKey = key, ExchangeDirectory = folder.Path
        });
        using var refused = Manager("chave-errada");
        // A rejected key does not throw. RefreshAsync records the HTTP status in ApiDiagnostic,
        // and leaves it empty when the check succeeds.
        await refused.RefreshAsync(3, forceApiCheck: true);
        Assert.StartsWith("HTTP 401", refused.ApiDiagnostic);

        using var manager = Manager(HttpStandIn.ApiKey);
        await manager.RefreshAsync(3, forceApiCheck: true);
        Assert.Equal("", manager.ApiDiagnostic);
        // NewSlot runs the publish step first and then asks for the slot. A publish step that does
        // nothing leaves the server answering CATALOG_NOT_PUBLISHED.
        Task NewSlot(Func<Task> publish) => manager.CreateSlotAfterPublishingAsync(publish, 3, "POSTO1", OnlineOrderChannel.QrCode, 1, "ADMIN", 3);
        var unpublished = await Assert.ThrowsAsync<OnlineApiRequestException>(() => NewSlot(() => Task.CompletedTask));
        Assert.Equal("CATALOG_NOT_PUBLISHED", unpublished.ErrorCode);
        await NewSlot(() => manager.PublishCatalogAsync(
            [new Product { Id = 1, Code = "P01", Name = "Muamba de galinha", GrossPrice = 4_500m }],
            [new Room { Id = 1, Name = "Sala" }], [new DiningTable { Id = 5, RoomId = 1, Name = "Mesa 5", Seats = 4 }]));

        // The slot's public page lies under the menu base URL and shows the published product.
        var slot = manager.ReadOpenSlots(3).Single();
        Assert.StartsWith(standIn.Url("pedidos/menu/"), slot.PublicUrl);
        Assert.Contains("Muamba de galinha", await standIn.Get(slot.PublicUrl));
    }

    [Fact]
    public async Task WhatsApp_message_goes_out_through_the_company_gateway()
    {
        var id = await new ZenvitorWhatsAppService(Company).SendAsync("923 456 789", "Obrigado pela visita! Total: 4 500,00 Kz");

        // The local number is sent with the +244 prefix, as the encoded query shows.
        var sent = await standIn.Get("whatsapp/messages?to=%2B244923456789");
        Assert.StartsWith("wamid.", id);
        Assert.Contains(id, sent);
        Assert.Contains("Obrigado pela visita!", sent);
    }

    [Fact]
    public async Task Customer_tax_ids_are_looked_up_at_the_taxpayer_register_vies_and_loyalty_portal()
    {
        using var folder = new TempFolder();
        // The file starts empty and is given only the two tables created here before the customer
        // manager uses it.
        var configuration = new ZenvitorErpConfiguration { CompanyId = HttpStandIn.CompanyId, DatabasePath = folder.File("zenvitordb.accdb") };
        File.WriteAllBytes(configuration.DatabasePath, Array.Empty<byte>());
        using (var connection = AccessOdbcConnectionFactory.Open(configuration.DatabasePath))
            foreach (var sql in new[] { "CREATE TABLE CLIENTES (ID INTEGER, CODIGO TEXT(50), NOME TEXT(255), NIF TEXT(50), M_Telefone TEXT(100), M_Email TEXT(255), M_Morada TEXT(255), SaldoActual DOUBLE, LimiteCred DOUBLE)",
                                        "CREATE TABLE Clientes_Cartoes_Movimentos (ID INTEGER, Cliente_ID INTEGER, Montante DOUBLE)" })
                using (var command = new OdbcCommand(sql, connection)) command.ExecuteNonQuery();
        var customers = new AccessErpCustomerManager(configuration);

        var company = await customers.ValidateTaxIdAsync("5000123457");
        Assert.Equal((true, "Distribuidora Muxima, Lda", "Luanda"), (company.Valid, company.Name, company.Province));
        // Error statuses from the lookup come back as a message on the result rather than as an
        // exception.
        Assert.Equal("O serviço Zenvitor respondeu com o estado 404.", (await customers.ValidateTaxIdAsync("5000000001")).Message);
        Assert.Equal("O serviço Zenvitor respondeu com o estado 400.", (await customers.ValidateTaxIdAsync("50001234X7")).Message);
        // With a country code, the lookup returns the name and the tax id with its prefix, as in
        // PT508123453.
        var vies = await customers.ValidateTaxIdAsync("PT", "508123453");
        Assert.Equal((true, "TASCA DO PORTO, LDA", "PT508123453"), (vies.Valid, vies.Name, vies.TaxId));
        Assert.False((await customers.ValidateTaxIdAsync("PT", "265432103")).Valid);
        // The punctuated tax id returns its points. An id with no points returns 0 rather than
        // failing.
        Assert.Equal(1_250m, await customers.ReadOnlinePointsAsync("500.012.345-7"));
        Assert.Equal(0m, await customers.ReadOnlinePointsAsync("5401987654"));
    }

    [Fact]
    public async Task Portal_link_hands_this_pos_the_company_token_encrypted_with_its_key()
    {
        using var client = new PosPortalLinkClient(configuration: Company);
        // RunContinuationsAsynchronously keeps SetResult, called from inside LinkAsync, from
        // running the rest of this test inline.
        var opened = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        var link = client.LinkAsync(Guid.NewGuid(), "Caixa 1", opened.SetResult);

        var portal = await opened.Task;
        // Requesting the portal URI over http with the company query approves the link on the
        // server, which then lets LinkAsync finish.
        var approval = new UriBuilder(portal) { Scheme = "http", Query = "companyId=7&companyUid=EMP-AO-7" }.Uri.AbsoluteUri;
        Assert.Contains("empresa 7", await standIn.Get(approval));
        var result = await link;
        Assert.Equal((7, "EMP-AO-7"), (result.CompanyId, result.CompanyUid));
        Assert.StartsWith("cpo1.7.", result.Token);

        using var folder = new TempFolder();
        // The token obtained from the link is used as the API key, and the operational company id
        // "7" comes from it.
        using var online = new OnlineOrderManager(Company, new OnlineOrderingSetting { ApiBaseUrl = standIn.Url("pedidos/api/v1/"), ApiKey = result.Token, ExchangeDirectory = folder.Path });
        await online.RefreshAsync(null, forceApiCheck: true);
        Assert.Equal(("7", ""), (online.OperationalCompanyId, online.ApiDiagnostic));
    }
}
