/*
 * Mutable record of one entity's share of an amount, with its tax id, provider type, external
 * codes, and the ERP and credit note documents tied to it.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class ParticipationAllocation
{
    public int EntityId { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public string EntityTaxId { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal Percentage { get; set; }
    public ParticipationProviderType ProviderType { get; set; }
    public string ExternalCode { get; set; } = string.Empty;
    /// <summary>
    /// Each new instance gets its own random companion and credit account ids unless they are set
    /// afterwards.
    /// </summary>
    public Guid CompanionAccountId { get; set; } = Guid.NewGuid();
    public string BeneficiaryReference { get; set; } = string.Empty;
    public string AuthorizationCode { get; set; } = string.Empty;
    public Guid CreditAccountId { get; set; } = Guid.NewGuid();
    public int DocumentTypeId { get; set; }
    public int ErpDocumentId { get; set; }
    public string ErpDocumentNumber { get; set; } = string.Empty;
    public int CreditNoteDocumentId { get; set; }
    public string CreditNoteDocumentNumber { get; set; } = string.Empty;
}
