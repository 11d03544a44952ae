/*
 * Holds the order and payment data used when an account is closed, transferred or sent to the
 * kitchen; only payment settlement and line pricing carry logic, and the other types are plain
 * data carriers. PaymentSettlement collects payment lines through Add, derives received, missing
 * and change amounts from them and the tip, and PrepareForPosting validates and returns copies of
 * the counted lines with change taken out. OrderLine prices a line from quantity, unit price,
 * discount and its SelectedModifier entries, each priced per parent unit. Results pass every
 * figure through Money.Round.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class PaymentSettlement
{
    /// <summary>
    /// Threshold below which a missing or leftover amount is treated as zero, so rounding residue
    /// neither blocks settlement nor raises a change error.
    /// </summary>
    private const decimal Tolerance = 0.0001m;

    public List<PaymentLine> Payments { get; set; } = new();

    public decimal DocumentTotal { get; set; }

    public decimal Tip { get; set; }

    /// <summary>
    /// Only lines whose CountsAsReceived is true contribute, so every derived amount below ignores
    /// the other lines.
    /// </summary>
    public decimal TotalReceived => Money.Round(Payments.Where(x => x.CountsAsReceived).Sum(x => x.Amount));

    /// <summary>
    /// The tip is paid out of the received money first. Example with whole amounts: 60 received and
    /// a tip of 5 leaves 55 for the document; a tip larger than the receipts gives 0, not a
    /// negative value.
    /// </summary>
    public decimal AvailableForDocument => Math.Max(0m, Money.Round(TotalReceived - Tip));

    /// <summary>
    /// Missing and Change are each clamped at zero, so at most one of them is positive. With a
    /// document total of 50 and 55 available, Missing is 0 and Change is 5.
    /// </summary>
    public decimal Missing => Math.Max(0m, Money.Round(DocumentTotal - AvailableForDocument));

    public decimal Change => Math.Max(0m, Money.Round(AvailableForDocument - DocumentTotal));

    public bool IsSettled => Missing <= Tolerance;

    public bool HasChangeEnabledMethod => Payments.Any(x => x.AllowsChange);

    public PaymentLine Add(PaymentMethod method, decimal amount)
    {
        if (amount <= 0) throw new InvalidOperationException("Informe o valor recebido.");

        amount = Money.Round(amount);
        if (!method.AllowsChange && amount > Missing)
            amount = Missing;

        if (amount <= 0) throw new InvalidOperationException("A conta já está saldada para esta modalidade.");

        var line = new PaymentLine
        {
            MethodId = method.Id,
            MethodName = method.DisplayName,
            LedgerCode = method.LedgerCode,
            Amount = amount,
            AllowsChange = method.AllowsChange,
            IsPoints = method.IsPoints,
            PointsQuantity = method.IsPoints ? Money.Round(amount * method.PointsPerCurrencyUnit) : 0
        };

        Payments.Add(line);
        return line;
    }

    /// <summary>
    /// When payment is not required, every check is skipped, including the change check. The empty
    /// list is tested before settlement, so a call with no payments reports that error rather than
    /// an unsettled account.
    /// </summary>
    public void Validate(bool paymentRequired)
    {
        if (!paymentRequired) return;
        if (Payments.Count == 0)
            throw new InvalidOperationException("Nenhuma modalidade de pagamento informada.");
        if (!IsSettled)
            throw new InvalidOperationException("A conta ainda não está saldada.");
        if (Change > Tolerance && !HasChangeEnabledMethod)
            throw new InvalidOperationException("Existe troco, mas nenhum dos pagamentos permite troco. Normalmente apenas Numerário deve gerar troco.");
    }

    /// <summary>
    /// Builds new PaymentLine objects, so the stored Payments keep their full amounts. Lines that
    /// do not count as received are left out here, matching how TotalReceived is computed.
    /// </summary>
    public List<PaymentLine> PrepareForPosting(bool paymentRequired)
    {
        Validate(paymentRequired);

        var payments = Payments
            .Where(x => x.CountsAsReceived)
            .Select(x => new PaymentLine
            {
                MethodId = x.MethodId,
                MethodName = x.MethodName,
                LedgerCode = x.LedgerCode,
                Amount = Money.Round(x.Amount),
                AllowsChange = x.AllowsChange,
                IsPoints = x.IsPoints,
                PointsQuantity = x.PointsQuantity,
                TerminalTransactionId = x.TerminalTransactionId,
                TerminalProvider = x.TerminalProvider,
                TerminalApprovalCode = x.TerminalApprovalCode,
                TerminalStatus = x.TerminalStatus,
                IsParticipation = x.IsParticipation,
                ParticipationEntityId = x.ParticipationEntityId,
                ParticipationExternalCode = x.ParticipationExternalCode,
                ParticipationAuthorizationCode = x.ParticipationAuthorizationCode,
                DestinationAccountId = x.DestinationAccountId
            })
            .ToList();

        // Change is taken from change-enabled lines in list order until it is used up. Example:
        // change 5 with cash lines of 3 and then 10 turns the first into 0 and the second into 8.
        var remainingChange = Change;
        foreach (var line in payments.Where(x => x.AllowsChange))
        {
            var deducted = Math.Min(line.Amount, remainingChange);
            line.Amount = Money.Round(line.Amount - deducted);
            remainingChange = Money.Round(remainingChange - deducted);
            if (remainingChange <= Tolerance) break;
        }

        // Leftover change means the change-enabled lines could not absorb it; with no such lines
        // at all, the whole change remains.
        if (remainingChange > Tolerance)
            throw new InvalidOperationException("Existe troco, mas não foi possível deduzi-lo dos pagamentos permitidos.");

        // Lines reduced to zero by the change deduction are dropped from the result.
        return payments.Where(x => x.Amount > Tolerance).ToList();
    }
}

public sealed class CloseAccountRequest
{
    public string CustomerName { get; set; } = "Consumidor final";
    public string CustomerTaxId { get; set; } = "999999999";
    public string CustomerTaxCountryCode { get; set; } = "AO";
    public int CustomerId { get; set; }
    public string CustomerPhone { get; set; } = string.Empty;
    public int SalesDocumentTypeId { get; set; }
    public bool NonItemizedPrint { get; set; }
    public bool SendByWhatsApp { get; set; }
    /// <summary>
    /// Defaults to an empty settlement, so callers can add payments without creating one.
    /// </summary>
    public PaymentSettlement Settlement { get; set; } = new();
    public bool IssueReceiptAfterInvoice { get; set; }
    public int HotelReservationRoomId { get; set; }
    public int HotelGuestId { get; set; }
    public string HotelGuestName { get; set; } = string.Empty;
    public string HotelRoomNumber { get; set; } = string.Empty;
}

public sealed record CloseAccountResult(
    decimal Change,
    decimal TotalReceived,
    IReadOnlyList<PaymentLine> PaymentsForPosting);

public sealed record AccountLineSplit(Guid LineId, decimal Quantity);

public sealed record AccountTransferMove(Guid SourceAccountId, Guid LineId, decimal Quantity);

public sealed class AccountTransferRequest
{
    public Guid LeftAccountId { get; set; }

    public DateTime ExpectedLeftUpdatedAt { get; set; }

    public Guid? RightAccountId { get; set; }

    public DateTime? ExpectedRightUpdatedAt { get; set; }

    public int? LeftTableId { get; set; }

    public int? RightTableId { get; set; }

    public bool IgnoreErpLockForLeftTable { get; set; }

    public bool IgnoreErpLockForRightTable { get; set; }

    public string OperatorName { get; set; } = string.Empty;

    public List<AccountTransferMove> Moves { get; set; } = new();
}

public sealed record AccountTransferResult(
    Account LeftAccount,
    Account RightAccount,
    AccountOperationLog Log);

public sealed class AccountOperationLog
{
    /// <summary>
    /// Each new instance gets a fresh id and a creation time in local clock time.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public Guid? AccountId { get; set; }

    public int? OperatorId { get; set; }

    public string OperatorName { get; set; } = string.Empty;

    public int? SourceTableId { get; set; }

    public int? DestinationTableId { get; set; }

    public string Operation { get; set; } = string.Empty;

    public int LeftAccountNumber { get; set; }

    public int? RightAccountNumber { get; set; }

    public string LeftTableBefore { get; set; } = string.Empty;

    public string LeftTableAfter { get; set; } = string.Empty;

    public string RightTableBefore { get; set; } = string.Empty;

    public string RightTableAfter { get; set; } = string.Empty;

    public List<AccountOperationLogLine> Lines { get; set; } = new();
}

public sealed class AccountOperationLogLine
{
    public string Direction { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public decimal Quantity { get; set; }

    public decimal Total { get; set; }
}

public sealed class OrderLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int ProductId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Unit { get; set; } = "UN";
    public decimal UnitFactor { get; set; } = 1;
    public decimal Quantity { get; set; }
    public decimal UnitGrossPrice { get; set; }
    public int PriceLevel { get; set; } = 1;
    public int PriceListId { get; set; }
    public string PriceListName { get; set; } = string.Empty;
    public decimal VatRate { get; set; }
    public decimal DiscountPercent { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public bool IsSent { get; set; }
    public bool IsRemoved { get; set; }

    /// <summary>
    /// Quando preenchido, esta linha nao representa um item vendido; representa um
    /// cancelamento do item indicado. A linha original permanece no extrato como rastro.
    /// </summary>
    public Guid? ReversesLineId { get; set; }

    /// <summary>Destino padrão do item lançado diretamente no ponto de venda.</summary>
    public string ProductionDestination { get; set; } = string.Empty;

    /// <summary>
    /// Indica que ProductionDestination foi escolhido explicitamente e deve prevalecer
    /// sobre a regra cadastrada por impressora de comandas.
    /// </summary>
    public bool HasExplicitProductionRouting { get; set; }

    /// <summary>
    /// Slots de 1 a 5 onde a linha deve sair na impressão de comanda. Vazio usa todos.
    /// </summary>
    public List<int> CommandPrinterSlots { get; set; } = new();

    /// <summary>
    /// Slots de 1 a 5 onde a linha deve aparecer nos monitores KDS. Vazio usa todos.
    /// </summary>
    public List<int> KdsMonitorSlots { get; set; } = new();

    public List<SelectedModifier> Modifiers { get; set; } = new();

    public string OnlineOrderId { get; set; } = string.Empty;

    public string OnlineOrderLineId { get; set; } = string.Empty;

    /// <summary>
    /// Ignora o efeito da linha no stock e no CMP quando uma regra comercial isenta movimento de inventário.
    /// </summary>
    public bool SuppressStockMovement { get; set; }

    /// <summary>
    /// The discount is a percentage applied to the base price before modifiers are added. Example:
    /// 2 × 10 at 10% gives a BaseTotal of 18; one modifier priced 1.5 per unit adds 2 × 1 × 1.5 =
    /// 3, for a Total of 21.
    /// </summary>
    public bool IsReversal => ReversesLineId.HasValue;

    /// <summary>
    /// Modifier totals are not discounted, because DiscountPercent enters only BaseTotal.
    /// </summary>
    public decimal BaseTotal => Money.Round(Quantity * UnitGrossPrice * (1m - DiscountPercent / 100m));
    public decimal ModifiersTotal => Money.Round(Modifiers.Sum(x => x.TotalFor(Quantity)));
    public decimal Total => Money.Round(BaseTotal + ModifiersTotal);

    /// <summary>
    /// Modifier ids are sorted before joining, so the same set in any order gives the same text:
    /// ids 7 and 3 both give "3,7". Repeated ids stay in the result, and a line with no modifiers
    /// gives an empty string.
    /// </summary>
    public string ModifierSignature => string.Join(
        ",",
        Modifiers.OrderBy(x => x.ModifierId).Select(x => x.ModifierId));
}

public sealed class SelectedModifier
{
    public int ModifierId { get; set; }
    public int ProductId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Unit { get; set; } = "UN";
    public decimal QuantityPerUnit { get; set; } = 1m;
    public decimal StockUnitFactor { get; set; } = 1m;
    public decimal UnitGrossPrice { get; set; }
    public decimal VatRate { get; set; }
    public bool IsOptional { get; set; }
    public bool ShowOnDocument { get; set; } = true;

    public bool MovesStock { get; set; }

    /// <summary>
    /// Scales with the parent line quantity, so a modifier priced per unit is charged once for each
    /// unit of the item it belongs to.
    /// </summary>
    public decimal TotalFor(decimal parentQuantity) => Money.Round(parentQuantity * QuantityPerUnit * UnitGrossPrice);
}

public sealed class KdsTicket
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Number { get; set; }
    public Guid AccountId { get; set; }
    public int TableId { get; set; }
    /// <summary>
    /// Tickets without an assigned destination fall back to this label.
    /// </summary>
    public string Destination { get; set; } = "GERAL";
    /// <summary>
    /// Both timestamps start at construction in local time; nothing in this class updates UpdatedAt
    /// later.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public KdsStatus Status { get; set; }
    public List<KdsTicketItem> Items { get; set; } = new();
}

public sealed class KdsTicketItem
{
    public Guid OrderLineId { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string ModifiersSummary { get; set; } = string.Empty;
    /// <summary>
    /// Each item has its own status besides the ticket status, so items on one ticket can be in
    /// different states.
    /// </summary>
    public KdsStatus Status { get; set; }
}
