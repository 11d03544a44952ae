/*
 * Tests shift opening and closing and room and table editing through the operations manager. Its
 * state lives in the database: a second manager on the same configuration sees the same open
 * shift. The station's cash register type, saved by a level 2 or 3 operator or set by opening a
 * shift, decides which type a level 1 operator may open. The same test shows it also affects
 * whether that operator may close a shift.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>Shifts (SUB_UNIDADES_CAIXAS) opened and closed at this station, and the rooms and tables the POS edits.</summary>
public sealed class ErpShiftAndRoomTests : IDisposable
{
    private static readonly ErpUserSession Manager = ErpDatabase.User(2, 2, 2, "Gerência");
    private static readonly ErpUserSession Waiter = ErpDatabase.User(3, 1, 3);
    private readonly ErpDatabase _erp = new(sampleCompany: true);

    public void Dispose() => _erp.Dispose();

    /// <summary>
    /// Passes only if the action throws exactly InvalidOperationException with this message.
    /// </summary>
    private void Refused(string message, Action action) => Assert.Equal(message, Assert.Throws<InvalidOperationException>(action).Message);

    [Fact]
    public void A_shift_opens_once_per_station_in_the_zone_a_manager_chose_and_by_operators_allowed_to()
    {
        var shifts = new AccessErpOperationsManager(_erp.Configuration);

        // Type 0 means no type was chosen, and type 9 does not exist.
        Refused("Seleccione o tipo de caixa.", () => shifts.OpenShift(Manager, 0, 0m));
        Refused("O tipo de caixa seleccionado já não existe.", () => shifts.OpenShift(Manager, 9, 0m));
        // Before any type is saved for the station, a level 1 operator cannot open a shift.
        Refused("Este posto ainda não tem uma zona configurada. Um operador de nível 2 ou 3 deve abrir primeiro o turno e escolher a zona.",
            () => shifts.OpenShift(Waiter, 1, 0m));
        Refused("Apenas operadores de nível 2 ou 3 podem configurar a zona deste posto.", () => shifts.SaveWorkstationCashRegisterType(Waiter, 2));
        shifts.SaveWorkstationCashRegisterType(Manager, 2);
        // With type 2 saved, the waiter may open only type 2. Once the opening key is removed from
        // profile 3, even type 2 is refused by the profile.
        Refused("Este operador apenas pode abrir o tipo de caixa definido neste posto.", () => shifts.OpenShift(Waiter, 1, 0m));
        _erp.Execute("DELETE FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=3 AND Chave='TesourariaCaixasAbertura'");
        Refused("O perfil «Sala» não permite abrir turnos.", () => shifts.OpenShift(Waiter, 2, 0m));

        var shift = shifts.OpenShift(Manager, 1, 5000m);

        Assert.Equal((1, 1, 2, 5000m, false), (shift.Id, shift.RegisterTypeId, shift.OperatorId, shift.OpeningBalance, shift.Closed));
        Assert.Equal(shifts.CurrentWorkstation, shift.Workstation);
        Assert.Equal(1, shifts.ReadWorkstationCashRegisterTypeId());
        Assert.Equal(1, new AccessErpOperationsManager(_erp.Configuration).ReadOpenShiftIdForSales());
        // The waiter may close this shift while the station's type matches it. In the next test
        // the waiter is refused once the station is changed to type 2.
        Assert.True(shifts.CanCloseShift(Waiter, shift));
        // Only one shift can be open for sales at a time.
        Refused("Já existe um turno aberto seleccionado para faturação.", () => shifts.OpenShift(Manager, 1, 0m));
    }

    [Fact]
    public void A_shift_closes_with_its_cash_difference_once_open_orders_are_authorised_and_empty_ones_dropped()
    {
        var shifts = new AccessErpOperationsManager(_erp.Configuration);
        var id = shifts.OpenShift(Manager, 1, 1000m).Id;
        // Adds a settled FR for 2280 paid with 1280 by method 1 and 1000 by method 2, an empty
        // order 2, and an open order 3 of 650.
        _erp.Execute(
            $"INSERT INTO FACTURAS (ID, TIPO_ID, CAIXA_ID, TOTAL, ANULADA, bloqueada) VALUES (1, 5, {id}, 2280, 0, -1), (2, -102, {id}, 0, 0, 0), (3, -102, {id}, 650, 0, 0)",
            $"INSERT INTO RECIBOS (FACTURA_ID, PAGAMENTO_ID, VALOR, CAIXAPAG_ID, ANULADO) VALUES (1, 1, 1280, {id}, 0), (1, 2, 1000, {id}, 0)",
            "INSERT INTO CONTAS_MOVIMENTOS (ID, CONTA_ID, VALOR_MDA1, RECIBO_ID, anulado) VALUES (1, 2, 1000, 2, 0)");

        var open = shifts.ReadShift(id);
        // Only the FR counts as a document. Of the two orders, only the non-empty order 3 counts
        // as an open account.
        Assert.Equal((2280m, 2280m, 1280m, 1, 1), (open.SalesTotal, open.ReceivedTotal, open.CashTotal, open.Documents, open.OpenAccounts));
        Assert.Equal(new[] { 1000m, 1280m }, shifts.ReadShiftPayments(id).Select(x => x.Total).OrderBy(x => x));
        _erp.Execute("UPDATE PAGAMENTOS_MODO SET Rubrica='NUM' WHERE ID=1"); // cash by its type Numerário alone
        Assert.Equal(1280m, shifts.ReadShift(id).CashTotal);
        shifts.SaveWorkstationCashRegisterType(Manager, 2);
        Refused("O seu nível não permite fechar este turno.", () => shifts.CloseShift(Waiter, id, 0m, true));
        // Open order 3 blocks the close unless allowOpenAccounts is set.
        Refused("Existem pedidos ou contas por finalizar. É necessária autorização para fechar o turno.", () => shifts.CloseShift(Manager, id, 2200m, false));

        var closed = shifts.CloseShift(Manager, id, 2200m, allowOpenAccounts: true);

        Assert.Equal((true, -80m, 1), (closed.Closed, closed.CashDifference, closed.OpenAccounts)); // 2200 counted - 1000 float - 1280 cash
        Assert.True(shifts.ReadShift(id).Closed);
        // SALDO_FECHO stores the sales total of 2280 rather than the counted cash, which goes into
        // NumerarioValor.
        Assert.Equal(new[] { "2280", "2200", "-80" }, _erp.Row($"SELECT SALDO_FECHO, NumerarioValor, NumerarioDiferenca FROM SUB_UNIDADES_CAIXAS WHERE ID={id}"));
        // Closing settles the empty order 2.
        Assert.Equal("1", _erp.Scalar("SELECT Count(*) FROM FACTURAS WHERE ID=2 AND bloqueada<>0"));
        // After the close, no shift is open for sales.
        Assert.Null(shifts.ReadOpenShiftIdForSales());
        Refused("Este turno já está fechado.", () => shifts.CloseShift(Manager, id, 0m, true));
    }

    [Fact]
    public void Rooms_and_tables_are_edited_by_name_within_their_room_and_kept_while_in_use()
    {
        var rooms = new AccessErpOperationsManager(_erp.Configuration);

        // Id 0 creates a room and returns its new id. The duplicate-name check ignores case,
        // because the existing room is "Esplanada".
        Refused("Introduza o nome da sala.", () => rooms.SaveRoom(0, "  ", ""));
        Refused("Já existe uma sala com este nome.", () => rooms.SaveRoom(0, "ESPLANADA", ""));
        var terrace = rooms.SaveRoom(0, "Terraco", "Piso 1");
        Assert.Equal(1, rooms.SaveRoom(1, "Sala Grande", "Interior"));
        // Renaming room 1 is reflected in the RoomName of its tables.
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, rooms.ReadTables(1).Select(x => x.Name));
        Assert.Equal("Sala Grande", rooms.ReadTables(1)[0].RoomName);

        Refused("Introduza o nome ou número da mesa.", () => rooms.SaveTable(0, terrace, " ", 2, false));
        Refused("Sala inválida.", () => rooms.SaveTable(0, 99, "T1", 2, false));
        // Table names must be unique within a room.
        Refused("Já existe esta mesa na sala.", () => rooms.SaveTable(0, 1, "5", 2, false));
        var t10 = rooms.SaveTable(0, terrace, "10", 0, false);
        var t2 = rooms.SaveTable(0, terrace, "2", 4, true);
        // Table "2" sorts before "10", so names are not ordered as plain text. The 0 seats saved
        // for table 10 read back as 1.
        Assert.Equal(new[] { ("2", 4, true), ("10", 1, false) }, rooms.ReadTables(terrace).Select(x => (x.Name, x.Seats, x.Blocked)));
        // Updating a table keeps its id.
        Assert.Equal(t10, rooms.SaveTable(t10, terrace, "11", 6, false));

        _erp.Execute($"INSERT INTO FACTURAS (ID, TIPO_ID, MesaID, TOTAL, ANULADA, bloqueada, Fechado) VALUES (1, -102, {t2}, 900, 0, 0, 0)");
        // Unsettled orders on a table count as its open accounts.
        Assert.Equal(1, rooms.ReadTables(terrace).Single(x => x.Id == t2).OpenAccounts);
        Refused("A mesa tem contas abertas e não pode ser removida.", () => rooms.DeleteTable(t2));
        // The room still has both of its tables at this point.
        Refused("Remova ou transfira primeiro as mesas desta sala.", () => rooms.DeleteRoom(terrace));
        rooms.DeleteTable(t10);
        // Once every order is settled, the table can be removed.
        _erp.Execute("UPDATE FACTURAS SET bloqueada=-1");
        rooms.DeleteTable(t2);
        rooms.DeleteRoom(terrace);
        Assert.Equal(new[] { "Esplanada", "Sala Grande" }, rooms.ReadRooms(rooms.CurrentRoomVisibilityWorkstation).Select(x => x.Name));
    }
}
