/*
 * Payment methods, sales document types and the payment lines recorded against them, with several
 * flags computed rather than stored. PaymentMethod and SalesDocumentType derive their display text
 * and behaviour flags from trimmed, case-insensitive code comparisons. PaymentLine keeps its own
 * copies of the change and points flags and derives its terminal state from TerminalStatus.
 */
using System;

namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class PaymentMethod
{
    public int Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Falls back from Type to Description to a generated label: with Type blank, Description blank
    /// and Id 3, the result is "Modo 3".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Type)
        ? (string.IsNullOrWhiteSpace(Description) ? $"Modo {Id}" : Description)
        : Type;
    public string LedgerCode { get; set; } = string.Empty;
    /// <summary>
    /// True only when the trimmed ledger code is "NU" in any case, so " nu " allows change and
    /// "NUM" does not.
    /// </summary>
    public bool AllowsChange => LedgerCode.Trim().Equals("NU", StringComparison.OrdinalIgnoreCase);
    public string Currency { get; set; } = string.Empty;
    public bool IsCurrentAccount { get; set; }
    public bool IsBank { get; set; }
    public int BankId { get; set; }
    public int BankAccountId { get; set; }
    public bool SupportsPayments { get; set; }
    public bool SupportsReceipts { get; set; }

    public decimal PointsPerCurrencyUnit { get; set; }
    /// <summary>
    /// Any one of three tests makes a method count as points: a positive conversion rate, "PONTO"
    /// anywhere in Type, or a trimmed ledger code of "DE".
    /// </summary>
    public bool IsPoints =>
        PointsPerCurrencyUnit > 0
        || Type.Contains("PONTO", StringComparison.OrdinalIgnoreCase)
        || LedgerCode.Trim().Equals("DE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends the ledger code, untrimmed, in brackets when it is not blank: Type "Cartão" with
    /// code "CC" gives "Cartão [CC]".
    /// </summary>
    public string Detail => DisplayName
        + (string.IsNullOrWhiteSpace(LedgerCode) ? string.Empty : " [" + LedgerCode + "]");
}

public sealed class SalesDocumentType
{
    public int Id { get; set; }
    public string Abbreviation { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsFinancial { get; set; }
    public bool RequiresSettlement { get; set; }
    public bool IsCurrentAccount { get; set; }
    public bool AllowsNegativeQuantity { get; set; }
    public bool AllowsNegativeTotal { get; set; }
    public bool CanIgnoreStock { get; set; }
    public decimal MaximumDiscountPercent { get; set; }
    public bool CanRemoveLines { get; set; }
    public bool CanChangeQuantity { get; set; }
    public bool CanChangePrice { get; set; }
    public bool CanChangeDiscount { get; set; }
    public bool CanChangeTaxRate { get; set; }
    public bool CanChangeDescription { get; set; }
    public bool CanSplitAccount { get; set; }
    public bool CanMergeAccounts { get; set; }
    public bool CanTransferItems { get; set; }
    public bool CanChangeTable { get; set; }
    public int StockMovementId { get; set; } = 1;
    public string SaftInvoiceType { get; set; } = string.Empty;
    public string SaftSourceDocument { get; set; } = string.Empty;
    /// <summary>
    /// Payment is demanded only when the type is both financial and requires settlement.
    /// </summary>
    public bool PaymentRequired => IsFinancial && RequiresSettlement;
    /// <summary>
    /// Only a trimmed SAF-T invoice type of "FT", in any case, offers the receipt option.
    /// </summary>
    public bool ReceiptOptionAvailable =>
        SaftInvoiceType.Trim().Equals("FT", StringComparison.OrdinalIgnoreCase);

    public bool HandlesParticipation { get; set; }
    public string ParticipationLedgerCode { get; set; } = string.Empty;
    public int ParticipationDocumentTypeId { get; set; }
    public int ParticipationPaymentMethodId { get; set; }
    public int ParticipationDestinationAccountId { get; set; }
    /// <summary>
    /// Joins the parts even when they are empty, so an unnamed type shows as " — ".
    /// </summary>
    public string DisplayName => Abbreviation + " — " + Description;
}

public sealed class PaymentLine
{
    public int MethodId { get; set; }
    public string MethodName { get; set; } = string.Empty;
    public string LedgerCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// These flags are stored on the line, and this class does not derive them from any
    /// PaymentMethod.
    /// </summary>
    public bool AllowsChange { get; set; }
    public bool IsPoints { get; set; }
    public decimal PointsQuantity { get; set; }
    public TerminalPaymentStatus TerminalStatus { get; set; }
    public string TerminalTransactionId { get; set; } = string.Empty;
    public string TerminalProvider { get; set; } = string.Empty;
    public string TerminalApprovalCode { get; set; } = string.Empty;
    public bool IsParticipation { get; set; }
    public int ParticipationEntityId { get; set; }
    public string ParticipationExternalCode { get; set; } = string.Empty;
    public string ParticipationAuthorizationCode { get; set; } = string.Empty;
    public int DestinationAccountId { get; set; }
    public bool IsTerminalPayment => TerminalStatus != TerminalPaymentStatus.NotApplicable;
    /// <summary>
    /// Lines outside the terminal flow count at once, but terminal lines count only when Approved,
    /// so any other terminal status leaves the amount out.
    /// </summary>
    public bool CountsAsReceived =>
        TerminalStatus is TerminalPaymentStatus.NotApplicable or TerminalPaymentStatus.Approved;
}
