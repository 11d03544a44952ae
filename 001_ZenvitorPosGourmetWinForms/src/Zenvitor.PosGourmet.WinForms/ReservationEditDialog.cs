/*
 * A borderless dialog that creates a new table reservation or edits an existing one and saves it
 * through the injected repository. The constructor builds the controls, lays them out, binds the
 * table and status lists, and then fills the fields from the source reservation or from defaults.
 * Saving builds a draft that carries the source's Id and UpdatedAt, or 0 and null for a new
 * reservation. The repository call runs off the UI thread behind a wait overlay, and on success
 * the dialog closes with DialogResult.OK. A failure is logged and shown, and the dialog stays open
 * so the user can retry.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

// Small dialog used to create or edit a table reservation, saved in the local KDS database.
internal sealed class ReservationEditDialog : Form
{
    private readonly ITableReservationRepository _repository;
    /// <summary>
    /// A null source puts the dialog in create mode. When it is set, its Id and UpdatedAt are
    /// passed unchanged into the saved draft.
    /// </summary>
    private readonly PosTableReservation? _source;
    private readonly TextBox _name;
    private readonly TextBox _phone;
    private readonly TextBox _email;
    private readonly ComboBox _table;
    private readonly DateTimePicker _date;
    private readonly NumericUpDown _people;
    private readonly ComboBox _status;
    private readonly TextBox _preferences;
    private readonly TextBox _notes;
    private readonly Button _save;

    public ReservationEditDialog(
        ITableReservationRepository repository,
        IReadOnlyList<PosReservationTable> tables,
        PosTableReservation? source,
        int? contextualTableId)
    {
        _repository = repository;
        _source = source;

        // Text must be set before BuildLayout runs, because the header copies it in upper case
        // once. A later change to Text does not update the header.
        Text = source is null ? "Nova reserva" : "Editar reserva";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(760, 650);
        MinimumSize = new Size(680, 600);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        // KeyPreview lets the form's KeyDown handler see Escape and Ctrl+S while a child control
        // has the focus.
        KeyPreview = true;

        _name = Field("Nome do cliente");
        _phone = Field("Telefone");
        _email = Field("E-mail");
        _table = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F) };
        _date = new DateTimePicker
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 11F),
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "dd/MM/yyyy HH:mm",
            // Keep reservation picking keyboard-first: arrow keys stay inside the date/time
            // control instead of moving focus to a calendar popup while a guest dictates.
            ShowUpDown = true
        };
        // The range 1 to 999 matches the Math.Clamp in LoadSource. Assigning a Value outside
        // Minimum and Maximum makes NumericUpDown throw.
        _people = new NumericUpDown
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 11F),
            Minimum = 1,
            Maximum = 999,
            TextAlign = HorizontalAlignment.Right
        };
        _status = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F) };
        _preferences = Field("Preferências");
        _notes = Field("Observações", true);
        _save = Theme.Button("GRAVAR", Theme.Green, 54);

        // Layout comes first and LoadSource comes last, because selecting a table and a status by
        // index needs the bound lists to be in the combo boxes.
        BuildLayout();

        _table.DataSource = tables.ToList();
        _table.DisplayMember = nameof(PosReservationTable.DisplayName);
        // Each entry pairs a visible label with the stored status code. Index 1 (CONFIRMED) is the
        // fallback that SelectState uses.
        _status.DataSource = new[]
        {
            new StateChoice("Pendente", "PENDING"),
            new StateChoice("Confirmada", "CONFIRMED"),
            new StateChoice("Sentada", "SEATED"),
            new StateChoice("Cancelada", "CANCELLED"),
            new StateChoice("Faltou", "NO_SHOW"),
            new StateChoice("Concluída", "COMPLETED")
        };
        _status.DisplayMember = nameof(StateChoice.Text);
        LoadSource(contextualTableId);

        // The async handlers do not observe exceptions from SaveAsync, so SaveAsync catches its
        // own failures.
        _save.Click += async (_, _) => await SaveAsync();
        KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
            else if (e.Control && e.KeyCode == Keys.S)
            {
                // SuppressKeyPress stops the "s" from also being typed into the focused text box.
                e.SuppressKeyPress = true;
                await SaveAsync();
            }
        };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.Navy, Padding = new Padding(20, 8, 10, 8) };
        var title = Theme.Label(Text.ToUpperInvariant(), 16F, FontStyle.Bold, Color.White);
        title.Dock = DockStyle.Fill;
        title.AutoSize = false;
        title.TextAlign = ContentAlignment.MiddleLeft;
        var close = Theme.Button("FECHAR", Theme.Red, 50);
        close.Dock = DockStyle.Right;
        close.Width = 120;
        close.Click += (_, _) => Close();
        header.Controls.Add(title);
        header.Controls.Add(close);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 6,
            Padding = new Padding(18),
            BackColor = Theme.Surface
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Rows 0 to 4 are a fixed 78 px and row 5 takes the remaining height. The notes cell spans
        // rows 4 and 5, so it grows when the dialog is resized.
        for (var i = 0; i < 5; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        AddField(layout, "CLIENTE *", _name, 0, 0);
        AddField(layout, "TELEFONE", _phone, 1, 0);
        AddField(layout, "E-MAIL", _email, 0, 1);
        AddField(layout, "MESA *", _table, 1, 1);
        AddField(layout, "DATA / HORA *", _date, 0, 2);
        AddField(layout, "PESSOAS *", _people, 1, 2);
        AddField(layout, "ESTADO", _status, 0, 3);
        AddField(layout, "PREFERÊNCIAS", _preferences, 1, 3);
        AddField(layout, "OBSERVAÇÕES", _notes, 0, 4, columnSpan: 2, rowSpan: 2);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Background, Padding = new Padding(18, 9, 18, 9) };
        _save.Dock = DockStyle.Right;
        _save.Width = 190;
        _save.AccessibleDescription = "Grava a reserva na base KDS local. Atalho Control+S.";
        footer.Controls.Add(_save);

        // The Fill grid is added before the docked footer and header, so it takes only the space
        // left between them.
        Controls.Add(layout);
        Controls.Add(footer);
        Controls.Add(header);
    }

    private void LoadSource(int? contextualTableId)
    {
        _name.Text = _source?.CustomerName ?? "";
        _phone.Text = _source?.CustomerPhone ?? "";
        _email.Text = _source?.CustomerEmail ?? "";
        // New reservations default to 2 people. The clamp keeps a stored value such as 0 or 1500
        // inside the control's range instead of throwing.
        _people.Value = Math.Clamp(_source?.People ?? 2, 1, 999);
        // New reservations default to one hour from now. SafePickerDate stops a stored value such
        // as DateTime.MinValue from throwing when assigned.
        _date.Value = SafePickerDate(_source?.ReservationAt ?? DateTime.Now.AddHours(1));
        _preferences.Text = _source?.Preferences ?? "";
        _notes.Text = _source?.Notes ?? "";
        // The reservation's own table takes priority over the table the dialog was opened from. If
        // neither is set or found, the combo keeps the selection that binding gave it.
        SelectTable(_source?.TableId ?? contextualTableId);
        SelectState(_source?.Status ?? "CONFIRMED");
        // The focus is set in Shown because a control cannot take focus before the form is
        // visible.
        Shown += (_, _) => _name.Focus();
    }

    private async Task SaveAsync()
    {
        // The disabled button also blocks re-entry, so Ctrl+S pressed during a save is ignored. If
        // there is no table to select, the method returns silently.
        if (!_save.Enabled || _table.SelectedItem is not PosReservationTable table || _status.SelectedItem is not StateChoice state)
        {
            return;
        }

        var draft = new PosReservationDraft(
            _source?.Id ?? 0,
            _source?.UpdatedAt,
            _name.Text,
            _phone.Text,
            _email.Text,
            table.Id,
            _date.Value,
            decimal.ToInt32(_people.Value),
            state.Value,
            _preferences.Text,
            _notes.Text);

        try
        {
            _save.Enabled = false;
            PosReservationWriteResult result;
            // The overlay is disposed when the using block ends, before any warning box appears.
            using (PosWaitOverlay.Show(this, "A gravar a reserva na base KDS…"))
            {
                // Task.Run keeps the UI responsive during the write, and the await resumes on the
                // UI thread so the controls can be updated safely.
                result = await Task.Run(() => _repository.SaveReservation(draft));
            }
            // A warning here still counts as a successful save, and the dialog closes with OK
            // after the user acknowledges it.
            if (!string.IsNullOrWhiteSpace(result.ProjectionWarning))
            {
                PosMessageBox.Show(this, result.ProjectionWarning, "Reserva gravada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Gravação de reserva KDS");
            PosMessageBox.Show(this, exception.Message, "Reserva", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // After Close, the form may already be disposed (as it is when shown non-modally), so
            // the button is re-enabled only while the form still exists.
            if (!IsDisposed) _save.Enabled = true;
        }
    }

    /// <summary>
    /// Matches the table by Id. A null or unknown id leaves the current selection unchanged.
    /// </summary>
    private void SelectTable(int? id)
    {
        if (id is null)
        {
            return;
        }
        for (var i = 0; i < _table.Items.Count; i++)
        {
            if (_table.Items[i] is PosReservationTable table && table.Id == id)
            {
                _table.SelectedIndex = i;
                return;
            }
        }
    }

    private void SelectState(string value)
    {
        // If the normalized code matches none of the six choices, the fallback below selects index
        // 1, Confirmada.
        var normalized = AccessTableReservationManager.NormalizeReservationStatus(value, "CONFIRMED");
        for (var i = 0; i < _status.Items.Count; i++)
        {
            if (_status.Items[i] is StateChoice choice && choice.Value == normalized)
            {
                _status.SelectedIndex = i;
                return;
            }
        }
        _status.SelectedIndex = 1;
    }

    /// <summary>
    /// Wraps the control in a one-column cell with a 24 px caption row, and the control fills the
    /// rest. With the 78 px grid rows and 5 px margins, that leaves about 44 px for a single-row
    /// field.
    /// </summary>
    private static void AddField(TableLayoutPanel layout, string caption, Control control, int column, int row, int columnSpan = 1, int rowSpan = 1)
    {
        var cell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(5),
            BackColor = Theme.Surface
        };
        cell.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        cell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        cell.Controls.Add(Caption(caption), 0, 0);
        control.Margin = new Padding(0);
        cell.Controls.Add(control, 0, 1);
        layout.Controls.Add(cell, column, row);
        if (columnSpan > 1)
        {
            layout.SetColumnSpan(cell, columnSpan);
        }
        if (rowSpan > 1)
        {
            layout.SetRowSpan(cell, rowSpan);
        }
    }

    /// <summary>
    /// accessibleName only sets AccessibleName. The visible caption comes from AddField.
    /// </summary>
    private static TextBox Field(string accessibleName, bool multiline = false)
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 11F),
            Multiline = multiline,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
            AccessibleName = accessibleName
        };
    }

    private static Label Caption(string text)
    {
        var label = Theme.Label(text, 9F, FontStyle.Bold, Theme.Muted);
        label.Dock = DockStyle.Fill;
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.BottomLeft;
        return label;
    }

    /// <summary>
    /// Clamps the date to the range the picker accepts. For example, DateTime.MinValue becomes
    /// DateTimePicker.MinimumDateTime, and an in-range date is returned unchanged.
    /// </summary>
    private static DateTime SafePickerDate(DateTime date)
    {
        if (date < DateTimePicker.MinimumDateTime)
        {
            return DateTimePicker.MinimumDateTime;
        }
        return date > DateTimePicker.MaximumDateTime ? DateTimePicker.MaximumDateTime : date;
    }

    /// <summary>
    /// Text is what the combo shows through DisplayMember, and Value is the status code written to
    /// the draft.
    /// </summary>
    private sealed record StateChoice(string Text, string Value);
}
