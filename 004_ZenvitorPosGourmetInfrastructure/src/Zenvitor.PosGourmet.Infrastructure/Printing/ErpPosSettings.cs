/*
 * Plain settings objects with defaults and no behaviour beyond one computed name. ErpPosSettings
 * is the root: it holds company and licence identity, the ERP document ids to use, and nested
 * settings for printers, serial devices, payment and online ordering. PosPrintSettings groups the
 * receipt and report options, while the list entries describe per-slot command printing and
 * per-document ERP printing.
 */
using System.Collections.Generic;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class ErpDocumentPrintSetting
{
    public int Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Printer { get; set; } = string.Empty;
    public string ReportFile { get; set; } = string.Empty;
    /// <summary>
    /// Copies starts at 1, but nothing here enforces a minimum, so zero or negative values pass
    /// through unchanged.
    /// </summary>
    public int Copies { get; set; } = 1;
    public string SaftSourceDocument { get; set; } = string.Empty;
    public bool Preview { get; set; }
    /// <summary>
    /// Joins Type and Description with " — ": Type "FT" and Description "Invoice" give "FT —
    /// Invoice", and two empty strings still give " — ".
    /// </summary>
    public string DisplayName => Type + " — " + Description;
}

public sealed class CommandPrintSetting
{
    public int Slot { get; set; }
    public string Printer { get; set; } = string.Empty;
    public string ReportFile { get; set; } = string.Empty;
    public string Filter { get; set; } = string.Empty;
}

public sealed class PosPrintSettings
{
    public PosPrintFormat Format { get; set; }
    /// <summary>
    /// The 80 mm width and 42 columns are independent defaults; setting one never adjusts the
    /// other.
    /// </summary>
    public int TextPaperWidthMillimeters { get; set; } = 80;
    public int TextColumns { get; set; } = 42;
    public bool LogoEnabled { get; set; }
    public bool KeepTextFiles { get; set; } = true;
    public bool FallbackToText { get; set; } = true;
    public string TextOutputDirectory { get; set; } = string.Empty;
    public string ReportsDirectory { get; set; } = string.Empty;
    public string ConsultationReportFile { get; set; } = string.Empty;
    public string ConsultationFilter { get; set; } = string.Empty;
    public string ShiftReportFile { get; set; } = string.Empty;
    public string CurrentAccountReportFile { get; set; } = string.Empty;
    public string SalesTicketLayoutJson { get; set; } = string.Empty;
    public string LogoFilePath { get; set; } = string.Empty;
}

public sealed class ErpPosSettings
{
    public bool LicenseIdentityVerified { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string CompanyTaxId { get; set; } = string.Empty;
    public string LicenseHash { get; set; } = string.Empty;
    public int FiscalUnitId { get; set; }
    public string ErpVersion { get; set; } = string.Empty;

    /// <summary>
    /// Documentos do ERP usados pelo cliente. Valores guardados nas definições
    /// de POS; nunca usar 5 ou 55 no código como regra fixa. -5 e -101 são
    /// documentos internos do ERP usados por recibo livre e por carrinho removido.
    /// </summary>
    public int SalesDocumentId { get; set; } = 5;
    public int ReturnDocumentId { get; set; } = 55;
    public int ReceiptDocumentId { get; set; } = -5;
    public int RemovedLinesDocumentId { get; set; } = -101;

    /// <summary>
    /// Every list and nested settings object starts non-null and empty or default. Because the
    /// setters are public, a caller or deserializer can still assign null.
    /// </summary>
    public List<CommandPrintSetting> Commands { get; set; } = new();
    public List<ErpDocumentPrintSetting> Documents { get; set; } = new();
    public ScaleSerialSetting Scale { get; set; } = new();
    public ScannerSerialSetting Scanner { get; set; } = new();
    public SerialLineDisplaySetting LineDisplay { get; set; } = new();
    public PaymentTerminalSetting PaymentTerminal { get; set; } = new();
    public OnlineOrderingSetting OnlineOrdering { get; set; } = new();
    public PosPrintSettings Printing { get; set; } = new();
    public string ConsultationPrinter { get; set; } = string.Empty;
}
