/*
 * A full-screen editor for rooms, the tables in each room, and which rooms and article families
 * each workstation can see, all read and written through AccessErpOperationsManager. Choosing a
 * room row loads that room's tables, and choosing a table row fills the table editor. Changing the
 * workstation reloads both visibility checklists. Every save and delete runs through Execute, then
 * reloads the affected grid and reselects the written id. _roomId and _tableId hold the record
 * each editor targets, with 0 meaning a new record. Changed turns true after any successful write.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class RoomTableManagementForm : Form
{
    private readonly AccessErpOperationsManager _manager;
    /// <summary>
    /// Optional check run with a table id just before that table is deleted; when it returns true
    /// the delete is refused. Null means no check is made.
    /// </summary>
    private readonly Func<int, bool>? _hasLocalOpenAccounts;
    private readonly DataGridView _rooms = Grid();
    private readonly DataGridView _tables = Grid();
    private readonly TextBox _roomName = Input("Nome da sala");
    private readonly TextBox _roomDescription = Input("Descrição");
    private readonly TextBox _tableName = Input("Nome ou número da mesa");
    /// <summary>
    /// Seat counts are kept in the range 1–999. SelectTable clamps stored values into this range,
    /// because assigning a value outside Minimum/Maximum makes NumericUpDown throw.
    /// </summary>
    private readonly NumericUpDown _seats = new()
    {
        Minimum = 1,
        Maximum = 999,
        Value = 4,
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 12F)
    };
    private readonly CheckBox _blocked = new()
    {
        Text = "Mesa bloqueada",
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI Semibold", 10F)
    };
    /// <summary>
    /// Its Text names the workstation whose rooms and visibility are read. The list itself is
    /// rebound from ReadWorkstations on every LoadRooms.
    /// </summary>
    private readonly ComboBox _station = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Top,
        Height = 44,
        Font = new Font("Segoe UI Semibold", 12F)
    };
    /// <summary>
    /// Holds ErpRoomItem objects rather than strings, so SaveVisibility can cast the checked items
    /// back and take their Id.
    /// </summary>
    private readonly CheckedListBox _visibility = new()
    {
        Dock = DockStyle.Fill,
        CheckOnClick = true,
        Font = new Font("Segoe UI", 12F),
        IntegralHeight = false
    };
    private readonly CheckedListBox _familyVisibility = new()
    {
        Dock = DockStyle.Fill,
        CheckOnClick = true,
        Font = new Font("Segoe UI", 12F),
        IntegralHeight = false
    };
    /// <summary>
    /// Id of the room in the room editor. 0 means a new room: SaveRoom sends 0 to the manager,
    /// DeleteRoom and SaveTable refuse to run, and LoadTables shows no tables.
    /// </summary>
    private int _roomId;
    /// <summary>
    /// Id of the table in the table editor. 0 means a new table for SaveTable, and DeleteTable does
    /// nothing.
    /// </summary>
    private int _tableId;

    public RoomTableManagementForm(AccessErpOperationsManager manager, Func<int, bool>? hasLocalOpenAccounts = null)
    {
        _manager = manager;
        _hasLocalOpenAccounts = hasLocalOpenAccounts;
        Text = "Gestão de salas e mesas";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Falls back to 1366×768 at the origin when there is no primary screen. Shown later
        // replaces these bounds anyway.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10F);
        // KeyPreview lets the form's KeyDown see Escape even while a grid or text box has focus,
        // so Escape always closes the form.
        KeyPreview = true;
        BuildLayout();
        BindEvents();
        // Data loads only once the form is shown. The bounds are then matched to the owner, or to
        // the screen the form is on when there is no owner.
        Shown += delegate { Bounds = Owner?.Bounds ?? Screen.FromControl(this).Bounds; LoadRooms(); };
        KeyDown += delegate(object? _, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
    }

    /// <summary>
    /// Set only after a manager write returns without throwing, and never reset. Whoever opens the
    /// form can read it after the form closes.
    /// </summary>
    public bool Changed { get; private set; }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new Padding(24, 11, 20, 11) };
        header.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "GESTÃO DE SALAS E MESAS",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 17F, FontStyle.Bold)
        });
        var close = Theme.Button("FECHAR", Theme.Red, 48);
        close.Dock = DockStyle.Right;
        close.Width = 120;
        close.Click += delegate { Close(); };
        header.Controls.Add(close);

        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 10F),
            Padding = new Point(18, 8)
        };
        tabs.TabPages.Add(BuildRoomsTab());
        tabs.TabPages.Add(BuildVisibilityTab());
        // Docked controls are laid out from the last-added control backwards. Adding the header
        // after the fill-docked tabs lets the header claim the top strip first, and the tabs take
        // the rest.
        Controls.Add(tabs);
        Controls.Add(header);
    }

    private TabPage BuildRoomsTab()
    {
        var page = new TabPage("SALAS E MESAS") { BackColor = Theme.Background, Padding = new Padding(14) };
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
        split.Controls.Add(EditorPanel("SALAS", _rooms, BuildRoomEditor()), 0, 0);
        split.Controls.Add(EditorPanel("MESAS DA SALA", _tables, BuildTableEditor()), 1, 0);
        page.Controls.Add(split);
        return page;
    }

    private Control BuildRoomEditor()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(10), BackColor = Theme.Surface };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        panel.Controls.Add(_roomName, 0, 0);
        panel.Controls.Add(_roomDescription, 0, 1);
        // Each tuple becomes a button that calls the given method; see Actions.
        var buttons = Actions(("NOVA", Theme.NavySoft, NewRoom), ("GRAVAR", Theme.Orange, SaveRoom), ("REMOVER", Theme.Red, DeleteRoom));
        panel.Controls.Add(buttons, 0, 3);
        return panel;
    }

    private Control BuildTableEditor()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 2, Padding = new Padding(10), BackColor = Theme.Surface };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        panel.Controls.Add(_tableName, 0, 0);
        // The name box spans both columns, and row 1 splits into the blocked checkbox (65%) and
        // the seat counter (35%).
        panel.SetColumnSpan(_tableName, 2);
        panel.Controls.Add(_blocked, 0, 1);
        panel.Controls.Add(_seats, 1, 1);
        var buttons = Actions(("NOVA", Theme.NavySoft, NewTable), ("GRAVAR", Theme.Orange, SaveTable), ("REMOVER", Theme.Red, DeleteTable));
        panel.Controls.Add(buttons, 0, 3);
        panel.SetColumnSpan(buttons, 2);
        return panel;
    }

    private TabPage BuildVisibilityTab()
    {
        var page = new TabPage("VISIBILIDADE POSTO/USER") { BackColor = Theme.Background, Padding = new Padding(22) };
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(24) };
        var title = Theme.Label("SALAS E FAMÍLIAS VISÍVEIS", 16F, FontStyle.Bold);
        title.Dock = DockStyle.Top;
        title.Height = 44;
        title.AutoSize = false;
        var help = Theme.Label("A configuração pertence a SERVIDOR\\UTILIZADOR WINDOWS. Grave-a para cada sessão que deva ter salas e famílias próprias.", 10F, color: Theme.Muted);
        help.Dock = DockStyle.Top;
        help.Height = 42;
        help.AutoSize = false;
        var station = new Panel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(0, 24, 0, 4) };
        station.Controls.Add(_station);
        var save = Theme.Button("GRAVAR VISIBILIDADE", Theme.Orange, 64);
        save.Dock = DockStyle.Bottom;
        save.Click += delegate { SaveVisibility(); };
        var lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(0, 10, 0, 10) };
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        lists.Controls.Add(VisibilityGroup("SALAS", _visibility), 0, 0);
        lists.Controls.Add(VisibilityGroup("FAMÍLIAS DE ARTIGOS", _familyVisibility), 1, 0);
        // Added in reverse visual order so the top-docked title, help and station panels stack
        // downward, the save button takes the bottom, and the lists fill the middle.
        panel.Controls.Add(lists);
        panel.Controls.Add(save);
        panel.Controls.Add(station);
        panel.Controls.Add(help);
        panel.Controls.Add(title);
        page.Controls.Add(panel);
        return page;
    }

    private void BindEvents()
    {
        _rooms.SelectionChanged += delegate { SelectRoom(); };
        _tables.SelectionChanged += delegate { SelectTable(); };
        // LoadVisibility also runs when the station list is rebound in LoadRooms and when the box
        // loses focus, so the checklists follow whatever station text is current.
        _station.SelectedIndexChanged += delegate { LoadVisibility(); };
        _station.Leave += delegate { LoadVisibility(); };
    }

    private void LoadRooms(int selectId = 0)
    {
        // On the first load the station box is empty, so the manager's current workstation is
        // used. Afterwards the station the user picked is kept.
        var workstation = string.IsNullOrWhiteSpace(_station.Text) ? _manager.CurrentRoomVisibilityWorkstation : _station.Text.Trim();
        // Each room carries a VisibleAtStation flag for this workstation. The grid hides it, and
        // the visibility tab reads it separately.
        var rooms = _manager.ReadRooms(workstation).ToList();
        _rooms.DataSource = rooms;
        Configure(_rooms, nameof(ErpRoomItem.Id), "ID", 65);
        Configure(_rooms, nameof(ErpRoomItem.Name), "Sala", 180, fill: true);
        Configure(_rooms, nameof(ErpRoomItem.Description), "Descrição", 220);
        var visibleColumn = _rooms.Columns[nameof(ErpRoomItem.VisibleAtStation)];
        if (visibleColumn is not null) visibleColumn.Visible = false;
        // Rebinding the station list resets its selection. The text is written back right after so
        // the same workstation stays chosen.
        _station.DataSource = _manager.ReadWorkstations().ToList();
        _station.Text = workstation;
        LoadVisibility();
        // After a save, selectId puts the highlight back on the saved room; otherwise the first
        // row is highlighted. Either way SelectRoom then refreshes the editor and the table grid.
        if (selectId > 0) SelectRow(_rooms, nameof(ErpRoomItem.Id), selectId);
        else if (_rooms.Rows.Count > 0) _rooms.Rows[0].Selected = true;
    }

    private void SelectRoom()
    {
        // Skips the call when there is no current row, as with an empty grid or in the middle of
        // rebinding, so the editor keeps its values.
        if (_rooms.CurrentRow?.DataBoundItem is not ErpRoomItem room) return;
        _roomId = room.Id;
        _roomName.Text = room.Name;
        _roomDescription.Text = room.Description;
        LoadTables();
    }

    private void LoadTables(int selectId = 0)
    {
        // With no room chosen (_roomId 0) an empty list is bound, which clears the table grid.
        var tables = _roomId > 0 ? _manager.ReadTables(_roomId).ToList() : [];
        _tables.DataSource = tables;
        Configure(_tables, nameof(ErpTableItem.Id), "ID", 65);
        Configure(_tables, nameof(ErpTableItem.Name), "Mesa", 130, fill: true);
        Configure(_tables, nameof(ErpTableItem.Seats), "Lugares", 90, numeric: true);
        Configure(_tables, nameof(ErpTableItem.OpenAccounts), "Contas", 85, numeric: true);
        Configure(_tables, nameof(ErpTableItem.Blocked), "Bloqueada", 90);
        // Room id and name are the same on every row of one room's tables, so they are hidden.
        foreach (var hiddenColumn in new[] { nameof(ErpTableItem.RoomId), nameof(ErpTableItem.RoomName) })
        {
            if (_tables.Columns[hiddenColumn] is { } column) column.Visible = false;
        }
        // Without an id to reselect, NewTable runs after binding. Binding may already have filled
        // the editor from the first row, so this leaves the editor blank and ready for a new
        // table.
        if (selectId > 0) SelectRow(_tables, nameof(ErpTableItem.Id), selectId);
        else NewTable();
    }

    private void SelectTable()
    {
        if (_tables.CurrentRow?.DataBoundItem is not ErpTableItem table) return;
        _tableId = table.Id;
        _tableName.Text = table.Name;
        // For example, a stored value of 0 shows as 1, and 1500 shows as 999.
        _seats.Value = Math.Clamp(table.Seats, 1, 999);
        _blocked.Checked = table.Blocked;
    }

    private void NewRoom()
    {
        // Only the room editor is reset; the table grid still shows the previous room's tables
        // until another room is chosen.
        _roomId = 0;
        _roomName.Clear();
        _roomDescription.Clear();
        _roomName.Focus();
    }

    private void NewTable()
    {
        _tableId = 0;
        _tableName.Clear();
        _seats.Value = 4;
        _blocked.Checked = false;
        _tableName.Focus();
    }

    /// <summary>
    /// The manager returns the id it saved, which is a new one when _roomId was 0. LoadRooms(id)
    /// reselects that row, and the selection change refreshes the tables.
    /// </summary>
    private void SaveRoom() => Execute(() =>
    {
        var id = _manager.SaveRoom(_roomId, _roomName.Text, _roomDescription.Text);
        Changed = true;
        LoadRooms(id);
    });

    private void SaveTable() => Execute(() =>
    {
        // Thrown inside Execute, so it reaches the user as a warning box and nothing is written.
        if (_roomId <= 0) throw new InvalidOperationException("Seleccione uma sala.");
        var id = _manager.SaveTable(_tableId, _roomId, _tableName.Text, (int)_seats.Value, _blocked.Checked);
        Changed = true;
        LoadTables(id);
    });

    private void DeleteRoom()
    {
        // Nothing happens with no room chosen, or when the user answers anything but Yes.
        if (_roomId <= 0 || PosMessageBox.Show(this, "Remover esta sala?", "Salas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // NewRoom clears the editor first. LoadRooms then highlights the first remaining row, and
        // the selection change sets a new _roomId.
        Execute(() => { _manager.DeleteRoom(_roomId); Changed = true; NewRoom(); LoadRooms(); });
    }

    private void DeleteTable()
    {
        if (_tableId <= 0 || PosMessageBox.Show(this, "Remover esta mesa?", "Mesas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Execute(() =>
        {
            // Checked inside Execute so a refusal appears as a warning. Comparing with true treats
            // a missing callback (null) as "no open accounts".
            if (_hasLocalOpenAccounts?.Invoke(_tableId) == true)
                throw new InvalidOperationException("Esta mesa tem contas abertas no POS. Transfira ou feche as contas antes de remover a mesa.");
            _manager.DeleteTable(_tableId);
            Changed = true;
            NewTable();
            LoadTables();
        });
    }

    private void LoadVisibility()
    {
        // With a blank station name both checklists keep their previous contents.
        if (string.IsNullOrWhiteSpace(_station.Text)) return;
        var visibleRooms = _manager.ReadRooms(_station.Text.Trim());
        _visibility.Items.Clear();
        // Items.Add with a bool adds the room already checked when it is visible at this station.
        foreach (var room in visibleRooms) _visibility.Items.Add(room, room.VisibleAtStation);
        _visibility.DisplayMember = nameof(ErpRoomItem.Name);
        var visibleFamilies = _manager.ReadFamilies(_station.Text.Trim());
        _familyVisibility.Items.Clear();
        foreach (var family in visibleFamilies) _familyVisibility.Items.Add(family, family.VisibleAtStation);
        _familyVisibility.DisplayMember = nameof(ErpFamilyVisibilityItem.Name);
    }

    /// <summary>
    /// The checked lists are sent as the whole visibility set for the station.
    /// </summary>
    private void SaveVisibility() => Execute(() =>
    {
        var roomIds = _visibility.CheckedItems.Cast<ErpRoomItem>().Select(item => item.Id).ToList();
        var familyIds = _familyVisibility.CheckedItems.Cast<ErpFamilyVisibilityItem>().Select(item => item.Id).ToList();
        // Both checks come before any write: saving with zero checked rooms or zero checked
        // families is refused and nothing is stored.
        if (roomIds.Count == 0) throw new InvalidOperationException("Deixe pelo menos uma sala visível no posto.");
        if (familyIds.Count == 0) throw new InvalidOperationException("Deixe pelo menos uma família visível no posto.");
        _manager.SaveStationVisibility(_station.Text, roomIds, familyIds);
        Changed = true;
        PosMessageBox.Show(this, "Visibilidade das salas e famílias gravada para POSTO/USER.", "Visibilidade", MessageBoxButtons.OK, MessageBoxIcon.Information);
    });

    /// <summary>
    /// Runs one write with a wait overlay and a wait cursor, and shows any exception's message as a
    /// warning instead of letting it escape the click handler.
    /// </summary>
    private void Execute(Action action)
    {
        try
        {
            // The using scope ends with the try block, so the overlay is disposed before the catch
            // shows its message box.
            using var progress = PosWaitOverlay.Show(this, "A gravar salas e mesas…");
            UseWaitCursor = true;
            action();
        }
        catch (Exception exception)
        {
            PosMessageBox.Show(this, exception.Message, "Gestão de salas e mesas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // In finally, so the cursor resets whether the action succeeded or threw.
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Stacks a 44-pixel title, the grid (65% of the rest) and the editor (35%) in one column.
    /// </summary>
    private static Control EditorPanel(string title, Control grid, Control editor)
    {
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(7), BackColor = Theme.Background };
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        var label = Theme.Label(title, 12F, FontStyle.Bold);
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.AutoSize = false;
        page.Controls.Add(label, 0, 0);
        page.Controls.Add(grid, 0, 1);
        page.Controls.Add(editor, 0, 2);
        return page;
    }

    private static Control VisibilityGroup(string title, Control list)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(7) };
        var label = Theme.Label(title, 11F, FontStyle.Bold);
        label.Dock = DockStyle.Top;
        label.Height = 38;
        label.AutoSize = false;
        // The list goes in before the label so the top-docked label is placed first and the list
        // fills the space below it.
        panel.Controls.Add(list);
        panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// Lays out one 130-pixel button per tuple from left to right, without wrapping.
    /// </summary>
    private static FlowLayoutPanel Actions(params (string Text, Color Color, Action Run)[] items)
    {
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        foreach (var item in items)
        {
            var button = Theme.Button(item.Text, item.Color, 58);
            button.Width = 130;
            // The foreach variable is new on each pass, so each button's handler keeps its own
            // item.
            button.Click += delegate { item.Run(); };
            flow.Controls.Add(button);
        }
        return flow;
    }

    private static TextBox Input(string placeholder)
        => new() { Dock = DockStyle.Fill, PlaceholderText = placeholder, Font = new Font("Segoe UI", 12F), Margin = new Padding(4) };

    /// <summary>
    /// AutoGenerateColumns builds one column per property of the bound items, named after the
    /// property. Configure and the hidden-column code look columns up by those names.
    /// </summary>
    private static DataGridView Grid()
        => new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoGenerateColumns = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            ColumnHeadersHeight = 42,
            RowTemplate = { Height = 38 },
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle =
            {
                BackColor = Theme.Navy,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10F)
            }
        };

    private static void Configure(DataGridView grid, string name, string title, int width, bool fill = false, bool numeric = false)
    {
        var column = grid.Columns[name];
        if (column is null) return;
        column.HeaderText = title;
        column.Width = width;
        if (fill) column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        if (numeric) Theme.AlignNumber(column);
        else Theme.AlignText(column);
    }

    /// <summary>
    /// Makes the first row whose property cell equals value the current row, which fires
    /// SelectionChanged and fills the editor. When no row matches, the selection is left unchanged.
    /// </summary>
    private static void SelectRow(DataGridView grid, string property, int value)
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (Convert.ToInt32(row.Cells[property].Value) != value) continue;
            // CurrentCell must be set to a visible cell, hence the first visible one. Moving
            // CurrentCell is what changes CurrentRow, which SelectRoom and SelectTable read.
            grid.CurrentCell = row.Cells.Cast<DataGridViewCell>().First(cell => cell.Visible);
            row.Selected = true;
            return;
        }
    }
}
