/*
 * Touch keypad for operator PIN entry. It keeps no PIN itself: each key raises an event (Digit,
 * Backspace, Confirm, Password, Cancel, ChangePassword) for a host to handle. The host sends the
 * operator name, the mask and the message back through Render, and sets colours through
 * ApplyPalette. Every button is created through Button, which records it so those two methods can
 * enable and restyle all of them together.
 */
namespace Zenvitor.PosGourmet.WinForms;

internal sealed class OperatorPinPad : UserControl, ILoginVisualControl
{
    public event Action<char>? Digit;
    public event Action? Backspace, Confirm, Cancel, Password, ChangePassword;

    private readonly Label _name = new(), _mask = new(), _message = new();
    private readonly TableLayoutPanel _keys = new();
    /// <summary>
    /// Filled only by Button, so Render and ApplyPalette reach every key and action button.
    /// </summary>
    private readonly List<PosLoginButton> _buttons = [];
    /// <summary>
    /// Default colours until ApplyPalette runs. Render reads its Danger and Positive colours.
    /// </summary>
    private LoginVisualPalette _palette = LoginVisualPalette.Zenvitor();

    public OperatorPinPad()
    {
        Dock = DockStyle.Fill; Margin = new(8); Padding = new(16); TabStop = false;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Margin = Padding.Empty };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Fixed rows for the name, mask and message. The keypad takes the remaining height, with
        // two 56-high action rows below it.
        foreach (var h in new float[] { 60, 60, 70 }) root.RowStyles.Add(new(SizeType.Absolute, h));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 56));
        root.RowStyles.Add(new(SizeType.Absolute, 56));
        foreach (var l in new[] { _name, _mask, _message }) { l.Dock = DockStyle.Fill; l.AutoSize = false; l.TextAlign = ContentAlignment.MiddleCenter; }
        _name.Font = new("Segoe UI", 16, FontStyle.Bold);
        _mask.Font = new("Segoe UI", 25);
        _mask.AccessibleName = "PIN oculto";
        _message.Font = new("Segoe UI", 11);
        root.Controls.Add(_name, 0, 0); root.Controls.Add(_mask, 0, 1); root.Controls.Add(_message, 0, 2);

        _keys.Dock = DockStyle.Fill; _keys.ColumnCount = 3; _keys.RowCount = 4; _keys.Margin = Padding.Empty;
        for (var c = 0; c < 3; c++) _keys.ColumnStyles.Add(new(SizeType.Percent, 100f / 3));
        for (var r = 0; r < 4; r++) _keys.RowStyles.Add(new(SizeType.Percent, 25));
        // Key i goes to column i % 3 and row i / 3; "0" at index 10 lands in column 1 of the last
        // row.
        string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0", "Entrar" };
        for (var i = 0; i < keys.Length; i++)
        {
            var value = keys[i];
            var b = Button(value, value == "Entrar" ? LoginButtonKind.Primary : LoginButtonKind.Neutral);
            // One-character keys, including ⌫, get the large font, and "Entrar" gets 12 pt.
            b.Font = new("Segoe UI", value.Length == 1 ? 23 : 12, FontStyle.Bold);
            b.AccessibleName = value == "⌫" ? "Apagar dígito" : value;
            // value is a per-iteration local, so each handler keeps its own key. Digits send their
            // single character.
            b.Click += (_, _) => { if (value == "⌫") Backspace?.Invoke(); else if (value == "Entrar") Confirm?.Invoke(); else Digit?.Invoke(value[0]); };
            _keys.Controls.Add(b, i % 3, i / 3);
        }
        root.Controls.Add(_keys, 0, 3);

        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        actions.ColumnStyles.Add(new(SizeType.Percent, 50));
        actions.ColumnStyles.Add(new(SizeType.Percent, 50));
        var pwd = Button("Palavra-passe"); pwd.Click += (_, _) => Password?.Invoke();
        var back = Button("Voltar"); back.Click += (_, _) => Cancel?.Invoke();
        actions.Controls.Add(pwd, 0, 0); actions.Controls.Add(back, 1, 0);
        root.Controls.Add(actions, 0, 4);

        var changeOwn = Button("Definir / alterar senha");
        changeOwn.Click += (_, _) => ChangePassword?.Invoke();
        root.Controls.Add(changeOwn, 0, 5);
        Controls.Add(root);
    }

    private PosLoginButton Button(string text, LoginButtonKind kind = LoginButtonKind.Neutral)
    {
        var b = new PosLoginButton(text, kind) { Dock = DockStyle.Fill, Margin = new(4), TabStop = true };
        _buttons.Add(b);
        return b;
    }

    // Enter confirma o PIN: com o foco numa tecla do teclado (o clique no operador foca a primeira), o formulário clicaria essa tecla.
    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Only a focused one-character key (a digit or ⌫) is intercepted. Any other key, or focus
        // elsewhere such as on "Entrar", goes to the base handling. Returning true consumes the
        // Enter.
        if (keyData != Keys.Enter || ActiveControl is not PosLoginButton { Text.Length: 1 }) return base.ProcessDialogKey(keyData);
        Confirm?.Invoke();
        return true;
    }

    public void Render(string? name, string mask, string message, bool busy, bool error, bool success)
    {
        _name.Text = name ?? "Escolha um operador";
        // With no operator, placeholder circles replace whatever mask was passed.
        _mask.Text = name is null ? "○ ○ ○ ○" : mask;
        _mask.AccessibleDescription = name is null ? "Sem operador seleccionado" : "Credencial oculta";
        _message.Text = message;
        // Error takes precedence over success when both flags are true.
        _message.ForeColor = error ? _palette.Danger : success ? _palette.Positive : _palette.TextSecondary;
        // All buttons, including "Voltar", are disabled while no operator is chosen or a request
        // is busy.
        foreach (var b in _buttons) b.Enabled = name is not null && !busy;
    }

    public void ApplyPalette(LoginVisualPalette palette, LoginVisualRole role)
    {
        _palette = palette;
        BackColor = palette.Surface;
        _name.ForeColor = _mask.ForeColor = palette.TextPrimary;
        // Resets the message colour until the next Render applies the error or success colour.
        _message.ForeColor = palette.TextSecondary;
        foreach (var button in _buttons) button.ApplyPalette(palette, LoginVisualRole.Surface);
    }
}
