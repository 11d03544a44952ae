/*
 * Tests the main screen against a temporary ERP database with its sample company, built with the
 * same managers Program.cs passes in. The constructor gives the company its own id, points station
 * settings at the database's folder, and sets the printers and text output through Settings. It
 * also opens a shift, and all of this comes before any form. Printed and Lines read back the text
 * tickets and the saved order lines once Run has returned. Dispose deletes the registry settings
 * kept under that company id, restores the settings variable and removes the database.
 */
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
    /// <summary>
    /// Product and table ids from the sample company, matched against the tiles' Tag values.
    /// </summary>
    private const int Coke = 1, Muamba = 5, Coffee = 12, Table1 = 1;
    /// <summary>
    /// xUnit builds one instance per test, so each test gets a new database.
    /// </summary>
    private readonly ErpDatabase _erp = new(sampleCompany: true);
    private readonly string? _settingsRoot = Environment.GetEnvironmentVariable(PosUi.SettingsRoot);
    /// <summary>
    /// The operator used for the shift, the permissions and the form's session.
    /// </summary>
    private readonly ErpUserSession _admin = ErpDatabase.User(1, 3, 1, "Administração");

    public PosErpTests()
    {
        // A company number of its own keeps these settings (Mono's registry) apart from the user's stand-in company.
        _erp.Configuration.CompanyId = 9108;
        // Set before the first Settings call, so that the station settings read and write under
        // the test's folder.
        Environment.SetEnvironmentVariable(PosUi.SettingsRoot, _erp.File("config"));
        Settings(values =>
        {
            values.Commands.ForEach(x => x.Printer = Printer);
            values.ConsultationPrinter = Printer;
            values.Printing.Format = PosPrintFormat.Crystal;
            values.Printing.TextOutputDirectory = _erp.File("Impressao");
        });
        // A shift has to be open at the station before the form starts.
        new AccessErpOperationsManager(_erp.Configuration).OpenShift(_admin, 1, 0m);
    }

    public void Dispose()
    {
        // The key name has to match the company id set in the constructor; false means a missing
        // key doesn't throw.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\VB and VBA Program Settings\ZenvitorERP - 9108", false);
        Environment.SetEnvironmentVariable(PosUi.SettingsRoot, _settingsRoot);
        _erp.Dispose();
    }

    /// <summary>
    /// The reservation reader is optional; only the reservation test passes one.
    /// </summary>
    private MainForm Start(PosUi ui, ITableReservationReader? reservations = null)
    {
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-PT");
        var configuration = _erp.Configuration;
        var catalogReader = new AccessErpCatalogReader(configuration, _admin, true);
        var repository = new JsonPosRepository(_erp.File("pos.json"), seedDemoData: false);
        var permissionReader = new AccessErpPosPermissionReader(configuration);
        // The catalog overlay wraps the JSON repository with the ERP catalog reader, so products
        // come from the ERP database while accounts stay in pos.json.
        var form = new MainForm(new PosService(new ErpCatalogOverlayRepository(repository, catalogReader)), repository.FilePath, "ERP  •  TESTE", _admin,
            productManager: new AccessErpProductManager(configuration), catalogReader: catalogReader,
            operationsManager: new AccessErpOperationsManager(configuration), settingsManager: new AccessErpPosSettingsManager(configuration),
            permissionReader: permissionReader, permissions: permissionReader.Read(_admin), reservationReader: reservations,
            companyId: configuration.CompanyId, menuStore: new ProductMenuStore(_erp.File("Menus"), "1"));
        ui.Show(form, () => PosUi.All(form).Any(x => x.Name == "TableCard"));
        return form;
    }

    /// <summary>
    /// Opens table 1 in the main room and taps each product in turn; with no products given it only
    /// opens the table.
    /// </summary>
    private void Order(PosUi ui, MainForm form, params int[] products)
    {
        ui.Click(form, "SALA PRINCIPAL");
        ui.Key(PosUi.Tile(form, "TableCard", Table1), Keys.Enter);
        foreach (var product in products) ui.Touch(PosUi.Tile(form, "ProductCard", product));
    }

    /// <summary>
    /// Reads the stored settings, lets the caller change them, and saves the whole set back.
    /// </summary>
    private void Settings(Action<ErpPosSettings> set)
    {
        var settings = new AccessErpPosSettingsManager(_erp.Configuration);
        var values = settings.Read();
        set(values);
        settings.Save(values);
    }

    /// <summary>
    /// Order lines from every saved account, flattened into one array.
    /// </summary>
    private PosGourmet.Core.Domain.OrderLine[] Lines() => new JsonPosRepository(_erp.File("pos.json"), seedDemoData: false).Load().Accounts.SelectMany(x => x.Lines).ToArray();

    /// <summary>
    /// Single demands exactly one file with that prefix anywhere under the output folder, so a
    /// missing ticket or an extra one fails the test.
    /// </summary>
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
            // The format asked for is Crystal, but the ticket was printed as TXT, and the message
            // says so.
            Assert.Contains("Formato: TXT.\nO Crystal não ficou disponível; foi utilizado TXT.", ui.Messages.Last());
        });

        // Each product went to its own command with its own number, so the muamba ticket doesn't
        // hold the Coca-Cola.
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
    public void A_code_read_on_the_serial_scanner_is_a_tap_on_its_product_and_an_unknown_code_is_told()
    {
        using var scanner = new Online.SerialPair();
        // The terminator is written in the settings as escaped text, while the port receives real
        // CR LF; "12" is shorter than MinimumLength and has to be ignored.
        Settings(x => x.Scanner = new ScannerSerialSetting { Enabled = true, PortName = scanner.Port, Terminator = "\\r\\n", PrefixToRemove = "]E0", MinimumLength = 8 });
        PosUi.Run(ui =>
        {
            var form = Start(ui);
            Order(ui, form);
            // The code is split over two writes, so the reader has to join the pieces up to the
            // terminator.
            scanner.Send("]E02000000");
            scanner.Send("000015\r\n12\r\n"); // Coca-Cola's retail barcode behind the symbology prefix, then a code too short
            // Serial input arrives on its own timing, so the script waits for the cart line.
            ui.Until(() => PosUi.Texts(form).Contains("1 × Coca-Cola 33cl"));
            scanner.Send("5601234567890\r\n");
            ui.Until(() => ui.Messages.Count == 1);
            Assert.Contains("Nenhum artigo tem o código «5601234567890».", ui.Messages[0]);
        });

        // Neither the short code nor the unknown code added anything: only one Coca-Cola line is
        // saved.
        Assert.Equal(new[] { (1, 1m) }, Lines().Select(x => (x.ProductId, x.Quantity)));
    }

    [Fact]
    public void A_product_sold_by_weight_takes_the_scale_s_weight_and_nothing_is_added_when_the_scale_does_not_answer()
    {
        using var scale = new Online.SerialPair();
        // The unit KG makes product 6 a product sold by weight, so tapping it asks the scale for a
        // weight.
        _erp.Execute("UPDATE PRODUTOS SET UN1='KG' WHERE ID=6");
        Settings(x => x.Scale = new ScaleSerialSetting { Enabled = true, PortName = scale.Port, RequestCommand = "P\\r", TimeoutMilliseconds = 500 });
        PosUi.Run(ui =>
        {
            var form = Start(ui);
            Order(ui, form);
            // Started before the tap so that the reply is ready; it waits until the request bytes
            // arrive and then answers 1.250.
            var weighing = Task.Run(() => { scale.Received(x => x.Length > 0); scale.Send("1.250\r\n"); });
            ui.Touch(PosUi.Tile(form, "ProductCard", 6));
            weighing.Wait();
            Assert.Contains("1,25 × Calulu de Peixe", PosUi.Texts(form));
            // No one answers this time, so the 500 ms timeout runs out and the tap adds nothing.
            ui.Touch(PosUi.Tile(form, "ProductCard", 6));
            ui.Until(() => ui.Messages.Count == 1);
            Assert.Contains("A balança não respondeu dentro do tempo configurado.", ui.Messages[0]);
        });

        Assert.Equal(new[] { (6, 1.25m) }, Lines().Select(x => (x.ProductId, x.Quantity)));
    }

    [Fact]
    public void Account_operations_apply_another_price_list_and_split_the_account_printing_the_operation_log()
    {
        PosUi.Run(ui =>
        {
            var form = Start(ui);
            Order(ui, form, Coffee, Coke);
            // Three answers are nested: the operations form opens the price list dialog, and that
            // opens the search.
            ui.Answer<AccountOperationsForm>(operations =>
            {
                ui.Answer<AccountPriceListDialog>(dialog =>
                {
                    ui.Answer<PriceListSearchDialog>(search => ui.Click(search, "TAKE-AWAY"));
                    // The picker stays disabled until the lists have loaded, so the click has to
                    // wait for it.
                    ui.Until(() => PosUi.Find<PriceListPicker>(dialog, _ => true).Enabled);
                    ui.Click(dialog, "Restaurante");
                    ui.Click(dialog, "APLICAR À CONTA");
                });
                ui.Click(operations, "LISTA: ACTUAL");
                Assert.Contains("Lista «Take-away» aplicada.", ui.Messages.Last());
                // The line with code BEB001 moves to a new account; the log below shows it as
                // Coca-Cola.
                PosUi.Find<ListView>(operations, _ => true).Items.Cast<ListViewItem>().Single(x => x.Text == "BEB001").Selected = true;
                ui.Click(operations, "ITEM  >");
                ui.Click(operations, "CONFIRMAR ALTERAÇÃO");
            });
            ui.Click(form, "OPÇÕES DA CONTA");
            Assert.Contains("Divisão de conta confirmada.", ui.Messages.Last());
            Assert.Contains((250m * 1.14m).ToString("N2", CultureInfo.GetCultureInfo("pt-PT")) + " Kz", PosUi.Texts(form));
        });

        // The log checkbox is left as it is, so confirming the split prints its log.
        var log = Printed("Log_Conta_0001");
        Assert.Contains("DIVISÃO DE CONTA", log);
        Assert.Contains("#0001 > #0002", log);
        Assert.Contains("Coca-Cola 33cl", log);
    }

    [Fact]
    public void Reservations_made_in_the_reservations_view_are_saved_to_the_kds_database_and_mark_the_erp_table()
    {
        // An empty file that EnsureDatabase then turns into the KDS database.
        var kds = LegacyKdsRepository.ResolveDatabasePath(_erp.Configuration);
        File.WriteAllBytes(kds, Array.Empty<byte>());
        new LegacyKdsRepository(kds).EnsureDatabase(LegacyKdsRepository.ResolveOperationalCompanyKey(_erp.Configuration)); // as the KDS program does at start
        // Tomorrow at 20:00.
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
                    // The table combo is the one whose data source holds reservation tables.
                    var table = PosUi.Find<ComboBox>(dialog, x => x.DataSource is IEnumerable<PosReservationTable>);
                    table.SelectedItem = ((IEnumerable<PosReservationTable>)table.DataSource).Single(x => x.Id == 2);
                    ui.Click(dialog, "GRAVAR");
                });
                ui.Click(view, "NOVA RESERVA");
                // The grid's first row is the reservation that was just saved.
                var row = (PosTableReservation)PosUi.Find<DataGridView>(view, _ => true).Rows[0].DataBoundItem;
                Assert.Equal(("Maria Silva", 4, "2", (DateTime?)when), (row.CustomerName, row.People, row.TableName, row.ReservationAt));
                ui.Click(view, "FECHAR");
            });
            ui.Click(form, "Reservas");
        });

        // The ERP table is marked as reserved under the customer's name.
        Assert.Equal(new[] { "True", "Maria Silva" }, _erp.Row("SELECT RESERVADA, ReservaNome FROM MESAS WHERE ID=2"));
        Assert.Equal("CONFIRMED", new AccessTableReservationManager(_erp.Configuration, kds).ReadReservations(2).Single().Status);
    }
}
