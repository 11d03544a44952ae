namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Controlo que se pinta a si próprio com a paleta do login (o tema global não o altera).</summary>
internal interface ILoginVisualControl
{
    /// <summary>
    /// Called with the login palette; the control repaints itself for that role.
    /// </summary>
    void ApplyPalette(LoginVisualPalette palette, LoginVisualRole role);
}
