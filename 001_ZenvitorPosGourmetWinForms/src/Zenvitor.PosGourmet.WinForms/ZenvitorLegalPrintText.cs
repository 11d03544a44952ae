namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Menção legal do rodapé dos documentos: os caracteres 1, 11, 21 e 31 da assinatura do documento,
/// a identificação do programa que o processou e, nos documentos que não são facturas nem
/// rectificativos (origem SAF-T diferente de SalesInvoices/FE), «Este documento não serve de factura».
/// </summary>
internal static class ZenvitorLegalPrintText
{
    public static string Build(string? saftSourceDocument, string? fiscalHash, string? erpVersion)
    {
        var hash = (fiscalHash ?? string.Empty).Trim();
        var signature = hash.Length >= 31 ? $"{hash[0]}{hash[10]}{hash[20]}{hash[30]}-" : string.Empty;
        var version = string.IsNullOrWhiteSpace(erpVersion) ? string.Empty : " " + erpVersion!.Trim();
        var text = $"{signature}Processado por programa validado Zenvitor ERP{version}";
        var source = (saftSourceDocument ?? string.Empty).Trim();
        var invoice = source.Length == 0
            || source.Equals("SalesInvoices", StringComparison.OrdinalIgnoreCase)
            || source.Equals("FE", StringComparison.OrdinalIgnoreCase);
        return invoice ? text : text + ". Este documento não serve de factura";
    }
}
