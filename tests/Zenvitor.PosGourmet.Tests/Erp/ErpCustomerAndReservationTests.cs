using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Kds;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>Customers (CLIENTES) saved and searched from the POS, and table reservations kept in the KDS database.</summary>
public sealed class ErpCustomerAndReservationTests : IDisposable
{
    private static readonly ErpUserSession Manager = ErpDatabase.User(2, 2, 2, "Gerência");
    private static readonly ErpUserSession Waiter = ErpDatabase.User(3, 1, 3);
    private readonly ErpDatabase _erp = new(sampleCompany: true);

    public void Dispose() => _erp.Dispose();

    private static void Refused(string message, Action action) => Assert.Equal(message, Assert.Throws<InvalidOperationException>(action).Message);

    [Fact]
    public void Customers_are_saved_with_a_unique_tax_id_by_profiles_allowed_to_and_found_by_name_tax_id_or_phone()
    {
        var customers = new AccessErpCustomerManager(_erp.Configuration);

        // The name is trimmed before the check, so a blank one counts as missing.
        Refused("O nome do cliente é obrigatório.", () => customers.Save(new(0, " ", null, null, null, null), Waiter));
        // Tax ids are compared without separators, so this one clashes with customer 1.
        Refused("Já existe outro cliente com esta identificação fiscal.", () => customers.Save(new(0, "Baia Azul", "5417-000.011", null, null, null), Waiter));
        var created = customers.Save(new(0, " Restaurante Kianda ", "5417 000 123", "+244 923 111 222", "geral@kianda.example", "Rua 1"), Waiter);
        // The name is trimmed but the tax id is kept as typed. The code follows the new id.
        Assert.Equal((4, "4", "Restaurante Kianda", "5417 000 123"), (created.Id, created.Code, created.Name, created.TaxId));
        // The waiter's profile may create customers but not change them.
        Refused("O perfil «Sala» não permite alterar clientes.", () => customers.Save(new(4, "Kianda Lda", "", "", "", ""), Waiter));
        Refused("O cliente foi removido ou alterado por outro posto.", () => customers.Save(new(99, "Outro", "", "", "", ""), Manager));
        Assert.Equal("Kianda Lda", customers.Save(new(4, "Kianda Lda", "5417000123", "", "", ""), Manager).Name);

        // An empty search returns every customer.
        Assert.Equal(new[] { 1, 4, 2 }, customers.Search("").Select(x => x.Id));
        Assert.Equal(new[] { 4 }, customers.Search("kianda").Select(x => x.Id));
        Assert.Equal(new[] { 2 }, customers.Search("923000222").Select(x => x.Id));
        Assert.Equal(120m, customers.Read(2).Points);
        Assert.Equal(1, customers.FindByTaxId("5417.000.011")!.Id);
        // A partial tax id finds nothing: the lookup is not by prefix.
        Assert.Null(customers.FindByTaxId("541700001"));
        Refused("O cliente já não existe na base Zenvitor.", () => customers.Read(99));
    }

    [Fact]
    public void A_reservation_is_saved_in_the_KDS_database_and_marks_its_table_until_moved_or_cancelled()
    {
        using var kds = new KdsDatabase();
        var reservations = new AccessTableReservationManager(_erp.Configuration, kds.Path);
        var at = DateTime.Today.AddDays(1).AddHours(20);
        // The expected argument is the UpdatedAt the caller last read, or null for a new
        // reservation.
        PosReservationDraft Draft(int id, DateTime? expected, int table, string name = "Maria", int people = 4, string status = "confirmada")
            => new(id, expected, name, "+244923000222", "", table, at, people, status, "Janela", "Aniversario");

        Refused("Indique o nome do cliente.", () => reservations.SaveReservation(Draft(0, null, 1, name: " ")));
        Refused("Selecione a mesa da reserva.", () => reservations.SaveReservation(Draft(0, null, 0)));
        Refused("O número de pessoas deve ser superior a zero.", () => reservations.SaveReservation(Draft(0, null, 1, people: 0)));
        Refused("A mesa selecionada já não existe no Zenvitor ERP.", () => reservations.SaveReservation(Draft(0, null, 99)));
        // An unknown status is an ArgumentOutOfRangeException, not a refusal message.
        Assert.StartsWith("O estado de reserva 'talvez' não é suportado pelo contrato KDS.",
            Assert.Throws<ArgumentOutOfRangeException>(() => reservations.SaveReservation(Draft(0, null, 1, status: "talvez"))).Message);

        var saved = reservations.SaveReservation(Draft(0, null, 1));
        var reservation = saved.Reservation;
        Assert.Equal(("", "CONFIRMED", "1", "Sala Principal", "ERP", "PENDING"),
            (saved.ProjectionWarning, reservation.Status, reservation.TableName, reservation.RoomName, reservation.Origin, reservation.SyncStatus));
        // The code is built from a fixed prefix, 14 digits and 4 digits.
        Assert.Matches(@"^ERP-54171234501-\d{14}-\d{4}$", reservation.Code);
        Assert.Equal(new[] { "True", "Maria" }, _erp.Row("SELECT RESERVADA, ReservaNome FROM MESAS WHERE ID=1"));
        Assert.Equal(10, reservations.ReadReservationTables().Count);

        // A stale UpdatedAt is refused rather than overwriting the stored reservation.
        Refused("A reserva foi alterada pelo sincronizador ou por outro posto. Atualize a lista antes de continuar.",
            () => reservations.SaveReservation(Draft(reservation.Id, reservation.UpdatedAt!.Value.AddMinutes(-1), 7)));
        var moved = reservations.SaveReservation(Draft(reservation.Id, reservation.UpdatedAt, 7, people: 6)).Reservation;
        Assert.Equal(("E1", 6), (moved.TableName, moved.People));
        Assert.Empty(reservations.ReadReservations(1));
        // Moving the reservation to table 7 clears the mark and name on table 1.
        Assert.Equal(new[] { "False", "" }, _erp.Row("SELECT RESERVADA, ReservaNome FROM MESAS WHERE ID=1"));

        var cancelled = reservations.ChangeReservationStatus(moved.Id, moved.UpdatedAt, "cancelada").Reservation;
        Assert.Equal(("CANCELLED", false), (cancelled.Status, cancelled.IsActive));
        Assert.Equal(moved.Id, Assert.Single(reservations.ReadReservations(7)).Id);
        // Cancelling clears table 7's mark, though the reservation is still listed for that table.
        Assert.Equal("False", _erp.Scalar("SELECT RESERVADA FROM MESAS WHERE ID=7"));
    }
}
