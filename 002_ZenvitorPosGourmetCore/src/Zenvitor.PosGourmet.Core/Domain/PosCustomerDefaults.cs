/*
 * Recognises the anonymous final consumer and gives it a fixed tax id, leaving other customers'
 * tax ids trimmed.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public static class PosCustomerDefaults
{
    public const string FinalConsumerName = "Consumidor final";
    public const string FinalConsumerTaxId = "999999999";

    /// <summary>
    /// A positive id is never a final consumer; id 0 with a blank name or " consumidor FINAL " is.
    /// </summary>
    public static bool IsFinalConsumer(int customerId, string customerName)
        => customerId <= 0
           && (string.IsNullOrWhiteSpace(customerName)
               || customerName.Trim().Equals(
                   FinalConsumerName,
                   StringComparison.OrdinalIgnoreCase));

    public static string NormalizeTaxId(
        int customerId,
        string customerName,
        string taxId)
        => IsFinalConsumer(customerId, customerName)
            ? FinalConsumerTaxId
            : taxId?.Trim() ?? string.Empty;
}
