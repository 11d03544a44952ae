/*
 * In-memory model of the POS. PosState gathers the catalogue (rooms, tables, products, stock,
 * payment methods, document types), the accounts with their logs, transfer audits, locks and lock
 * audits, the kitchen display tickets, and two number counters that start at 1. Room, DiningTable,
 * Product and ProductModifier are catalogue rows with a few derived properties. Account holds one
 * bill with its customer, shift, fiscal document, hotel link, payments and order lines. Derived
 * values, such as a table's location text, a modifier's stock block and an account's total and
 * pending line count, are computed on each read from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.PosGourmet.Core.Domain;

/// <summary>
/// Every list starts empty rather than null, so callers can add to it or enumerate it without a
/// null check.
/// </summary>
public sealed class PosState
{
    public List<Room> Rooms { get; set; } = new();
    public List<DiningTable> Tables { get; set; } = new();
    public List<Product> Products { get; set; } = new();
    public List<PosStockAvailability> StockAvailability { get; set; } = new();
    public List<PaymentMethod> PaymentMethods { get; set; } = new();
    public List<SalesDocumentType> SalesDocumentTypes { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    public List<AccountOperationLog> AccountOperationLogs { get; set; } = new();
    public List<AccountShiftTransferAudit> AccountShiftTransferAudits { get; set; } = new();
    public List<AccountOperationLock> AccountOperationLocks { get; set; } = new();
    public List<AccountOperationLockAudit> AccountOperationLockAudits { get; set; } = new();
    public List<KdsTicket> KdsTickets { get; set; } = new();
    /// <summary>
    /// Both counters start at 1, and nothing in this class advances them.
    /// </summary>
    public int NextAccountNumber { get; set; } = 1;
    public int NextKdsTicketNumber { get; set; } = 1;
}

public sealed class Room
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class DiningTable
{
    public int Id { get; set; }
    public int RoomId { get; set; }
    public string RoomName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Seats { get; set; }
    public bool IsReserved { get; set; }
    public bool IsBlocked { get; set; }
    public int ExternalOpenAccounts { get; set; }
    public decimal ExternalTotal { get; set; }

    /// <summary>
    /// Prefixes the room when it is not blank: room "Sala" and name "Mesa 4" give "Sala - Mesa 4",
    /// and a blank room gives just "Mesa 4".
    /// </summary>
    public string LocationName =>
        string.IsNullOrWhiteSpace(RoomName) ? Name : RoomName + " - " + Name;
}

public sealed class Product
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string LegacyKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SecondaryName { get; set; } = string.Empty;
    public int FamilyId { get; set; }
    public string FamilyName { get; set; } = string.Empty;
    public int SubFamilyId { get; set; }
    public string SubFamilyName { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string EanBarcode { get; set; } = string.Empty;
    public string StockBarcode { get; set; } = string.Empty;
    public string WholesaleBarcode { get; set; } = string.Empty;
    public string RetailBarcode { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public string Unit { get; set; } = "UN";
    public decimal GrossPrice { get; set; }
    public decimal VatRate { get; set; }
    public int VatId { get; set; }
    public decimal Stock { get; set; }
    public int StockWarehouseId { get; set; }
    public DateTime StockObservedAtUtc { get; set; }
    public bool ControlsStock { get; set; }
    public bool AllowsSaleWithoutStock { get; set; }
    /// <summary>
    /// A new product is available by default, but it controls no stock until ControlsStock is set.
    /// </summary>
    public bool IsAvailable { get; set; } = true;
    public bool IsFavorite { get; set; }
    public bool IsHighlighted { get; set; }
    public string ProductionDestination { get; set; } = string.Empty;
    public bool HasExplicitProductionRouting { get; set; }
    public List<int> CommandPrinterSlots { get; set; } = new();
    public List<int> KdsMonitorSlots { get; set; } = new();
    public List<ProductModifier> Modifiers { get; set; } = new();
}

public sealed class ProductModifier
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Unit { get; set; } = "UN";
    /// <summary>
    /// With this and StockUnitFactor both defaulting to 1, a new modifier that moves stock needs at
    /// least one unit of stock.
    /// </summary>
    public decimal QuantityPerUnit { get; set; } = 1m;
    public decimal GrossPrice { get; set; }
    public decimal VatRate { get; set; }

    /// <summary>Stock actual disponible en unidades de stock.</summary>
    public decimal Stock { get; set; }

    /// <summary>Factor multiplicador de la unidad del modificador a unidades de stock (1 = misma unidad).</summary>
    public decimal StockUnitFactor { get; set; } = 1m;

    public bool IsOptional { get; set; }

    /// <summary>True si el modificador descuenta su stock asociado.</summary>
    public bool MovesStock { get; set; }

    /// <summary>
    /// Compares stock against the quantity converted to stock units: QuantityPerUnit 2 with factor
    /// 0.5 needs 1.0, so Stock 0.9 blocks and Stock 1.0 does not. A modifier that does not move
    /// stock is never blocked.
    /// </summary>
    public bool IsBlockedByStock => MovesStock && Stock < QuantityPerUnit * StockUnitFactor;

    public bool ShowValue { get; set; } = true;
    public bool ShowOnDocument { get; set; } = true;

    public DateTime StockObservedAtUtc { get; set; }
}

public sealed class Account
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Number { get; set; }
    public int TableId { get; set; }
    public int CustomerId { get; set; }
    /// <summary>
    /// New accounts start with these generic customer values, including the tax id and country
    /// code, until other values are written.
    /// </summary>
    public string CustomerName { get; set; } = "Consumidor final";
    public string CustomerReference { get; set; } = string.Empty;
    public string CustomerTaxId { get; set; } = "999999999";
    public string CustomerTaxCountryCode { get; set; } = "AO";
    public string CustomerPhone { get; set; } = string.Empty;
    public int PriceListId { get; set; }
    public string PriceListName { get; set; } = string.Empty;
    public Dictionary<int, decimal> ProductPriceOverrides { get; set; } = new();
    public int OpenedByOperatorId { get; set; }
    public string OpenedByOperatorName { get; set; } = string.Empty;
    /// <summary>
    /// Starts at -1, below any non-negative operator level.
    /// </summary>
    public int OpenedByOperatorLevel { get; set; } = -1;
    public int CashRegisterTypeId { get; set; }
    public string CashRegisterTypeName { get; set; } = string.Empty;
    public int ShiftId { get; set; }
    public int OriginCashRegisterTypeId { get; set; }
    public string OriginCashRegisterTypeName { get; set; } = string.Empty;
    public int OriginShiftId { get; set; }
    /// <summary>
    /// Both timestamps read the local DateTime.Now separately at construction, so they can differ
    /// slightly. They are not UTC, unlike the Utc-suffixed stock fields.
    /// </summary>
    public DateTime OpenedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public bool IsClosed { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string ClosedReason { get; set; } = string.Empty;
    public Guid? MergedIntoAccountId { get; set; }
    public decimal AmountReceived { get; set; }
    public decimal ChangeGiven { get; set; }
    public int SalesDocumentTypeId { get; set; }
    public string SalesDocumentAbbreviation { get; set; } = string.Empty;
    public string SalesDocumentNumber { get; set; } = string.Empty;
    public string SalesDocumentSaftSourceDocument { get; set; } = string.Empty;
    public string FiscalHash { get; set; } = string.Empty;
    public bool NonItemizedPrint { get; set; }

    /// <summary>Solicita envio automático do documento por WhatsApp, quando o POS está configurado.</summary>
    public bool SendByWhatsApp { get; set; }

    /// <summary>Solicita emissão de recibo imediatamente após fechar uma factura.</summary>
    public bool IssueReceiptAfterInvoice { get; set; }

    public int StockWarehouseId { get; set; }
    public DateTime? StockCommittedAtUtc { get; set; }
    public int ErpDocumentId { get; set; }
    public int HotelReservationRoomId { get; set; }
    public int HotelGuestId { get; set; }
    public string HotelGuestName { get; set; } = string.Empty;
    public string HotelRoomNumber { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty, and Total and PendingLines read Lines again on each call.
    /// </summary>
    public List<PaymentLine> Payments { get; set; } = new();
    public List<OrderLine> Lines { get; set; } = new();
    public ParticipationAllocation? Participation { get; set; }
    public string TableName { get; set; } = string.Empty;
    public int RecoveryTableId { get; set; }
    public string RecoveryTableName { get; set; } = string.Empty;
    public string RecoveryReason { get; set; } = string.Empty;
    public int RecoveredBy { get; set; }
    public string RecoveredByName { get; set; } = string.Empty;
    public DateTime? RecoveryAt { get; set; }

    /// <summary>
    /// Skips removed lines, sums the line totals and rounds once with Money.Round rather than per
    /// line. An account with no lines, or only removed ones, gives the rounded 0.
    /// </summary>
    public decimal Total => Money.Round(Lines.Where(x => !x.IsRemoved).Sum(x => x.Total));

    /// <summary>
    /// Counts lines that are neither removed nor sent: of three lines with one removed and one
    /// sent, one is pending.
    /// </summary>
    public int PendingLines => Lines.Count(x => !x.IsRemoved && !x.IsSent);
}
