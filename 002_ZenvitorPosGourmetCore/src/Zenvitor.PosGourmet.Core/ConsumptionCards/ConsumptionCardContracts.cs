/*
 * Contracts for consumption cards: statuses, ledger movement types, balances computed by replaying
 * movements, serial normalisation and masking, and the reader and repository interfaces. No
 * balance is stored here. Both Available and Financial sum a signed effect for each movement in
 * the list, and a reversal negates the effect of the movement it points to. Repository mutations
 * take an expected revision, and Transfer changes two cards in a single call.
 */
namespace Zenvitor.PosGourmet.Core.ConsumptionCards;

public enum ConsumptionCardStatus
{
    Available = 0,
    /// <summary>
    /// Alias sharing value 0 with Available, so the two names compare equal.
    /// </summary>
    Ready = Available,
    InUse = 1,
    Blocked = 2
}

public enum ConsumptionCardSessionStatus
{
    Open = 0,
    Closed = 1
}

/// <summary>Tipos do razão do cartão; o sinal de cada um nos saldos está em <see cref="ConsumptionCardBalances"/>.</summary>
public enum ConsumptionCardMovementType
{
    TopUp = 0,
    Consumption = 1,
    Refund = 2,
    TransferIn = 3,
    TransferOut = 4,
    Reversal = 5
}

public static class ConsumptionCardBalances
{
    /// <summary>Saldo que o cliente ainda pode consumir.</summary>
    public static decimal Available(IEnumerable<ConsumptionCardMovement> movements)
        => Replay(movements, financial: false);

    /// <summary>Valor efectivamente recebido e ainda não devolvido nem transferido.</summary>
    public static decimal Financial(IEnumerable<ConsumptionCardMovement> movements)
        => Replay(movements, financial: true);

    /// <summary>
    /// Consumption lowers only the available balance. A top-up of 50 and a consumption of 20 give
    /// Available 30 and Financial 50; a later refund of 10 gives 20 and 40.
    /// </summary>
    private static decimal Replay(IEnumerable<ConsumptionCardMovement> movements, bool financial)
    {
        // Materialised once because the reversal branch searches this list for the movement being
        // reversed.
        var list = movements.ToList();
        // A reversal yields the negated effect of its target. A target that is itself a reversal,
        // or that is not in the list, contributes 0, so the recursion never goes more than one
        // level deep.
        decimal Effect(ConsumptionCardMovement movement) => movement.Type switch
        {
            ConsumptionCardMovementType.TopUp or ConsumptionCardMovementType.TransferIn => movement.Amount,
            ConsumptionCardMovementType.Consumption => financial ? 0m : -movement.Amount,
            ConsumptionCardMovementType.Refund or ConsumptionCardMovementType.TransferOut => -movement.Amount,
            _ => -(list.FirstOrDefault(x => x.Id == movement.ReversalOfMovementId && x.Type != ConsumptionCardMovementType.Reversal) is { } reversed
                ? Effect(reversed) : 0m)
        };
        // Rounds once on the total to 2 decimals with midpoints away from zero, not per movement.
        return Math.Round(list.Sum(Effect), 2, MidpointRounding.AwayFromZero);
    }
}

public static class CardSerialNormalizer
{
    /// <summary>Número de série como o leitor o entrega, sem espaços, separadores nem caracteres de controlo, em maiúsculas.</summary>
    public static string Normalize(string? raw)
    {
        // Keeps only letters and digits and upper-cases them invariantly, so " ab-12 34\r" becomes
        // "AB1234". Input with nothing left throws ArgumentException.
        var normalized = new string((raw ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (normalized.Length == 0) throw new ArgumentException("O número do cartão está vazio.", nameof(raw));
        return normalized;
    }

    /// <summary>Mostra só os últimos quatro caracteres do número.</summary>
    public static string Mask(string? number)
    {
        var value = (number ?? string.Empty).Trim();
        // Values of four characters or fewer come back unmasked; "AB123456" becomes "****3456".
        return value.Length <= 4 ? value : new string('*', value.Length - 4) + value[^4..];
    }
}

public sealed record ConsumptionCardRead(string RawValue, string SerialNumber, DateTime ReadAt);

public sealed class ConsumptionCardReadEventArgs(ConsumptionCardRead read) : EventArgs
{
    public ConsumptionCardRead Read { get; } = read;
}

public interface ICardReader
{
    bool IsRunning { get; }

    event EventHandler<ConsumptionCardReadEventArgs>? CardRead;

    event EventHandler<Exception>? ReaderError;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface IConsumptionCardRepository
{
    ConsumptionCardAggregate? FindBySerial(string normalizedSerialNumber);

    ConsumptionCardAggregate? FindById(int cardId);

    IReadOnlyList<ConsumptionCardAggregate> ReadOpenCards(int shiftId);

    ConsumptionCardAggregate Register(string normalizedSerialNumber, string displayNumber, ConsumptionCardActor actor);

    ConsumptionCardAggregate OpenSession(int cardId, int expectedRevision, int shiftId, ConsumptionCardActor actor);

    ConsumptionCardAggregate AppendMovement(int cardId, int expectedRevision, ConsumptionCardMovement movement);

    (ConsumptionCardAggregate Source, ConsumptionCardAggregate Destination) Transfer(
        int sourceCardId, int sourceExpectedRevision, ConsumptionCardMovement sourceMovement,
        int destinationCardId, int destinationExpectedRevision, ConsumptionCardMovement destinationMovement);
}
