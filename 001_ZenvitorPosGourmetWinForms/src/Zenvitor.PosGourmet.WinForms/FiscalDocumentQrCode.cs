namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Conteúdo do QR fiscal impresso nos documentos: o NIF do emissor, a unidade fiscal e o número
/// do documento, separados por «|». Só existe para um documento emitido no ERP (número fiscal)
/// por um emissor identificado (NIF licenciado e unidade fiscal); caso contrário fica vazio.
/// </summary>
internal static class FiscalDocumentQrCode
{
    public static string BuildPayload(string? companyTaxId, int fiscalUnitId, string? documentNumber)
    {
        var number = (documentNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(companyTaxId) || fiscalUnitId <= 0 || number.Length == 0) return string.Empty;
        return $"{companyTaxId!.Trim()}|{fiscalUnitId}|{number}";
    }
}
