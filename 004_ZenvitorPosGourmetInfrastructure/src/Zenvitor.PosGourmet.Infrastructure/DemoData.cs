/*
 * Builds an in-memory PosState of sample data: three rooms, thirteen products, three payment
 * methods and one sales document type, then attaches burger modifiers and generates the dining
 * tables room by room. Create builds new objects on each call, so a caller can change the result
 * without affecting later calls. Product is a shorthand factory that fills the stock and
 * availability fields the same way for every seeded product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

internal static class DemoData
{
    /// <summary>
    /// Prices are gross amounts and every product carries VAT 14. The room Ids set here drive the
    /// table counts further down, so renumbering a room changes how many tables it gets.
    /// </summary>
    public static PosState Create()
    {
        var state = new PosState
        {
            Rooms = new List<Room>
            {
                new() { Id = 1, Name = "Sala Principal", Description = "Atendimento interior" },
                new() { Id = 2, Name = "Esplanada", Description = "Área exterior" },
                new() { Id = 3, Name = "Balcão", Description = "Serviço rápido" }
            },
            Products = new List<Product>
            {
                Product(1, "CAF001", "Café expresso", 1, "Bebidas", 900, 14, true, "BAR"),
                Product(2, "AGU001", "Água mineral", 1, "Bebidas", 700, 14, false, "BAR"),
                Product(3, "SUM001", "Sumo natural", 1, "Bebidas", 1_800, 14, true, "BAR"),
                Product(4, "COC001", "Coca-Cola", 1, "Bebidas", 1_500, 14, false, "BAR"),
                Product(5, "CER001", "Cerveja", 1, "Bebidas", 1_600, 14, true, "BAR"),
                Product(6, "HAM001", "Hambúrguer Zenvitor", 2, "Pratos", 6_500, 14, true, "COZINHA"),
                Product(7, "BIF001", "Bife da casa", 2, "Pratos", 9_500, 14, true, "COZINHA"),
                Product(8, "PEI001", "Peixe grelhado", 2, "Pratos", 8_500, 14, false, "COZINHA"),
                Product(9, "FRA001", "Frango no churrasco", 2, "Pratos", 7_000, 14, false, "COZINHA"),
                Product(10, "SAL001", "Salada tropical", 3, "Entradas", 3_800, 14, false, "COZINHA"),
                Product(11, "SOP001", "Sopa do dia", 3, "Entradas", 2_500, 14, false, "COZINHA"),
                Product(12, "MOU001", "Mousse de chocolate", 4, "Sobremesas", 2_800, 14, true, "COZINHA"),
                Product(13, "FRU001", "Fruta da época", 4, "Sobremesas", 2_200, 14, false, "COZINHA")
            },
            PaymentMethods = new List<PaymentMethod>
            {
                new() { Id = 1, Type = "Numerário", LedgerCode = "NU", SupportsPayments = true, SupportsReceipts = true },
                new() { Id = 3, Type = "Multicaixa", LedgerCode = "MB", IsBank = true, SupportsPayments = true, SupportsReceipts = true },
                new() { Id = 5, Type = "Transferência", LedgerCode = "SCX", IsBank = true, SupportsPayments = true, SupportsReceipts = true }
            },
            SalesDocumentTypes = new List<SalesDocumentType>
            {
                new()
                {
                    // This is the only document type seeded, and every edit, split, merge,
                    // transfer and table-change flag on it is enabled.
                    Id = 5,
                    Abbreviation = "FR",
                    Description = "Factura/Recibo",
                    IsFinancial = true,
                    RequiresSettlement = true,
                    SaftInvoiceType = "FR",
                    CanRemoveLines = true,
                    CanChangeQuantity = true,
                    CanChangePrice = true,
                    CanChangeDiscount = true,
                    CanChangeDescription = true,
                    CanSplitAccount = true,
                    CanMergeAccounts = true,
                    CanTransferItems = true,
                    CanChangeTable = true
                }
            }
        };

        // First throws if no product has Id 6, so this must stay in step with the hamburger entry
        // above. The bread modifier has no price and is shown on the document without its value,
        // while cheese and bacon are optional extras priced 700 and 900 with VAT 14.
        state.Products.First(x => x.Id == 6).Modifiers = new List<ProductModifier>
        {
            new ProductModifier { Id = 1001, Code = "PAO", Description = "Pão de hambúrguer", QuantityPerUnit = 1, ShowValue = false, ShowOnDocument = true, MovesStock = false },
            new ProductModifier { Id = 1002, Code = "QUE", Description = "Queijo extra", QuantityPerUnit = 1, GrossPrice = 700, VatRate = 14, IsOptional = true, ShowValue = true, ShowOnDocument = true },
            new ProductModifier { Id = 1003, Code = "BAC", Description = "Bacon extra", QuantityPerUnit = 1, GrossPrice = 900, VatRate = 14, IsOptional = true, ShowValue = true, ShowOnDocument = true }
        };

        // A single counter runs across all rooms, which keeps table Ids unique and consecutive:
        // room 1 gets 1–10, room 2 gets 11–16 and room 3 gets 17–20.
        var tableId = 1;
        foreach (var room in state.Rooms)
        {
            // Room 1 gets 10 tables and room 2 gets 6, while any other Id falls through to 4.
            var quantity = room.Id == 1 ? 10 : room.Id == 2 ? 6 : 4;
            for (var index = 1; index <= quantity; index++)
            {
                // Names are two-digit indexes within each room, so "01" repeats in every room.
                // Tables in room 3 seat 2 and all others seat 4, and only room 2's third table (Id
                // 13) starts reserved.
                state.Tables.Add(new DiningTable
                {
                    Id = tableId++,
                    RoomId = room.Id,
                    RoomName = room.Name,
                    Name = index.ToString("00"),
                    Seats = room.Id == 3 ? 2 : 4,
                    IsReserved = room.Id == 2 && index == 3
                });
            }
        }

        return state;
    }

    /// <summary>
    /// Every product gets Stock 100, stock control on and availability on, and its code is reused
    /// as LegacyKey.
    /// </summary>
    private static Product Product(
        int id,
        string code,
        string name,
        int familyId,
        string family,
        decimal price,
        decimal vat,
        bool favorite,
        string destination) => new()
        {
            Id = id,
            Code = code,
            LegacyKey = code,
            Name = name,
            FamilyId = familyId,
            FamilyName = family,
            GrossPrice = price,
            VatRate = vat,
            Stock = 100,
            ControlsStock = true,
            IsAvailable = true,
            IsFavorite = favorite,
            ProductionDestination = destination
        };
}
