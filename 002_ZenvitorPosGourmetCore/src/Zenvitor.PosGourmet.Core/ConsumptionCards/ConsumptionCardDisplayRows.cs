/*
 * Builds the fixed two-row texts for the customer line display at each stage of a card operation:
 * waiting for a card, card read, processing, completed load and refusal. Amounts use two-decimal
 * N2 formatting followed by Kz.
 */
using Zenvitor.PosGourmet.Core.Contracts;

namespace Zenvitor.PosGourmet.Core.ConsumptionCards;

/// <summary>Two-line customer display projections. They contain no card cost or document data.</summary>
public static class ConsumptionCardDisplayRows
{
    public static IReadOnlyList<LineDisplayRow> Idle()
        => [new("ZENVITOR CARTOES"), new("PASSE O CARTAO")];

    /// <summary>
    /// Shows the masked card number instead of the raw serial, along with the balance replayed from
    /// the aggregate's movements.
    /// </summary>
    public static IReadOnlyList<LineDisplayRow> Card(ConsumptionCardAggregate aggregate)
        => [new("CARTAO " + aggregate.Card.MaskedNumber), new("SALDO", $"{aggregate.AvailableBalance:N2} Kz")];

    public static IReadOnlyList<LineDisplayRow> Processing(decimal amount)
        => [new("A PROCESSAR"), new("VALOR", $"{amount:N2} Kz")];

    public static IReadOnlyList<LineDisplayRow> Completed(decimal amount, decimal newBalance)
        => [new("CARGA", $"{amount:N2} Kz"), new("NOVO SALDO", $"{newBalance:N2} Kz")];

    public static IReadOnlyList<LineDisplayRow> Failed()
        => [new("OPERACAO RECUSADA"), new("SALDO INALTERADO")];
}
