/*
 * Drives the back-office catalogue screens against the ERP's sample company and checks both what
 * the forms show and the rows written to the ERP database. The first test covers three things in
 * turn: it adds a family, edits and saves one product sheet, and sets, checks and undoes one price
 * in another price list. The second test adds a table to a room. It then narrows the rooms and
 * families shown at this station and checks that the catalogue reader honours that choice. The
 * shared BackOfficeErp instance is created per test and released in Dispose.
 */
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Pos;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.BackOffice;

/// <summary>ARTIGOS and SALAS from the POS header, on the ERP's sample company.</summary>
[Collection(PosUi.Collection)]
public sealed class CatalogueTests : IDisposable
{
    /// <summary>
    /// Steak is the product id opened on the sheet, which shows code PRA003. TakeAway is both the
    /// price list id picked and the SUB_UNIDADE_ID its prices are stored under.
    /// </summary>
    private const int Steak = 7, TakeAway = 2;
    private readonly BackOfficeErp _station = new();

    public void Dispose() => _station.Dispose();

    /// <summary>
    /// Picks the index-th button with exactly that caption in PosUi.All's order, because these
    /// forms carry more than one GRAVAR. ElementAt throws if there are fewer.
    /// </summary>
    private static Button Nth(Control root, string text, int index) => PosUi.All(root).OfType<Button>().Where(x => x.Text == text).ElementAt(index);

    [Fact]
    public void Articles_families_the_product_sheet_and_its_price_in_another_list_with_the_change_rolled_back() => PosUi.Run(ui =>
    {
        var products = new AccessErpProductManager(_station.Configuration);
        using var management = new ProductManagementForm(products, _station.Admin, null);
        var grids = PosUi.All(management).OfType<DataGridView>().ToList(); // products, families, sub-families
        // The form is ready once the products grid holds the sample company's 14 rows.
        ui.Show(management, () => grids[0].Rows.Count == 14);
        PosUi.Find<TabControl>(management, _ => true).SelectedIndex = 1;
        // Gives the newly selected families tab time to lay out before its grid columns are read.
        ui.Pump(300);
        Assert.Equal(new[] { "ID", "Família", "Descrição", "Artigos" }, grids[1].Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).Select(x => x.HeaderText));
        var familyPage = management.Controls.OfType<TabControl>().Single().TabPages[1];
        ui.Click(familyPage, "NOVA");
        // The first two text boxes on the families page are the name and the description of the
        // new family.
        var (name, description) = (PosUi.All(familyPage).OfType<TextBox>().First(), PosUi.All(familyPage).OfType<TextBox>().ElementAt(1));
        (name.Text, description.Text) = ("Petiscos", "Entradas");
        Nth(familyPage, "GRAVAR", 0).PerformClick();
        // The family saved through the form must be in the ERP under the next id, 6, with both
        // fields as typed.
        Assert.Equal(new[] { "Petiscos", "Entradas" }, _station.Erp.Row("SELECT NOME, DESCRICAO FROM PRODUTOS_GRUPOS WHERE ID=6"));
        Assert.Equal("Petiscos", ((ErpProductFamily)grids[1].CurrentRow!.DataBoundItem).Name);
        Assert.True(management.Changed);

        using var sheet = new ProductDetailsForm(products, Steak, _station.Admin, canEdit: true, canEditPrices: true);
        var fields = PosUi.All(sheet).OfType<TextBox>().ToList(); // code, name, reference
        // Edits wait until the sheet has loaded the product, shown by its code appearing in the
        // first field.
        ui.Show(sheet, () => fields[0].Text == "PRA003");
        fields[1].Text = "Bife do Lombo Grelhado";
        PosUi.Find<CheckBox>(sheet, x => x.Text == "Impressora 2").Checked = true;
        ui.Click(sheet, "GRAVAR ARTIGO");
        Assert.Equal("O artigo «Bife do Lombo Grelhado» foi gravado no Zenvitor ERP.", ui.Messages.Last().Split('\n').Last());
        // Ticking "Impressora 2" sets comanda_2_print. The other two columns are expected to stay
        // true after the save.
        Assert.Equal(new[] { "Bife do Lombo Grelhado", "True", "True", "True" },
            _station.Erp.Row($"SELECT NOME, comanda_1_print, comanda_2_print, comanda_1_monitor FROM PRODUTOS WHERE ID={Steak}"));

        var listsPainted = 0;
        // Registered before the dialog opens. It waits until the list buttons exist, counts their
        // paints and then picks the TAKE-AWAY list.
        var searched = BackOfficeErp.AnswerWhenReady<PriceListSearchDialog>(ui, x => PosUi.All(x).OfType<PosDashboardButton>().Any(), search =>
        {
            ui.Pump(300); // laid out
            var lists = PosUi.All(search).OfType<PosDashboardButton>().ToList();
            // Invalidate followed by Update forces a synchronous paint of each button, so each
            // visible list adds one to listsPainted.
            foreach (var list in lists) { list.Paint += (_, _) => listsPainted++; list.Invalidate(); list.Update(); }
            lists.Single(x => x.Text.StartsWith("TAKE-AWAY")).PerformClick();
        });
        var priced = BackOfficeErp.AnswerWhenReady<ProductListPricesDialog>(ui, x => PosUi.All(x).OfType<PriceListPicker>().Single().SelectedItem is not null, prices =>
        {
            // Clicking the picker brings up the list search answered above. The wait then holds
            // until the picker reflects the TAKE-AWAY choice.
            PosUi.All(prices).OfType<PriceListPicker>().Single().PerformClick();
            ui.Until(() => PosUi.All(prices).OfType<PriceListPicker>().Single().SelectedItem!.Id == TakeAway);
            PosUi.All(prices).OfType<NumericUpDown>().First().Value = 10_260m;
            ui.Click(prices, "GRAVAR PREÇOS");
            // The stored PVP1 is not the amount typed: 10 260 entered must be kept as 9 000.
            Assert.Equal("9000", _station.Erp.Scalar($"SELECT PVP1 FROM PRODUTOS_PRECOS WHERE PRODUTO_ID={Steak} AND SUB_UNIDADE_ID={TakeAway}"));
            ui.Click(prices, "DESFAZER ÚLTIMA ALTERAÇÃO");
            prices.Close();
        });
        // This click opens the prices dialog and, through its picker, the search dialog. The
        // returned callbacks are then run innermost-first.
        ui.Click(sheet, "PREÇOS POR LISTA");
        priced();
        searched();
        Assert.Equal(2, listsPainted); // the operator sees both lists
        Assert.Equal("Os preços anteriores foram restaurados.", ui.Messages.Last().Split('\n').Last());
        // The take-away price row was created by this test, so undoing the last change removes it
        // entirely: zero rows remain.
        Assert.Equal("0", _station.Erp.Scalar($"SELECT Count(*) FROM PRODUTOS_PRECOS WHERE PRODUTO_ID={Steak} AND SUB_UNIDADE_ID={TakeAway}"));
    });

    [Fact]
    public void Rooms_get_a_new_table_and_this_station_sees_only_the_rooms_and_families_chosen_for_it() => PosUi.Run(ui =>
    {
        var operations = new AccessErpOperationsManager(_station.Configuration);
        // The predicate passed here answers false for every argument.
        using var rooms = new RoomTableManagementForm(operations, _ => false);
        var grids = PosUi.All(rooms).OfType<DataGridView>().ToList(); // rooms, tables
        // Ready once the selected room, Esplanada, shows its 4 tables.
        ui.Show(rooms, () => grids[1].Rows.Count == 4);
        Assert.Equal("Esplanada", ((ErpRoomItem)grids[0].CurrentRow!.DataBoundItem).Name);

        // The third text box is the table name; the single NumericUpDown sets its seats.
        PosUi.All(rooms).OfType<TextBox>().ElementAt(2).Text = "E5";
        PosUi.Find<NumericUpDown>(rooms, _ => true).Value = 6;
        // The second GRAVAR saves the table, not the room.
        Nth(rooms, "GRAVAR", 1).PerformClick();
        Assert.Equal(new[] { "Esplanada", "6", "False" }, _station.Erp.Row("SELECT SALA, LUGARES, Bloqueada FROM MESAS WHERE MESA='E5'"));
        Assert.Equal("E5", ((ErpTableItem)grids[1].CurrentRow!.DataBoundItem).Name);
        Assert.True(rooms.Changed);

        PosUi.Find<TabControl>(rooms, _ => true).SelectedIndex = 1;
        ui.Pump(300);
        var (roomList, familyList) = (PosUi.All(rooms).OfType<CheckedListBox>().First(), PosUi.All(rooms).OfType<CheckedListBox>().Last());
        // Both rooms start visible at this station.
        Assert.Equal(2, roomList.CheckedItems.Count);
        roomList.SetItemChecked(roomList.Items.Cast<ErpRoomItem>().ToList().FindIndex(x => x.Name == "Sala Principal"), false);
        familyList.SetItemChecked(familyList.Items.Cast<ErpFamilyVisibilityItem>().ToList().FindIndex(x => x.Name == "Sobremesas"), false);
        ui.Click(rooms, "GRAVAR VISIBILIDADE");
        Assert.Equal("Visibilidade das salas e famílias gravada para POSTO/USER.", ui.Messages.Last().Split('\n').Last());
        // The visibility is read back for the same workstation the form saved under, so the checks
        // match what GRAVAR VISIBILIDADE wrote.
        var station = operations.CurrentRoomVisibilityWorkstation;
        Assert.Equal(new[] { "Esplanada" }, operations.ReadRooms(station).Where(x => x.VisibleAtStation).Select(x => x.Name));
        Assert.DoesNotContain("Sobremesas", operations.ReadFamilies(station).Where(x => x.VisibleAtStation).Select(x => x.Name));
        // The catalogue reader must now return only Esplanada, the room still ticked.
        Assert.Equal(new[] { "Esplanada" }, new AccessErpCatalogReader(_station.Configuration).Read().Rooms.Select(x => x.Name));
    });
}
