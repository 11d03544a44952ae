using Zenvitor.PosGourmet.Core.ConsumptionCards;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>Consumption cards in the company database (POS_CARTOES, POS_CARTAO_SESSOES, POS_CARTAO_MOVIMENTOS), tables the POS makes.</summary>
public sealed class ErpConsumptionCardTests : IDisposable
{
    private static readonly ConsumptionCardActor Actor = new(3, "Joao", "POSTO\\CAIXA");
    private readonly ErpDatabase _erp = new();

    public void Dispose() => _erp.Dispose();

    /// <summary>
    /// Takes session and shift from the card, so the card must have an open session.
    /// </summary>
    private static ConsumptionCardMovement Movement(ConsumptionCardAggregate card, ConsumptionCardMovementType type, decimal amount, Guid? operation = null) => new()
    {
        Id = Guid.NewGuid(), OperationId = operation ?? Guid.NewGuid(), SessionId = card.Session!.Id, Type = type, Amount = amount,
        ShiftId = card.Session.ShiftId, OperatorId = Actor.OperatorId, OperatorName = Actor.OperatorName, Workstation = Actor.Workstation,
        CreatedAt = DateTime.Now, Description = type.ToString()
    };

    private static void Refused(string message, Action action) => Assert.Equal(message, Assert.Throws<InvalidOperationException>(action).Message);

    [Fact]
    public void A_card_is_registered_once_opened_for_a_shift_and_charged_with_revision_checked_idempotent_movements()
    {
        var cards = new AccessConsumptionCardRepository(_erp.Configuration);
        Assert.False(cards.SchemaExists());
        cards.EnsureSchema();
        // A second call must find the schema in place and change nothing.
        cards.EnsureSchema();
        Assert.True(cards.SchemaExists());

        var card = cards.Register("CARD0001", "0001", Actor);
        Assert.Equal((ConsumptionCardStatus.Ready, 1, (Guid?)null), (card.Card.Status, card.Card.Revision, card.Card.ActiveSessionId));
        // The serial alone must be unique: a different visible number does not help.
        Refused("Já existe um cartão com este número de série.", () => cards.Register("CARD0001", "9999", Actor));

        // The second argument is the revision the caller expects. Opening the session raises it
        // from 1 to 2.
        card = cards.OpenSession(card.Card.Id, 1, 7, Actor);
        Assert.Equal((ConsumptionCardStatus.InUse, 2, 7, ConsumptionCardSessionStatus.Open), (card.Card.Status, card.Card.Revision, card.Session!.ShiftId, card.Session.Status));
        // Reusing revision 1 is refused as stale, before the active-session check is reached.
        Refused("O cartão foi alterado noutro posto. Volte a passá-lo no leitor.", () => cards.OpenSession(card.Card.Id, 1, 7, Actor));
        Refused("O cartão já possui uma sessão activa.", () => cards.OpenSession(card.Card.Id, 2, 7, Actor));

        var topUp = Movement(card, ConsumptionCardMovementType.TopUp, 5000m);
        card = cards.AppendMovement(card.Card.Id, 2, topUp);
        // The same movement appended again is not counted twice: the revision stays at 3.
        Assert.Equal(3, cards.AppendMovement(card.Card.Id, 2, topUp).Card.Revision);
        card = cards.AppendMovement(card.Card.Id, 3, Movement(card, ConsumptionCardMovementType.Consumption, 1250.5m));
        // 5000 - 1250.5 = 3749.5 available. FinancialBalance stays at the 5000 topped up.
        Assert.Equal((4, 2, 3749.5m, 5000m), (card.Card.Revision, card.Movements.Count, card.AvailableBalance, card.FinancialBalance));
        var otherShift = Movement(card, ConsumptionCardMovementType.Consumption, 1m);
        // A movement for shift 8 does not match the session opened in shift 7.
        otherShift.ShiftId = 8;
        Refused("A sessão activa do cartão foi alterada.", () => cards.AppendMovement(card.Card.Id, 4, otherShift));
        Refused("O cartão foi alterado noutro posto. Volte a passá-lo no leitor.",
            () => cards.AppendMovement(card.Card.Id, 3, Movement(card, ConsumptionCardMovementType.Consumption, 1m)));

        Assert.Equal(card.Card.Id, cards.FindBySerial("CARD0001")!.Card.Id);
        Assert.Equal(card.Card.Id, Assert.Single(cards.ReadOpenCards(7)).Card.Id);
        Assert.Empty(cards.ReadOpenCards(8));
        Assert.Null(cards.FindById(99));
    }

    [Fact]
    public void A_transfer_moves_balance_between_two_open_cards_once()
    {
        var cards = new AccessConsumptionCardRepository(_erp.Configuration);
        cards.EnsureSchema();
        var source = cards.OpenSession(cards.Register("CARD0001", "0001", Actor).Card.Id, 1, 7, Actor);
        source = cards.AppendMovement(source.Card.Id, 2, Movement(source, ConsumptionCardMovementType.TopUp, 3000m));
        var destination = cards.OpenSession(cards.Register("CARD0002", "0002", Actor).Card.Id, 1, 7, Actor);
        var operation = Guid.NewGuid();
        var outgoing = Movement(source, ConsumptionCardMovementType.TransferOut, 1000m, operation);
        var incoming = Movement(destination, ConsumptionCardMovementType.TransferIn, 1000m, operation);

        var (from, to) = cards.Transfer(source.Card.Id, 3, outgoing, destination.Card.Id, 2, incoming);
        // The same operation repeated changes nothing: the source stays at revision 4 and the
        // destination at 3.
        var (again, _) = cards.Transfer(source.Card.Id, 3, outgoing, destination.Card.Id, 2, incoming);

        Assert.Equal((2000m, 1000m, 4, 3), (from.AvailableBalance, to.AvailableBalance, from.Card.Revision, to.Card.Revision));
        Assert.Equal(4, again.Card.Revision);
        // Exactly one out and one in row share the operation GUID.
        Assert.Equal("2", _erp.Scalar($"SELECT Count(*) FROM POS_CARTAO_MOVIMENTOS WHERE OPERACAO_GUID='{operation:D}'"));
    }

    [Fact]
    public void An_older_card_table_is_completed_with_the_missing_columns_and_their_defaults()
    {
        // A table without the revision, session and date columns, as earlier POS_CARTOES tables
        // had.
        _erp.Execute("CREATE TABLE POS_CARTOES (ID COUNTER PRIMARY KEY, SERIAL_NUMERO VARCHAR(128), NUMERO_VISIVEL VARCHAR(80), ESTADO SMALLINT)",
            "INSERT INTO POS_CARTOES (SERIAL_NUMERO, NUMERO_VISIVEL) VALUES ('OLD0001', '0001')");
        var cards = new AccessConsumptionCardRepository(_erp.Configuration);
        Assert.False(cards.SchemaExists());

        cards.EnsureSchema();

        var old = cards.FindBySerial("OLD0001")!.Card;
        // The added columns are filled with their defaults on the existing row: Ready, revision 1,
        // no session, and current dates.
        Assert.Equal((ConsumptionCardStatus.Ready, 1, (Guid?)null), (old.Status, old.Revision, old.ActiveSessionId));
        Assert.True(old.CreatedAt > DateTime.Today.AddDays(-1) && old.UpdatedAt > DateTime.Today.AddDays(-1));
        Assert.Equal(2, cards.OpenSession(old.Id, 1, 1, Actor).Card.Revision);
        Assert.True(cards.SchemaExists());
    }
}
