/*
 * A read-only, single-row-select data grid for dashboard reports, with headers and cells coloured
 * from the dashboard theme. Columns are generated from the bound data source. Rows have a fixed
 * height. A selected row is marked by a 4 px brand-coloured strip painted on top of the normal row
 * drawing.
 */
namespace Zenvitor.PosGourmet.WinForms;

internal sealed class PosDashboardGrid : DataGridView
{
    private DashboardVisualTheme _theme;

    internal PosDashboardGrid(DashboardVisualTheme theme)
    {
        _theme = theme;
        Dock = DockStyle.Fill;
        ReadOnly = true;
        MultiSelect = false;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        AllowUserToAddRows = false;
        AllowUserToDeleteRows = false;
        AllowUserToResizeRows = false;
        RowHeadersVisible = false;
        BorderStyle = BorderStyle.None;
        CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        AutoGenerateColumns = true;
        AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        ColumnHeadersHeight = 44;
        RowTemplate.Height = 42;
        // Without this, Windows visual styles would override the custom header colours set in
        // ApplyTheme.
        EnableHeadersVisualStyles = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        ApplyTheme(theme);
    }

    /// <summary>
    /// Header selection colours equal the normal header colours, so headers never look highlighted.
    /// Alternate rows change only their background.
    /// </summary>
    internal void ApplyTheme(DashboardVisualTheme theme)
    {
        // The theme is stored so OnRowPostPaint uses the current brand colour after a mode switch.
        _theme = theme;
        BackgroundColor = theme.Colors.Surface;
        GridColor = theme.Colors.Border;
        ColumnHeadersDefaultCellStyle.BackColor = theme.GridHeader;
        ColumnHeadersDefaultCellStyle.ForeColor = theme.Colors.TextPrimary;
        ColumnHeadersDefaultCellStyle.SelectionBackColor = theme.GridHeader;
        ColumnHeadersDefaultCellStyle.SelectionForeColor = theme.Colors.TextPrimary;
        ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5f);
        ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
        DefaultCellStyle.BackColor = theme.Colors.Surface;
        DefaultCellStyle.ForeColor = theme.Colors.TextPrimary;
        DefaultCellStyle.SelectionBackColor = theme.Colors.SelectedSurface;
        DefaultCellStyle.SelectionForeColor = theme.Colors.TextPrimary;
        DefaultCellStyle.Font = new Font("Segoe UI", 9.5f);
        DefaultCellStyle.Padding = new Padding(10, 0, 8, 0);
        AlternatingRowsDefaultCellStyle.BackColor = theme.GridAlternate;
        AlternatingRowsDefaultCellStyle.ForeColor = theme.Colors.TextPrimary;
        Invalidate();
    }

    /// <summary>
    /// This runs after the base row paint, so the strip covers the row's left edge rather than
    /// sitting behind the cells. Unselected rows are left as the base drew them.
    /// </summary>
    protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
    {
        base.OnRowPostPaint(e);
        if (!Rows[e.RowIndex].Selected) return;
        using var brush = new SolidBrush(_theme.Colors.Brand);
        e.Graphics.FillRectangle(
            brush,
            e.RowBounds.Left,
            e.RowBounds.Top,
            4,
            e.RowBounds.Height);
    }
}
