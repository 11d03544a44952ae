/*
 * Keeps consumption cards, their sessions and their movements in process memory behind one lock.
 * It returns aggregates built from field-by-field copies, so callers never hold the stored
 * objects. Mutating calls check the caller's expected card revision and increment it on success,
 * which gives optimistic concurrency: a stale revision throws. Movements are accepted only against
 * the card's open active session. A repeated movement or transfer returns the current aggregate
 * instead of recording it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.PosGourmet.Core.ConsumptionCards;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class InMemoryConsumptionCardRepository : IConsumptionCardRepository
{
    /// <summary>
    /// One lock guards every read and write. Aggregate and the Require helpers take no lock
    /// themselves, so they must only run while a public method holds it.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<int, ConsumptionCard> _cards = new();
    private readonly Dictionary<Guid, ConsumptionCardSession> _sessions = new();
    /// <summary>
    /// A flat log of movements for all cards and sessions. Aggregate picks a card's movements by
    /// matching the SessionId of its active session.
    /// </summary>
    private readonly List<ConsumptionCardMovement> _movements = [];
    /// <summary>
    /// Ids start at 1 and are incremented on each successful Register.
    /// </summary>
    private int _nextCardId = 1;

    public ConsumptionCardAggregate? FindBySerial(string normalizedSerialNumber)
    {
        lock (_sync)
        {
            // This is a linear scan with a case-insensitive ordinal match. It returns the first
            // card whose serial matches, or null.
            var card = _cards.Values.FirstOrDefault(x => x.SerialNumber.Equals(normalizedSerialNumber, StringComparison.OrdinalIgnoreCase));
            return card == null ? null : Aggregate(card.Id);
        }
    }

    public ConsumptionCardAggregate? FindById(int cardId)
    {
        // An unknown id yields null here rather than the exception RequireCard would throw.
        lock (_sync) return _cards.ContainsKey(cardId) ? Aggregate(cardId) : null;
    }

    public IReadOnlyList<ConsumptionCardAggregate> ReadOpenCards(int shiftId)
    {
        lock (_sync)
        {
            // A card is listed only when its active session id resolves, that session is Open, and
            // it belongs to the requested shift. Results are sorted by display number using the
            // current culture, ignoring case.
            return _cards.Values
                .Where(card => card.ActiveSessionId.HasValue &&
                    _sessions.TryGetValue(card.ActiveSessionId.Value, out var session) &&
                    session.Status == ConsumptionCardSessionStatus.Open && session.ShiftId == shiftId)
                .OrderBy(card => card.DisplayNumber, StringComparer.CurrentCultureIgnoreCase)
                .Select(card => Aggregate(card.Id))
                .ToList();
        }
    }

    public ConsumptionCardAggregate Register(string normalizedSerialNumber, string displayNumber, ConsumptionCardActor actor)
    {
        lock (_sync)
        {
            // Because the comparison ignores case, "AB1" and "ab1" count as the same serial and
            // the second registration throws.
            if (_cards.Values.Any(x => x.SerialNumber.Equals(normalizedSerialNumber, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Já existe um cartão com este número de série.");
            var now = DateTime.Now;
            // A new card starts Available at revision 1 with no active session.
            var card = new ConsumptionCard { Id = _nextCardId++, SerialNumber = normalizedSerialNumber, DisplayNumber = displayNumber,
                Status = ConsumptionCardStatus.Available, Revision = 1, CreatedAt = now, UpdatedAt = now };
            _cards.Add(card.Id, card);
            return Aggregate(card.Id);
        }
    }

    public ConsumptionCardAggregate OpenSession(int cardId, int expectedRevision, int shiftId, ConsumptionCardActor actor)
    {
        lock (_sync)
        {
            var card = RequireCard(cardId);
            // The revision is checked before the session state. A stale caller therefore gets the
            // "changed at another workstation" error even if the card also has an open session.
            RequireRevision(card, expectedRevision);
            // Only an active session that is still Open blocks the call. An active id that points
            // to a session in another status is simply replaced.
            if (card.ActiveSessionId.HasValue && _sessions.TryGetValue(card.ActiveSessionId.Value, out var active) && active.Status == ConsumptionCardSessionStatus.Open)
                throw new InvalidOperationException("O cartão já possui uma sessão activa.");
            var session = new ConsumptionCardSession { Id = Guid.NewGuid(), CardId = cardId, ShiftId = shiftId,
                OpenedByOperatorId = actor.OperatorId, OpenedByOperatorName = actor.OperatorName,
                OpenedAtWorkstation = actor.Workstation, OpenedAt = DateTime.Now };
            _sessions.Add(session.Id, session);
            card.ActiveSessionId = session.Id;
            card.Status = ConsumptionCardStatus.InUse;
            // For example, two stations read revision 3. One opens a session and the card moves to
            // 4, so the other station's next call with 3 throws.
            card.Revision++;
            card.UpdatedAt = DateTime.Now;
            return Aggregate(cardId);
        }
    }

    public ConsumptionCardAggregate AppendMovement(int cardId, int expectedRevision, ConsumptionCardMovement movement)
    {
        lock (_sync)
        {
            // This is the idempotency check: a movement with the same Id, or with the same
            // OperationId, Type and SessionId, returns the current aggregate. It happens before
            // the revision check, so a retry carrying a stale revision still returns without
            // error.
            if (_movements.Any(x => x.Id == movement.Id || (x.OperationId == movement.OperationId && x.Type == movement.Type && x.SessionId == movement.SessionId)))
                return Aggregate(cardId);
            var card = RequireCard(cardId);
            RequireRevision(card, expectedRevision);
            RequireActiveSession(card, movement);
            // The movement is stored as a copy, so later changes to the caller's object do not
            // alter the log.
            _movements.Add(Clone(movement));
            card.Revision++;
            card.UpdatedAt = DateTime.Now;
            return Aggregate(cardId);
        }
    }

    public (ConsumptionCardAggregate Source, ConsumptionCardAggregate Destination) Transfer(
        int sourceCardId, int sourceExpectedRevision, ConsumptionCardMovement sourceMovement,
        int destinationCardId, int destinationExpectedRevision, ConsumptionCardMovement destinationMovement)
    {
        lock (_sync)
        {
            // A transfer is recognised by the source movement's OperationId. Two stored movements
            // mean the transfer already completed, and a retry just returns both aggregates. Any
            // other non-zero count throws.
            var existing = _movements.Where(x => x.OperationId == sourceMovement.OperationId).ToList();
            if (existing.Count == 2) return (Aggregate(sourceCardId), Aggregate(destinationCardId));
            if (existing.Count != 0) throw new InvalidOperationException("A transferência ficou incompleta e necessita de regularização.");
            // Every check for both cards runs before anything is written. A failure therefore
            // leaves both cards and the log unchanged.
            var source = RequireCard(sourceCardId);
            var destination = RequireCard(destinationCardId);
            RequireRevision(source, sourceExpectedRevision);
            RequireRevision(destination, destinationExpectedRevision);
            RequireActiveSession(source, sourceMovement);
            RequireActiveSession(destination, destinationMovement);
            _movements.Add(Clone(sourceMovement));
            _movements.Add(Clone(destinationMovement));
            source.Revision++; destination.Revision++;
            source.UpdatedAt = destination.UpdatedAt = DateTime.Now;
            return (Aggregate(sourceCardId), Aggregate(destinationCardId));
        }
    }

    /// <summary>
    /// Builds a snapshot of the card, the session its ActiveSessionId points to, and that session's
    /// movements ordered by CreatedAt. If there is no active session, the movement array is empty.
    /// The caller must hold the lock.
    /// </summary>
    private ConsumptionCardAggregate Aggregate(int cardId)
    {
        var card = RequireCard(cardId);
        ConsumptionCardSession? session = card.ActiveSessionId.HasValue && _sessions.TryGetValue(card.ActiveSessionId.Value, out var active) ? Clone(active) : null;
        var movements = session == null ? Array.Empty<ConsumptionCardMovement>() : _movements
            .Where(x => x.SessionId == session.Id).OrderBy(x => x.CreatedAt).Select(Clone).ToArray();
        return new ConsumptionCardAggregate { Card = Clone(card), Session = session, Movements = movements };
    }

    private ConsumptionCard RequireCard(int id)
    {
        if (!_cards.TryGetValue(id, out var card)) throw new InvalidOperationException("Cartão não encontrado.");
        return card;
    }

    private static void RequireRevision(ConsumptionCard card, int expectedRevision)
    {
        if (card.Revision != expectedRevision)
            throw new InvalidOperationException("O cartão foi alterado noutro posto. Volte a passá-lo no leitor.");
    }

    /// <summary>
    /// The movement must name the card's current active session. That session must exist, be Open,
    /// and carry the same shift as the movement.
    /// </summary>
    private void RequireActiveSession(ConsumptionCard card, ConsumptionCardMovement movement)
    {
        if (card.ActiveSessionId != movement.SessionId || !_sessions.TryGetValue(movement.SessionId, out var session) ||
            session.Status != ConsumptionCardSessionStatus.Open || session.ShiftId != movement.ShiftId)
            throw new InvalidOperationException("A sessão activa do cartão foi alterada.");
    }

    private static ConsumptionCard Clone(ConsumptionCard value) => new()
    {
        Id = value.Id, SerialNumber = value.SerialNumber, DisplayNumber = value.DisplayNumber, Status = value.Status,
        ActiveSessionId = value.ActiveSessionId, Revision = value.Revision, CreatedAt = value.CreatedAt, UpdatedAt = value.UpdatedAt
    };

    private static ConsumptionCardSession Clone(ConsumptionCardSession value) => new()
    {
        Id = value.Id, CardId = value.CardId, ShiftId = value.ShiftId, Status = value.Status,
        OpenedByOperatorId = value.OpenedByOperatorId, OpenedByOperatorName = value.OpenedByOperatorName,
        OpenedAtWorkstation = value.OpenedAtWorkstation, OpenedAt = value.OpenedAt,
        ClosedByOperatorId = value.ClosedByOperatorId, ClosedByOperatorName = value.ClosedByOperatorName,
        ClosedAt = value.ClosedAt, CloseReason = value.CloseReason, FiscalDocumentId = value.FiscalDocumentId
    };

    private static ConsumptionCardMovement Clone(ConsumptionCardMovement value) => new()
    {
        Id = value.Id, OperationId = value.OperationId, SessionId = value.SessionId, Type = value.Type, Amount = value.Amount,
        AvailableBalanceBefore = value.AvailableBalanceBefore, AvailableBalanceAfter = value.AvailableBalanceAfter,
        FinancialBalanceBefore = value.FinancialBalanceBefore, FinancialBalanceAfter = value.FinancialBalanceAfter,
        ShiftId = value.ShiftId, OperatorId = value.OperatorId, OperatorName = value.OperatorName,
        Workstation = value.Workstation, CreatedAt = value.CreatedAt, ReceiptId = value.ReceiptId, DocumentId = value.DocumentId,
        ReversalOfMovementId = value.ReversalOfMovementId, Description = value.Description
    };
}
