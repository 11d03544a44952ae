/*
 * Groups the writer's lookup and numbering data into private immutable records, so the values
 * travel together as one object with value equality. The only derived value is the payment flag on
 * the document type.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed partial class AccessErpFiscalDocumentWriter
{
    private sealed partial record ProductInfo(
        int Id,
        string LegacyCode,
        string Name,
        int VatId,
        decimal VatRate,
        bool MovesStock,
        int BaseUnitId,
        int SalesUnitId,
        decimal SalesFactor,
        string Unit);

    /// <summary>
    /// Each positional parameter becomes an init-only property, and equality compares all eighteen
    /// of them.
    /// </summary>
    private sealed record DocumentTypeInfo(
        int Id,
        string Code,
        string Description,
        string SaftInvoiceType,
        string SaftSourceDocument,
        int FinancialMovement,
        int StockMovement,
        bool Financial,
        bool RequiresSettlement,
        bool ProcessesVat,
        bool UpdateAverageCost,
        bool UpdateLastCost,
        bool Stock,
        bool CurrentAccount,
        bool AllowsNegativeQuantity,
        bool AllowsNegativeTotal,
        int AuthorizationLevel,
        bool IsSettlementDocument)
    {
        /// <summary>
        /// Both flags must be true; for example, Financial true and RequiresSettlement false gives
        /// false.
        /// </summary>
        public bool PaymentRequired => Financial && RequiresSettlement;
    }

    /// <summary>
    /// ReservedNumerator reuses this row's id, prefix, suffix and per-warehouse flag, and pairs a
    /// new number with a previous document id and hash.
    /// </summary>
    private sealed record NumeratorRow(
        int Id,
        int TypeId,
        int WarehouseId,
        int Year,
        string Prefix,
        string Suffix,
        int Number,
        DateTime InitialDate,
        DateTime FinalDate,
        DateTime LastDate,
        int LastDocumentId,
        string LastHash,
        bool PerWarehouse);

    private sealed partial record ReservedNumerator(
        int Id,
        int NewNumber,
        string Prefix,
        string Suffix,
        bool PerWarehouse,
        int PreviousDocumentId,
        string PreviousHash);
}
