namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Papel visual de um controlo no ecrã de login (fundo e texto vêm da paleta).</summary>
internal enum LoginVisualRole
{
    /// <summary>
    /// Unregistered controls are also treated as Background when the theme is applied.
    /// </summary>
    Background,
    BackgroundAlt,
    Surface,
    Secondary,
    Muted,
    Danger,
    Positive,
    Brand,
    Primary,
    Neutral
}
