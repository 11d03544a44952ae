/*
 * Holds the light or dark palette and styles every control in the application's open forms with
 * it. The mode lives in one static flag, which is loaded from and saved to a per-product key under
 * the current user's registry hive. PrepareApplication or Apply hand forms to Observe. Observe
 * walks each control tree once, hooks ControlAdded so that later children are styled too, and
 * passes each control to ApplyControl. Because a control is styled only once, a mode change
 * reaches existing windows only after a restart. Text boxes and numeric inputs also get a
 * double-click on-screen keyboard.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zenvitor.PosGourmet.WinForms;

internal static class Theme
{
    public const string MoneyGridFormat = "#,##0.00 'Kz'";
    private static bool _dark;
    private static string _registryPath = "Software\\Zenvitor\\POS Gourmet CSharp";
    /// <summary>
    /// Marks each control that has already been wired. Being weakly keyed, the table does not keep
    /// disposed controls alive, and it stops repeated Idle passes from adding duplicate handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> Observed = new();
    /// <summary>
    /// Roots whose whole subtree is skipped by Observe.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> IgnoredRoots = new();
    public static bool IsDark => _dark;
    public static string ModeLabel => _dark ? "CLARO" : "ESCURO";
    public static Color Background => _dark ? H("#202021") : H("#F5F5F6");
    public static Color BackgroundAlt => _dark ? H("#29292A") : H("#FAFAFA");
    public static Color Surface => _dark ? H("#333334") : H("#FFFFFF");
    public static Color Text => _dark ? H("#F5F5F5") : H("#333334");
    public static Color Input => Surface;
    public static Color Brand => H("#B71C50");
    public static Color Navy => BackgroundAlt;
    public static Color NavySoft => Surface;
    public static Color Orange => Brand;
    public static Color OrangeDark => H("#9F1746");
    public static Color Green => _dark ? H("#51C878") : H("#249A57");
    public static Color Blue => Brand;
    public static Color Red => _dark ? H("#FF667B") : H("#C6284A");
    public static Color Muted => H("#8F8F8F");
    public static Color Border => _dark ? H("#4A4A4B") : H("#E1E1E4");
    public static Color BorderSoft => _dark ? H("#3C3C3D") : H("#EDEDEF");
    public static Color Selection => _dark ? H("#482F38") : H("#FBEAF0");
    public static Color AlternateRow => _dark ? H("#29292A") : H("#FAFAFA");

    public static void UseProductProfile(string productName)
    {
        if (string.IsNullOrWhiteSpace(productName)) return;
        // For example, "Gourmet" gives Software\Zenvitor\Gourmet CSharp. Call this before
        // LoadPreference or any persist call, or they use the default path.
        _registryPath = $"Software\\Zenvitor\\{productName.Trim()} CSharp";
    }

    public static void LoadPreference()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_registryPath);
        // A missing key or value converts to an empty string, so only "Dark" in any letter case
        // selects dark mode and anything else means light.
        _dark = string.Equals(Convert.ToString(key?.GetValue("Theme")), "Dark", StringComparison.OrdinalIgnoreCase);
    }

    public static void SetRuntimeMode(bool dark)
    {
        // Changes only the flag. Controls that are already styled keep their colours, because
        // Observe never restyles an observed control.
        _dark = dark;
    }

    public static void SetRuntimeModeAndPersist(bool dark)
    {
        _dark = dark;
        using var key = Registry.CurrentUser.CreateSubKey(_registryPath, true);
        key!.SetValue("Theme", dark ? "Dark" : "Light");
    }

    public static void PrepareApplication()
    {
        // Idle fires often, but Observe returns at once for forms it has seen, so each pass only
        // picks up newly opened forms.
        Application.Idle += (_, _) =>
        {
            foreach (Form form in Application.OpenForms)
                Observe(form);
        };
    }

    public static void ToggleAndRestart(IWin32Window owner)
    {
        var next = !_dark;
        var name = next ? "escuro" : "claro";
        if (PosMessageBox.Show(owner, $"Activar o modo {name}?\n\nO POS será reiniciado para aplicar o tema em todas as janelas.",
                "Aparência", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Only the registry value is written and the in-memory flag stays as it is. The restarted
        // process applies the new palette to every window from scratch. Declining the prompt
        // changes nothing.
        using var key = Registry.CurrentUser.CreateSubKey(_registryPath, true)!;
        key.SetValue("Theme", next ? "Dark" : "Light");
        Application.Restart();
    }

    public static void Apply(Control root) => Observe(root);
    public static void Ignore(Control root)
    {
        // The lookup comes first because ConditionalWeakTable.Add throws when the key already
        // exists. This must run before the subtree is observed, since controls that are already
        // styled are not reverted.
        if (!IgnoredRoots.TryGetValue(root, out _)) IgnoredRoots.Add(root, new object());
    }

    static void Observe(Control control)
    {
        // Checks the control itself and every ancestor at the moment of observation.
        for (var ancestor = control; ancestor is not null; ancestor = ancestor.Parent)
            if (IgnoredRoots.TryGetValue(ancestor, out _)) return;
        if (Observed.TryGetValue(control, out _)) return;
        Observed.Add(control, new object());
        control.ControlAdded += (_, e) => Observe(e.Control);
        if (control is PosActionButton visualButton)
            visualButton.EnabledChanged += (_, _) => ApplyControl(visualButton);
        ApplyControl(control);
        foreach (Control child in control.Controls) Observe(child);
    }

    static void ApplyControl(Control control)
    {
        // These types do their own painting, so they also skip the dark-mode corrections below.
        if (control is FamilyFilterButton or PosDashboardButton or PosDashboardGrid or PosKpiCard or PosSearchBox or ILoginVisualControl) return;
        switch (control)
        {
            case Button button:
                PosFormVisualSystem.ApplyButton(button, new DashboardVisualTheme(_dark));
                break;
            case TextBoxBase textBox:
                textBox.BackColor = Input;
                textBox.ForeColor = Text;
                WireVirtualKeyboard(textBox);
                break;
            case ComboBox comboBox:
                comboBox.BackColor = Input;
                comboBox.ForeColor = Text;
                break;
            case NumericUpDown numeric:
                numeric.BackColor = Input;
                numeric.ForeColor = Text;
                WireVirtualKeyboard(numeric);
                break;
            case DateTimePicker date:
                date.CalendarMonthBackground = Input;
                date.CalendarForeColor = Text;
                break;
            case DataGridView grid:
                PosFormVisualSystem.ApplyGrid(grid, new DashboardVisualTheme(_dark));
                break;
            case ListBox listBox:
                listBox.BackColor = Surface;
                listBox.ForeColor = Text;
                break;
            case ListView listView:
                listView.BackColor = Surface;
                listView.ForeColor = Text;
                break;
            case TabPage tab:
                tab.BackColor = Surface;
                tab.ForeColor = Text;
                break;
            case Label label:
                label.BackColor = Color.Transparent;
                // Snaps a label's colour to the current palette. For example, in dark mode a label
                // already set to Theme.Red keeps #FF667B, but one with Color.Black becomes Text
                // (#F5F5F5). Orange and Blue both equal Brand.
                label.ForeColor = label.ForeColor == Green ? Green :
                                  label.ForeColor == Red ? Red :
                                  label.ForeColor == Orange || label.ForeColor == Blue ? Brand :
                                  label.ForeColor == Muted ? Muted : Text;
                break;
        }
        // The steps below run only in dark mode. They recolour surfaces left bright by the
        // designer.
        if (!_dark) return;
        if (control is Form) control.ForeColor = Text;
        // Only opaque colours with brightness above 225 are replaced, so transparent labels (A =
        // 0) keep their colour. For example, White scores 255 and becomes Background on forms and
        // layout panels and Surface elsewhere.
        if (control is not System.Windows.Forms.Button && control.BackColor.A == 255 && Brightness(control.BackColor) > 225)
            control.BackColor = control is Form or FlowLayoutPanel or TableLayoutPanel ? Background : Surface;
        if (control is not System.Windows.Forms.Button && control.ForeColor == Color.FromArgb(18, 36, 60)) control.ForeColor = Text;
    }

    /// <summary>
    /// Weighted luma on the usual 0–255 scale. For example, #F5F5F6 gives about 245.1.
    /// </summary>
    static double Brightness(Color color) => color.R * .299 + color.G * .587 + color.B * .114;
    static Color H(string value) => ColorTranslator.FromHtml(value);

    static void WireVirtualKeyboard(TextBoxBase textBox)
    {
        // ReadOnly is checked only once, when the handler is wired.
        if (textBox.ReadOnly) return;
        // A text box nested inside a NumericUpDown opens the numeric keyboard for its owner
        // instead of the text keyboard.
        var numeric = FindNumericOwner(textBox);
        if (numeric is not null)
        {
            textBox.MouseDoubleClick += (_, _) => OpenNumericKeyboard(numeric);
            return;
        }
        textBox.MouseDoubleClick += (_, _) =>
        {
            var form = textBox.FindForm();
            if (form is null || !textBox.Enabled) return;
            if (VirtualKeyboardForm.EditText(form, textBox, out var value))
            {
                textBox.Text = value;
                textBox.SelectionStart = textBox.Text.Length;
                textBox.Focus();
            }
        };
    }
    static void WireVirtualKeyboard(NumericUpDown number) =>
        number.MouseDoubleClick += (_, _) => OpenNumericKeyboard(number);

    static NumericUpDown? FindNumericOwner(Control control)
    {
        for (var parent = control.Parent; parent is not null; parent = parent.Parent)
            if (parent is NumericUpDown numeric) return numeric;
        return null;
    }

    static void OpenNumericKeyboard(NumericUpDown number)
    {
        var form = number.FindForm();
        if (form is null || !number.Enabled) return;
        if (!VirtualKeyboardForm.EditNumber(form, number, out var value)) return;
        // Clamping avoids the exception NumericUpDown throws for out-of-range values. For example,
        // with a range of 0–100, an entry of 150 is stored as 100.
        number.Value = Math.Min(number.Maximum, Math.Max(number.Minimum, value));
        number.Focus();
    }

    public static Button Button(string text, Color backColor, int height = 44)
    {
        // Only the current palette's Brand, Green or Red count as strong. Those buttons get white
        // text and no border.
        var strong = backColor == Brand || backColor == Green || backColor == Red;
        return new PosActionButton
        {
            Text = text,
            Height = height,
            BackColor = backColor,
            ForeColor = strong ? Color.White : Text,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10F),
            Cursor = Cursors.Hand,
            Margin = new Padding(5),
            FlatAppearance = { BorderSize = strong ? 0 : 1, BorderColor = Border }
        };
    }
    public static Label Label(string text, float size = 10F, FontStyle style = FontStyle.Regular, Color? color = null) =>
        new() { Text = text, AutoSize = true, Font = new Font("Segoe UI", size, style), ForeColor = color ?? Text };

    public static void AlignText(DataGridViewColumn column)
    {
        column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
    }

    public static void AlignNumber(DataGridViewColumn column)
    {
        column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
    }
}
