using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Pos;

/// <summary>
/// The POS's main screen against the ERP stand-in (the sample company in a temp database, a shift open at this
/// station), started with the managers Program.cs gives it. Command and consultation printers are the CUPS queue of
/// stubs/printer/setup.sh; the format is Crystal, so the print takes the code's fallback to text (no COM here) and the
/// text ticket PosTextFilePrinter writes is what is checked.
/// </summary>
[Collection(PosUi.Collection)]
public sealed class PosErpTests : IDisposable
{
    private const string Printer = "Zenvitor-PDF";
    private const int Coke = 1, Muamba = 5, Coffee = 12, Table1 = 1;
    private readonly ErpDatabase _erp = new(sampleCompany: true);
    private readonly string? _settingsRoot = Environment.GetEnvironmentVariable(PosUi.SettingsRoot);
    private readonly ErpUserSession _admin = ErpDatabase.User(1, 3, 1, "Administração");

    public PosErpTests()
    {
        // A company number of its own keeps these settings (Mono's registry) apart from the user's stand-in company.
        _erp.Configuration.CompanyId = 9108;
        Environment.SetEnvironmentVariable(PosUi.SettingsRoot, _erp.File("config"));
        var settings = new AccessErpPosSettingsManager(_erp.Configuration);
        var values = settings.Read();
        values.Commands.ForEach(x => x.Printer = Printer);
        values.ConsultationPrinter = Printer;
        values.Printing.Format = PosPrintFormat.Crystal;
        values.Printing.TextOutputDirectory = _erp.File("Impressao");
        settings.Save(values);
        new AccessErpOperationsManager(_erp.Configuration).OpenShift(_admin, 1, 0m);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\VB and VBA Program Settings\ZenvitorERP - 9108", false);
        Environment.SetEnvironmentVariable(PosUi.SettingsRoot, _settingsRoot);
        _erp.Dispose();
    }

    private MainForm Start(PosUi ui, ITableReservationReader? reservations = null)
    {
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-PT");
        var configuration = _erp.Configuration;
        var catalogReader = new AccessErpCatalogReader(configuration, _admin, true);
        var repository = new JsonPosRepository(_erp.File("pos.json"), seedDemoData: false);
        var permissionReader = new AccessErpPosPermissionReader(configuration);
        var form = new MainForm(new PosService(new ErpCatalogOverlayRepository(repository, catalogReader)), repository.FilePath, "ERP  •  TESTE", _admin,
            productManager: new AccessErpProductManager(configuration), catalogReader: catalogReader,
            operationsManager: new AccessErpOperationsManager(configuration), settingsManager: new AccessErpPosSettingsManager(configuration),
            permissionReader: permissionReader, permissions: permissionReader.Read(_admin), reservationReader: reservations,
            companyId: configuration.CompanyId, menuStore: new ProductMenuStore(_erp.File("Menus"), "1"));
        ui.Show(form, () => PosUi.All(form).Any(x => x.Name == "TableCard"));
        return form;
    }

    private void Order(PosUi ui, MainForm form, params int[] products)
    {
        ui.Click(form, "SALA PRINCIPAL");
        ui.Key(PosUi.Tile(form, "TableCard", Table1), Keys.Enter);
        foreach (var product in products) ui.Touch(PosUi.Tile(form, "ProductCard", product));
    }

    private string Printed(string prefix) =>
        File.ReadAllText(Directory.GetFiles(_erp.File("Impressao"), prefix + "_*.txt", SearchOption.AllDirectories).Single());

    [Fact]
    public void Send_the_order_prints_each_kitchen_command_and_the_consultation_prints_the_account()
    {
        PosUi.Run(ui =>
        {
            var form = Start(ui);
            Order(ui, form, Muamba, Coke);
            ui.Click(form, "ENVIAR PEDIDO");
            Assert.EndsWith("2 linha(s) enviada(s) à produção.", ui.Messages.Last());
            ui.Click(form, "CONSULTA");
            Assert.Contains("Formato: TXT.\nO Crystal não ficou disponível; foi utilizado TXT.", ui.Messages.Last());
        });

        var kitchen = Printed("Comanda_1_Mesa_1_Conta_0001");
        Assert.Contains("COMANDA 1", kitchen);
        Assert.Contains("1 x Muamba de Galinha", kitchen);
        Assert.DoesNotContain("Coca-Cola", kitchen);
        Assert.Contains("1 x Coca-Cola 33cl", Printed("Comanda_2_Mesa_1_Conta_0001"));
        var consultation = Printed("Consulta_Mesa_1_Conta_0001");
        Assert.Contains("CONSULTA DE MESA", consultation);
        Assert.Contains((7_410m + 912m).ToString("N2", CultureInfo.GetCultureInfo("pt-PT")) + " Kz", consultation);
    }

    [Fact]
    public void Account_operations_apply_another_price_list_and_split_the_account_printing_the_operation_log()
    {
        PosUi.Run(ui =>
        {
            var form = Start(ui);
            Order(ui, form, Coffee, Coke);
            ui.Answer<AccountOperationsForm>(operations =>
            {
                ui.Answer<AccountPriceListDialog>(dialog =>
                {
                    ui.Answer<PriceListSearchDialog>(search => ui.Click(search, "TAKE-AWAY"));
                    ui.Until(() => PosUi.Find<PriceListPicker>(dialog, _ => true).Enabled);
                    ui.Click(dialog, "Restaurante");
                    ui.Click(dialog, "APLICAR À CONTA");
                });
                ui.Click(operations, "LISTA: ACTUAL");
                Assert.Contains("Lista «Take-away» aplicada.", ui.Messages.Last());
                PosUi.Find<ListView>(operations, _ => true).Items.Cast<ListViewItem>().Single(x => x.Text == "BEB001").Selected = true;
                ui.Click(operations, "ITEM  >");
                ui.Click(operations, "CONFIRMAR ALTERAÇÃO");
            });
            ui.Click(form, "OPÇÕES DA CONTA");
            Assert.Contains("Divisão de conta confirmada.", ui.Messages.Last());
            Assert.Contains((250m * 1.14m).ToString("N2", CultureInfo.GetCultureInfo("pt-PT")) + " Kz", PosUi.Texts(form));
        });

        var log = Printed("Log_Conta_0001");
        Assert.Contains("DIVISÃO DE CONTA", log);
        Assert.Contains("#0001 > #0002", log);
        Assert.Contains("Coca-Cola 33cl", log);
    }

    [Fact]
    public void Reservations_made_in_the_reservations_view_are_saved_to_the_kds_database_and_mark_the_erp_table()
    {
        var kds = LegacyKdsRepository.ResolveDatabasePath(_erp.Configuration);
        File.WriteAllBytes(kds, Array.Empty<byte>());
        new LegacyKdsRepository(kds).EnsureDatabase(LegacyKdsRepository.ResolveOperationalCompanyKey(_erp.Configuration)); // as the KDS program does at start
        var when = DateTime.Today.AddDays(1).AddHours(20);
        PosUi.Run(ui =>
        {
            var form = Start(ui, new AccessTableReservationManager(_erp.Configuration, kds));
            ui.Answer<ReservationManagementForm>(view =>
            {
                ui.Answer<ReservationEditDialog>(dialog =>
                {
                    PosUi.Find<TextBox>(dialog, x => x.AccessibleName == "Nome do cliente").Text = "Maria Silva";
                    PosUi.Find<NumericUpDown>(dialog, _ => true).Value = 4;
                    PosUi.Find<DateTimePicker>(dialog, _ => true).Value = when;
                    var table = PosUi.Find<ComboBox>(dialog, x => x.DataSource is IEnumerable<PosReservationTable>);
                    table.SelectedItem = ((IEnumerable<PosReservationTable>)table.DataSource).Single(x => x.Id == 2);
                    ui.Click(dialog, "GRAVAR");
                });
                ui.Click(view, "NOVA RESERVA");
                var row = (PosTableReservation)PosUi.Find<DataGridView>(view, _ => true).Rows[0].DataBoundItem;
                Assert.Equal(("Maria Silva", 4, "2", (DateTime?)when), (row.CustomerName, row.People, row.TableName, row.ReservationAt));
                ui.Click(view, "FECHAR");
            });
            ui.Click(form, "Reservas");
        });

        Assert.Equal(new[] { "True", "Maria Silva" }, _erp.Row("SELECT RESERVADA, ReservaNome FROM MESAS WHERE ID=2"));
        Assert.Equal("CONFIRMED", new AccessTableReservationManager(_erp.Configuration, kds).ReadReservations(2).Single().Status);
    }
}
