/*
 * Lets the user pick a current hotel stay to charge consumption to. The stays are read once from
 * the reader for today's date when the dialog is built. Each change to the search text filters
 * that in-memory list and rebinds the grid. Choosing a row with the button, Enter or a
 * double-click runs SelectCurrent. SelectCurrent asks for confirmation when room consumption is
 * not authorized and, on success, leaves the stay in SelectedStay with DialogResult OK.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class HotelStaySelectionDialog : Form
{
    /// <summary>
    /// This is a snapshot of the stays read at construction. It is not reloaded while the dialog is
    /// open, so the filter only narrows this list.
    /// </summary>
    private readonly IReadOnlyList<ErpHotelStay> _all;
    private readonly TextBox _search = new();
    private readonly DataGridView _grid = Grid();
    private readonly Label _status = Theme.Label(string.Empty, 9f, FontStyle.Regular, Theme.Muted);
    public HotelStaySelectionDialog(AccessErpHotelReader reader)
    {
        Text = "Hóspedes e quartos";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(1120, 720, 24);
        BackColor = Theme.Background; ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10f); KeyPreview = true;
        _all = reader.ReadCurrentStays(DateTime.Today);
        BuildLayout();
        Load += (_, _) => Bind(_all); // Mono makes the grid's columns only once it is created
        _search.TextChanged += (_, _) => ApplyFilter();
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) SelectCurrent(); };
        // KeyPreview lets Escape cancel even while the search box or the grid has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
    }

    public ErpHotelStay? SelectedStay { get; private set; }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new Padding(24, 10, 18, 10) };
        var title = Theme.Label("HÓSPEDES / QUARTOS  •  CONSUMO EM PC", 17f, FontStyle.Bold, Color.White);
        title.Dock = DockStyle.Fill; title.AutoSize = false; title.TextAlign = ContentAlignment.MiddleLeft;
        var close = Theme.Button("FECHAR", Theme.Red, 50);
        close.Dock = DockStyle.Right; close.Width = 120; close.DialogResult = DialogResult.Cancel;
        header.Controls.Add(title); header.Controls.Add(close);

        var searchPanel = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Theme.Surface, Padding = new Padding(20, 12, 20, 12) };
        _search.Dock = DockStyle.Right; _search.Width = 480; _search.Font = new Font("Segoe UI", 11f);
        _search.PlaceholderText = "Pesquisar hóspede, quarto ou empresa";
        _status.Dock = DockStyle.Fill; _status.AutoSize = false; _status.TextAlign = ContentAlignment.MiddleLeft;
        searchPanel.Controls.Add(_status); searchPanel.Controls.Add(_search);

        var tableArea = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 8) };
        tableArea.Controls.Add(_grid);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(18, 10, 18, 12), BackColor = Theme.Surface };
        var back = Theme.Button("VOLTAR", Theme.NavySoft, 52); back.Dock = DockStyle.Left; back.Width = 170; back.DialogResult = DialogResult.Cancel;
        var choose = Theme.Button("UTILIZAR QUARTO / FÓLIO", Theme.Orange, 52); choose.Dock = DockStyle.Right; choose.Width = 270;
        choose.Click += (_, _) => SelectCurrent();
        footer.Controls.Add(back); footer.Controls.Add(choose);
        AcceptButton = choose; CancelButton = back;
        // Docked panels are laid out starting from the last one added. The header therefore sits
        // at the top, the search bar below it and the footer at the bottom, while the table fills
        // the rest.
        Controls.Add(tableArea); Controls.Add(footer); Controls.Add(searchPanel); Controls.Add(header);
    }

    private void ApplyFilter()
    {
        var needle = _search.Text;
        // Joins the room, group, guest, customer and status into one space-separated string, so a
        // single search term can match any of those fields.
        Bind([.. _all.Where(x => TextSearch.Contains($"{x.RoomNumber} {x.RoomGroup} {x.GuestName} {x.CustomerName} {x.Status}", needle))]);
    }

    private void Bind(IReadOnlyList<ErpHotelStay> rows)
    {
        // Binding a list of stays makes each row's DataBoundItem the stay that SelectCurrent reads
        // back.
        _grid.DataSource = rows.ToList();
        // Headers are reapplied on every bind, so captions, widths and formats still hold after
        // the DataSource changes. Any name without a matching column is skipped.
        Header("RoomNumber", "Quarto", 95); Header("RoomGroup", "Grupo", 145); Header("GuestName", "Hóspede", 240, true);
        Header("CustomerName", "Empresa / cliente", 220); Header("Guests", "PAX", 70, numeric: true); Header("Status", "Estado", 120);
        Header("CheckIn", "Check-in", 110, false, "dd/MM/yyyy"); Header("CheckOut", "Check-out", 110, false, "dd/MM/yyyy");
        Header("RoomConsumptionAuthorized", "Autorizado", 95);
        // These identifier columns stay in the bound objects but are hidden from the user.
        foreach (var name in new[] { "ReservationRoomId", "ReservationId", "RoomId", "GuestId", "CustomerId", "StatusId" })
        {
            var column = _grid.Columns[name]; if (column is not null) column.Visible = false;
        }
        // N0 adds group separators with no decimals; for example, 1234 stays shows as 1,234 in
        // cultures that use a comma.
        _status.Text = $"{rows.Count:N0} reserva(s) em check-in/check-out";
    }

    private void SelectCurrent()
    {
        // When there is no current row, or the row is not bound to a stay, a warning is shown and
        // the dialog stays open.
        if (_grid.CurrentRow?.DataBoundItem is not ErpHotelStay stay)
        {
            PosMessageBox.Show(this, "Seleccione um hóspede/quarto.", "Gestão Hoteleira", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        // Any answer other than Yes returns here and leaves the dialog open for another choice.
        if (!stay.RoomConsumptionAuthorized && PosMessageBox.Show(this, "Esta reserva não tem consumo no quarto aprovado.\n\nDeseja utilizar mesmo assim?", "Consumo no quarto", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        SelectedStay = stay; DialogResult = DialogResult.OK; Close();
    }

    private void Header(string name, string caption, int width, bool fill = false, string? format = null, bool numeric = false)
    {
        var column = _grid.Columns[name]; if (column is null) return;
        column.HeaderText = caption; column.Width = width;
        // Fill makes this column take the width left over by the fixed-width columns.
        if (fill) column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        if (!string.IsNullOrWhiteSpace(format)) column.DefaultCellStyle.Format = format;
        if (numeric) Theme.AlignNumber(column); else Theme.AlignText(column);
    }

    private static DataGridView Grid()
    {
        // Columns are generated from the stay's properties. Read-only, single, full-row selection
        // keeps CurrentRow pointing at exactly one stay.
        return new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoGenerateColumns = true, BackgroundColor = Theme.Surface, BorderStyle = BorderStyle.None, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, ColumnHeadersHeight = 46, RowTemplate = { Height = 42 }, EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = { BackColor = Theme.Navy, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f) }, DefaultCellStyle = { BackColor = Theme.Surface, ForeColor = Theme.Text, SelectionBackColor = Theme.Selection, SelectionForeColor = Theme.Text, Padding = new Padding(5) }, AlternatingRowsDefaultCellStyle = { BackColor = Theme.AlternateRow } };
    }
}
