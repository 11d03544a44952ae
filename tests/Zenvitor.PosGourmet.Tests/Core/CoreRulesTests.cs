/*
 * Unit tests for the core rules, with no UI or database. They cover how a payment settlement caps
 * amounts, gives and deducts change, counts points and ignores unapproved terminal payments. They
 * check how the stock policy subtracts quantities held by every open account and by stock-moving
 * modifiers, and which document types it skips. They check the Portuguese amount-in-words text,
 * accent-insensitive search, fixed-width line-display rows and the consumption card's display rows
 * and balance.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.ConsumptionCards;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;

namespace Zenvitor.PosGourmet.Tests.Core;

public class PaymentSettlementTests
{
    /// <summary>
    /// Cash and Card differ in that only a cash line may exceed the missing amount and give change.
    /// </summary>
    private static readonly PaymentMethod Cash = new() { Id = 1, Type = "Numerário", LedgerCode = "NU" };
    private static readonly PaymentMethod Card = new() { Id = 2, Type = "Multicaixa", LedgerCode = "MC" };

    [Fact]
    public void Cash_gives_change_that_is_deducted_before_posting()
    {
        // 1 000 by card plus 500 in cash against 1 250 leaves 250 of change.
        var settlement = new PaymentSettlement { DocumentTotal = 1250m };
        settlement.Add(Card, 1000m);
        settlement.Add(Cash, 500m);

        Assert.True(settlement.IsSettled);
        Assert.Equal(250m, settlement.Change);
        var posted = settlement.PrepareForPosting(paymentRequired: true);
        // Change comes off the cash line before posting: 500 − 250 = 250, while the card keeps its
        // 1 000.
        Assert.Equal(new[] { 1000m, 250m }, posted.Select(x => x.Amount));
    }

    [Fact]
    public void A_method_without_change_is_capped_at_the_missing_amount_and_refused_once_settled()
    {
        var settlement = new PaymentSettlement { DocumentTotal = 800m };
        // The card line is cut to the 800 missing; once nothing is missing, another card line is
        // refused.
        Assert.Equal(800m, settlement.Add(Card, 1000m).Amount);
        var error = Assert.Throws<InvalidOperationException>(() => settlement.Add(Card, 10m));
        Assert.Equal("A conta já está saldada para esta modalidade.", error.Message);
    }

    [Fact]
    public void Change_without_a_change_method_is_refused()
    {
        var settlement = new PaymentSettlement { DocumentTotal = 800m };
        settlement.Add(Card, 800m);
        // Lowering the total after paying leaves 100 overpaid on a method that cannot give change,
        // which Validate rejects.
        settlement.DocumentTotal = 700m;
        var error = Assert.Throws<InvalidOperationException>(() => settlement.Validate(paymentRequired: true));
        Assert.StartsWith("Existe troco, mas nenhum dos pagamentos permite troco.", error.Message);
    }

    [Fact]
    public void Points_are_counted_by_the_method_rate()
    {
        var points = new PaymentMethod { Id = 3, Type = "Pontos", PointsPerCurrencyUnit = 0.5m };
        var settlement = new PaymentSettlement { DocumentTotal = 300m };
        var line = settlement.Add(points, 300m);
        Assert.True(line.IsPoints);
        // Points are the amount times the method rate: 300 × 0.5 = 150.
        Assert.Equal(150m, line.PointsQuantity);
    }

    [Fact]
    public void Terminal_payments_count_only_when_approved()
    {
        var settlement = new PaymentSettlement { DocumentTotal = 500m };
        var line = settlement.Add(Card, 500m);
        line.TerminalStatus = TerminalPaymentStatus.Processing;
        // A line still processing at the terminal adds nothing to the amount received, so posting
        // is refused.
        Assert.Equal(0m, settlement.TotalReceived);
        Assert.Throws<InvalidOperationException>(() => settlement.PrepareForPosting(paymentRequired: true));

        line.TerminalStatus = TerminalPaymentStatus.Approved;
        Assert.True(settlement.IsSettled);
        Assert.Single(settlement.PrepareForPosting(paymentRequired: true));
    }
}

public class StockPolicyTests
{
    /// <summary>
    /// Two open accounts of the same document type compete for the burger's stock of 5. The
    /// burger's cheese modifier draws on a separate product with stock 3.
    /// </summary>
    private static PosState State(out Account first, out Account second)
    {
        var component = new Product { Id = 2, Name = "Queijo", ControlsStock = true, Stock = 3m };
        var burger = new Product
        {
            Id = 1, Name = "Hambúrguer", ControlsStock = true, Stock = 5m,
            Modifiers = { new ProductModifier { Id = 10, ProductId = 2, Description = "Queijo", MovesStock = true, QuantityPerUnit = 1m } }
        };
        first = new Account { SalesDocumentTypeId = 1 };
        second = new Account { SalesDocumentTypeId = 1 };
        return new PosState
        {
            Products = { burger, component },
            SalesDocumentTypes = { new SalesDocumentType { Id = 1, StockMovementId = 1 } },
            Accounts = { first, second }
        };
    }

    /// <summary>
    /// With cheese, each burger also takes one unit of product 2, taken from its stock.
    /// </summary>
    private static OrderLine Line(decimal quantity, bool withCheese = false) => new()
    {
        ProductId = 1, Quantity = quantity,
        Modifiers = withCheese ? new List<SelectedModifier> { new() { ModifierId = 10, ProductId = 2, MovesStock = true, QuantityPerUnit = 1m } } : new()
    };

    [Fact]
    public void Stock_reserved_by_other_open_accounts_is_not_available()
    {
        var state = State(out var first, out var second);
        first.Lines.Add(Line(4m));
        second.Lines.Add(Line(2m));

        var error = Assert.Throws<InvalidOperationException>(() => PosStockPolicy.Validate(state, second, state.SalesDocumentTypes[0]));
        // The second account may use only 5 − 4 = 1, since the first account's 4 are held, so a
        // request for 2 fails.
        Assert.Contains("Stock insuficiente para «Hambúrguer»: disponível 1; solicitado 2.", error.Message);
        // The projection subtracts every open line: 5 − 4 − 2 = −1.
        Assert.Equal(-1m, PosStockPolicy.Project(state).Single(x => x.ProductId == 1).AvailableQuantity);
    }

    [Fact]
    public void Modifier_components_consume_their_own_stock()
    {
        var state = State(out var first, out _);
        first.Lines.Add(Line(4m, withCheese: true));
        var error = Assert.Throws<InvalidOperationException>(() => PosStockPolicy.Validate(state, first, state.SalesDocumentTypes[0]));
        // Four burgers with cheese need 4 cheese against a stock of 3, so the error names the
        // cheese.
        Assert.Contains("«Queijo»", error.Message);
    }

    [Fact]
    public void Documents_that_ignore_stock_or_do_not_move_it_are_not_checked()
    {
        var state = State(out var first, out _);
        first.Lines.Add(Line(50m));
        Assert.Throws<InvalidOperationException>(() => PosStockPolicy.Validate(state, first, state.SalesDocumentTypes[0]));
        // The same 50 pass when the document type may ignore stock or has StockMovementId 0.
        Assert.Null(Record.Exception(() => PosStockPolicy.Validate(state, first, new SalesDocumentType { Id = 2, StockMovementId = 1, CanIgnoreStock = true })));
        Assert.Null(Record.Exception(() => PosStockPolicy.Validate(state, first, new SalesDocumentType { Id = 3, StockMovementId = 0 })));
    }
}

public class TextAndDisplayTests
{
    [Theory]
    [InlineData(1, "Um Kwanza")]
    [InlineData(100, "Cem Kwanzas")]
    [InlineData(1234, "Mil duzentos e trinta e quatro Kwanzas")]
    [InlineData(2.5, "Dois Kwanzas e cinquenta Cêntimos")]
    [InlineData(-21, "Menos vinte e um Kwanzas")]
    [InlineData(2000000, "Dois milhões Kwanzas")]
    public void Amount_in_words(decimal value, string expected)
        => Assert.Equal(expected, PortugueseAmountInWords.Format(value));

    [Fact]
    public void Amount_in_words_refuses_values_past_the_maximum()
        => Assert.Throws<ArgumentOutOfRangeException>(() => PortugueseAmountInWords.Format(1_000_000_000_000m));

    [Fact]
    public void Text_search_ignores_accents_and_case()
    {
        Assert.True(TextSearch.Contains("Galão com Açúcar", "galao com acu"));
        Assert.False(TextSearch.Contains(null, "x"));
        // A null text fails to match "x" but matches a query made only of whitespace.
        Assert.True(TextSearch.Contains(null, " "));
    }

    [Theory]
    [InlineData("TOTAL", "1 250,00", 20, "TOTAL       1 250,00")]
    [InlineData("HAMBURGUER DA CASA GRANDE", "9,99", 20, "HAMBURGUER DA C 9,99")]
    [InlineData("X", "123456789012345678901234", 20, "56789012345678901234")]
    [InlineData(" A\tB\n", "", 6, "A B   ")]
    public void Line_display_rows_fit_the_columns(string left, string right, int columns, string expected)
        => Assert.Equal(expected, LineDisplayFormatter.Format(new LineDisplayRow(left, right), columns));

    [Fact]
    public void Consumption_card_rows_show_the_masked_number_and_the_ledger_balance()
    {
        var aggregate = new ConsumptionCardAggregate
        {
            Card = new ConsumptionCard { SerialNumber = "04A1B2C3D4" },
            Movements = new[]
            {
                new ConsumptionCardMovement { Type = ConsumptionCardMovementType.TopUp, Amount = 5000m },
                new ConsumptionCardMovement { Type = ConsumptionCardMovementType.Consumption, Amount = 1200m }
            }
        };
        var rows = ConsumptionCardDisplayRows.Card(aggregate);
        Assert.Equal("CARTAO ******C3D4", rows[0].Left);
        // The balance row shows the top-up minus the consumption, 5 000 − 1 200 = 3 800, while the
        // first row masks the serial to its last four characters.
        Assert.Equal($"{3800m:N2} Kz", rows[1].Right);
        Assert.Equal(5000m, aggregate.FinancialBalance);
    }
}
