namespace Zenvitor.PosGourmet.Infrastructure;

using Zenvitor.PosGourmet.Core;
using Microsoft.Win32;

/// <summary>
/// Representação editável de uma entidade comercial antes de inclusão ou edição no ERP.
/// </summary>
/// <param name="Id">Identificador na tabela do ERP.</param>
/// <param name="Name">Nome ou designação da entidade.</param>
/// <param name="TaxId">Número de contribuinte fiscal (NIF).</param>
/// <param name="Phone">Telefone de registo.</param>
/// <param name="Email">Correio eletrónico de registo.</param>
/// <param name="Address">Morada de residência.</param>
public sealed record ErpCustomerDraft(
    int Id,
    string Name,
    string? TaxId,
    string? Phone,
    string? Email,
    string? Address);
