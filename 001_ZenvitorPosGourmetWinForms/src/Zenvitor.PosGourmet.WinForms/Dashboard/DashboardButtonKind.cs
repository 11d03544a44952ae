namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Papel visual de um <see cref="PosDashboardButton"/>.</summary>
internal enum DashboardButtonKind
{
    Neutral,
    Primary,
    Danger,
    /// <summary>
    /// Tab has no styling of its own; it looks like Neutral until Active fills it with the brand
    /// colour.
    /// </summary>
    Tab
}
