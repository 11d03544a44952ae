/*
 * Pairs an account with the line count and total quantity imported into it.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed record OnlineOrderAcceptance(
    Account Account,
    int ImportedLines,
    decimal ImportedQuantity);
