using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.Tests.Http;
using Zenvitor.PosGourmet.Tests.Pos;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.BackOffice;

/// <summary>
/// MENUS from the POS header: ProductMenuStore's menus, this station's and the online one, published to the online ordering
/// API (stubs/http, started here: the POS UI tests run after the others, the HTTP stand-in's own collection done).
/// </summary>
[Collection(PosUi.Collection)]
public sealed class MenuTests : IDisposable
{
    private readonly HttpStandIn _standIn = new();
    private readonly TempFolder _folder = new();

    public void Dispose()
    {
        _folder.Dispose();
        _standIn.Dispose();
    }

    [Fact]
    public void A_menu_is_made_used_at_this_station_chosen_online_and_published() => PosUi.Run(ui =>
    {
        var service = new PosService(new JsonPosRepository(_folder.File("pos.json"))); // the demo catalogue
        var store = new ProductMenuStore(_folder.File("Menus"), HttpStandIn.CompanyId.ToString(), "POSTO-1", _folder.File("config"));
        using var online = new OnlineOrderManager(new ZenvitorErpConfiguration { CompanyId = HttpStandIn.CompanyId }, new OnlineOrderingSetting
        {
            ApiBaseUrl = _standIn.Url("pedidos/api/v1/"), ApiKey = HttpStandIn.ApiKey, ExchangeDirectory = _folder.File("online")
        }) { Menus = store };
        // Tables are gathered from every room, and only the Table part of each entry is passed to
        // the publish.
        Task Publish() => online.PublishCatalogAsync(service.Products, service.Rooms, service.Rooms.SelectMany(x => service.GetTables(x.Id)).Select(x => x.Table));
        using var menus = new ProductMenuManagementForm(store, ErpDatabase.User(1, 3, 1, "Administração"), service.Products, Publish);
        var items = PosUi.Find<CheckedListBox>(menus, _ => true);
        // Ready once every product of the catalogue is listed for ticking.
        ui.Show(menus, () => items.Items.Count == service.Products.Count);

        PosUi.Find<TextBox>(menus, _ => true).Text = "Bar";
        foreach (var code in new[] { "CAF001", "COC001" })
            items.SetItemChecked(items.Items.Cast<object>().ToList().FindIndex(x => x.ToString()!.StartsWith(code)), true);
        ui.Click(menus, "GRAVAR MENU");
        ui.Click(menus, "USAR NESTE POSTO");
        ui.Click(menus, "MENU ONLINE");
        ui.Click(menus, "PUBLICAR ONLINE");
        // Publishing is awaited by the form rather than by the test, so the test waits for the
        // second message, the one that follows the publish.
        ui.Until(() => ui.Messages.Count == 2);

        Assert.Equal(new[] { "Menu gravado.", "O menu online foi publicado." }, ui.Messages.Select(x => x.Split('\n').Last()));
        var menu = store.Read().Menus.Single();
        Assert.Equal("Bar", menu.Name);
        Assert.Equal(new[] { "CAF001", "COC001" }, service.Products.Where(x => menu.ProductIds.Contains(x.Id)).Select(x => x.Code).OrderBy(x => x));
        // The one saved menu is both the station's menu and the online menu.
        Assert.Equal((menu.Id, menu.Id), (store.ReadPostMenuId(), store.Read().OnlineMenuId));
        // Equal revisions mean the online menu has nothing left unpublished.
        Assert.Equal(store.Read().OnlineRevision, store.Read().PublishedOnlineRevision);
        // The list entry shows the name, the count of its two products and both uses.
        Assert.Equal("Bar  [2]  • POSTO  • ONLINE", PosUi.Find<ListBox>(menus, x => x is not CheckedListBox).Items[1].ToString());
    });
}
