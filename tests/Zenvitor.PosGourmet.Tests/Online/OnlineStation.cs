using Microsoft.Win32;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Online;

/// <summary>
/// A POS station on the ERP stand-in's sample company joined as Program.cs joins it after ADMIN's login, with shift 1
/// open at this station and the exchange file shared with the sync agent in a folder of its own (no API key: the
/// online ordering service is not called). Orders reach the POS only through that file: the tests write it, as the
/// sync agent does, through OnlineOrderExchangeStore. Settings an ERP user enters go to the company's registry keys,
/// removed after.
/// </summary>
internal sealed class OnlineStation : IDisposable
{
    /// <summary>
    /// Static and incremented atomically, so stations built at the same time still get distinct
    /// company IDs.
    /// </summary>
    private static int _stations;
    private readonly TempFolder _folder = new();
    private readonly AccessErpCatalogReader _catalog;

    public OnlineStation(OnlineOrderingSetting? online = null)
    {
        // Set on the shared configuration before any manager below is built from it.
        Erp.Configuration.CompanyId = CompanyId;
        Operations = new AccessErpOperationsManager(Erp.Configuration);
        Operations.SaveWorkstationCashRegisterType(User, 1);
        // Shift 1 opens with 0 in cash, after the workstation's cash register type has been saved.
        Shift = Operations.OpenShift(User, 1, 0m);
        _catalog = new AccessErpCatalogReader(Erp.Configuration, User, true);
        Service = new PosService(new ErpCatalogOverlayRepository(new JsonPosRepository(_folder.File("empresa.json")), _catalog));
        Settings = new AccessErpPosSettingsManager(Erp.Configuration);
        Stock = new AccessErpOnlineOrderStockReader(Erp.Configuration);
        online ??= new OnlineOrderingSetting();
        // Overridden even in a passed setting, so the manager and the test's store below share one
        // folder.
        online.ExchangeDirectory = _folder.File("online");
        Online = new OnlineOrderManager(Erp.Configuration, online);
        Exchange = new OnlineOrderExchangeStore(CompanyId, _folder.File("online"));
    }

    /// <summary>A company of its own: no one else's registry settings.</summary>
    public int CompanyId { get; } = 990_500 + Interlocked.Increment(ref _stations);
    public ErpDatabase Erp { get; } = new(sampleCompany: true);
    public ErpUserSession User { get; } = ErpDatabase.User(1, 3, 1, "Administração");
    public AccessErpOperationsManager Operations { get; }
    public ErpShiftSummary Shift { get; }
    public PosService Service { get; }
    public AccessErpPosSettingsManager Settings { get; }
    public AccessErpOnlineOrderStockReader Stock { get; }
    public OnlineOrderManager Online { get; }
    public OnlineOrderExchangeStore Exchange { get; }

    public string File(string name) => _folder.File(name);

    /// <summary>A value of the company's settings (VB6 SaveSetting, as the ERP keeps them).</summary>
    public void Setting(string section, string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(CompanyKey + "\\" + section);
        key.SetValue(name, value);
    }

    private string CompanyKey => @"Software\VB and VBA Program Settings\ZenvitorERP - " + CompanyId;

    /// <summary>An order as the sync agent leaves it in the exchange file: pending, in this shift.</summary>
    /// <summary>An order as the sync agent leaves it in the exchange file: pending, in this shift; a waiter app's order
    /// names its table (Sala Principal 3) and the waiter (JOAO).</summary>
    public OnlineOrder Arrives(string id, OnlineOrderChannel channel, params (string Code, decimal Quantity)[] lines)
    {
        // A waiter app's order names room 1, table 3 and operator 3; other channels leave them 0
        // or empty.
        var waiter = channel == OnlineOrderChannel.WaiterApp;
        var order = new OnlineOrder
        {
            Id = id, ShiftId = Shift.Id, CompanyId = CompanyId.ToString(), Channel = channel, CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow, CustomerName = "Rosa Lemos", CustomerPhone = "+244923111222",
            RoomId = waiter ? 1 : 0, TableId = waiter ? 3 : 0, OperatorId = waiter ? 3 : 0, OperatorName = waiter ? "João Baptista" : "", OperatorLevel = 1,
            Lines = lines.Select((line, index) => new OnlineOrderLine
            {
                Id = "L" + (index + 1), ProductCode = line.Code, Quantity = line.Quantity,
                Description = Service.Products.First(product => product.Code == line.Code).Name
            }).ToList()
        };
        // Written through the store, as the sync agent writes, so the POS reads it from the file.
        Exchange.Update(state => { state.Orders.Add(order); return order; });
        return order;
    }

    public void Dispose()
    {
        // Disposed first, while the database and the registry settings it was built on still
        // exist.
        Online.Dispose();
        Registry.CurrentUser.DeleteSubKeyTree(CompanyKey, throwOnMissingSubKey: false);
        _catalog.Dispose();
        Erp.Dispose();
        _folder.Dispose();
    }
}
