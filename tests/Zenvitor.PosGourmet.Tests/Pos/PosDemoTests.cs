/*
 * Drives the POS end to end on the UI thread in demo mode. Each test seeds a JsonPosRepository
 * with demo data in a temporary folder, builds a PosService and the demo MainForm with a level-3
 * session, and operates the form through PosUi clicks, touches and keys. Modal dialogs are
 * scripted with ui.Answer before the action that opens them, and message boxes are read back from
 * ui.Messages. After the run, the results are checked by reloading the saved JSON without seed
 * data. The constructor points the settings-root environment variable at the test folder, and
 * Dispose restores it.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Pos;

/// <summary>
/// The POS started as Program.cs starts it in demo mode (JsonPosRepository with the demo data, here on a temp file,
/// PosService and the 4-argument demo MainForm) and its jobs worked through the main screen.
/// </summary>
[Collection(PosUi.Collection)]
public sealed class PosDemoTests : IDisposable
{
    /// <summary>
    /// These are demo-data product and table ids; the terrace table 13 is used as a literal.
    /// </summary>
    private const int Coffee = 1, Water = 2, Beer = 5, Burger = 6, Table01 = 1, Table02 = 2;
    private readonly TempFolder _folder = new();
    /// <summary>
    /// The previous value is saved so Dispose can restore it, including null.
    /// </summary>
    private readonly string? _settingsRoot = Environment.GetEnvironmentVariable(PosUi.SettingsRoot);

    // The station's own settings (its menu choice, screen layout) go to the test's folder, not the user's.
    public PosDemoTests() => Environment.SetEnvironmentVariable(PosUi.SettingsRoot, _folder.File("config"));

    public void Dispose()
    {
        // The variable is restored before the folder that it points into is deleted.
        Environment.SetEnvironmentVariable(PosUi.SettingsRoot, _settingsRoot);
        _folder.Dispose();
    }

    private string DataFile => _folder.File("pos.json");

    /// <summary>Program.cs's demo start, on the UI thread the script runs on.</summary>
    private (MainForm Form, PosService Service) Start(PosUi ui, Action<PosService>? before = null)
    {
        // Assertions such as $"{8_100m:N2} Kz" are formatted under the same pt-PT culture the form
        // uses, so the separators match.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-PT");
        var repository = new JsonPosRepository(DataFile, seedDemoData: true);
        var service = new PosService(repository);
        // before runs against the service before the form exists, so a test can change state that
        // the form reads when it starts.
        before?.Invoke(service);
        var session = new ErpUserSession(0, "DEMO", "Utilizador de demonstração", 3, 0, "Administrador", 1, 0, "");
        var form = new MainForm(service, repository.FilePath, "MODO DEMONSTRAÇÃO", session);
        // Show waits until a TableCard exists, so every test starts from the tables screen.
        ui.Show(form, () => PosUi.All(form).Any(x => x.Name == "TableCard"));
        return (form, service);
    }

    private static void OpenTable(PosUi ui, MainForm form, string room, int tableId)
    {
        ui.Click(form, room);
        // Clicking the room button selects the room; Enter on the table tile opens the table.
        ui.Key(PosUi.Tile(form, "TableCard", tableId), Keys.Enter);
    }

    /// <summary>The button lies whole inside its panel, as the operator sees it.</summary>
    private static void AssertWhole(Button button) =>
        Assert.True(button.Parent!.ClientRectangle.Contains(button.Bounds), $"«{button.Text}» is cut off: {button.Bounds} in {button.Parent.ClientRectangle}.");

    /// <summary>
    /// With seedDemoData false, only what the run saved is loaded.
    /// </summary>
    private static PosState Saved(string file) => new JsonPosRepository(file, seedDemoData: false).Load();

    [Fact]
    public void Demo_start_opens_a_table_orders_sends_to_the_kitchen_and_closes_the_account()
    {
        PosUi.Run(ui =>
        {
            var (form, _) = Start(ui);
            OpenTable(ui, form, "SALA PRINCIPAL", Table01);
            Assert.Contains("MESA 01  •  NOVA CONTA", PosUi.Texts(form));
            // Touching the burger opens the modifier dialog, so its answer is registered first and
            // ticks "Queijo extra".
            ui.Answer<ModifierSelectionDialog>(dialog =>
            {
                PosUi.Find<CheckBox>(dialog, x => x.Parent!.Controls.OfType<Label>().Any(l => l.Text == "Queijo extra")).Checked = true;
                dialog.AcceptButton!.PerformClick();
            });
            ui.Touch(PosUi.Tile(form, "ProductCard", Burger));
            var burgerRow = PosUi.Find<Button>(form, x => x.Text == "REMOVER").Parent!;
            ui.Touch(PosUi.Tile(form, "ProductCard", Coffee));
            Assert.Contains($"{8_100m:N2} Kz", PosUi.Texts(form));
            Assert.True(burgerRow.IsDisposed); // the cart's old rows are released when it is drawn again
            ui.Click(form, "ENVIAR PEDIDO");
            Assert.Equal("2 linha(s) enviada(s) à produção.", ui.Messages.Last().Split('\n').Last());
            // Another station holds the account for its payment: the level-3 operator is told who, and takes it over.
            var otherStation = new PosService(new JsonPosRepository(DataFile, seedDemoData: false));
            var held = otherStation.GetOpenAccounts(Table01).Single();
            // A second service on the same file takes the operation lock on the held account with
            // its UpdatedAt, as another station would.
            otherStation.AcquireAccountOperationLock(held.Id, held.UpdatedAt, Guid.NewGuid(), "POSTO2", 7, "Rui", "pagamento");
            ui.Answer<PaymentDialog>(dialog =>
            {
                ui.Click(dialog, "Numerário");
                ui.Click(dialog, "EXACTO");
                ui.Click(dialog, "ADICIONAR");
                ui.Click(dialog, "FECHAR CONTA");
            });
            ui.Click(form, "FECHAR CONTA");
            // Messages[^2] is the notice naming the station and operator that held the account;
            // the last message is the closing result.
            Assert.Contains("Posto: POSTO2\nOperador: Rui", ui.Messages[^2]);
            Assert.Contains("Conta #0001 fechada com sucesso.", ui.Messages.Last());
            Assert.Contains("LIVRE", PosUi.Texts(PosUi.Tile(form, "TableCard", Table01)));
        });

        var state = Saved(DataFile);
        var account = state.Accounts.Single();
        Assert.True(account.IsClosed);
        Assert.Equal(8_100m, account.Payments.Single().Amount);
        Assert.Equal(new[] { "Hambúrguer Zenvitor", "Café expresso" }, account.Lines.Select(x => x.Description));
        Assert.All(account.Lines, line => Assert.True(line.IsSent));
        // Sending produced one KDS ticket per destination, sorted here for a stable comparison.
        Assert.Equal(new[] { "BAR", "COZINHA" }, state.KdsTickets.Select(x => x.Destination).OrderBy(x => x));
    }

    [Fact]
    public void Rooms_and_tables_a_second_account_on_a_table_shows_on_its_card_is_chosen_and_found_among_open_accounts()
    {
        PosUi.Run(ui =>
        {
            var (form, _) = Start(ui);
            AssertWhole(PosUi.Find<Button>(form, x => x.Text == "SALA PRINCIPAL"));
            OpenTable(ui, form, "SALA PRINCIPAL", Table01);
            ui.Touch(PosUi.Tile(form, "ProductCard", Coffee));
            // NOVA CONTA starts a second account on the same table; the header keeps showing "NOVA
            // CONTA" until the water creates it.
            ui.Click(form, "NOVA CONTA");
            Assert.Contains("MESA 01  •  NOVA CONTA", PosUi.Texts(form));
            ui.Touch(PosUi.Tile(form, "ProductCard", Water));
            ui.Click(form, "←  MESAS");
            Color Accent(int table) => PosUi.Find<Panel>(PosUi.Tile(form, "TableCard", table), x => x.Name == "TableCardAccent").BackColor;
            // Skip(1) drops the table-name line, leaving the account count and the status.
            Assert.Equal(new[] { "2 conta(s)", "OCUPADA" }, PosUi.Texts(PosUi.Tile(form, "TableCard", Table01)).Split('\n').Skip(1).Take(2));
            Assert.Equal((Theme.Orange, Theme.Green), (Accent(Table01), Accent(Table02)));
            ui.Click(form, "ESPLANADA");
            Assert.Equal(("RESERVADA", Theme.Blue), (PosUi.Texts(PosUi.Tile(form, "TableCard", 13)).Split('\n')[1], Accent(13)));

            // Table 01 now has two accounts, so opening it asks which one; #0002 is chosen.
            ui.Answer<AccountSelectionDialog>(dialog => ui.Click(dialog, "CONTA #0002"));
            OpenTable(ui, form, "SALA PRINCIPAL", Table01);
            Assert.Contains("CONTA #0002", OptionsButton(form).Text);
            ui.Answer<OpenAccountSearchDialog>(dialog => ui.Click(dialog, "MESA 01   •   CONTA #0001"));
            ui.Click(form, "CONTAS ABERTAS");
            Assert.Contains("MESA 01  •  CONTA #0001", OptionsButton(form).Text);
        });
    }

    [Fact]
    public void Rooms_and_tables_a_level_3_operator_recovers_an_account_whose_table_is_gone()
    {
        PosUi.Run(ui =>
        {
            var (form, _) = Start(ui);
            OpenTable(ui, form, "SALA PRINCIPAL", Table01);
            ui.Touch(PosUi.Tile(form, "ProductCard", Coffee));
            // Table 01 was taken away (another station's data file): the level-3 operator finds the account and moves it.
            var shared = new JsonPosRepository(DataFile, seedDemoData: false);
            var state = shared.Load();
            // Table 01 disappears while its account is still open, so the account's table is
            // unavailable.
            state.Tables.RemoveAll(x => x.Id == Table01);
            shared.Save(state);
            ui.Answer<OpenAccountSearchDialog>(dialog => ui.Click(dialog, "MESA ID 1 — INDISPONÍVEL   •   CONTA #0001"));
            ui.Answer<TableSelectionDialog>(dialog => ui.Click(dialog, "SALA PRINCIPAL\nMESA 02"));
            ui.Click(form, "CONTAS ABERTAS");
            // The first captured message is the recovery confirmation from
            // RecoverUnavailableTableAccount.
            Assert.Contains("Recuperar a conta #0001", ui.Messages[0]);
            Assert.True(OptionsButton(form).Text.Contains("MESA 02  •  CONTA #0001"), string.Join("|", ui.Messages));
        });

        var recovered = Saved(DataFile).Accounts.Single();
        Assert.Equal((Table02, "Utilizador de demonstração"), (recovered.TableId, recovered.RecoveredByName));
    }

    private static Button OptionsButton(Form form) => PosUi.Find<Button>(form, x => x.Text.StartsWith("OPÇÕES DA CONTA"));

    [Fact]
    public void Products_the_station_menu_limits_the_tiles_families_and_search_narrow_them_and_stock_is_guarded()
    {
        var session = new ErpUserSession(0, "DEMO", "Utilizador de demonstração", 3, 0, "Administrador", 1, 0, "");
        // The menu store lives in the test folder, and the saved menu limits the station to four
        // products.
        var menus = new ProductMenuStore(_folder.File("Menus"), "DEMO-0");
        menus.SaveMenu(0, new ProductMenu { Name = "Esplanada", ProductIds = new HashSet<int> { Coffee, Water, Beer, Burger } }, session);
        var repository = new JsonPosRepository(DataFile, seedDemoData: true);
        var demo = repository.Load();
        demo.SalesDocumentTypes[0].StockMovementId = 1; // a sales document that moves stock, as the ERP's FR does
        // With a beer stock of 1, the second beer touch asks for 2 and is refused.
        demo.Products.Single(x => x.Id == Beer).Stock = 1;
        repository.Save(demo);
        PosUi.Run(ui =>
        {
            ui.Answer<ProductMenuSelectionDialog>(dialog =>
            {
                PosUi.Find<ListBox>(dialog, _ => true).SelectedIndex = 1;
                ui.Click(dialog, "USAR NESTE POSTO");
            });
            var (form, _) = Start(ui);
            OpenTable(ui, form, "SALA PRINCIPAL", Table01);
            // Tiles returns the sorted tag ids of the visible product cards.
            int[] Tiles() => PosUi.All(form).Where(x => x.Name == "ProductCard" && x.Visible).Select(x => (int)x.Tag!).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { Coffee, Water, Beer, Burger }, Tiles());
            ui.Touch(PosUi.Find<FamilyFilterButton>(form, x => x.Text == "BEBIDAS"));
            Assert.Equal(new[] { Coffee, Water, Beer }, Tiles());
            // F2 opens the search box; Enter applies "cerv", leaving only the beer.
            ui.Key(form, Keys.F2);
            var search = PosUi.Find<TextBox>(form, x => x.Visible);
            search.Text = "cerv";
            ui.Key(search, Keys.Enter);
            Assert.Equal(new[] { Beer }, Tiles());

            ui.Touch(PosUi.Tile(form, "ProductCard", Beer));
            ui.Touch(PosUi.Tile(form, "ProductCard", Beer));
            Assert.Equal("Stock insuficiente para «Cerveja»: disponível 1; solicitado 2. A operação não foi gravada.", ui.Messages.Last().Split('\n').Last());
        });

        // The refused second beer left the stored quantity at 1.
        Assert.Equal(1m, Saved(DataFile).Accounts.Single().Lines.Single().Quantity);
    }

    [Fact]
    public void Cart_lines_change_quantity_take_notes_are_removed_or_reversed_once_sent()
    {
        PosUi.Run(ui =>
        {
            var (form, _) = Start(ui);
            OpenTable(ui, form, "SALA PRINCIPAL", Table01);
            ui.Touch(PosUi.Tile(form, "ProductCard", Coffee));
            ui.Touch(PosUi.Tile(form, "ProductCard", Water));
            // Rows are found by the "× description" label text that CreateCartRow writes.
            Panel Row(string description) => PosUi.Find<Panel>(form, x => x.Controls.OfType<Label>().Any(l => l.Text.EndsWith("× " + description)));
            ui.Click(Row("Café expresso"), "+");
            ui.Click(Row("Café expresso"), "+");
            // The coffee quantity goes 1, 2, 3 and back to 2.
            ui.Click(Row("Café expresso"), "−");
            ui.Answer<ItemNotesDialog>(dialog =>
            {
                ui.Click(dialog, "COM GELO");
                // The virtual keyboard is scripted inside the notes dialog, before TECLADO opens
                // it, and appends "frio" to the chosen "Com gelo".
                ui.Answer<VirtualKeyboardForm>(keyboard =>
                {
                    foreach (var key in "frio") ui.Click(keyboard, key.ToString());
                    ui.Click(keyboard, "CONFIRMAR");
                });
                ui.Click(dialog, "TECLADO");
                ui.Click(dialog, "GRAVAR");
            });
            var description = PosUi.Find<Label>(Row("Água mineral"), x => x.Text.EndsWith("Água mineral"));
            // OnMouseDoubleClick is invoked through reflection on the description label, which
            // reaches the double-click hooked on the row's labels.
            typeof(Control).GetMethod("OnMouseDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(description, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 1, 1, 0) });
            ui.Pump();
            Assert.Contains("OBS: Com gelo; frio", PosUi.Texts(form));
            ui.Click(form, "ENVIAR PEDIDO");
            ui.Touch(PosUi.Tile(form, "ProductCard", Beer));
            // The unsent beer is only marked removed; the sent water asks for confirmation and
            // gets a reversal line.
            ui.Click(Row("Cerveja"), "REMOVER");
            ui.Click(Row("Água mineral"), "REMOVER");
            Assert.Contains("Deseja criar uma linha de estorno", ui.Messages.Last());
            Assert.Contains("ESTORNO", PosUi.Texts(form));
        });

        var lines = Saved(DataFile).Accounts.Single().Lines;
        // Expected result: the coffee stays at 2, the water stays, the beer is flagged removed,
        // and a -1 water reversal follows.
        Assert.Equal(new[] { ("Café expresso", 2m, false), ("Água mineral", 1m, false), ("Cerveja", 1m, true), ("Água mineral", -1m, false) },
            lines.Select(x => (x.Description, x.Quantity, x.IsRemoved)));
        Assert.Equal("Com gelo; frio", lines[1].Notes);
        Assert.True(lines[3].IsReversal);
    }

    [Fact]
    public void Sent_orders_show_on_the_kitchen_display_that_advances_them_and_account_operations_split_the_account()
    {
        PosUi.Run(ui =>
        {
            var (form, service) = Start(ui);
            OpenTable(ui, form, "SALA PRINCIPAL", Table01);
            ui.Touch(PosUi.Tile(form, "ProductCard", Coffee));
            ui.Touch(PosUi.Tile(form, "ProductCard", Water));
            ui.Click(form, "ENVIAR PEDIDO");
            // In the KDS, "→" advances the ticket, which the service then reports as Preparing.
            ui.Answer<KdsForm>(kds =>
            {
                Assert.Contains("Pedido #0001", PosUi.Texts(kds));
                ui.Click(kds, "→");
                AssertWhole(PosUi.Find<Button>(kds, x => x.Text == "VOLTAR"));
                ui.Click(kds, "VOLTAR");
            });
            ui.Click(form, "KDS");
            Assert.Equal(KdsStatus.Preparing, service.KdsTickets.Single().Status);

            ui.Answer<AccountOperationsForm>(operations =>
            {
                PosUi.Find<CheckBox>(operations, x => x.Text == "IMPRIMIR LOG COMPACTO").Checked = false;
                var left = PosUi.Find<ListView>(operations, _ => true);
                // Selecting AGU001 and moving it with "ITEM  >" splits the water into a new
                // account, placed on table 02.
                left.Items.Cast<ListViewItem>().Single(x => x.Text == "AGU001").Selected = true;
                ui.Click(operations, "ITEM  >");
                ui.Answer<TableSelectionDialog>(dialog => ui.Click(dialog, "SALA PRINCIPAL\nMESA 02"));
                PosUi.All(operations).OfType<Button>().Last(x => x.Text == "MESA\n01").PerformClick(); // the new account's table
                ui.Pump();
                ui.Click(operations, "CONFIRMAR ALTERAÇÃO");
            });
            ui.Click(form, "OPÇÕES DA CONTA");
            Assert.Contains("Divisão de conta confirmada.", ui.Messages.Last());
        });

        var accounts = Saved(DataFile).Accounts.OrderBy(x => x.Number).ToList();
        // After the split, each account holds one live line on its own table.
        Assert.Equal(new[] { (Table01, "Café expresso"), (Table02, "Água mineral") },
            accounts.Select(x => (x.TableId, x.Lines.Single(l => !l.IsRemoved).Description)));
    }
}
