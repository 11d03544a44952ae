using System.Runtime.CompilerServices;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// net48 has no TextBox.PlaceholderText: this extension property gives the callers the same hint,
/// a muted label inside the box shown while the box is empty.
/// </summary>
internal static class TextBoxPlaceholder
{
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();
    private static readonly System.Reflection.MethodInfo RaiseDoubleClick = typeof(Control).GetMethod("OnMouseDoubleClick",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
    private static readonly System.Reflection.MethodInfo RaiseClick = typeof(Control).GetMethod("OnClick",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(textBox, out var hint) ? hint.Text : string.Empty;
            set
            {
                if (!Hints.TryGetValue(textBox, out var hint))
                {
                    hint = new Label
                    {
                        Dock = DockStyle.Fill,
                        AutoSize = false,
                        BackColor = Color.Transparent,
                        ForeColor = Theme.Muted,
                        TextAlign = textBox.Multiline ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft,
                        Cursor = Cursors.IBeam
                    };
                    var shown = hint;
                    void Sync() => shown.Visible = textBox.TextLength == 0;
                    // The hint covers the box: a touch on it reaches the box (focus, click and the virtual keyboard's double click).
                    shown.MouseDown += (_, _) => textBox.Focus();
                    shown.Click += (_, e) => RaiseClick.Invoke(textBox, new object[] { e });
                    shown.MouseDoubleClick += (_, e) => RaiseDoubleClick.Invoke(textBox, new object[] { e });
                    textBox.TextChanged += (_, _) => Sync();
                    textBox.Controls.Add(shown);
                    Hints.Add(textBox, shown);
                    Sync();
                }
                hint.Text = value;
            }
        }
    }
}
