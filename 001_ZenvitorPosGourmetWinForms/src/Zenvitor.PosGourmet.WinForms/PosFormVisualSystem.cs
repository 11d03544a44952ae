/*
 * Applies one dark or light theme to the point-of-sale WinForms screens and supplies a themed
 * dialog that replaces the standard message box. PosFormVisualSystem walks a form's control tree
 * once. It styles each control by its type, picks button colours and icons from the button's
 * visible text, and makes grids read-only with a painted selection stripe that is hooked up only
 * once per grid. PosMessageBox builds a borderless dialog with header, body and action rows from a
 * message, title, button set and icon. Its size is derived from the message text, and Escape or
 * the header close button end it with the same result the button set treats as "cancel".
 */
using System.Runtime.CompilerServices;

namespace Zenvitor.PosGourmet.WinForms;

internal static class PosFormVisualSystem
{
    /// <summary>
    /// Marks grids that already carry the RowPostPaint handler, so styling a grid again adds no
    /// second handler; the weak table does not keep a closed grid alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, object> StyledGrids = new();

    /// <summary>
    /// A null dark flag falls back to the application's current Theme.IsDark.
    /// </summary>
    internal static void Apply(Form form, bool? dark = null)
    {
        var theme = new DashboardVisualTheme(dark ?? Theme.IsDark);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.BackColor = theme.Colors.Background;
        form.ForeColor = theme.Colors.TextPrimary;
        form.Font = new Font("Segoe UI", 10F);
        // DoubleBuffered is protected on Control, so it is set through reflection to reduce
        // flicker while the themed form repaints.
        typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(form, true);
        ApplyTree(form, theme, topLevel: true);
        // Invalidating with true repaints the children too, so colours set during the walk show at
        // once.
        form.Invalidate(true);
    }

    /// <summary>
    /// topLevel is true only for the root passed from Apply; every recursive call below uses the
    /// default false.
    /// </summary>
    private static void ApplyTree(Control control, DashboardVisualTheme theme, bool topLevel = false)
    {
        // Grids return early, so their own child controls are never walked.
        if (control is DataGridView grid)
        {
            ApplyGrid(grid, theme);
            return;
        }
        else if (control is Button button) ApplyButton(button, theme);
        else if (control is TextBoxBase textBox)
        {
            // Read-only text boxes get the alternate background so they read as not editable.
            textBox.BackColor = textBox.ReadOnly ? theme.Colors.BackgroundAlt : theme.Colors.Surface;
            textBox.ForeColor = theme.Colors.TextPrimary;
            textBox.BorderStyle = BorderStyle.FixedSingle;
        }
        else if (control is NumericUpDown numeric)
        {
            numeric.BackColor = theme.Colors.Surface;
            numeric.ForeColor = theme.Colors.TextPrimary;
            numeric.BorderStyle = BorderStyle.FixedSingle;
        }
        else if (control is ComboBox comboBox)
        {
            comboBox.BackColor = theme.Colors.Surface;
            comboBox.ForeColor = theme.Colors.TextPrimary;
        }
        else if (control is DateTimePicker picker)
        {
            picker.CalendarMonthBackground = theme.Colors.Surface;
            picker.CalendarForeColor = theme.Colors.TextPrimary;
            picker.CalendarTitleBackColor = theme.Colors.BackgroundAlt;
            picker.CalendarTitleForeColor = theme.Colors.TextPrimary;
        }
        else if (control is ListBox listBox)
        {
            listBox.BackColor = theme.Colors.Surface;
            listBox.ForeColor = theme.Colors.TextPrimary;
            listBox.BorderStyle = BorderStyle.FixedSingle;
            // Raises only, never lowers: an item height of 13 becomes 38, and one of 50 stays 50.
            listBox.ItemHeight = Math.Max(listBox.ItemHeight, 38);
        }
        else if (control is Label label)
        {
            // Labels keep their meaning across themes by mapping their design-time colour to a
            // role. Theme.Red becomes Danger, Theme.Green becomes Positive, Orange or Blue becomes
            // Brand, Muted becomes TextMuted, and any other colour becomes TextPrimary.
            var original = label.ForeColor;
            label.BackColor = Color.Transparent;
            label.ForeColor = original == Theme.Red ? theme.Colors.Danger : original == Theme.Green ? theme.Colors.Positive : original == Theme.Orange || original == Theme.Blue ? theme.Colors.Brand : original == Theme.Muted ? theme.Colors.TextMuted : theme.Colors.TextPrimary;
        }
        else if (control is CheckBox checkBox)
        {
            checkBox.BackColor = Color.Transparent;
            checkBox.ForeColor = theme.Colors.TextPrimary;
        }
        else if (control is PictureBox picture)
        {
            picture.BackColor = Color.White;
        }
        else if (control is Form)
        {
            control.BackColor = theme.Colors.Background;
        }
        else if (control is TableLayoutPanel layout)
        {
            layout.BackColor = topLevel ? theme.Colors.Background : Color.Transparent;
        }
        else if (control is FlowLayoutPanel flow)
        {
            flow.BackColor = theme.Colors.Background;
        }
        else if (control is Panel panel)
        {
            panel.BackColor = IsHeader(panel, topLevel) ? theme.Colors.Surface : theme.Colors.Surface;
        }
        // Recurses into every child after the parent is styled, for all control types except
        // grids.
        foreach (Control child in control.Controls) ApplyTree(child, theme);
    }

    /// <summary>
    /// True for the root, or for a panel docked to the top that is no taller than 96 pixels.
    /// </summary>
    private static bool IsHeader(Panel panel, bool topLevel) => topLevel || panel.Dock == DockStyle.Top && panel.Height <= 96;

    /// <summary>
    /// Classifies the button by its normalised text, sets colours and font, and only then picks an
    /// icon, because the icon is tinted with the ForeColor chosen here.
    /// </summary>
    internal static void ApplyButton(Button button, DashboardVisualTheme theme)
    {
        // Removes the '&' mnemonic markers and upper-cases, so "&Guardar" is matched as "GUARDAR".
        var label = button.Text.Replace("&", string.Empty).Trim().ToUpperInvariant();
        var primary = label.Contains("USAR CLIENTE")
            || label.Contains("PESQUISAR")
            || label.Contains("GUARDAR")
            || label.Contains("GRAVAR")
            || label.Contains("CRIAR LISTA")
            || label.Contains("APLICAR À CONTA")
            || label.Contains("CONFIRMAR ENTREGA")
            || label.Contains("REGISTAR SANGRIA")
            || label.Contains("REIMPRIMIR")
            || label.Contains("ENVIAR WHATSAPP")
            || label.Contains("CONFIRMAR SELECÇÃO")
            || label.Contains("ABRIR TURNO")
            || label.Contains("FECHAR TURNO")
            || label == "ABRIR"
            || label.Contains("AUTORIZAR")
            || label.StartsWith("CONFIRMAR", StringComparison.Ordinal)
            || label.Contains("SELECCIONAR")
            || label.Contains("EMITIR E FECHAR")
            || label.Contains("ADICIONAR / EDITAR");
        // Destructive only changes the text colour, and primary wins over it. "Fechar Turno" is
        // primary, so it gets white text on Brand; a plain "Cancelar" gets Danger text on Surface.
        var destructive = label.Contains("CANCELAR") || label == "FECHAR" || label.Contains("—  FECHAR") || label == "×" || label.Contains("REMOVER") || label.Contains("ELIMINAR");
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;
        // Keeps the button's own size but never goes below 9 points.
        button.Font = new("Segoe UI Semibold", button.Font.Size < 9 ? 9F : button.Font.Size);
        button.BackColor = primary ? theme.Colors.Brand : theme.Colors.Surface;
        button.ForeColor = primary ? Color.White : destructive ? theme.Colors.Danger : theme.Colors.TextPrimary;
        button.FlatAppearance.BorderColor = primary ? theme.Colors.Brand : theme.Colors.Border;
        button.FlatAppearance.MouseOverBackColor = primary ? theme.BrandHover : theme.Colors.SurfaceHover;
        button.FlatAppearance.MouseDownBackColor = primary ? ControlPaint.Dark(theme.Colors.Brand, .08F) : theme.Colors.SelectedSurface;
        // Disabled buttons override the primary or destructive colours with muted ones, whatever
        // their text.
        if (!button.Enabled)
        {
            button.BackColor = theme.Colors.BackgroundAlt;
            button.ForeColor = theme.Colors.TextMuted;
        }
        ApplyIcon(button, label, theme);
    }

    private static void ApplyIcon(Button button, string text, DashboardVisualTheme theme)
    {
        // The first match wins, so "NOVO CLIENTE" gets "plus", not "customer". Any text containing
        // "FECHAR", including "FECHAR TURNO", gets "close".
        var icon = text.Contains("WHATSAPP") ? "whatsapp"
            : text.Contains("IMPRIMIR") || text.Contains("REIMPRIMIR") ? "printer"
            : text.Contains("PESQUISAR") ? "search"
            : text.Contains("NOVO") ? "plus"
            : text.Contains("FECHAR") || text == "×" ? "close"
            : text.Contains("CLIENTE") ? "customer"
            : text.Contains("SANGRIA") ? "withdrawal"
            : null;
        if (icon is null) return;
        // The icon is drawn at 18 pixels in the button's current text colour; a null result leaves
        // the button without an image.
        button.Image = PaymentEmbeddedIcon.TryGet(icon, button.ForeColor, 18);
        if (button.Image is null) return;
        // Alignment is changed only when an image was found, so buttons without icons keep their
        // text layout.
        button.ImageAlign = ContentAlignment.MiddleLeft;
        button.TextImageRelation = TextImageRelation.ImageBeforeText;
    }

    /// <summary>Styles a grid the operator edits as the theme observer styles every grid, and keeps the observer, which
    /// would make it read-only again, away from it.</summary>
    internal static void ApplyEditableGrid(DataGridView grid)
    {
        // ApplyGrid sets ReadOnly to true, so ReadOnly must be turned back off after it and not
        // before.
        ApplyGrid(grid, new DashboardVisualTheme(Theme.IsDark));
        Theme.Ignore(grid);
        grid.ReadOnly = false;
    }

    /// <summary>
    /// Used both by the theme walk and directly for single grids; calling it again on the same grid
    /// reapplies colours without adding more paint handlers.
    /// </summary>
    internal static void ApplyGrid(DataGridView grid, DashboardVisualTheme theme)
    {
        grid.ReadOnly = true;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.RowHeadersVisible = false;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.EnableHeadersVisualStyles = false;
        grid.BackgroundColor = theme.Colors.Surface;
        grid.GridColor = theme.Colors.Border;
        // Like the row height below, this only raises: a header height of 23 becomes 44.
        grid.ColumnHeadersHeight = Math.Max(grid.ColumnHeadersHeight, 44);
        grid.RowTemplate.Height = Math.Max(grid.RowTemplate.Height, 42);
        // Selection colours on the header equal its normal colours, so a selected header cell does
        // not change look.
        grid.ColumnHeadersDefaultCellStyle.BackColor = theme.GridHeader;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = theme.Colors.TextPrimary;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = theme.GridHeader;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = theme.Colors.TextPrimary;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5F);
        grid.DefaultCellStyle.BackColor = theme.Colors.Surface;
        grid.DefaultCellStyle.ForeColor = theme.Colors.TextPrimary;
        grid.DefaultCellStyle.SelectionBackColor = theme.Colors.SelectedSurface;
        grid.DefaultCellStyle.SelectionForeColor = theme.Colors.TextPrimary;
        grid.AlternatingRowsDefaultCellStyle.BackColor = theme.GridAlternate;
        grid.AlternatingRowsDefaultCellStyle.ForeColor = theme.Colors.TextPrimary;
        typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(grid, true);
        if (!StyledGrids.TryGetValue(grid, out _))
        {
            StyledGrids.Add(grid, new object());
            // Paints a 4-pixel Brand stripe on the left edge of each selected row after the row is
            // drawn. The colour is read from Theme.IsDark at paint time rather than from the theme
            // argument, so the stripe follows the current mode.
            grid.RowPostPaint += (_, e) =>
            {
                if (!grid.Rows[e.RowIndex].Selected) return;
                using var brush = new SolidBrush(LoginVisualPalette.Zenvitor(Theme.IsDark).Brand);
                e.Graphics.FillRectangle(brush, e.RowBounds.Left, e.RowBounds.Top, 4, e.RowBounds.Height);
            };
        }
    }
}

internal sealed class PosMessageBox : Form
{
    private const int ActionButtonWidth = 172;
    private const int ActionButtonHeight = 54;
    /// <summary>
    /// Result used when the dialog is dismissed without an action button, through Escape or the
    /// header close button.
    /// </summary>
    private readonly DialogResult _closeResult;
    private readonly LoginVisualPalette _palette;

    internal PosMessageBox(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // OKCancel and YesNoCancel map to Cancel, YesNo maps to No, and every other button set
        // maps to OK.
        _closeResult = buttons switch
        {
            MessageBoxButtons.OKCancel or MessageBoxButtons.YesNoCancel => DialogResult.Cancel,
            MessageBoxButtons.YesNo => DialogResult.No,
            _ => DialogResult.OK
        };
        _palette = LoginVisualPalette.Zenvitor(Theme.IsDark);
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        // The form is filled with the Border colour and padded by 1 pixel, while the root panel is
        // filled with Surface, so a 1-pixel border shows around the dialog.
        BackColor = _palette.Border;
        ForeColor = _palette.TextPrimary;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        // Height is measured against the width from CalculateWidth; the YesNoCancel widening to
        // 620 happens after that measurement.
        Width = CalculateWidth(message);
        Height = CalculateHeight(message, Width);
        if (buttons == MessageBoxButtons.YesNoCancel) Width = Math.Max(Width, 620);
        // The minimum and maximum sizes set after the computed size keep the dialog between
        // 520×280 and 880×560.
        MinimumSize = new Size(520, 280);
        MaximumSize = new Size(880, 560);
        Padding = new Padding(1);
        // Keeps the theme observer off this dialog, so the palette colours set here stay as they
        // are.
        Theme.Ignore(this);
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = _palette.Surface
        };
        // Row layout: a 68-pixel header, a body that takes the remaining height, and an 86-pixel
        // action bar.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
        root.Controls.Add(BuildHeader(title), 0, 0);
        root.Controls.Add(BuildBody(message, icon), 0, 1);
        root.Controls.Add(BuildActions(buttons), 0, 2);
        Controls.Add(root);
        // KeyPreview lets the form see Escape before the focused button does; the key is
        // suppressed so it is not handled twice.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Escape) return;
            e.SuppressKeyPress = true;
            DialogResult = _closeResult;
            Close();
        };
    }

    public static DialogResult Show(IWin32Window? owner, string message, string title, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        using var form = new PosMessageBox(message, title, buttons, icon);
        // With an owner, the dialog is shown through ModalMask and keeps CenterParent placement.
        return ModalMask.ShowDialog(form, owner);
    }

    public static DialogResult Show(string message, string title, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        // Without an owner there is no parent to centre on, so this overload centres on the screen
        // and calls ShowDialog directly.
        using var form = new PosMessageBox(message, title, buttons, icon) { StartPosition = FormStartPosition.CenterScreen };
        return form.ShowDialog();
    }

    private Control BuildHeader(string title)
    {
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(0),
            BackColor = _palette.BackgroundAlt
        };
        // Header columns: a 6-pixel Brand accent strip, the title, and a 66-pixel cell for the
        // close button.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 6F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66F));
        var accent = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = _palette.Brand };
        var label = new Label
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(18, 0, 8, 0),
            Text = string.IsNullOrWhiteSpace(title) ? "Zenvitor POS" : title,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 15F),
            ForeColor = _palette.TextPrimary
        };
        var close = new MessageCloseButton(_palette)
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(8),
            AccessibleName = "Fechar mensagem"
        };
        // The close button ends the dialog with the same result as Escape.
        close.Click += (_, _) => { DialogResult = _closeResult; Close(); };
        header.Controls.Add(accent, 0, 0);
        header.Controls.Add(label, 1, 0);
        header.Controls.Add(close, 2, 0);
        return header;
    }

    private Control BuildBody(string message, MessageBoxIcon icon)
    {
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(26, 20, 26, 16),
            BackColor = _palette.Surface
        };
        // Body columns: 78 pixels for the icon, with its 18-pixel right margin, and the rest for
        // the message.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        var mark = new MessageIconControl(_palette, icon) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 18, 0) };
        var label = new Label
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Text = message,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 12F),
            ForeColor = _palette.TextPrimary,
            AutoEllipsis = true
        };
        body.Controls.Add(mark, 0, 0);
        body.Controls.Add(label, 1, 0);
        return body;
    }

    private Control BuildActions(MessageBoxButtons buttons)
    {
        var surface = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = new Padding(18, 14, 18, 14),
            BackColor = _palette.BackgroundAlt
        };
        if (buttons is MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel)
        {
            var yes = ActionButton("SIM", LoginButtonKind.Primary, DialogResult.Yes);
            var no = ActionButton("NÃO", LoginButtonKind.Neutral, DialogResult.No);
            surface.Controls.Add(yes);
            surface.Controls.Add(no);
            // Enter triggers AcceptButton, and the dialog's cancel action triggers CancelButton.
            AcceptButton = yes;
            CancelButton = no;
            if (buttons == MessageBoxButtons.YesNoCancel)
            {
                var cancel = ActionButton("CANCELAR", LoginButtonKind.Neutral, DialogResult.Cancel);
                surface.Controls.Add(cancel);
                // For YesNoCancel, CancelButton is moved from NÃO to CANCELAR, which matches
                // _closeResult being Cancel.
                CancelButton = cancel;
            }
        }
        else if (buttons == MessageBoxButtons.OKCancel)
        {
            var ok = ActionButton("CONFIRMAR", LoginButtonKind.Primary, DialogResult.OK);
            var cancel = ActionButton("CANCELAR", LoginButtonKind.Neutral, DialogResult.Cancel);
            surface.Controls.Add(ok);
            surface.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
        else
        {
            var ok = ActionButton("OK", LoginButtonKind.Primary, DialogResult.OK);
            surface.Controls.Add(ok);
            AcceptButton = ok;
            // With a single OK button, both accept and cancel close the dialog with OK.
            CancelButton = ok;
        }
        return surface;
    }

    private Button ActionButton(string text, LoginButtonKind kind, DialogResult result)
    {
        var button = new PosLoginButton(text, kind)
        {
            Width = ActionButtonWidth,
            Height = ActionButtonHeight,
            Margin = new Padding(8, 0, 0, 0),
            DialogResult = result,
            Font = new Font("Segoe UI Semibold", 10.5F)
        };
        // Primary kinds get the Primary palette role; every other kind gets Neutral.
        button.ApplyPalette(_palette, kind == LoginButtonKind.Primary ? LoginVisualRole.Primary : LoginVisualRole.Neutral);
        return button;
    }

    private static int CalculateWidth(string message)
    {
        // Carriage returns are removed so "\r\n" and "\n" line breaks split the same way.
        var lines = message.Replace("\r", string.Empty).Split('\n');
        var longest = lines.DefaultIfEmpty(string.Empty).Max(line => line.Length);
        // Width grows by 4 pixels per character of the longest line beyond 54, which is the
        // ActionButtonHeight value. A 54-character line gives 560, a 100-character line gives 560
        // + 46 × 4 = 744, and 129 characters or more reach the 860 cap.
        return Math.Clamp(560 + Math.Max(0, longest - ActionButtonHeight) * 4, 560, 860);
    }

    private static int CalculateHeight(string message, int width)
    {
        using var font = new Font("Segoe UI", 12F);
        // Measures with the same 12-point font as the body label, wrapping at the width minus 150
        // pixels but never narrower than 360.
        var textSize = TextRenderer.MeasureText(message, font, new Size(Math.Max(360, width - 150), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        // Adds 230 pixels of chrome to the text height and clamps the total. Text 40 pixels tall
        // gives 270, raised to 280; text 200 pixels tall gives 430.
        return Math.Clamp(154 + textSize.Height + 76, 280, 560);
    }

    private sealed class MessageCloseButton : Button
    {
        private readonly LoginVisualPalette _palette;

        internal MessageCloseButton(LoginVisualPalette palette)
        {
            _palette = palette;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Hover is decided on each paint by testing the cursor position against the client
            // area, not by tracking mouse events.
            e.Graphics.Clear(ClientRectangle.Contains(PointToClient(Cursor.Position)) ? _palette.SurfaceHover : _palette.BackgroundAlt);
            using var pen = new Pen(_palette.Danger, 2F);
            var center = new Point(Width / 2, Height / 2);
            // Draws a 14-pixel X in the Danger colour, centred on the button.
            e.Graphics.DrawLine(pen, center.X - 7, center.Y - 7, center.X + 7, center.Y + 7);
            e.Graphics.DrawLine(pen, center.X + 7, center.Y - 7, center.X - 7, center.Y + 7);
            if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4));
        }
    }

    private sealed class MessageIconControl : Control
    {
        private readonly LoginVisualPalette _palette;
        private readonly MessageBoxIcon _icon;

        internal MessageIconControl(LoginVisualPalette palette, MessageBoxIcon icon)
        {
            _palette = palette;
            _icon = icon;
            DoubleBuffered = true;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Warning uses a fixed amber; Error, Information and any other icon use palette
            // colours.
            var color = _icon switch
            {
                MessageBoxIcon.Warning => Color.FromArgb(181, 104, 0),
                MessageBoxIcon.Error => _palette.Danger,
                MessageBoxIcon.Information => _palette.Positive,
                _ => _palette.Brand
            };
            // The circle is at most 54 pixels wide and keeps a 2-pixel margin inside the control.
            // A 60 × 100 control gives min(54, 56, 96) = 54.
            var diameter = Math.Min(54, Math.Min(Width - 4, Height - 4));
            var rect = new Rectangle((Width - diameter) / 2, (Height - diameter) / 2, diameter, diameter);
            // The fill is a low-alpha tint of the icon colour, with the alpha chosen by the
            // current theme mode.
            using var fill = new SolidBrush(Color.FromArgb(Theme.IsDark ? 24 : 25, color));
            using var pen = new Pen(color, 2.2F);
            e.Graphics.FillEllipse(fill, rect);
            e.Graphics.DrawEllipse(pen, rect);
            var center = new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
            if (_icon == MessageBoxIcon.Error)
            {
                e.Graphics.DrawLine(pen, center.X - 8, center.Y - 8, center.X + 8, center.Y + 8);
                e.Graphics.DrawLine(pen, center.X + 8, center.Y - 8, center.X - 8, center.Y + 8);
            }
            else if (_icon == MessageBoxIcon.Question)
            {
                using var font = new Font(AppTypography.FamilySemibold, 22F);
                TextRenderer.DrawText(e.Graphics, "?", font, rect, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else if (_icon == MessageBoxIcon.Information)
            {
                // Information draws an "i": a dot above the centre and a vertical stroke below it.
                e.Graphics.FillEllipse(pen.Brush, center.X - 2, center.Y - 13, 4, 4);
                e.Graphics.DrawLine(pen, center.X, center.Y - 4, center.X, center.Y + 12);
            }
            else
            {
                // Every other icon, including Warning and None, draws an exclamation mark: a
                // stroke above the centre and a dot below it.
                e.Graphics.DrawLine(pen, center.X, center.Y - 12, center.X, center.Y + 5);
                e.Graphics.FillEllipse(pen.Brush, center.X - 2, center.Y + 10, 4, 4);
            }
        }
    }
}
