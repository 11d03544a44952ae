namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Famílias de letra partilhadas pelos ecrãs do POS.</summary>
internal static class AppTypography
{
    internal const string FamilySemibold = "Segoe UI Semibold";
}
