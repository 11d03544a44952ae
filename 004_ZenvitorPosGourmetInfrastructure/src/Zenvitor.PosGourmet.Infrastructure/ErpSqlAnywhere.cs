/*
 * Defines four immutable report row records, per product, operator, family and room, each carrying
 * a decimal Total; records compare by value.
 */
using System.Data.Odbc;
using System.Text.Json;
using Zenvitor.PosGourmet.Core;
using Microsoft.Win32;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// CurrentStock is nullable, so a product row can carry no stock figure.
/// </summary>
public sealed record ErpProductReport(string Code, string Product, decimal Quantity, string Unit, decimal UnitPrice, decimal? CurrentStock, decimal Total);
public sealed record ErpOperatorReport(string Operator, int Documents, decimal Total);
public sealed record ErpFamilyReport(string Family, decimal Quantity, decimal Total);
public sealed record ErpRoomReport(string Room, int Documents, decimal Total);
