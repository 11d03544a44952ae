/*
 * Plain immutable records for a customer, a tax-id lookup result and a current-account line, plus
 * a fixed list of tax-id countries. They only hold values. The only logic is the computed display
 * names and the static country table.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// DisplayName falls back to Name alone when Code is null, empty or whitespace, so Code "" with
/// Name "Loja" gives "Loja".
/// </summary>
public sealed record ErpCustomer(
    int Id,
    string Code,
    string Name,
    string TaxId,
    string Phone,
    string Email,
    string Address,
    decimal Balance,
    decimal CreditLimit,
    decimal Points,
    decimal PointsValue)
{
    /// <summary>Código + nome no formato usado na lista de clientes da API (ex.: "RESTANTES — Loja DO-AG3").</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} — {Name}";
}

/// <summary>Resultado da consulta ao MGTO/API Zenvitor para o NIF: nome/contactos preencher nos campos.</summary>
public sealed record ErpTaxIdResult(
    bool Valid,
    string Name,
    string TaxId,
    string Phone,
    string Email,
    string Address,
    string Locality,
    string Province,
    string Country,
    string TaxStatus,
    string Message);

public sealed record TaxIdCountry(
    string Code,
    string Name,
    string DocumentName,
    string ValidationSource)
{
    /// <summary>
    /// Joins Name and DocumentName with an em dash, such as "Angola — NIF", and has no fallback
    /// when either is empty.
    /// </summary>
    public string DisplayName => $"{Name} — {DocumentName}";

    /// <summary>
    /// Built once, when the type initializes, and shared by every caller. It holds seven entries.
    /// </summary>
    public static IReadOnlyList<TaxIdCountry> Supported { get; } = new[]
    {
        new TaxIdCountry("AO", "Angola", "NIF", "API Zenvitor"),
        new TaxIdCountry("PT", "Portugal", "NIF / VAT", "VIES — Comissão Europeia"),
        new TaxIdCountry("BR", "Brasil", "CPF / CNPJ", "Dígito de controlo"),
        new TaxIdCountry("CN", "China", "Código de Crédito Social", "Norma nacional chinesa"),
        new TaxIdCountry("ZA", "África do Sul", "VAT", "Formato SARS"),
        new TaxIdCountry("LB", "Líbano", "Nº fiscal / VAT", "Formato local"),
        new TaxIdCountry("OTHER", "Outro país", "Identificação fiscal", "Validação manual"),
    };
}

/// <summary>
/// SourceDocumentId is 0 when not given. RunningBalance is stored as supplied and is not computed
/// from Debit and Credit here.
/// </summary>
public sealed record ErpCurrentAccountLine(
    int Id,
    DateTime? Date,
    string Document,
    string Description,
    decimal Debit,
    decimal Credit,
    decimal RunningBalance,
    int SourceDocumentId = 0);
