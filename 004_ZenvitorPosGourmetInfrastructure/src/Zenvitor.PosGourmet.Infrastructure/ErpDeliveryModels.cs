/*
 * Immutable records carry ERP delivery data: a preparation holds a document's header and its lines
 * with quantities, a request holds chosen quantities per source line id, and print lines hold
 * code, description, quantity and unit per line.
 */
using Zenvitor.PosGourmet.Core;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpDeliveryLine(
    int SourceLineId,
    string Code,
    string Description,
    decimal DocumentQuantity,
    decimal DeliveredQuantity,
    decimal AvailableQuantity,
    string Unit,
    string Notes);

/// <summary>
/// LastDelivery, Room and Table have defaults of null and empty strings, so positional construction
/// may omit them.
/// </summary>
public sealed record ErpDeliveryPreparation(
    int DocumentId,
    string DocumentNumber,
    DateTime Date,
    int CustomerId,
    string Customer,
    string CustomerPhone,
    bool Cancelled,
    IReadOnlyList<ErpDeliveryLine> Lines,
    ErpDeliveryResult? LastDelivery = null,
    string Room = "",
    string Table = "");

/// <summary>
/// SourceLineId uses the same key as ErpDeliveryLine.SourceLineId.
/// </summary>
public sealed record ErpDeliverySelection(int SourceLineId, decimal Quantity);

public sealed record ErpDeliveryRequest(
    int DocumentId,
    IReadOnlyList<ErpDeliverySelection> Lines,
    DateTime DeliveryDate,
    string Notes,
    int UserId,
    string Workstation);

public sealed record ErpDeliveryPrintLine(
    int SourceLineId,
    string Code,
    string Description,
    decimal Quantity,
    string Unit,
    string Notes = "");
