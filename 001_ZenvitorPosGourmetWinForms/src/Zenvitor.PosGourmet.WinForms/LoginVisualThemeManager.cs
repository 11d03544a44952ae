/*
 * Colours a login form's controls from a palette: each registered control keeps a role that picks
 * its colours, and unregistered ones fall back to the Background role. Apply walks the whole
 * control tree depth-first under suspended layout and can swap the palette first, while Register
 * colours a single control at once with the current palette. Controls implementing
 * ILoginVisualControl draw themselves, so they receive the palette and role instead of having
 * colour properties set.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class LoginVisualThemeManager
{
    private readonly Dictionary<Control, LoginVisualRole> _roles = [];

    internal LoginVisualThemeManager(LoginVisualPalette palette) => Palette = palette;

    internal LoginVisualPalette Palette { get; private set; }

    internal void Register(Control control, LoginVisualRole role)
    {
        // Indexer assignment, so registering a control again replaces its earlier role rather than
        // throwing.
        _roles[control] = role;
        // Only this control is coloured, not its children; a later Apply recolours it along with
        // the rest of the tree.
        ApplyControl(control);
    }

    internal void Apply(Control root, LoginVisualPalette? palette = null)
    {
        // A null palette keeps the current one, so Apply(root) just reapplies it.
        if (palette is not null) Palette = palette;
        // Layout is suspended across the recursive walk so property changes don't each relayout;
        // ResumeLayout(true) lays out once and Invalidate repaints custom-drawn children with the
        // new palette.
        root.SuspendLayout();
        ApplyTree(root);
        root.ResumeLayout(performLayout: true);
        root.Invalidate(invalidateChildren: true);
    }

    private void ApplyTree(Control control)
    {
        ApplyControl(control);
        foreach (Control child in control.Controls) ApplyTree(child);
    }

    private void ApplyControl(Control control)
    {
        var hasRole = _roles.TryGetValue(control, out var roleNullable);
        // Unregistered controls get the Background role, though the default branch below still
        // leaves them untouched.
        var role = hasRole ? roleNullable : LoginVisualRole.Background;
        // Custom-drawn controls get the palette and role and return, skipping the property-based
        // branches.
        if (control is ILoginVisualControl visual) { visual.ApplyPalette(Palette, role); return; }

        switch (control)
        {
            case TextBoxBase textBox:
                textBox.BackColor = Palette.Surface;
                textBox.ForeColor = Palette.TextPrimary;
                textBox.BorderStyle = BorderStyle.FixedSingle;
                break;
            case ComboBox comboBox:
                comboBox.BackColor = Palette.Surface;
                comboBox.ForeColor = Palette.TextPrimary;
                comboBox.FlatStyle = FlatStyle.Flat;
                break;
            case CheckBox checkBox:
                checkBox.BackColor = Color.Transparent;
                checkBox.ForeColor = Palette.TextPrimary;
                break;
            case Label label:
                label.BackColor = Color.Transparent;
                label.ForeColor = label.Parent is TextBoxBase ? Palette.TextMuted : Fore(role); // dica dentro da caixa de texto
                break;
            default:
                // Other control types keep their own colours unless registered, so unregistered
                // containers are not repainted.
                if (!hasRole) return;
                control.BackColor = Back(role);
                control.ForeColor = Fore(role);
                break;
        }
    }

    /// <summary>
    /// Example: Danger gets the Surface background here and the Danger text colour from Fore,
    /// giving coloured text on a card rather than a filled block.
    /// </summary>
    private Color Back(LoginVisualRole role) => role switch
    {
        LoginVisualRole.BackgroundAlt => Palette.BackgroundAlt,
        LoginVisualRole.Surface or LoginVisualRole.Secondary or LoginVisualRole.Muted or LoginVisualRole.Danger or LoginVisualRole.Positive => Palette.Surface,
        LoginVisualRole.Brand or LoginVisualRole.Primary => Palette.Brand,
        _ => Palette.Background,
    };
    /// <summary>
    /// Brand and Primary use fixed white text because Back gives them Palette.Brand as background.
    /// </summary>
    private Color Fore(LoginVisualRole role) => role switch
    {
        LoginVisualRole.Brand or LoginVisualRole.Primary => Color.White,
        LoginVisualRole.Secondary => Palette.TextSecondary,
        LoginVisualRole.Muted => Palette.TextMuted,
        LoginVisualRole.Danger => Palette.Danger,
        LoginVisualRole.Positive => Palette.Positive,
        _ => Palette.TextPrimary,
    };
}
