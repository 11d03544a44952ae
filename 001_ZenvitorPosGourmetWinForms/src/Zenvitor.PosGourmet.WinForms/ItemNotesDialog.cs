/*
 * Edits the notes of one order line on a touch screen. The notes are a set of preset toggles plus
 * free text. The constructor builds the controls first. It then splits the line's existing notes
 * into selected presets and leftover extra text. Preset state lives in _selected, and _buttons
 * maps each preset to its button so colours can be redrawn after every change. Confirm merges
 * presets and extra text into one "; "-separated string, removes duplicates, and enforces a
 * 500-character limit before closing with OK. The loaded item image is a private copy, disposed
 * when the form closes.
 */
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class ItemNotesDialog : Form
{
    /// <summary>
    /// The order of this list sets both the order of the buttons and the order of presets in the
    /// saved string.
    /// </summary>
    internal static readonly IReadOnlyList<string> StandardNotes =
    [
        "Mal passado", "Ao ponto", "Bem passado", "Com sal", "Pouco sal", "Sem sal",
        "Com gelo", "Sem gelo", "Com limão", "Sem limão", "Picante", "Sem picante",
        "Molho à parte", "Sem cebola", "Sem alho", "Para levar"
    ];

    /// <summary>
    /// Holds the canonical spellings from StandardNotes, never the user's typed casing. This lets
    /// Confirm's StandardNotes.Where(_selected.Contains) find each one.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Keyed by the exact StandardNotes string, so RefreshPresetButtons can look up selection state
    /// for every button.
    /// </summary>
    private readonly Dictionary<string, Button> _buttons = new();
    private readonly TextBox _extra = new();
    /// <summary>
    /// A Bitmap owned by this dialog and released in OnFormClosed.
    /// </summary>
    private Image? _image;
    /// <summary>
    /// Assigned in Confirm before the length check, so a rejected over-long value can remain here.
    /// Read it only after an OK result.
    /// </summary>
    public string Notes { get; private set; } = string.Empty;

    public ItemNotesDialog(OrderLine line)
    {
        Text = "Observações do artigo";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(900, 720, 24);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10f);
        // Lets OnKeyDown see Escape even while the text box has focus.
        KeyPreview = true;
        // Must run before ParseExistingNotes, which writes to _extra and recolours the buttons
        // that BuildLayout puts in _buttons.
        BuildLayout(line);
        ParseExistingNotes(line.Notes ?? string.Empty);
        KeyDown += OnKeyDown;
        FormClosed += OnFormClosed;
    }

    private void BuildLayout(OrderLine line)
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(24, 10, 16, 10) };
        var title = Theme.Label("OBSERVAÇÕES DO ARTIGO", 17f, FontStyle.Bold, Color.White);
        title.Dock = DockStyle.Fill;
        title.AutoSize = false;
        title.TextAlign = ContentAlignment.MiddleLeft;
        var close = Theme.Button("FECHAR", Theme.Red, 48);
        close.Dock = DockStyle.Right;
        close.Width = 120;
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        header.Controls.Add(title);
        header.Controls.Add(close);

        var identity = new Panel { Dock = DockStyle.Top, Height = 178, BackColor = Theme.Surface, Padding = new Padding(22, 15, 22, 15) };
        var picture = new PictureBox { Dock = DockStyle.Left, Width = 188, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Input, BorderStyle = BorderStyle.FixedSingle };
        // Null means no path, no file or an unreadable image. In that case a placeholder label is
        // shown instead.
        _image = LoadImage(line.ImagePath);
        if (_image is not null) picture.Image = _image;
        else picture.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "SEM IMAGEM", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, Font = new("Segoe UI Semibold", 9f) });

        var text = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 10, 0, 0), BackColor = Theme.Surface, ColumnCount = 1, RowCount = 3 };
        text.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        text.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        text.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        text.Controls.Add(new Label { Text = line.Description, Dock = DockStyle.Fill, AutoEllipsis = true, Font = new("Segoe UI", 20f, FontStyle.Bold), ForeColor = Theme.Text }, 0, 0);
        text.Controls.Add(new Label { Text = $"Código: {line.Code}   •   Quantidade: {line.Quantity:0.##} {line.Unit}", Dock = DockStyle.Fill, Font = new("Segoe UI", 10f), ForeColor = Theme.Muted }, 0, 1);
        text.Controls.Add(new Label { Text = "As observações seguem com este artigo para a comanda e para o KDS.", Dock = DockStyle.Fill, Font = new("Segoe UI Semibold", 9f), ForeColor = Theme.Orange }, 0, 2);
        // WinForms docks controls in reverse order of addition. Adding the picture last lets it
        // claim the left edge first, and the text then fills the remainder.
        identity.Controls.Add(text); identity.Controls.Add(picture);

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(20, 12, 20, 12),
            BackColor = Theme.Background
        };
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));

        var presets = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new Padding(6), BackColor = Theme.Surface };
        foreach (var note in StandardNotes)
        {
            var button = Theme.Button(note.ToUpperInvariant(), Theme.NavySoft, 46);
            button.AutoSize = true;
            button.MinimumSize = new Size(132, 46);
            button.Margin = new Padding(5);
            button.Padding = new Padding(14, 0, 14, 0);
            button.Tag = note;
            // Each foreach iteration has its own note variable, so every button toggles its own
            // preset.
            button.Click += (_, _) => TogglePreset(note);
            _buttons[note] = button;
            presets.Controls.Add(button);
        }
        var presetPanel = LabeledPanel("TEXTOS RÁPIDOS  •  TOQUE PARA ACTIVAR/DESACTIVAR", presets);

        var keyboard = Theme.Button("TECLADO", Theme.Blue, 44);
        keyboard.Dock = DockStyle.Right;
        keyboard.Width = 132;
        keyboard.Click += (_, _) => OpenKeyboard();

        _extra.Dock = DockStyle.Fill;
        _extra.Font = new("Segoe UI", 12f);
        _extra.BorderStyle = BorderStyle.FixedSingle;
        var extra = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(6), BackColor = Theme.Surface, ColumnCount = 2, RowCount = 1 };
        extra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        extra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
        extra.Controls.Add(_extra, 0, 0); extra.Controls.Add(keyboard, 1, 0);
        var extraPanel = LabeledPanel("TEXTO EXTRA", extra);

        body.Controls.Add(presetPanel, 0, 0);
        body.Controls.Add(extraPanel, 0, 1);

        var footer = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 82, BackColor = Theme.Surface, Padding = new Padding(18, 14, 18, 14), ColumnCount = 4, RowCount = 1 };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200f));
        var clear = Theme.Button("LIMPAR", Theme.NavySoft, 52);
        clear.Dock = DockStyle.Fill;
        clear.Click += (_, _) => ClearAll();
        var save = Theme.Button("GRAVAR", Theme.Green, 52);
        save.Dock = DockStyle.Fill;
        save.Margin = new Padding(5, 0, 0, 0);
        save.Click += (_, _) => Confirm();
        var cancel = Theme.Button("CANCELAR", Theme.Red, 52);
        cancel.Dock = DockStyle.Fill;
        cancel.Margin = new Padding(0, 0, 5, 0);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        footer.Controls.Add(clear, 0, 0); footer.Controls.Add(cancel, 2, 0); footer.Controls.Add(save, 3, 0);

        // Reverse docking order again: the header takes the top edge first and identity sits below
        // it. The footer takes the bottom, and body fills what is left.
        Controls.Add(body); Controls.Add(footer); Controls.Add(identity); Controls.Add(header);
        // Enter runs Confirm through GRAVAR, and Escape maps to CANCELAR.
        AcceptButton = save; CancelButton = cancel;
    }

    private static Panel LabeledPanel(string caption, Control content)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 5), BackColor = Theme.Background };
        var label = new Label { Text = caption, Dock = DockStyle.Top, Height = 26, Location = new Point(0, 0), Font = new("Segoe UI Semibold", 9f), ForeColor = Theme.Muted };
        content.Dock = DockStyle.Fill;
        // The label is added last so it docks to the top first, leaving the rest for the content.
        panel.Controls.Add(content); panel.Controls.Add(label);
        return panel;
    }

    private void ParseExistingNotes(string notes)
    {
        var extras = new List<string>();
        // Entries are split on semicolons and line breaks, then trimmed and emptied ones dropped.
        // For example, "Sem sal; molho extra\r\nsem gelo" selects "Sem sal" and "Sem gelo", the
        // second stored in canonical casing. Only "molho extra" goes to the extra text.
        foreach (var part in notes.Split([';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()).Where(entry => entry.Length > 0))
        {
            var known = StandardNotes.FirstOrDefault(item => string.Equals(item, part, StringComparison.CurrentCultureIgnoreCase));
            if (known is not null) _selected.Add(known); else extras.Add(part);
        }
        // Unmatched entries are rejoined with "; ", the same separator Confirm uses, so they
        // survive the next save unchanged.
        _extra.Text = string.Join("; ", extras);
        RefreshPresetButtons();
    }

    private void TogglePreset(string note)
    {
        // HashSet.Add returns false when the note is already present, so a second tap removes it.
        if (!_selected.Add(note)) _selected.Remove(note);
        RefreshPresetButtons();
    }

    private void RefreshPresetButtons()
    {
        foreach (var (note, button) in _buttons)
            button.BackColor = _selected.Contains(note) ? Theme.Orange : Theme.NavySoft;
    }

    private void OpenKeyboard()
    {
        // The text box is only changed when the keyboard reports a confirmed edit.
        if (!VirtualKeyboardForm.EditText(this, _extra, out var text)) return;
        _extra.Text = text;
    }

    private void ClearAll()
    {
        _selected.Clear();
        // Clearing does not close the dialog. Nothing is saved until GRAVAR runs Confirm.
        _extra.Clear();
        RefreshPresetButtons();
    }

    private void Confirm()
    {
        // Presets come first in StandardNotes order, then the extra entries. Distinct keeps the
        // first spelling it sees. With "Sem gelo" and "Com sal" selected and extra "com sal; bem
        // tostado", the result is "Com sal; Sem gelo; bem tostado".
        var all = StandardNotes.Where(_selected.Contains)
            .Concat(_extra.Text.Split([';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()).Where(entry => entry.Length > 0))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        Notes = string.Join("; ", all);
        // The limit applies to the joined string, separators included. On overflow a warning is
        // shown and the dialog stays open for editing.
        if (Notes.Length > 500)
        {
            PosMessageBox.Show(this, "A observação não pode ultrapassar 500 caracteres.", "Observações", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DialogResult = DialogResult.OK;
    }

    private static Image? LoadImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            // FileShare.ReadWrite allows the open even while another process has the file open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var source = Image.FromStream(stream);
            // Image.FromStream needs its stream alive for the image's lifetime. Copying into a new
            // Bitmap lets both the stream and the source be disposed here.
            return new Bitmap(source);
        }
        catch { return null; }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape cancels, just as the CANCELAR and FECHAR buttons do.
        if (e.KeyCode == Keys.Escape)
            DialogResult = DialogResult.Cancel;
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        // The PictureBox does not own _image, so the copy is released here.
        _image?.Dispose();
    }
}
