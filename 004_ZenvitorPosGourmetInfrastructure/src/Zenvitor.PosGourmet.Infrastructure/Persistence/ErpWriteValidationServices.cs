/*
 * Holds one result as an immutable record of ids, names, a total and a flag.
 */
namespace Zenvitor.PosGourmet.Infrastructure
{
    /// <summary>
    /// Records compare by value, so two results are equal only when all eight fields match.
    /// </summary>
    public sealed record ErpWriteValidationResult(
        int DocumentId,
        int ItemId,
        int TableId,
        string TableName,
        int ProductId,
        string ProductName,
        decimal Total,
        bool CleanupVerified);
}
