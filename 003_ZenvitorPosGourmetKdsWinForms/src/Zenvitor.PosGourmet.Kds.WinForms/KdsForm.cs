/*
 * A full-screen kitchen display that reads tickets from the repository, filters them by station
 * and status, and draws them either as a wrapping grid of cards or as a board with one column per
 * configured status. The Shown handler loads the station buttons, applies the current mode, runs a
 * first refresh and only then starts the 3-second refresh timer and the 1-second clock timer. Each
 * refresh reads tickets on the thread pool, updates the status counts, disposes the previous cards
 * and builds new ones. Tickets change state through the arrow button on a card (AdvanceAsync) or
 * by dropping a card into another process column (MoveTicketAsync), and a refresh follows either
 * change. The flags _refreshing, _movingTicket, _dragging and _rendering are shared by these paths
 * so that a refresh, a status change and a drag do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.Kds.WinForms;

internal sealed class KdsForm : Form {
    private readonly ILegacyKdsRepository _repository;
    private readonly int _companyId;
    private readonly string _companyName;
    /// <summary>
    /// Grid-mode container. Its children are cards tagged with TicketCardTag, or the single
    /// empty-state panel when nothing matches.
    /// </summary>
    private readonly FlowLayoutPanel _tickets = new();
    /// <summary>
    /// Holds both the grid and the process board; ApplyModeVisuals shows exactly one of them.
    /// </summary>
    private readonly Panel _workspace = new();
    private readonly Panel _processBoard = new();
    /// <summary>
    /// Auto-sized table inside the scrollable board, so columns wider than the board make the board
    /// scroll sideways instead of shrinking.
    /// </summary>
    private readonly TableLayoutPanel _processColumns = new();
    /// <summary>
    /// Station buttons, each tagged with a DestinationTag; ApplyFilterSelection finds the selected
    /// one by tag, not by text.
    /// </summary>
    private readonly FlowLayoutPanel _destinations = new();
    /// <summary>
    /// Status buttons, each tagged with a FilterTag; UpdateStatusCounts rewrites their text, so the
    /// tag is the only stable key.
    /// </summary>
    private readonly FlowLayoutPanel _statuses = new();
    private readonly TableLayoutPanel _topPanel = new();
    private readonly Panel _headerPanel = new();
    private readonly Label _summary = new();
    private readonly Label _lastRefresh = new();
    private readonly Label _clock = new();
    /// <summary>
    /// Drives the automatic refresh; the footer text promises a 3-second cycle, so both must change
    /// together.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 3_000 };
    private readonly System.Windows.Forms.Timer _clockTimer = new() { Interval = 1_000 };
    private readonly Button _gridModeButton;
    private readonly Button _processModeButton;
    private readonly Button _configureButton;
    private readonly Button _refreshButton;
    /// <summary>
    /// When false, mode and column changes last only for this form instance and are never written
    /// by Save.
    /// </summary>
    private readonly bool _persistSettings;
    private KdsProcessSettings _processSettings;
    /// <summary>
    /// Empty means every station; MatchesDestination treats blank as no filter.
    /// </summary>
    private string _destination = string.Empty;
    /// <summary>
    /// One of the ids passed to AddStatusButton. PRODUCTION is a combined filter that matches both
    /// PENDENTE and PREPARACAO.
    /// </summary>
    private string _statusFilter = "PRODUCTION";
    /// <summary>
    /// Set for the whole of RefreshTicketsAsync so overlapping timer ticks, key presses and clicks
    /// are dropped, not queued.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// True while RenderTickets rebuilds the grid, so the SizeChanged handler does not resize cards
    /// that are being replaced.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// True while DoDragDrop runs, so further MouseMove events on the source card cannot start a
    /// nested drag.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// True while a status change is being written; refreshes return early until it finishes.
    /// </summary>
    private bool _movingTicket;

    /// <summary>
    /// Settings are loaded before the override is applied, and the override changes only the
    /// in-memory copy; nothing is saved here.
    /// </summary>
    public KdsForm(ILegacyKdsRepository repository, int companyId, string companyName, bool databaseCreated, bool? processModeOverride = null, bool preserveInitialBounds = false, bool persistSettings = true) {
        _repository = repository;
        _companyId = companyId;
        _companyName = companyName;
        _persistSettings = persistSettings;
        _processSettings = KdsProcessSettings.Load(companyId);
        if (processModeOverride.HasValue)
            _processSettings.ProcessMode = processModeOverride.Value;
        Text = "Zenvitor KDS — " + companyName;
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Normal;
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(1024, 650);
        // Starts on the primary screen, or on a 1366×768 rectangle when no primary screen is
        // reported. Shown may move the form to the screen it actually opened on.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        BackColor = KdsTheme.Background;
        ForeColor = KdsTheme.Text;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        // F5 refreshes with an error dialog and is not awaited; a refresh already running makes
        // this press a no-op. Escape closes the form without setting ChangeCompanyRequested.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F5) _ = RefreshTicketsAsync(true); else if (e.KeyCode == Keys.Escape) Close(); };

        // Two fixed rows, 72 for the header and 64 for the filter strip, which add up to the panel
        // height of 136.
        _topPanel.Dock = DockStyle.Top;
        _topPanel.Height = 136;
        _topPanel.ColumnCount = 1;
        _topPanel.RowCount = 2;
        _topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        _topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        _topPanel.Margin = Padding.Empty;
        _topPanel.Padding = Padding.Empty;
        Controls.Add(_topPanel);
        (_gridModeButton, _processModeButton, _configureButton, _refreshButton) = BuildHeader(databaseCreated);
        BuildFilters();
        BuildTicketArea();
        BuildFooter();

        // Bounds are reset only after the window exists, so Screen.FromControl can pick the screen
        // that holds it. The timers start only after the first refresh has finished, so the first
        // tick never overlaps it.
        Shown += async (_, _) => {
            if (!preserveInitialBounds)
                Bounds = Screen.FromControl(this).Bounds;
            LoadDestinations();
            ApplyModeVisuals();
            UpdateClock();
            await RefreshTicketsAsync(showError: true);
            _timer.Start();
            _clockTimer.Start();
        };
        // Not while a finger is down: Mono's RichTextBox keeps its selection-scroll timer running after the refresh disposes it.
        _timer.Tick += async (_, _) => { if (Control.MouseButtons == MouseButtons.None) await RefreshTicketsAsync(); };
        _clockTimer.Tick += (_, _) => UpdateClock();
        // RefreshTicketsAsync also checks IsDisposed, because a tick awaiting the repository can
        // resume after the form has closed.
        FormClosed += (_, _) => {
            _timer.Dispose();
            _clockTimer.Dispose();
        };
    }
    /// <summary>
    /// Set only by the EMPRESA button just before Close. The caller can read it after the form
    /// closes to tell a company change from a plain exit.
    /// </summary>
    public bool ChangeCompanyRequested { get; private set; }

    /// <summary>
    /// Builds the header row: the brand block is docked to fill, and the action strip is docked
    /// right at a fixed width. Returns the four buttons that other methods need to restyle or
    /// toggle later.
    /// </summary>
    private (Button Grid, Button Process, Button Configure, Button Refresh) BuildHeader(bool databaseCreated) {
        _headerPanel.Dock = DockStyle.Fill;
        _headerPanel.BackColor = KdsTheme.Header;
        _headerPanel.Padding = new Padding(15, 10, 14, 10);
        var brand = new Panel { Dock = DockStyle.Fill, BackColor = KdsTheme.Header };
        var icon = new Label {
            Text = "K",
            Dock = DockStyle.Left,
            Width = 42,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = KdsTheme.Green,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 17, FontStyle.Bold),
            Margin = Padding.Empty,
        };
        KdsTheme.ApplyRoundedBorder(icon, 9);
        var title = new Label {
            Text = "Kitchen Display System\nGestão de Pedidos · " + _companyName,
            Dock = DockStyle.Fill,
            Padding = new Padding(11, 2, 4, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 10.5F),
            ForeColor = KdsTheme.Text,
            AutoEllipsis = true,
            AccessibleDescription = databaseCreated ? "Nova base KDS criada" : "Base KDS ligada",
        };
        brand.Controls.Add(title);
        // The title is added before the icon. Docking lays out the later-added icon first on the
        // left, and the title then fills what remains.
        brand.Controls.Add(icon);

        // WrapContents is off so the seven header controls always stay on a single row inside this
        // fixed width.
        var actions = new FlowLayoutPanel {
            Dock = DockStyle.Right,
            Width = 628,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = KdsTheme.Header,
            Padding = new Padding(0, 2, 0, 0),
            Margin = Padding.Empty,
        };
        var grid = HeaderButton("▦  GRELHA", 83);
        grid.AccessibleName = "Modo Grelha";
        // Both mode buttons go through SetProcessModeAsync, which does nothing when the mode is
        // already the one clicked.
        grid.Click += async (_, _) => await SetProcessModeAsync(false);
        var process = HeaderButton("▥  PROCESSO", 99);
        process.AccessibleName = "Modo Processo";
        process.Click += async (_, _) => await SetProcessModeAsync(true);
        var configure = HeaderButton("COLUNAS", 76);
        configure.Click += (_, _) => ConfigureProcessColumns();
        _clock.Width = 91;
        _clock.Height = 40;
        _clock.Margin = new Padding(3);
        _clock.TextAlign = ContentAlignment.MiddleCenter;
        _clock.Font = new Font("Consolas", 10.5F, FontStyle.Bold);
        _clock.ForeColor = KdsTheme.Green;
        _clock.BackColor = Color.FromArgb(243, 250, 246);
        KdsTheme.ApplyRoundedBorder(_clock, 8);
        var refresh = HeaderButton("↻  ATUALIZAR", 102);
        refresh.ForeColor = KdsTheme.Green;
        refresh.Click += async (_, _) => await RefreshTicketsAsync(showError: true);
        var company = HeaderButton("EMPRESA", 78);
        // Marks the close as a company change so the caller can tell it from SAIR or Escape.
        company.Click += (_, _) => {
            ChangeCompanyRequested = true;
            Close();
        };
        var exit = HeaderButton("SAIR", 61);
        exit.Click += (_, _) => Close();
        actions.Controls.Add(grid);
        actions.Controls.Add(process);
        actions.Controls.Add(configure);
        actions.Controls.Add(_clock);
        actions.Controls.Add(refresh);
        actions.Controls.Add(company);
        actions.Controls.Add(exit);

        _headerPanel.Controls.Add(brand);
        _headerPanel.Controls.Add(actions);
        _topPanel.Controls.Add(_headerPanel, 0, 0);
        return (grid, process, configure, refresh);
    }

    /// <summary>
    /// Common style for header buttons: fixed 40-pixel height, a thin border and a smaller semibold
    /// font.
    /// </summary>
    private static Button HeaderButton(string text, int width) {
        var button = KdsTheme.Button(text, KdsTheme.Soft, width, 40);
        button.Margin = new Padding(3);
        button.Font = new Font("Segoe UI Semibold", 8.5F);
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = KdsTheme.Border;
        return button;
    }

    /// <summary>
    /// Builds the second top row: station buttons on the left 40% and status buttons on the right
    /// 60%. Apart from ALL and PRODUCTION, status ids are compared directly with NormalizeStatus
    /// output, so they must use that same spelling.
    /// </summary>
    private void BuildFilters() {
        var filters = new TableLayoutPanel {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = KdsTheme.Soft,
            Padding = new Padding(12, 8, 12, 7),
            ColumnCount = 2,
            RowCount = 1,
        };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        ConfigureFilterStrip(_destinations);
        ConfigureFilterStrip(_statuses);
        _statuses.FlowDirection = FlowDirection.LeftToRight;
        AddStatusButton("ALL", "Todos", 67);
        AddStatusButton("PRODUCTION", "Em produção", 105);
        AddStatusButton("PENDENTE", "Pendente", 86);
        AddStatusButton("PREPARACAO", "Preparação", 93);
        AddStatusButton("PRONTO", "Pronto", 72);
        AddStatusButton("ENTREGUE", "Entregue", 80);
        filters.Controls.Add(_destinations, 0, 0);
        filters.Controls.Add(_statuses, 1, 0);
        _topPanel.Controls.Add(filters, 0, 1);
    }

    /// <summary>
    /// Both strips scroll horizontally and never wrap, so a long station list stays on one line.
    /// </summary>
    private static void ConfigureFilterStrip(FlowLayoutPanel strip) {
        strip.Dock = DockStyle.Fill;
        strip.WrapContents = false;
        strip.AutoScroll = true;
        strip.FlowDirection = FlowDirection.LeftToRight;
        strip.BackColor = KdsTheme.Soft;
        strip.Margin = Padding.Empty;
    }

    /// <summary>
    /// The highlight is updated before the refresh so the click shows at once. If a refresh is
    /// already running, this one is skipped and the new filter takes effect on the next tick.
    /// </summary>
    private void AddStatusButton(string id, string label, int width) {
        var button = FilterButton(label, width);
        button.Tag = new FilterTag(id, label);
        button.Click += async (_, _) => {
            _statusFilter = id;
            ApplyFilterSelection();
            await RefreshTicketsAsync();
        };
        _statuses.Controls.Add(button);
    }

    /// <summary>
    /// Same as HeaderButton but 36 pixels high and on the surface colour, to match the filter
    /// strip.
    /// </summary>
    private static Button FilterButton(string text, int width) {
        var button = KdsTheme.Button(text, KdsTheme.Surface, width, 36);
        button.Margin = new Padding(3);
        button.Font = new Font("Segoe UI Semibold", 8.25F);
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = KdsTheme.Border;
        return button;
    }

    /// <summary>
    /// Builds the grid and the process board in the same workspace; only one is visible at a time.
    /// </summary>
    private void BuildTicketArea() {
        _workspace.Dock = DockStyle.Fill;
        _workspace.BackColor = KdsTheme.Background;
        _tickets.Dock = DockStyle.Fill;
        _tickets.AutoScroll = true;
        _tickets.WrapContents = true;
        _tickets.Padding = new Padding(8);
        _tickets.BackColor = KdsTheme.Background;
        // Keeps card widths in step with the grid's width whenever the panel is resized.
        _tickets.SizeChanged += (_, _) => ResizeGridCards();
        // Hooks drag-scrolling to the empty grid panel only; each card is hooked separately when
        // CreateTicketCard builds it.
        EnableVerticalDragScroll(_tickets, _tickets);
        _processBoard.Dock = DockStyle.Fill;
        _processBoard.AutoScroll = true;
        _processBoard.BackColor = KdsTheme.Background;
        _processColumns.AutoSize = true;
        _processColumns.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // With FixedSize the table does not grow when cells run out, so RenderProcessBoard sets
        // ColumnCount before it adds any column.
        _processColumns.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
        _processColumns.Location = new Point(0, 0);
        _processColumns.Padding = new Padding(8);
        _processBoard.Controls.Add(_processColumns);
        _workspace.Controls.Add(_tickets);
        _workspace.Controls.Add(_processBoard);
        Controls.Add(_workspace);
        // Moves the workspace to the front of the z-order so it is docked last and fills the space
        // left between the top panel and the footer.
        _workspace.BringToFront();
    }

    /// <summary>
    /// The footer holds the live/failed summary on the left and the last refresh time on the right;
    /// both are written by RefreshTicketsAsync.
    /// </summary>
    private void BuildFooter() {
        var footer = new Panel {
            Dock = DockStyle.Bottom,
            Height = 34,
            BackColor = KdsTheme.Header,
            Padding = new Padding(18, 3, 18, 3),
        };
        _summary.Dock = DockStyle.Left;
        _summary.Width = 620;
        _summary.TextAlign = ContentAlignment.MiddleLeft;
        _summary.ForeColor = KdsTheme.Muted;
        _summary.Font = new Font("Segoe UI", 8.5F);
        _lastRefresh.Dock = DockStyle.Right;
        _lastRefresh.Width = 350;
        _lastRefresh.TextAlign = ContentAlignment.MiddleRight;
        _lastRefresh.ForeColor = KdsTheme.Muted;
        _lastRefresh.Font = new Font("Segoe UI", 8.5F);
        _lastRefresh.AutoEllipsis = true;
        footer.Controls.Add(_summary);
        footer.Controls.Add(_lastRefresh);
        Controls.Add(footer);
    }

    /// <summary>
    /// Rebuilds the station strip, with an "all stations" button (empty code) always first. The
    /// width grows with the name length: 10 characters gives 70+40=110; 3 characters gives 82,
    /// raised to 86; 20 characters gives 150, capped at 130. This runs only from Shown, so the
    /// station list is not re-read on later refreshes.
    /// </summary>
    private void LoadDestinations() {
        ClearAndDispose(_destinations);
        AddDestinationButton("Todas as Estações", string.Empty, 128);
        try {
            foreach (var destination in _repository.ReadDestinations()) {
                var label = destination.Name;
                AddDestinationButton(label, destination.Code, Math.Clamp(70 + label.Length * 4, 86, 130));
            }
        }
        catch (Exception) {
            _summary.Text = "●  Ligação interrompida";
            _summary.ForeColor = KdsTheme.Red;
        }
        ApplyFilterSelection();
    }

    private void AddDestinationButton(string text, string code, int width) {
        var button = FilterButton(text, width);
        button.Tag = new DestinationTag(code);
        button.Click += async (_, _) => {
            _destination = code;
            ApplyFilterSelection();
            await RefreshTicketsAsync();
        };
        _destinations.Controls.Add(button);
    }

    /// <summary>
    /// Highlights the station and status buttons whose tags match the current filters, ignoring
    /// case.
    /// </summary>
    private void ApplyFilterSelection() {
        foreach (Button button in _destinations.Controls) {
            if (button.Tag is DestinationTag tag)
                KdsTheme.SetSegmentState(button, string.Equals(tag.Code, _destination, StringComparison.OrdinalIgnoreCase));
        }
        foreach (Button button in _statuses.Controls) {
            if (button.Tag is FilterTag tag)
                KdsTheme.SetSegmentState(button, string.Equals(tag.Id, _statusFilter, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// One refresh cycle. ReadTickets runs on the thread pool, and the continuation returns to the
    /// UI thread before any control is touched. Counts are taken after the station filter but
    /// before the status filter, so each status button shows its total for the selected station.
    /// For example, with two PRONTO and three PENDENTE tickets and the filter on PRODUCTION, the
    /// board shows three cards while the Pronto button still reads 2.
    /// </summary>
    private async Task RefreshTicketsAsync(bool showError = false) {
        if (_refreshing || _movingTicket || IsDisposed)
            return;
        _refreshing = true;
        _refreshButton.Enabled = false;
        _refreshButton.Text = "↻  A ATUALIZAR";
        try {
            var tickets = (await Task.Run(() => _repository.ReadTickets()))
                .Where(MatchesDestination)
                .ToList();
            UpdateStatusCounts(tickets);
            var filtered = tickets.Where(MatchesStatus).ToList();
            if (_processSettings.ProcessMode)
                RenderProcessBoard(filtered);
            else
                RenderTickets(filtered);
            _summary.Text = "●  Em direto · atualização automática a cada 3 segundos";
            _summary.ForeColor = KdsTheme.Green;
            _lastRefresh.Text = $"Atualizado às {DateTime.Now:HH:mm:ss}  ·  {_companyName}";
            _lastRefresh.ForeColor = KdsTheme.Muted;
            // The database path is stored on the label tag and is not shown in its text.
            _lastRefresh.Tag = _repository.DatabasePath;
        }
        catch (Exception exception) {
            _summary.Text = "●  Ligação interrompida";
            _summary.ForeColor = KdsTheme.Red;
            _lastRefresh.Text = $"Falha na atualização às {DateTime.Now:HH:mm:ss}";
            _lastRefresh.ForeColor = KdsTheme.Red;
            if (showError)
                MessageBox.Show("Não foi possível atualizar o quadro.\n\n" + exception.Message, "Zenvitor KDS", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally {
            // Runs on success, failure and disposal alike, so the refresh button is never left
            // disabled.
            _refreshing = false;
            _refreshButton.Enabled = true;
            _refreshButton.Text = "↻  ATUALIZAR";
        }
    }

    private void UpdateStatusCounts(IReadOnlyList<LegacyKdsTicket> tickets) {
        foreach (Button button in _statuses.Controls)
            if (button.Tag is FilterTag tag) {
                var count = tag.Id switch {
                    "ALL" => tickets.Count,
                    "PRODUCTION" => tickets.Count(ticket => {
                        var state = LegacyKdsRepository.NormalizeStatus(ticket.Status);
                        return state is "PENDENTE" or "PREPARACAO";
                    }),
                    _ => tickets.Count(ticket => LegacyKdsRepository.NormalizeStatus(ticket.Status) == tag.Id),
                };
                button.Text = tag.Label + "  " + count;
            }
    }

    /// <summary>
    /// Applies the same rules as the counts, so the visible cards always agree with the highlighted
    /// button's number.
    /// </summary>
    private bool MatchesStatus(LegacyKdsTicket ticket) {
        var state = LegacyKdsRepository.NormalizeStatus(ticket.Status);
        return _statusFilter switch {
            "ALL" => true,
            "PRODUCTION" => state is "PENDENTE" or "PREPARACAO",
            _ => state == _statusFilter,
        };
    }

    /// <summary>
    /// Blank selection passes every ticket; otherwise the destination must match exactly, ignoring
    /// case.
    /// </summary>
    private bool MatchesDestination(LegacyKdsTicket ticket)
        => string.IsNullOrWhiteSpace(_destination) || ticket.Destination.Equals(_destination, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces every grid child with new cards at one shared width, or with the empty-state panel
    /// when the list is empty. The layout is suspended so the cards are placed in a single pass.
    /// </summary>
    private void RenderTickets(IReadOnlyList<LegacyKdsTicket> tickets) {
        _rendering = true;
        _tickets.SuspendLayout();
        ClearAndDispose(_tickets);
        var cardWidth = GridCardWidth();
        foreach (var ticket in tickets)
            _tickets.Controls.Add(CreateTicketCard(ticket, cardWidth, false, false));
        if (tickets.Count == 0)
            _tickets.Controls.Add(CreateEmptyState("Nenhum pedido encontrado", "Altere os filtros ou aguarde a próxima atualização."));
        _tickets.ResumeLayout();
        _rendering = false;
    }

    /// <summary>
    /// Width is the grid width less 50, but never below 500, so the message stays readable in a
    /// narrow window.
    /// </summary>
    private Control CreateEmptyState(string title, string text) {
        var panel = new Panel {
            Width = Math.Max(500, _tickets.ClientSize.Width - 50),
            Height = 180,
            BackColor = KdsTheme.Background,
            Margin = new Padding(18),
            Padding = new Padding(20),
        };
        var icon = new Label {
            Text = "✓",
            Dock = DockStyle.Top,
            Height = 55,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = KdsTheme.Green,
            Font = new Font("Segoe UI", 23, FontStyle.Bold),
        };
        var label = new Label {
            Text = title + "\n" + text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopCenter,
            ForeColor = KdsTheme.Muted,
            Font = new Font("Segoe UI", 10),
        };
        panel.Controls.Add(label);
        panel.Controls.Add(icon);
        KdsTheme.ApplyRoundedBorder(panel, 14);
        return panel;
    }

    /// <summary>
    /// Saves the mode only when it actually changes and persistence is on, then switches visuals
    /// before refreshing, so the right container receives the new cards.
    /// </summary>
    private async Task SetProcessModeAsync(bool processMode) {
        if (_processSettings.ProcessMode == processMode)
            return;
        _processSettings.ProcessMode = processMode;
        if (_persistSettings)
            _processSettings.Save(_companyId);
        ApplyModeVisuals();
        await RefreshTicketsAsync(showError: true);
    }

    /// <summary>
    /// Toggles the mode buttons, shows the COLUNAS button only in process mode, and makes exactly
    /// one of the grid and the board visible.
    /// </summary>
    private void ApplyModeVisuals() {
        var process = _processSettings.ProcessMode;
        KdsTheme.SetSegmentState(_gridModeButton, !process);
        KdsTheme.SetSegmentState(_processModeButton, process);
        _configureButton.Visible = process;
        _tickets.Visible = !process;
        _processBoard.Visible = process;
        if (process)
            _processBoard.BringToFront();
        else
            _tickets.BringToFront();
    }

    /// <summary>
    /// Cancelling the dialog leaves the columns untouched. On OK the chosen statuses are copied
    /// into a new list, saved if persistence is on, and the board is refreshed without waiting for
    /// it.
    /// </summary>
    private void ConfigureProcessColumns() {
        using var dialog = new ProcessColumnsDialog(_processSettings.Columns);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        _processSettings.Columns = dialog.SelectedStatuses.ToList();
        if (_persistSettings)
            _processSettings.Save(_companyId);
        _ = RefreshTicketsAsync(showError: true);
    }

    /// <summary>
    /// Rebuilds the table with one fixed-width column per configured status. Example: with a board
    /// 1366 wide, available is 1366-16-8=1342; 5 columns get 268 each, while 8 columns would get
    /// 167, raised to 225, so the table grows wider than the board and scrolls. Tickets whose
    /// status has no configured column do not appear on the board.
    /// </summary>
    private void RenderProcessBoard(IReadOnlyList<LegacyKdsTicket> tickets) {
        _processColumns.SuspendLayout();
        ClearAndDispose(_processColumns);
        _processColumns.ColumnStyles.Clear();
        _processColumns.RowStyles.Clear();
        _processColumns.ColumnCount = _processSettings.Columns.Count;
        _processColumns.RowCount = 1;
        // The row is at least 430 high, so the columns stay usable when the board is short; the
        // board then scrolls vertically.
        _processColumns.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(430, _processBoard.ClientSize.Height - 18)));
        var availableWidth = Math.Max(_processBoard.ClientSize.Width - _processColumns.Padding.Horizontal - 8, 320);
        // Dividing by at least 1 means an empty column list cannot cause division by zero.
        var columnWidth = Math.Max(225, availableWidth / Math.Max(1, _processSettings.Columns.Count));
        for (var index = 0; index < _processSettings.Columns.Count; index++) {
            var status = _processSettings.Columns[index];
            _processColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, columnWidth));
            // The column panel is 8 narrower than its cell to leave room for its 4-pixel margin on
            // each side.
            _processColumns.Controls.Add(CreateProcessColumn(status, tickets, columnWidth - 8), index, 0);
        }
        _processColumns.ResumeLayout();
    }

    /// <summary>
    /// One status column: a header with an icon, title and count, over a scrolling card list.
    /// Tickets are matched by exact equality of normalized status with the column id. The panel,
    /// header, list, every card subtree and the empty placeholder are all drop targets for the same
    /// status, so a drop anywhere in the column lands.
    /// </summary>
    private Control CreateProcessColumn(string status, IReadOnlyList<LegacyKdsTicket> tickets, int width) {
        var column = _processSettings.Describe(status);
        var columnTickets = tickets.Where(ticket => LegacyKdsRepository.NormalizeStatus(ticket.Status) == status).ToList();
        var panel = new Panel { Width = width, Dock = DockStyle.Fill, BackColor = KdsTheme.SurfaceSoft, Margin = new Padding(4), Padding = new Padding(1), AllowDrop = true, Tag = status };
        KdsTheme.ApplyRoundedBorder(panel, 10);
        var header = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = KdsTheme.Soft, Padding = new Padding(10, 5, 8, 5) };
        var count = new Label {
            Text = columnTickets.Count.ToString(),
            Dock = DockStyle.Right,
            Width = 30,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = KdsTheme.Text,
            BackColor = KdsTheme.Surface,
            Font = new Font("Segoe UI Semibold", 8.5F),
        };
        var title = new Label {
            Text = StatusIcon(status) + "  " + column.Title.ToUpperInvariant(),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 9F),
            ForeColor = StatusColor(status),
            AutoEllipsis = true,
        };
        header.Controls.Add(title);
        header.Controls.Add(count);
        var cardsPanel = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = KdsTheme.SurfaceSoft,
            Padding = new Padding(6),
            AllowDrop = true,
            Tag = status,
        };
        var cards = cardsPanel;
        // Vertical drag on the column background scrolls the list; drags that start on cards are
        // handled by RegisterDragSource instead.
        EnableVerticalDragScroll(cards, cards);
        RegisterDropTarget(panel, status);
        RegisterDropTarget(cards, status);
        RegisterDropTarget(header, status);
        foreach (var ticket in columnTickets) {
            // Card width follows the column, with a minimum of 205.
            var card = CreateTicketCard(ticket, Math.Max(205, width - 24), true, true);
            RegisterDropTargetTree(card, status);
            cards.Controls.Add(card);
        }
        // An empty column still shows a drop target so that tickets can be moved into it.
        if (columnTickets.Count == 0) {
            var empty = new Label {
                Text = "Soltar aqui",
                Width = Math.Max(185, width - 26),
                Height = 80,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(148, 160, 152),
                BackColor = KdsTheme.Background,
                Margin = new Padding(2, 5, 2, 2),
                Font = new Font("Segoe UI Semibold", 8.5F),
            };
            RegisterDropTarget(empty, status);
            cards.Controls.Add(empty);
        }
        // The list is added before the header so the header docks to the top and the list fills
        // the rest.
        panel.Controls.Add(cards);
        panel.Controls.Add(header);
        return panel;
    }

    /// <summary>
    /// Builds one ticket card: coloured strip, header with table/id and actions, time row, items,
    /// optional note and a footer line. The target time falls back to 15 minutes when TargetMinutes
    /// is zero or negative. Compact cards (process mode) are 292 high and grid cards 330.
    /// </summary>
    private Control CreateTicketCard(LegacyKdsTicket ticket, int width, bool compact, bool dragEnabled) {
        var status = LegacyKdsRepository.NormalizeStatus(ticket.Status);
        var elapsed = DateTime.Now - ticket.SentAt;
        var target = ticket.TargetMinutes > 0 ? ticket.TargetMinutes : 15;
        var accent = StatusColor(status);
        var card = new Panel { Width = width, Height = compact ? 292 : 330, BackColor = KdsTheme.Surface, Margin = compact ? new Padding(2, 4, 2, 6) : new Padding(7), Padding = Padding.Empty, Tag = new TicketCardTag(ticket, compact) };
        KdsTheme.ApplyRoundedBorder(card, 11);
        var accentStrip = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = accent };
        var content = new Panel { Dock = DockStyle.Fill, BackColor = KdsTheme.Surface, Padding = Padding.Empty };
        var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 62, BackColor = Color.FromArgb(251, 252, 251), ColumnCount = 2, RowCount = 1, Padding = new Padding(9, 6, 7, 4), Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, compact ? 110 : 112));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Tickets without a table show "Balcão". The command code is preferred as identifier, with
        // the numeric id used only when the code is blank.
        var table = string.IsNullOrWhiteSpace(ticket.Table) ? "Balcão" : ticket.Table;
        var identifier = !string.IsNullOrWhiteSpace(ticket.CommandCode) ? "#" + ticket.CommandCode : $"Pedido #{ticket.Id}";
        var title = new Label {
            Text = table + "\n" + identifier.ToUpperInvariant(),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", compact ? 9.5F : 11F),
            ForeColor = KdsTheme.Text,
            AutoEllipsis = true,
            Margin = Padding.Empty,
        };
        var actionsPanel = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 6, 0, 0),
            Margin = Padding.Empty,
        };
        // The advance arrow appears only for the three states that have a next step; other states
        // show only the chip.
        if (status is "PENDENTE" or "PREPARACAO" or "PRONTO") {
            var next = KdsTheme.Button("→", KdsTheme.Soft, 29, 28);
            next.Margin = new Padding(2, 0, 0, 0);
            next.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            next.ForeColor = KdsTheme.Green;
            next.AccessibleName = NextLabel(status);
            // The button itself is passed on so AdvanceAsync can disable it while the request
            // runs.
            next.Click += async (_, _) => await AdvanceAsync(ticket, next);
            actionsPanel.Controls.Add(next);
        }
        var chip = new Label {
            Text = ShortStatusLabel(status),
            Width = compact ? 75 : 74,
            Height = 27,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = StatusChipBackground(status),
            ForeColor = accent,
            Font = new Font("Segoe UI Semibold", compact ? 6.75F : 7.5F),
            Margin = Padding.Empty,
            AutoEllipsis = true,
        };
        actionsPanel.Controls.Add(chip);
        header.Controls.Add(title, 0, 0);
        header.Controls.Add(actionsPanel, 1, 0);
        var timePanel = new Panel { Dock = DockStyle.Top, Height = 31, BackColor = KdsTheme.Surface, Padding = new Padding(10, 3, 8, 3) };
        var age = new Label { Text = "●", Dock = DockStyle.Left, Width = 15, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AgeColor(elapsed), Font = new Font("Segoe UI", 7F) };
        var timing = new Label {
            Text = $"{ticket.SentAt:HH:mm}   {ElapsedLabel(elapsed)}   •   {(string.IsNullOrWhiteSpace(ticket.Operator) ? "Sem operador" : ticket.Operator)}",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", compact ? 7.25F : 8.25F),
            ForeColor = KdsTheme.Muted,
            AutoEllipsis = true,
        };
        timePanel.Controls.Add(timing);
        timePanel.Controls.Add(age);
        var items = CreateItemsBox(ticket.Items);
        // With no notes the label has zero height, so the bottom band takes no space.
        var note = new Label {
            Dock = DockStyle.Bottom,
            Height = string.IsNullOrWhiteSpace(ticket.Notes) ? 0 : 30,
            Text = string.IsNullOrWhiteSpace(ticket.Notes) ? string.Empty : "↳ " + ticket.Notes,
            BackColor = Color.FromArgb(255, 240, 229),
            ForeColor = Color.FromArgb(153, 80, 38),
            Font = new Font("Segoe UI Semibold", 7.5F),
            Padding = new Padding(8, 4, 6, 3),
            AutoEllipsis = true,
        };
        var meta = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 31, BackColor = KdsTheme.Soft, ColumnCount = 2, RowCount = 1, Padding = new Padding(9, 3, 8, 2) };
        meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        meta.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
        // Room and destination are joined with " · ", skipping blanks, so a ticket with only a
        // destination shows just that.
        var left = new Label { Text = string.Join(" · ", new[] { ticket.Room, ticket.Destination }.Where(value => !string.IsNullOrWhiteSpace(value))), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = KdsTheme.Muted, Font = new Font("Segoe UI", 7.5F), AutoEllipsis = true };
        // The target turns red only when the ticket is overdue and still in production. For
        // example, a 15-minute target at 16 minutes elapsed is red for PREPARACAO but stays green
        // for PRONTO.
        var right = new Label { Text = $"Meta {target} min", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = elapsed.TotalMinutes >= target && status is "PENDENTE" or "PREPARACAO" ? KdsTheme.Red : KdsTheme.Green, Font = new Font("Segoe UI Semibold", 7.25F) };
        meta.Controls.Add(left, 0, 0);
        meta.Controls.Add(right, 1, 0);
        // Fill is added first and the docked bands after it. Layout then places header and time
        // row at the top and meta and note at the bottom, and the items box takes what is left.
        content.Controls.Add(items);
        content.Controls.Add(note);
        content.Controls.Add(meta);
        content.Controls.Add(timePanel);
        content.Controls.Add(header);
        card.Controls.Add(content);
        card.Controls.Add(accentStrip);
        // In process mode the card is a drag source, where a horizontal move drags and a vertical
        // move scrolls. In grid mode it only drag-scrolls the grid.
        if (dragEnabled)
            RegisterDragSourceTree(card, ticket);
        else
            EnableVerticalDragScroll(_tickets, card);
        return card;
    }

    /// <summary>
    /// Each append takes the colour and font set just before it: the quantity in green (red if
    /// removed), then the description, with optional modifier and note lines and a separator line
    /// after each item. Quantity uses 0.##, so 2 prints as "2×" and 1.5 as "1.5×" with the current
    /// culture's decimal mark.
    /// </summary>
    private static RichTextBox CreateItemsBox(IReadOnlyList<LegacyKdsTicketItem> items) {
        var box = new RichTextBox {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = KdsTheme.Surface,
            ForeColor = KdsTheme.Text,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            WordWrap = true,
            DetectUrls = false,
            TabStop = false,
            ShortcutsEnabled = false,
            Margin = Padding.Empty,
        };
        foreach (var item in items) {
            var removed = item.Removed;
            box.SelectionColor = removed ? KdsTheme.Red : KdsTheme.Green;
            box.SelectionFont = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
            box.AppendText($"{item.Quantity:0.##}×  ");
            box.SelectionColor = removed ? KdsTheme.Red : KdsTheme.Text;
            box.SelectionFont = new Font("Segoe UI Semibold", 9F, removed ? FontStyle.Strikeout : FontStyle.Regular);
            box.AppendText(item.Description + (removed ? "  REMOVIDO" : string.Empty) + "\n");
            if (!string.IsNullOrWhiteSpace(item.Modifiers)) {
                box.SelectionColor = Color.FromArgb(123, 87, 18);
                box.SelectionFont = new Font("Segoe UI", 7.75F, FontStyle.Bold);
                box.AppendText("      + " + item.Modifiers + "\n");
            }
            if (!string.IsNullOrWhiteSpace(item.Notes)) {
                box.SelectionColor = Color.FromArgb(153, 80, 38);
                box.SelectionFont = new Font("Segoe UI", 7.75F, FontStyle.Bold);
                box.AppendText("      ⚑ " + item.Notes + "\n");
            }
            box.SelectionColor = KdsTheme.Border;
            box.AppendText("──────────────\n");
        }
        if (items.Count == 0) {
            box.SelectionColor = KdsTheme.Muted;
            box.SelectionFont = new Font("Segoe UI", 9F, FontStyle.Italic);
            box.AppendText("Sem linhas no ticket");
        }
        // The caret is put back at the start so the box opens scrolled to its first line.
        box.SelectionStart = 0;
        box.SelectionLength = 0;
        return box;
    }

    /// <summary>
    /// Splits the grid width into equal card widths, allowing for padding, the scrollbar and 14
    /// pixels of margin per card. Example: at 1400 wide with a 17-pixel scrollbar, 4 columns give
    /// (1400-16-17-56)/4 = 327. Widths are never below 215.
    /// </summary>
    private int GridCardWidth() {
        var available = Math.Max(1024, _tickets.ClientSize.Width);
        var columns = available > 900 ? 4 : available > 680 ? 2 : 1;
        var usable = available - _tickets.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - columns * 14;
        return Math.Max(215, usable / columns);
    }

    /// <summary>
    /// Resizes only cards (tagged TicketCardTag), so the empty-state panel keeps its own width. It
    /// does nothing in process mode, where the board is redrawn on each refresh.
    /// </summary>
    private void ResizeGridCards() {
        if (_rendering || _processSettings.ProcessMode)
            return;
        var width = GridCardWidth();
        foreach (Control control in _tickets.Controls)
            if (control.Tag is TicketCardTag)
                control.Width = width;
    }

    /// <summary>
    /// Buttons and the items box are skipped so the arrow click and item scrolling keep their own
    /// mouse handling. Every other control in the card starts the drag.
    /// </summary>
    private void RegisterDragSourceTree(Control control, LegacyKdsTicket ticket) {
        if (control is not Button and not RichTextBox)
            RegisterDragSource(control, ticket);
        foreach (Control child in control.Controls)
            RegisterDragSourceTree(child, ticket);
    }

    /// <summary>
    /// Each control keeps its own press point, scroll offset and scroll flag in this closure.
    /// Movement under half the system drag size is ignored. A mostly vertical move, such as dx=3
    /// and dy=10, scrolls the nearest auto-scroll parent and stays a scroll until the button is
    /// released. A mostly horizontal move, such as dx=12 and dy=4, starts the drag.
    /// </summary>
    private void RegisterDragSource(Control control, LegacyKdsTicket ticket) {
        var mouseDown = Point.Empty;
        var initialScroll = 0;
        var touchScrolling = false;
        control.MouseDown += (_, e) => {
            if (e.Button != MouseButtons.Left)
                return;
            mouseDown = Control.MousePosition;
            var parent = FindScrollParent(control);
            // AutoScrollPosition reads back negative, so it is negated to store a positive offset.
            initialScroll = parent is null ? 0 : -parent.AutoScrollPosition.Y;
            touchScrolling = false;
        };
        control.MouseMove += (_, e) => {
            if (e.Button != MouseButtons.Left || _dragging)
                return;
            var current = Control.MousePosition;
            var dx = current.X - mouseDown.X;
            var dy = current.Y - mouseDown.Y;
            if (Math.Abs(dx) < SystemInformation.DragSize.Width / 2 && Math.Abs(dy) < SystemInformation.DragSize.Height / 2)
                return;
            if (touchScrolling || Math.Abs(dy) > Math.Abs(dx)) {
                touchScrolling = true;
                var parent = FindScrollParent(control);
                if (parent is not null)
                    parent.AutoScrollPosition = new Point(-parent.AutoScrollPosition.X, Math.Max(0, initialScroll - dy));
                return;
            }
            _dragging = true;
            // The refresh timer is stopped because a refresh during the drag would dispose the
            // card being dragged.
            _timer.Stop();
            try {
                // DoDragDrop does not return until the drop ends, so the finally block restarts
                // the timer only after the drop handler has run or the drag was cancelled.
                control.DoDragDrop(ticket, DragDropEffects.Move);
            }
            finally {
                _dragging = false;
                if (!IsDisposed)
                    _timer.Start();
            }
        };
        control.MouseUp += (_, _) => touchScrolling = false;
    }

    /// <summary>
    /// All three handlers check the dragged data. DragDrop hands the ticket and this control's
    /// status to MoveTicketAsync.
    /// </summary>
    private void RegisterDropTarget(Control control, string targetStatus) {
        control.DragEnter += (_, e) => SetDragEffect(e, targetStatus);
        control.DragOver += (_, e) => SetDragEffect(e, targetStatus);
        control.DragDrop += async (_, e) => {
            if (e.Data?.GetData(typeof(LegacyKdsTicket)) is not LegacyKdsTicket ticket)
                return;
            await MoveTicketAsync(ticket, targetStatus);
        };
    }

    private void RegisterDropTargetTree(Control control, string targetStatus) {
        RegisterDropTarget(control, targetStatus);
        foreach (Control child in control.Controls)
            RegisterDropTargetTree(child, targetStatus);
    }

    /// <summary>
    /// Allows Move only when the dragged ticket is in a different status, so dropping a card back
    /// into its own column sends no request.
    /// </summary>
    private static void SetDragEffect(DragEventArgs e, string targetStatus) {
        var ticket = e.Data?.GetData(typeof(LegacyKdsTicket)) as LegacyKdsTicket;
        e.Effect = ticket is not null && LegacyKdsRepository.NormalizeStatus(ticket.Status) != targetStatus
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    /// <summary>
    /// A drop that arrives during a refresh or another move is dropped silently. Errors from the
    /// repository appear as warnings. The refresh runs either way, so the board is redrawn from the
    /// repository's current state.
    /// </summary>
    private async Task MoveTicketAsync(LegacyKdsTicket ticket, string targetStatus) {
        if (_refreshing || _movingTicket)
            return;
        _movingTicket = true;
        try {
            await Task.Run(() => _repository.ChangeTicketStatus(ticket, targetStatus));
        }
        catch (Exception exception) {
            MessageBox.Show(exception.Message, "Zenvitor KDS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally {
            _movingTicket = false;
        }
        await RefreshTicketsAsync(showError: true);
    }

    /// <summary>
    /// Walks up from the control's parent and returns the first scrollable ancestor with AutoScroll
    /// on, or null if none has it.
    /// </summary>
    private static ScrollableControl? FindScrollParent(Control control) {
        for (Control? current = control.Parent; current is not null; current = current.Parent)
            if (current is ScrollableControl scrollable && scrollable.AutoScroll)
                return scrollable;
        return null;
    }

    /// <summary>
    /// Lets a press-and-drag anywhere in root's subtree scroll the scroller. All hooked controls
    /// share one start point and offset. Moves under 5 pixels are ignored, and dragging up scrolls
    /// down: with start Y 400, pointer Y 340 and offset 100, the new offset is 160. Only controls
    /// that exist when this runs are hooked.
    /// </summary>
    private static void EnableVerticalDragScroll(ScrollableControl scroller, Control root) {
        var start = Point.Empty;
        var initialScroll = 0;
        var pressed = false;
        void Attach(Control current) {
            if (current is Button or RichTextBox)
                return;
            current.MouseDown += (_, e) => {
                if (e.Button != MouseButtons.Left)
                    return;
                start = Control.MousePosition;
                initialScroll = -scroller.AutoScrollPosition.Y;
                pressed = true;
            };
            current.MouseMove += (_, e) => {
                if (!pressed || e.Button != MouseButtons.Left)
                    return;
                var point = Control.MousePosition;
                var dy = point.Y - start.Y;
                if (Math.Abs(dy) < 5)
                    return;
                scroller.AutoScrollPosition = new Point(-scroller.AutoScrollPosition.X, Math.Max(0, initialScroll + start.Y - point.Y));
            };
            current.MouseUp += (_, e) => {
                if (e.Button == MouseButtons.Left)
                    pressed = false;
            };
            foreach (Control child in current.Controls)
                Attach(child);
        }
        Attach(root);
    }

    /// <summary>
    /// On success the refresh rebuilds the cards, so the disabled button is thrown away rather than
    /// re-enabled; it is enabled again only when the call fails. If that refresh is skipped because
    /// another is running, the card stays disabled until the next redraw.
    /// </summary>
    private async Task AdvanceAsync(LegacyKdsTicket ticket, Button button) {
        button.Enabled = false;
        try {
            await Task.Run(() => _repository.AdvanceTicket(ticket));
            await RefreshTicketsAsync(showError: true);
        }
        catch (Exception exception) {
            MessageBox.Show(exception.Message, "Zenvitor KDS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            button.Enabled = true;
        }
    }

    /// <summary>
    /// Driven by the 1-second clock timer, independently of ticket refreshes.
    /// </summary>
    private void UpdateClock() {
        _clock.Text = $"◷ {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>
    /// This and the following status helpers pass the state through NormalizeStatus first and fall
    /// back to a neutral default for unknown states.
    /// </summary>
    private static string StatusIcon(string state) => LegacyKdsRepository.NormalizeStatus(state) switch {
        "PENDENTE" => "◷",
        "PREPARACAO" => "≋",
        "PRONTO" => "✓",
        "ENTREGUE" => "↗",
        "CONCLUIDO" => "✓",
        "CANCELADO" => "×",
        _ => "•",
    };

    /// <summary>
    /// Unknown states are shown exactly as received.
    /// </summary>
    private static string ShortStatusLabel(string state) => LegacyKdsRepository.NormalizeStatus(state) switch {
        "PENDENTE" => "PENDENTE",
        "PREPARACAO" => "PREPARAÇÃO",
        "PRONTO" => "PRONTO",
        "ENTREGUE" => "ENTREGUE",
        "CONCLUIDO" => "CONCLUÍDO",
        "CANCELADO" => "CANCELADO",
        _ => state,
    };

    /// <summary>
    /// Used as the accessible name of the advance arrow, describing the action it performs.
    /// </summary>
    private static string NextLabel(string state) => LegacyKdsRepository.NormalizeStatus(state) switch {
        "PENDENTE" => "Começar preparação",
        "PREPARACAO" => "Marcar pronto",
        "PRONTO" => "Entregar",
        _ => ShortStatusLabel(state),
    };

    private static Color StatusColor(string state) => LegacyKdsRepository.NormalizeStatus(state) switch {
        "PENDENTE" => KdsTheme.Pending,
        "PREPARACAO" => Color.FromArgb(213, 154, 42),
        "PRONTO" => KdsTheme.Ready,
        "ENTREGUE" => KdsTheme.Blue,
        "CONCLUIDO" => KdsTheme.Muted,
        "CANCELADO" => KdsTheme.Red,
        _ => KdsTheme.Muted,
    };

    private static Color StatusChipBackground(string state) => LegacyKdsRepository.NormalizeStatus(state) switch {
        "PREPARACAO" => Color.FromArgb(245, 199, 92),
        "PRONTO" => Color.FromArgb(223, 242, 231),
        "ENTREGUE" => Color.FromArgb(226, 238, 248),
        "CANCELADO" => Color.FromArgb(255, 229, 226),
        _ => Color.FromArgb(231, 235, 233),
    };

    /// <summary>
    /// The thresholds are strict: exactly 15 minutes is orange and just over 15 is red; 3 minutes
    /// is the ready colour.
    /// </summary>
    private static Color AgeColor(TimeSpan elapsed) => elapsed.TotalMinutes switch {
        > 15 => KdsTheme.Red,
        > 10 => KdsTheme.Orange,
        > 5 => KdsTheme.Watch,
        _ => KdsTheme.Ready,
    };

    /// <summary>
    /// 75 minutes shows "1h 15m" and 42 minutes shows "42 min". A send time in the future gives a
    /// negative span, which is shown as "0 min".
    /// </summary>
    private static string ElapsedLabel(TimeSpan elapsed) {
        if (elapsed.TotalHours >= 1)
            return $"{(int)elapsed.TotalHours}h {elapsed.Minutes:00}m";
        return $"{Math.Max(0, (int)elapsed.TotalMinutes)} min";
    }

    /// <summary>
    /// The children are copied to an array first, because disposing a child removes it from the
    /// collection being iterated. The final Clear covers anything still attached.
    /// </summary>
    private static void ClearAndDispose(Control parent) {
        foreach (Control child in parent.Controls.Cast<Control>().ToArray())
            child.Dispose();
        parent.Controls.Clear();
    }

    /// <summary>
    /// Small value tags that let the filter strips and the grid recognise their own buttons and
    /// cards among other controls.
    /// </summary>
    private sealed record FilterTag(string Id, string Label);
    private sealed record DestinationTag(string Code);
    private sealed record TicketCardTag(LegacyKdsTicket Ticket, bool Compact);
}
