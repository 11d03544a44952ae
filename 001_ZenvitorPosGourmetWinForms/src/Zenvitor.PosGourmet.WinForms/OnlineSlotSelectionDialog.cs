using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.WinForms;

sealed class OnlineSlotSelectionDialog : Form
{
    /// <summary>
    /// Stays null unless the reprint action runs while a row is current.
    /// </summary>
    public OnlineOrderSlot? Selected { get; private set; }
    private readonly DataGridView _list = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        AutoGenerateColumns = true,
        MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        RowHeadersVisible = false
    };
    public OnlineSlotSelectionDialog(IReadOnlyList<OnlineOrderSlot> slots)
    {
        Text = "QRCodes abertos";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = ResponsiveLayout.DialogSize(920, 650, 24);
        MinimumSize = new System.Drawing.Size(720, 520);
        BackColor = Theme.Background;
        Padding = new Padding(18);
        KeyPreview = true;
        // A fresh BindingContext lets the grid bind its DataSource before the form has been shown.
        _list.BindingContext = new();
        // An empty slot list leaves the grid empty, and the reprint button then does nothing.
        _list.DataSource = slots.Select(slot => new SlotChoice(slot)).ToList();
        // The Slot column would only show the record object itself, so it is hidden and the
        // derived text columns are shown instead.
        void Columns() { if (_list.Columns["Slot"] is { } slotColumn) slotColumn.Visible = false;
        Configure("Date", "Data / Hora", 210);
        Configure("Shift", "Turno", 150);
        Configure("State", "Estado", 140);
        Configure("Code", "Código", 170, fill: true); }
        Columns(); _list.DataBindingComplete += (_, _) => Columns(); // Mono generates the columns again when the grid is shown
        var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 72, ColumnCount = 2 };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var cancel = Theme.Button("CANCELAR", Theme.Red, 54);
        var print = Theme.Button("REIMPRIMIR", Theme.Blue, 54);
        cancel.Dock = print.Dock = DockStyle.Fill;
        cancel.Click += (_, _) => Close();
        print.Click += (_, _) =>
        {
            // If there is no current row, Selected becomes null and the dialog stays open.
            Selected = (_list.CurrentRow?.DataBoundItem as SlotChoice)?.Slot;
            if (Selected is not null) { DialogResult = DialogResult.OK; Close(); }
        };
        actions.Controls.Add(cancel, 0, 0); actions.Controls.Add(print, 1, 0);
        var header = Theme.Label("QRCODES ABERTOS NO TURNO", 15, System.Drawing.FontStyle.Bold);
        header.Dock = DockStyle.Top; header.Height = 56; header.AutoSize = false;
        Controls.Add(_list); Controls.Add(actions); Controls.Add(header);
        PosFormVisualSystem.Apply(this);
        // RowIndex >= 0 ignores double-clicks on the column header.
        _list.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) print.PerformClick(); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }
    /// <summary>
    /// Returns quietly when the column has not been generated, so Columns can run both before and
    /// after binding.
    /// </summary>
    private void Configure(string name, string title, int width, bool fill = false)
    {
        if (_list.Columns[name] is not { } column) return;
        column.HeaderText = title;
        column.Width = width;
        if (fill) column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
    }
    private sealed record SlotChoice(OnlineOrderSlot Slot)
    {
        /// <summary>
        /// Converts CreatedAt to local time, e.g. "05/03/2024  14:30" with two spaces between date
        /// and time.
        /// </summary>
        public string Date => Slot.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy  HH:mm");
        public string Shift => $"TURNO {Slot.ShiftId}";
        public string State => Slot.Status.ToString();
        /// <summary>
        /// Shows at most the first 8 token characters in upper case: "ab12cd34ef" becomes
        /// "AB12CD34" and "x9" becomes "X9".
        /// </summary>
        public string Code => Slot.Token[..Math.Min(8, Slot.Token.Length)].ToUpperInvariant();
    }
}
