using Zenvitor.PosGourmet.Application.Abstractions.Erp;
using Zenvitor.PosGourmet.Application.Common;
using Zenvitor.PosGourmet.Application.Erp.IssueCredit;
using Zenvitor.PosGourmet.Sales;
using Zenvitor.PosGourmet.Tax;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpCreditNoteDraftResult(
    int DocumentId,
    string Reference,
    decimal Total,
    string CreditNoteType,
    string RefundMethod,
    bool RequiresFiscalFinalization);
