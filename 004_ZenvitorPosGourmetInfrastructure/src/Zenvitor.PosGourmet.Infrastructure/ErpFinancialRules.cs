using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// ERP financial rules shared by POS execution and local audit.
/// </summary>
public static class ErpFinancialRules
{
    /// <summary>
    /// These are the same values written as -100 and -102 in the audit SQL.
    /// </summary>
    public const int CashMovementDocumentTypeId = -100;
    public const int OrderDocumentTypeId = -102;

    /// <summary>
    /// Source of truth: ERP table FACTURAS_TIPO.SAFTInvoiceType. The database
    /// may add document families; this list is deliberately closed.
    /// </summary>
    public static readonly IReadOnlyList<string> AccountedDocumentTypes =
        new string[] { "FR", "FT", "RC", "ND", "NC", "PC", "VD", "FS", "TV" };

    /// <summary>
    /// Must list the same codes as AccountedDocumentTypes, or the SQL filters and the in-memory
    /// checks will disagree.
    /// </summary>
    private const string AccountedTypesSql = "'FR','FT','RC','ND','NC','PC','VD','FS','TV'";

    /// <summary>
    /// The input is trimmed and upper-cased because the list compares case-sensitively.
    /// </summary>
    public static bool IsAccountedDocument(string? saftInvoiceType)
        => AccountedDocumentTypes.Contains((saftInvoiceType ?? string.Empty).Trim().ToUpperInvariant());

    /// <summary>
    /// Vendas means fiscal document with financial effect and without pre-close
    /// settlement.
    /// </summary>
    public static bool ContributesToSales(string? saftInvoiceType, int financialType, bool settlementDocument)
        => IsAccountedDocument(saftInvoiceType)
           && Math.Abs(financialType) == 1
           && !settlementDocument;

    /// <summary>
    /// Matching ignores case and surrounding spaces. A null type never matches.
    /// </summary>
    public static bool RequiresCreditNoteForCorrection(string? saftInvoiceType)
        => new[] { "FT", "FS", "FR", "VD" }.Contains((saftInvoiceType ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase);

    public static bool AllowsDirectCancellation(string? saftInvoiceType)
        => new[] { "RC", "NC", "ND" }.Contains((saftInvoiceType ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase);

    internal static string AccountedDocumentFilter(string alias)
        => $"UCase(Trim({alias}.SAFTInvoiceType & '')) IN ({AccountedTypesSql})";

    /// <summary>
    /// This is the SQL counterpart of ContributesToSales: financial type 1 or -1 and not a
    /// settlement document. Null DocLiquidacao counts as not settlement.
    /// </summary>
    internal static string SalesDocumentFilter(string alias)
        => AccountedDocumentFilter(alias)
           + " AND " + alias + ".FINANCEIRO_TIPO_ID IN (1,-1) "
           + $"AND ({alias}.DocLiquidacao=0 OR {alias}.DocLiquidacao Is Null)";
}
