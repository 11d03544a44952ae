/*
 * Shows table reservations in a grid, either all of them or only those of one table, and opens an
 * edit dialog for a new or an existing one. LoadReservations reads the data into _reservations
 * when the form is shown, on F5 or on the refresh button. Render then filters, sorts and rebinds
 * that cached list on every search keystroke or checkbox change, without reading again. Editing is
 * possible only when the reader passed in also implements the repository interface; otherwise the
 * form only lets the user look.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>Gestão de reservas de mesas (base KDS local): lista geral ou de uma mesa, nova reserva e edição.</summary>
internal sealed class ReservationManagementForm : Form
{
    private readonly ITableReservationReader _reader;
    /// <summary>
    /// Null when the reader is not also a repository. Both footer buttons are then disabled, Edit
    /// returns at once and the footer says the list is for consultation only.
    /// </summary>
    private readonly ITableReservationRepository? _repository;
    /// <summary>
    /// Null lists every table. A value restricts the read and becomes the preselected table of a
    /// new reservation.
    /// </summary>
    private readonly int? _tableId;
    private readonly TextBox _search = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12F), Margin = new Padding(0, 4, 8, 4), PlaceholderText = "Pesquisar cliente, telefone ou mesa…" };
    private readonly CheckBox _activeOnly = new() { Text = "Só reservas activas", Checked = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F) };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoGenerateColumns = false };
    private readonly Label _count = Theme.Label("", 9.5F, color: Theme.Muted);
    /// <summary>
    /// Last list returned by the reader. Render only filters this copy, so typing in the search box
    /// never queries again.
    /// </summary>
    private IReadOnlyList<PosTableReservation> _reservations = [];

    public ReservationManagementForm(ITableReservationReader reader, int? tableId = null, string? tableName = null)
    {
        _reader = reader;
        _repository = reader as ITableReservationRepository;
        _tableId = tableId;
        // Text must be set before BuildLayout, which copies it upper-cased into the header label.
        Text = tableId is null ? "Reservas" : $"Reservas da mesa {tableName}";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(1180, 720);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        BuildLayout();
        // The first read waits for Shown, so it happens once the form is on screen.
        Shown += (_, _) => LoadReservations();
        // KeyPreview lets these keys act whichever control has focus: Escape closes the form and
        // F5 reads again.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); else if (e.KeyCode == Keys.F5) LoadReservations(); };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(22, 10, 16, 10) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = Text.ToUpperInvariant(), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 16F, FontStyle.Bold) });
        var close = Theme.Button("FECHAR", Theme.Red, 48); close.Dock = DockStyle.Right; close.Width = 116; close.Click += (_, _) => Close();
        header.Controls.Add(close);

        var filters = new TableLayoutPanel { Dock = DockStyle.Top, Height = 60, ColumnCount = 3, Padding = new Padding(18, 8, 18, 4) };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        var refresh = Theme.Button("ACTUALIZAR", Theme.Blue, 44); refresh.Dock = DockStyle.Fill; refresh.Click += (_, _) => LoadReservations();
        filters.Controls.Add(_search, 0, 0); filters.Controls.Add(_activeOnly, 1, 0); filters.Controls.Add(refresh, 2, 0);
        // Both filters re-render from the cached list without reading again.
        _search.TextChanged += (_, _) => Render();
        _activeOnly.CheckedChanged += (_, _) => Render();

        // AutoGenerateColumns is off, so only these eight columns appear. Each name binds to a
        // reservation property, the format applies to the date and the people count, and customer
        // and notes share the spare width.
        foreach (var (name, title, width, format) in new[] { ("ReservationAt", "Data / hora", 140, "dd/MM/yyyy HH:mm"), ("RoomName", "Sala", 120, ""), ("TableName", "Mesa", 90, ""),
                     ("CustomerName", "Cliente", 220, ""), ("People", "Pessoas", 80, "N0"), ("DisplayStatus", "Estado", 120, ""), ("CustomerPhone", "Telefone", 130, ""), ("Notes", "Observações", 200, "") })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = name, HeaderText = title, Width = width, DefaultCellStyle = { Format = format }, AutoSizeMode = name is "CustomerName" or "Notes" ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None });
        // RowIndex is -1 for the header row, which is ignored. The bound item of a data row is the
        // reservation itself.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Edit(_grid.Rows[e.RowIndex].DataBoundItem as PosTableReservation); };

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 74, Padding = new Padding(18, 10, 18, 10), BackColor = Theme.Surface };
        _count.Dock = DockStyle.Fill; _count.AutoSize = false; _count.TextAlign = ContentAlignment.MiddleLeft;
        // NOVA RESERVA calls Edit with null, which the edit dialog receives as a new reservation.
        var add = Theme.Button("NOVA RESERVA", Theme.Green, 52); add.Dock = DockStyle.Right; add.Width = 200; add.Enabled = _repository is not null; add.Click += (_, _) => Edit(null);
        var edit = Theme.Button("ABRIR / EDITAR", Theme.NavySoft, 52); edit.Dock = DockStyle.Right; edit.Width = 200; edit.Enabled = _repository is not null;
        edit.Click += (_, _) => Edit(_grid.CurrentRow?.DataBoundItem as PosTableReservation);
        // The fill label goes in first. Among the right-docked buttons the one added last docks
        // outermost, so NOVA RESERVA sits at the right edge.
        footer.Controls.Add(_count); footer.Controls.Add(edit); footer.Controls.Add(add);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 6, 18, 10) };
        content.Controls.Add(_grid);
        // Docking starts from the control added last: the header takes the top first, the filters
        // dock under it, the footer takes the bottom and the content fills the rest.
        Controls.Add(content); Controls.Add(footer); Controls.Add(filters); Controls.Add(header);
    }

    private void LoadReservations()
    {
        try
        {
            // The overlay is scoped to the try block, so it is disposed before the catch shows its
            // message box.
            using var wait = PosWaitOverlay.Show(this, "A ler as reservas…");
            _reservations = _reader.ReadReservations(_tableId);
            Render();
        }
        catch (Exception exception)
        {
            // A failed read leaves _reservations and the grid as they were, logs the error and
            // warns the user.
            AppDiagnostics.Log(exception, "Reservas");
            PosMessageBox.Show(this, "Não foi possível ler as reservas.\n\n" + exception.Message, "Reservas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Render()
    {
        // Keeps only active reservations while the box is ticked, and matches the search text
        // against one string joining customer, phone, table, room, code and status. It sorts by
        // date, with undated reservations last because a null date becomes DateTime.MaxValue.
        var rows = _reservations
            .Where(x => !_activeOnly.Checked || x.IsActive)
            .Where(x => TextSearch.Contains($"{x.CustomerName} {x.CustomerPhone} {x.TableName} {x.RoomName} {x.Code} {x.DisplayStatus}", _search.Text))
            .OrderBy(x => x.ReservationAt ?? DateTime.MaxValue).ToList();
        _grid.DataSource = rows;
        // Counts only the rows left after filtering, judged against the current clock.
        var upcoming = rows.Count(x => x.RequiresFutureAttention(DateTime.Now));
        _count.Text = $"{rows.Count:N0} reserva(s)  •  {upcoming:N0} por chegar" + (_repository is null ? "  •  apenas consulta" : "  •  duplo clique para editar");
    }

    private void Edit(PosTableReservation? reservation)
    {
        // Returns for the read-only case. The buttons are already disabled then, but a double
        // click still reaches this method.
        if (_repository is null) return;
        try
        {
            IReadOnlyList<PosReservationTable> tables;
            using (PosWaitOverlay.Show(this, "A ler as mesas…"))
                tables = (_reader as AccessTableReservationManager)?.ReadReservationTables() ?? [];
            // A null reservation means a new one. The preselected table is the reservation's own,
            // or else the table this form was opened for.
            using var dialog = new ReservationEditDialog(_repository, tables, reservation, reservation?.TableId ?? _tableId);
            // Only an OK result reads again, so a cancelled dialog leaves the grid untouched.
            if (ModalMask.ShowDialog(dialog, this) == DialogResult.OK) LoadReservations();
        }
        catch (Exception exception)
        {
            AppDiagnostics.Log(exception, "Editar reserva");
            PosMessageBox.Show(this, exception.Message, "Reservas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
