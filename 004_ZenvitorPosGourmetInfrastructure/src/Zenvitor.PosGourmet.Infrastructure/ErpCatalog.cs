/*
 * Groups the rooms, tables, products, payment methods and sales document types into one record
 * value.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpCatalog(
    IReadOnlyList<Room> Rooms,
    IReadOnlyList<DiningTable> Tables,
    IReadOnlyList<Product> Products,
    IReadOnlyList<PaymentMethod> PaymentMethods,
    IReadOnlyList<SalesDocumentType> SalesDocumentTypes);
