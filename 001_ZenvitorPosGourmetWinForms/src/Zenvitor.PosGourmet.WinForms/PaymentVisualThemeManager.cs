/*
 * Keeps a map of controls to visual roles and recolours a control tree from the current palette.
 * Register records a role and paints that control at once; Apply optionally switches the palette
 * and walks the tree, where controls implementing IPaymentVisualControl paint themselves and the
 * rest get colours by type and role. _previous holds the palette in force before a switch, so
 * labels without a role keep the meaning of their old colour.
 */
namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Controlos do pagamento que se desenham a partir da paleta.</summary>
internal interface IPaymentVisualControl
{
    /// <summary>
    /// Receives the registered role, or Background when the control was never registered.
    /// </summary>
    void ApplyPalette(PaymentVisualPalette palette, PaymentVisualRole role);
}

/// <summary>Aplica a paleta do pagamento aos controlos registados (com papel) e aos campos do ecrã.</summary>
internal sealed class PaymentVisualThemeManager
{
    private readonly Dictionary<Control, PaymentVisualRole> _roles = [];
    /// <summary>
    /// Differs from Palette only during Apply, so Semantic can recognise colours from the palette
    /// being replaced.
    /// </summary>
    private PaymentVisualPalette _previous;

    internal PaymentVisualThemeManager(PaymentVisualPalette palette) => Palette = _previous = palette;

    internal PaymentVisualPalette Palette { get; private set; }

    internal void Register(Control control, PaymentVisualRole role)
    {
        // Registering the same control again replaces its role.
        _roles[control] = role;
        ApplyControl(control);
    }

    internal void Apply(Control root, PaymentVisualPalette? palette = null)
    {
        // Captured before the swap and reset at the end, so later Register calls compare against
        // the current palette.
        _previous = Palette;
        if (palette is not null) Palette = palette;
        // Layout is suspended for the whole walk and performed once at the end.
        root.SuspendLayout();
        ApplyTree(root);
        root.ResumeLayout(performLayout: true);
        root.Invalidate(invalidateChildren: true);
        _previous = Palette;
    }

    private void ApplyTree(Control control)
    {
        ApplyControl(control);
        foreach (Control child in control.Controls) ApplyTree(child);
    }

    private void ApplyControl(Control control)
    {
        // When the control has no entry, role holds the enum default, Background.
        var hasRole = _roles.TryGetValue(control, out var role);
        if (control is IPaymentVisualControl visual) { visual.ApplyPalette(Palette, role); return; }
        switch (control)
        {
            case Form form:
                form.BackColor = Palette.Background;
                form.ForeColor = Palette.TextPrimary;
                break;
            case TextBoxBase or ComboBox or NumericUpDown:
                control.BackColor = Palette.Surface;
                control.ForeColor = Palette.TextPrimary;
                break;
            case CheckBox checkBox:
                checkBox.BackColor = Color.Transparent;
                checkBox.ForeColor = Palette.TextPrimary;
                break;
            case Label label:
                label.BackColor = Color.Transparent;
                label.ForeColor = hasRole ? Fore(role) : Semantic(label.ForeColor);
                break;
            default:
                // Controls of other types with no role keep the colours they already have.
                if (!hasRole) return;
                control.BackColor = Back(role);
                control.ForeColor = Fore(role);
                break;
        }
    }

    /// <summary>Um rótulo sem papel mantém o sentido da cor que tinha (positivo, perigo, discreto…).</summary>
    private Color Semantic(Color current) =>
        current == _previous.Positive ? Palette.Positive
        : current == _previous.Danger ? Palette.Danger
        : current == _previous.TextMuted ? Palette.TextMuted
        : current == _previous.TextSecondary ? Palette.TextSecondary
        : current == _previous.Brand ? Palette.Brand
        : Palette.TextPrimary;

    /// <summary>
    /// Secondary and Danger share the surface background; only their text colour differs in Fore.
    /// </summary>
    private Color Back(PaymentVisualRole role) => role switch
    {
        PaymentVisualRole.BackgroundAlt => Palette.BackgroundAlt,
        PaymentVisualRole.Surface or PaymentVisualRole.Secondary or PaymentVisualRole.Danger => Palette.Surface,
        PaymentVisualRole.Primary => Palette.Brand,
        _ => Palette.Background,
    };

    private Color Fore(PaymentVisualRole role) => role switch
    {
        PaymentVisualRole.Primary => Color.White,
        PaymentVisualRole.Secondary => Palette.TextSecondary,
        PaymentVisualRole.Danger => Palette.Danger,
        _ => Palette.TextPrimary,
    };

    /// <summary>Botão plano com as cores indicadas; desactivado fica discreto.</summary>
    internal static void Style(Button button, PaymentVisualPalette palette, Color back, Color fore, Color border, int borderSize = 1)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = borderSize;
        button.BackColor = button.Enabled ? back : palette.BackgroundAlt;
        button.ForeColor = button.Enabled ? fore : palette.TextMuted;
        button.FlatAppearance.BorderColor = button.Enabled ? border : palette.Border;
        // Buttons on Surface or SelectedSurface use the palette's hover and selected colours; any
        // other background is darkened with ControlPaint.Dark, .08 on hover and .16 when pressed.
        var filled = back != palette.Surface && back != palette.SelectedSurface;
        button.FlatAppearance.MouseOverBackColor = filled ? ControlPaint.Dark(back, .08F) : palette.SurfaceHover;
        button.FlatAppearance.MouseDownBackColor = filled ? ControlPaint.Dark(back, .16F) : palette.SelectedSurface;
    }
}
