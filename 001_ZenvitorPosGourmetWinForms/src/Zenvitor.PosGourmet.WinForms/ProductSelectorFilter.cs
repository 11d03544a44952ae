namespace Zenvitor.PosGourmet.WinForms;

/// <summary>What the product grid shows: every product, the virtual filters or one family.</summary>
internal enum ProductSelectorFilter
{
    All,
    Highlighted,
    Favorites,
    Family
}
