// O ecrã de fecho de conta usa a mesma paleta Zenvitor do login.
global using PaymentVisualPalette = Zenvitor.PosGourmet.WinForms.LoginVisualPalette;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Papel visual de um controlo registado no gestor de tema do pagamento.</summary>
internal enum PaymentVisualRole
{
    Background,
    BackgroundAlt,
    Surface,
    Secondary,
    Primary,
    Danger,
}

/// <summary>Papel de uma tecla do teclado numérico do pagamento.</summary>
internal enum PaymentKeyRole
{
    Surface,
    Secondary,
    Primary,
    Danger,
}
