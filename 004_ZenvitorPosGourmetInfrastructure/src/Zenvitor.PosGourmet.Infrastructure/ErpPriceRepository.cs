using System;
using System.Data.Common;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Representação mínima de uma lista comercial do Primavera.</summary>
public sealed record ErpPriceList(
    int Id,
    string Name,
    string Description,
    int PriceSourceId,
    string PriceSourceName,
    bool IsCurrentWarehouse,
    int ProductPriceCount,
    bool CanAdd = true,
    bool CanEdit = true)
{
    /// <summary>
    /// Display-only label: the list for the current warehouse gets a suffix with two spaces either
    /// side of the bullet, so "Retalho" becomes "Retalho  •  ACTUAL". Name itself stays unchanged,
    /// so compare or look up lists by Name or Id.
    /// </summary>
    public string DisplayName => IsCurrentWarehouse ? Name + "  •  ACTUAL" : Name;
}

/// <summary>
/// Preço de um produto numa lista comercial.
/// <see cref="GrossPrice1"/>/<see cref="GrossPrice2"/>/<see cref="GrossPrice3"/>
/// são o preço bruto nas UMs principais (1/2/3).
/// </summary>
public sealed record ErpProductListPrice(
    int ProductId,
    string ProductCode,
    string ProductName,
    decimal VatRate,
    int ListId,
    string ListName,
    int PriceSourceId,
    bool HasExplicitPrice,
    string Unit1,
    string Unit2,
    string Unit3,
    decimal Factor2,
    decimal Factor3,
    decimal GrossPrice1,
    decimal GrossPrice2,
    decimal GrossPrice3,
    DateTime? ChangedAt);

/// <summary>Resultado de uma gravação para sincronismo incremental.</summary>
public sealed record ErpPriceListSaveResult(Guid ChangeId, int PriceRowId, DateTime ChangedAt);
