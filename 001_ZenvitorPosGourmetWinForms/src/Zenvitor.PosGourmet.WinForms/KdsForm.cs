/*
 * Shows the kitchen display as a borderless window over the POS, drawing its tickets from the
 * PosService it is given. The constructor builds three docked areas: a header and filter bar at
 * the top, a workspace, and a status footer. Once the window is shown, RenderTickets runs right
 * away, then on a 3-second timer, on F5, on the refresh button, on filter or mode changes and
 * after a ticket is advanced. Each render reads the service's tickets, filters them by the chosen
 * station and status, and rebuilds either the card grid or the four-column process board. The
 * filter fields and the mode flag are read on every render.
 */
using System.Diagnostics;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using static Zenvitor.PosGourmet.Kds.WinForms.KdsTheme;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Front de cozinha aberto em janela nativa maximizada sobre a interface do POS.
/// A janela ocupa a área da janela principal e reutiliza o mesmo PosService em memória.
/// </summary>
internal sealed class KdsForm : Form
{
    /// <summary>
    /// Needed because, inside a Form, the name Text resolves to the inherited Form.Text property
    /// before the static import of KdsTheme.Text, so the theme colour has to be reached by its full
    /// name.
    /// </summary>
    private static readonly Color TextColor = Zenvitor.PosGourmet.Kds.WinForms.KdsTheme.Text;

    private readonly PosService _service;
    private readonly TableLayoutPanel _topPanel = new();
    private readonly FlowLayoutPanel _destinations = new();
    private readonly FlowLayoutPanel _statuses = new();
    private readonly Panel _workspace = new();
    private readonly FlowLayoutPanel _tickets = new();
    private readonly TableLayoutPanel _processColumns = new();
    private readonly Button _gridButton;
    private readonly Button _processButton;
    private readonly Label _clock = new();
    private readonly Label _live = new();
    private readonly Label _context = new();
    /// <summary>
    /// Drives the automatic re-render; the footer text set in RenderTickets states this same
    /// 3-second period.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };
    private readonly System.Windows.Forms.Timer _clockTimer = new() { Interval = 1000 };
    private readonly Icon? _windowIcon;
    /// <summary>
    /// False shows the card grid and true shows the process board. It is only changed through
    /// SetProcessMode, which also updates the visuals and re-renders.
    /// </summary>
    private bool _processMode;
    /// <summary>
    /// Set while RenderGrid rebuilds the grid so that ResizeGridCards, which SizeChanged can
    /// trigger during the rebuild, leaves the new cards alone.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// An empty value means all stations. Otherwise tickets are matched against it ignoring case.
    /// </summary>
    private string _destination = string.Empty;
    /// <summary>
    /// Holds one of the ids passed to AddStatusButton. MatchesStatus and UpdateStatusCounts each
    /// switch on these ids.
    /// </summary>
    private string _statusFilter = "PRODUCTION";

    public KdsForm(PosService service)
    {
        _service = service;
        _windowIcon = LoadKdsIcon();
        Text = "Zenvitor KDS — Cozinha";
        if (_windowIcon is not null) Icon = _windowIcon;
        // Manual placement is what lets the Bounds assignment in the Shown handler decide where
        // the window goes.
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Normal;
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(1024, 650);
        BackColor = Background;
        ForeColor = TextColor;
        Font = new Font("Segoe UI", 10F);
        // With KeyPreview on, the form sees keys before the focused child control, so F5 and
        // Escape work wherever focus is.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F5) RenderTickets();
            if (e.KeyCode == Keys.Escape) Close();
        };

        _topPanel.Dock = DockStyle.Top;
        _topPanel.Height = 136;
        _topPanel.ColumnCount = 1;
        _topPanel.RowCount = 2;
        _topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
        _topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
        _topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Controls.Add(_topPanel);

        // BuildHeader returns the two mode buttons so they can be stored in readonly fields, which
        // can only be assigned in the constructor.
        var header = BuildHeader();
        _gridButton = header.Grid;
        _processButton = header.Process;
        BuildFilters();
        BuildWorkspace();
        BuildFooter();

        Shown += (_, _) =>
        {
            // The window is sized on Shown, not in the constructor, because Owner is only known
            // once the form is being shown. Without an owner it covers the whole screen the form
            // is on.
            Bounds = Owner?.Bounds ?? Screen.FromControl(this).Bounds;
            // Destinations are loaded once here, so the station buttons reflect the stations
            // present in the tickets at the moment the window opens.
            LoadDestinations();
            ApplyModeVisuals();
            UpdateClock();
            RenderTickets();
            _timer.Start();
            _clockTimer.Start();
        };
        _timer.Tick += (_, _) => RenderTickets();
        _clockTimer.Tick += (_, _) => UpdateClock();
        // Disposing the timers on close stops their ticks from reaching a form that is going away.
        FormClosed += (_, _) =>
        {
            _timer.Dispose();
            _clockTimer.Dispose();
            _windowIcon?.Dispose();
        };
    }

    private (Button Grid, Button Process) BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Padding = new Padding(15, 10, 14, 10) };
        var brand = new Panel { Dock = DockStyle.Fill, BackColor = Surface };
        var icon = new Label
        {
            Text = "K",
            Dock = DockStyle.Left,
            Width = 42,
            BackColor = Green,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 17F, FontStyle.Bold)
        };
        ApplyRoundedBorder(icon, 9);
        var brandText = new Label
        {
            Text = "Kitchen Display System\nGestão de Pedidos · POS Gourmet",
            Dock = DockStyle.Fill,
            Padding = new Padding(11, 2, 4, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 10.5F),
            ForeColor = TextColor
        };
        // WinForms docks the most recently added control first, so the Left-docked icon takes the
        // left edge and the Fill label gets what remains. Swapping these two adds would let the
        // label cover the icon.
        brand.Controls.Add(brandText);
        brand.Controls.Add(icon);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 510,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Surface,
            Padding = new Padding(0, 2, 0, 0)
        };
        var gridButton = HeaderButton("▦  GRELHA", 92);
        gridButton.AccessibleName = "Modo Grelha";
        // Both mode buttons go through SetProcessMode, which ignores a click on the mode that is
        // already active.
        gridButton.Click += (_, _) => SetProcessMode(false);
        var processButton = HeaderButton("▥  PROCESSO", 108);
        processButton.AccessibleName = "Modo Processo";
        processButton.Click += (_, _) => SetProcessMode(true);
        _clock.Width = 96;
        _clock.Height = 40;
        _clock.Margin = new Padding(3);
        _clock.TextAlign = ContentAlignment.MiddleCenter;
        _clock.Font = new Font("Consolas", 10.5F, FontStyle.Bold);
        _clock.ForeColor = Green;
        _clock.BackColor = Color.FromArgb(243, 250, 246);
        ApplyRoundedBorder(_clock, 8);
        var refreshButton = HeaderButton("↻  ATUALIZAR", 105);
        refreshButton.ForeColor = Green;
        refreshButton.Click += (_, _) => RenderTickets();
        var backButton = HeaderButton("VOLTAR", 74);
        backButton.Click += (_, _) => Close();
        actions.Controls.Add(gridButton);
        actions.Controls.Add(processButton);
        actions.Controls.Add(_clock);
        actions.Controls.Add(refreshButton);
        actions.Controls.Add(backButton);

        // Same docking order as in the brand panel: the Right-docked actions are laid out before
        // the Fill brand.
        header.Controls.Add(brand);
        header.Controls.Add(actions);
        _topPanel.Controls.Add(header, 0, 0);
        return (gridButton, processButton);
    }

    private void BuildFilters()
    {
        var filters = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Soft,
            Padding = new Padding(12, 8, 12, 7),
            ColumnCount = 2,
            RowCount = 1
        };
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
        ConfigureFilterStrip(_destinations);
        ConfigureFilterStrip(_statuses);
        // The first argument is the filter id checked by MatchesStatus and UpdateStatusCounts. The
        // label is shown with a live count appended, for example "Pronto  3".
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

    private static void ConfigureFilterStrip(FlowLayoutPanel strip)
    {
        strip.Dock = DockStyle.Fill;
        strip.FlowDirection = FlowDirection.LeftToRight;
        strip.WrapContents = false;
        // AutoScroll lets a strip that does not wrap scroll sideways when there are more buttons
        // than fit.
        strip.AutoScroll = true;
        strip.BackColor = Soft;
        strip.Margin = Padding.Empty;
    }

    private void AddStatusButton(string id, string label, int width)
    {
        var button = FilterButton(label, width);
        button.Tag = new FilterTag(id, label);
        // Each click stores the id, highlights the chosen button and re-renders. The closure
        // captures this button's own id.
        button.Click += (_, _) =>
        {
            _statusFilter = id;
            ApplyFilterSelection();
            RenderTickets();
        };
        _statuses.Controls.Add(button);
    }

    private void BuildWorkspace()
    {
        _workspace.Dock = DockStyle.Fill;
        _workspace.BackColor = Background;
        _tickets.Dock = DockStyle.Fill;
        _tickets.AutoScroll = true;
        _tickets.WrapContents = true;
        _tickets.Padding = new Padding(8);
        _tickets.BackColor = Background;
        // Recomputes card widths when the grid area is resized, such as when the window first gets
        // its bounds.
        _tickets.SizeChanged += (_, _) => ResizeGridCards();
        // Lets the user scroll the grid by dragging the empty area. Cards get the same handling
        // when they are created.
        EnableVerticalDragScroll(_tickets, _tickets);
        _processColumns.Dock = DockStyle.Fill;
        _processColumns.BackColor = Background;
        _processColumns.Padding = new Padding(8);
        _workspace.Controls.Add(_tickets);
        _workspace.Controls.Add(_processColumns);
        Controls.Add(_workspace);
        // Bringing the Fill workspace to the front makes it dock last, after the Top panel and the
        // Bottom footer added later. Otherwise it would be laid out before the top panel and
        // overlap it.
        _workspace.BringToFront();
    }

    private void BuildFooter()
    {
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Surface, Padding = new Padding(18, 3, 18, 3) };
        _live.Dock = DockStyle.Left;
        _live.Width = 600;
        _live.TextAlign = ContentAlignment.MiddleLeft;
        _live.ForeColor = Green;
        _live.Font = new Font("Segoe UI", 8.5F);
        _context.Dock = DockStyle.Right;
        _context.Width = 350;
        _context.TextAlign = ContentAlignment.MiddleRight;
        _context.ForeColor = Muted;
        _context.Font = new Font("Segoe UI", 8.5F);
        footer.Controls.Add(_live);
        footer.Controls.Add(_context);
        Controls.Add(footer);
    }

    private void LoadDestinations()
    {
        // Clears and disposes the old buttons first, so calling this again does not duplicate
        // stations.
        ClearAndDispose(_destinations);
        AddDestinationButton("Todas as Estações", string.Empty, 128);
        // Stations are deduplicated ignoring case and sorted, and blank values are dropped. For
        // example "Bar", "bar" and "Grill" give two buttons, Bar and Grill.
        foreach (var destination in _service.KdsTickets
                     .Select(ticket => ticket.Destination)
                     .Where(value => !string.IsNullOrWhiteSpace(value))
                     .Distinct(StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(value => value))
        {
            // Width grows 4 pixels per character within 86 to 130. "Bar" gives 70+12=82, raised to
            // 86; "Grill" gives 90; a 15-character name gives 130.
            AddDestinationButton(destination, destination, Math.Clamp(70 + destination.Length * 4, 86, 130));
        }
        ApplyFilterSelection();
    }

    private void AddDestinationButton(string text, string code, int width)
    {
        var button = FilterButton(text, width);
        // An empty code marks the "all stations" button, which matches when _destination is empty.
        button.Tag = new DestinationTag(code);
        button.Click += (_, _) =>
        {
            _destination = code;
            ApplyFilterSelection();
            RenderTickets();
        };
        _destinations.Controls.Add(button);
    }

    private void RenderTickets()
    {
        // Guards against a timer tick or click being handled after the form has been disposed.
        if (IsDisposed)
        {
            return;
        }

        // Completed tickets are never shown, and tickets are ordered oldest first. The station
        // filter uses an ordinal ignore-case match, so "GRILL" selects "grill".
        var visible = _service.KdsTickets
            .Where(ticket => ticket.Status != KdsStatus.Completed)
            .OrderBy(ticket => ticket.CreatedAt)
            .ToList()
            .Where(ticket => string.IsNullOrWhiteSpace(_destination) || ticket.Destination.Equals(_destination, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Counts are taken before the status filter, so every status button shows its total for
        // the selected station and not just for the status in view.
        UpdateStatusCounts(visible);
        var filtered = visible.Where(MatchesStatus).ToList();
        if (_processMode)
        {
            RenderProcessBoard(filtered);
        }
        else
        {
            RenderGrid(filtered);
        }

        _live.Text = "●  Em direto · atualização automática a cada 3 segundos";
        _context.Text = $"Atualizado às {DateTime.Now:HH:mm:ss}  ·  POS Gourmet";
    }

    /// <summary>
    /// Suspending layout while cards are cleared and added avoids a relayout for each added
    /// control. All cards share one width computed before the loop.
    /// </summary>
    private void RenderGrid(IReadOnlyList<KdsTicket> tickets)
    {
        _rendering = true;
        _tickets.SuspendLayout();
        ClearAndDispose(_tickets);
        var width = GridCardWidth();
        foreach (var ticket in tickets)
        {
            _tickets.Controls.Add(CreateTicketCard(ticket, width, compact: false));
        }

        if (tickets.Count == 0)
        {
            _tickets.Controls.Add(CreateEmptyState());
        }

        _tickets.ResumeLayout();
        _rendering = false;
    }

    private void RenderProcessBoard(IReadOnlyList<KdsTicket> tickets)
    {
        // Only these four statuses get a column. A ticket in any other status, such as Cancelled,
        // appears in no column even under the "ALL" filter.
        var statuses = new[] { KdsStatus.Pending, KdsStatus.Preparing, KdsStatus.Ready, KdsStatus.Delivered };
        _processColumns.SuspendLayout();
        // The table's children, styles and counts are all rebuilt on each render, so nothing from
        // the previous board carries over.
        ClearAndDispose(_processColumns);
        _processColumns.ColumnStyles.Clear();
        _processColumns.RowStyles.Clear();
        _processColumns.ColumnCount = statuses.Length;
        _processColumns.RowCount = 1;
        _processColumns.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        foreach (var status in statuses)
        {
            // Each column gets an equal share: 100 / 4 = 25 percent.
            _processColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / statuses.Length));
            // Array.IndexOf turns the status into its column index, 0 to 3.
            _processColumns.Controls.Add(CreateProcessColumn(status, tickets), Array.IndexOf(statuses, status), 0);
        }
        _processColumns.ResumeLayout();
    }

    private Control CreateProcessColumn(KdsStatus status, IReadOnlyList<KdsTicket> tickets)
    {
        var columnTickets = tickets.Where(ticket => ticket.Status == status).ToList();
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(232, 238, 235),
            Margin = new Padding(4),
            Padding = new Padding(1)
        };
        ApplyRoundedBorder(panel, 10);
        var header = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Soft, Padding = new Padding(10, 5, 8, 5) };
        var count = new Label
        {
            Text = columnTickets.Count.ToString(),
            Dock = DockStyle.Right,
            Width = 30,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Surface,
            ForeColor = TextColor
        };
        var title = new Label
        {
            Text = $"{StatusIcon(status)}  {StatusLabel(status).ToUpperInvariant()}",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = StatusColor(status),
            Font = new Font("Segoe UI Semibold", 9F),
            AutoEllipsis = true
        };
        header.Controls.Add(title);
        header.Controls.Add(count);

        var list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.FromArgb(232, 238, 235),
            Padding = new Padding(6)
        };
        // Splits the board width into four card widths, with a floor of 205. For example, a
        // 1200-pixel board gives (1200-58)/4 = 285.
        var width = Math.Max(205, (_processColumns.ClientSize.Width - 58) / 4);
        foreach (var ticket in columnTickets)
        {
            list.Controls.Add(CreateTicketCard(ticket, width, compact: true));
        }

        if (columnTickets.Count == 0)
        {
            list.Controls.Add(new Label { Text = "A aguardar pedidos", Width = width, Height = 80, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted, BackColor = Background });
        }

        panel.Controls.Add(list);
        // The Fill list is added before the Top header so the header docks first and the list
        // fills the space below it.
        panel.Controls.Add(header);
        return panel;
    }

    private Control CreateTicketCard(KdsTicket ticket, int width, bool compact)
    {
        // Age is measured against local time and recomputed on each render, so the dot colour and
        // elapsed text update with every refresh.
        var elapsed = DateTime.Now - ticket.CreatedAt;
        var statusColor = StatusColor(ticket.Status);
        var card = new Panel
        {
            Width = width,
            Height = compact ? 292 : 330,
            BackColor = Surface,
            Margin = compact ? new Padding(2, 4, 2, 6) : new Padding(7),
            Tag = new TicketCardTag(ticket.Id)
        };
        ApplyRoundedBorder(card, 11);

        var stripe = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = statusColor };
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Surface };
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 62,
            BackColor = Color.FromArgb(251, 252, 251),
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(9, 6, 7, 4)
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, compact ? 110 : 112));
        var title = new Label
        {
            Text = $"Pedido #{ticket.Number:0000}\n{ticket.Destination.ToUpperInvariant()}",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", compact ? 9.5F : 11F),
            ForeColor = TextColor,
            AutoEllipsis = true
        };
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 6, 0, 0)
        };
        // The arrow appears only for statuses that have a next step in NextLabel.
        if (ticket.Status is KdsStatus.Pending or KdsStatus.Preparing or KdsStatus.Ready or KdsStatus.Delivered)
        {
            var action = HeaderButton("→", 29);
            action.Height = 28;
            action.Margin = new Padding(2, 0, 0, 0);
            action.Font = new Font("Segoe UI", 12F, FontStyle.Bold); // Mono draws no text that overflows the 28-pixel height
            action.ForeColor = Green;
            action.AccessibleName = NextLabel(ticket.Status);
            // The handler captures only the ticket id and asks the service to advance it, then
            // re-renders so the card moves or changes colour at once.
            action.Click += (_, _) =>
            {
                _service.AdvanceKdsTicket(ticket.Id);
                RenderTickets();
            };
            actions.Controls.Add(action);
        }
        var chip = new Label
        {
            Text = StatusLabel(ticket.Status).ToUpperInvariant(),
            Width = compact ? 75 : 74,
            Height = 27,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = StatusChipBackground(ticket.Status),
            ForeColor = statusColor,
            Font = new Font("Segoe UI Semibold", compact ? 6.75F : 7.5F)
        };
        // The actions panel flows right to left, so the arrow added first sits at the far right
        // and the chip sits to its left.
        actions.Controls.Add(chip);
        header.Controls.Add(title, 0, 0);
        header.Controls.Add(actions, 1, 0);

        var timeBar = new Panel { Dock = DockStyle.Top, Height = 31, BackColor = Surface, Padding = new Padding(10, 3, 8, 3) };
        var ageDot = new Label { Text = "●", Dock = DockStyle.Left, Width = 15, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AgeColor(elapsed), Font = new Font("Segoe UI", 7F) };
        var elapsedLabel = new Label { Text = $"{ticket.CreatedAt:HH:mm}   {ElapsedLabel(elapsed)}", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", compact ? 7.25F : 8.25F), ForeColor = Muted };
        timeBar.Controls.Add(elapsedLabel);
        timeBar.Controls.Add(ageDot);

        var items = CreateItemsBox(ticket.Items);
        var footer = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 31,
            Text = ticket.Destination,
            BackColor = Soft,
            ForeColor = Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(9, 0, 8, 0),
            Font = new Font("Segoe UI", 7.5F)
        };

        // Docked controls are laid out from the last added: header takes the top, timeBar goes
        // under it, footer takes the bottom, and the Fill items box gets the rest.
        body.Controls.Add(items);
        body.Controls.Add(footer);
        body.Controls.Add(timeBar);
        body.Controls.Add(header);
        card.Controls.Add(body);
        card.Controls.Add(stripe);
        // Attaches drag-scroll to every control in the card's tree, except buttons and the items
        // box, so a drag that starts on a card scrolls the grid.
        EnableVerticalDragScroll(_tickets, card);
        return card;
    }

    private static RichTextBox CreateItemsBox(IReadOnlyList<KdsTicketItem> items)
    {
        var box = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Surface,
            ForeColor = TextColor,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            WordWrap = true,
            DetectUrls = false,
            TabStop = false,
            ShortcutsEnabled = false
        };
        // SelectionColor and SelectionFont set at the end of the text apply to the text appended
        // next, which is how each part gets its own style.
        foreach (var item in items)
        {
            box.SelectionColor = Green;
            box.SelectionFont = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
            // The format drops trailing zeros: 2 prints "2×", 1.5 prints "1.5×", and 0.333 prints
            // "0.33×".
            box.AppendText($"{item.Quantity:0.##}×  ");
            box.SelectionColor = TextColor;
            box.SelectionFont = new Font("Segoe UI Semibold", 9F);
            box.AppendText(item.Description + "\n");
            // Modifier and note lines are written only when they have visible text.
            if (!string.IsNullOrWhiteSpace(item.ModifiersSummary))
            {
                box.SelectionColor = Color.FromArgb(123, 87, 18);
                box.SelectionFont = new Font("Segoe UI", 7.75F, FontStyle.Bold);
                box.AppendText("      + " + item.ModifiersSummary + "\n");
            }
            if (!string.IsNullOrWhiteSpace(item.Notes))
            {
                box.SelectionColor = Color.FromArgb(153, 80, 38);
                box.SelectionFont = new Font("Segoe UI", 7.75F, FontStyle.Bold);
                box.AppendText("      ⚑ " + item.Notes + "\n");
            }
            box.SelectionColor = Border;
            box.AppendText("──────────────\n");
        }
        // Moving the caret back to the start clears the selection and leaves the box showing the
        // first item.
        box.SelectionStart = 0;
        box.SelectionLength = 0;
        return box;
    }

    private Control CreateEmptyState()
    {
        var empty = new Label
        {
            Text = "✓\nNenhum pedido encontrado\nAltere os filtros ou aguarde a próxima atualização.",
            Width = Math.Max(500, _tickets.ClientSize.Width - 50),
            Height = 180,
            Margin = new Padding(18),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Background,
            ForeColor = Muted,
            Font = new Font("Segoe UI", 10F)
        };
        ApplyRoundedBorder(empty, 14);
        return empty;
    }

    private void SetProcessMode(bool processMode)
    {
        // Returns early when the mode is unchanged, so clicking the active mode button does not
        // cause a re-render.
        if (_processMode == processMode)
        {
            return;
        }
        _processMode = processMode;
        ApplyModeVisuals();
        RenderTickets();
    }

    private void ApplyModeVisuals()
    {
        SetSegmentState(_gridButton, !_processMode);
        SetSegmentState(_processButton, _processMode);
        _tickets.Visible = !_processMode;
        _processColumns.Visible = _processMode;
        // Bringing the visible panel to the front keeps it on top of the hidden one inside the
        // workspace.
        if (_processMode) _processColumns.BringToFront();
        else _tickets.BringToFront();
    }

    private void ApplyFilterSelection()
    {
        foreach (Button button in _destinations.Controls)
        {
            if (button.Tag is DestinationTag tag)
            {
                // Highlights only the button whose code matches the current station. The
                // empty-code button is lit when no station is chosen.
                SetSegmentState(button, string.Equals(tag.Code, _destination, StringComparison.OrdinalIgnoreCase));
            }
        }
        foreach (Button button in _statuses.Controls)
        {
            if (button.Tag is FilterTag tag)
            {
                SetSegmentState(button, string.Equals(tag.Id, _statusFilter, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    private void UpdateStatusCounts(IReadOnlyList<KdsTicket> tickets)
    {
        foreach (Button button in _statuses.Controls)
        {
            if (button.Tag is not FilterTag tag)
            {
                continue;
            }
            // These ids must match the ones in MatchesStatus, so that the number on each button
            // equals the number of cards shown when it is selected.
            var count = tag.Id switch
            {
                "ALL" => tickets.Count,
                "PRODUCTION" => tickets.Count(ticket => ticket.Status is KdsStatus.Pending or KdsStatus.Preparing),
                "PENDENTE" => tickets.Count(ticket => ticket.Status == KdsStatus.Pending),
                "PREPARACAO" => tickets.Count(ticket => ticket.Status == KdsStatus.Preparing),
                "PRONTO" => tickets.Count(ticket => ticket.Status == KdsStatus.Ready),
                "ENTREGUE" => tickets.Count(ticket => ticket.Status == KdsStatus.Delivered),
                _ => 0
            };
            button.Text = $"{tag.Label}  {count}";
        }
    }

    private bool MatchesStatus(KdsTicket ticket)
    {
        // An id not listed here shows every ticket.
        return _statusFilter switch
        {
            "ALL" => true,
            "PRODUCTION" => ticket.Status is KdsStatus.Pending or KdsStatus.Preparing,
            "PENDENTE" => ticket.Status == KdsStatus.Pending,
            "PREPARACAO" => ticket.Status == KdsStatus.Preparing,
            "PRONTO" => ticket.Status == KdsStatus.Ready,
            "ENTREGUE" => ticket.Status == KdsStatus.Delivered,
            _ => true
        };
    }

    private int GridCardWidth()
    {
        // The width is never taken below 1024 for this calculation. For example, with a 1400-pixel
        // grid, 8-pixel padding each side and a 17-pixel scrollbar, 4 columns give
        // (1400-16-17-56)/4 = 327.
        var width = Math.Max(1024, _tickets.ClientSize.Width);
        var columns = width > 900 ? 4 : width > 680 ? 2 : 1;
        var usable = width - _tickets.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - columns * 14;
        return Math.Max(215, usable / columns);
    }

    private void ResizeGridCards()
    {
        // Skipped during a rebuild, because the cards get their width there, and in process mode,
        // where the grid is hidden.
        if (_rendering || _processMode) return;
        var width = GridCardWidth();
        foreach (Control control in _tickets.Controls)
        {
            // Only ticket cards are resized. The empty-state label keeps the width it was created
            // with.
            if (control.Tag is TicketCardTag)
            {
                control.Width = width;
            }
        }
    }

    private void UpdateClock()
    {
        _clock.Text = $"◷ {DateTime.Now:HH:mm:ss}";
    }

    private static Button HeaderButton(string text, int width)
    {
        return new Button
        {
            Text = text,
            Width = width,
            Height = 40,
            Margin = new Padding(3),
            FlatStyle = FlatStyle.Flat,
            BackColor = Soft,
            ForeColor = TextColor,
            Font = new Font("Segoe UI Semibold", 8.5F),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 1, BorderColor = Border }
        };
    }

    /// <summary>
    /// Starts from the header button style, then makes it shorter and gives it the surface
    /// background used in the filter strips.
    /// </summary>
    private static Button FilterButton(string text, int width)
    {
        var button = HeaderButton(text, width);
        button.Height = 36;
        button.BackColor = Surface;
        button.Font = new Font("Segoe UI Semibold", 8.25F);
        return button;
    }

    /// <summary>
    /// The three locals are shared by the handlers of every control attached in one call, so
    /// pressing on one child and moving over another still scrolls the same scroller. Only controls
    /// already in the tree when this runs are hooked.
    /// </summary>
    private static void EnableVerticalDragScroll(ScrollableControl scroller, Control root)
    {
        Point start = Point.Empty;
        int initialScroll = 0;
        bool pressed = false;

        void Attach(Control control)
        {
            // Buttons and rich text boxes keep their own mouse behaviour, so clicks and text
            // scrolling in them still work.
            if (control is System.Windows.Forms.Button or RichTextBox)
            {
                return;
            }
            control.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // Screen coordinates are used so the positions stay comparable when the mouse
                // moves between child controls.
                start = Control.MousePosition;
                // AutoScrollPosition reads back negative offsets but is set with positive ones,
                // hence the negation here and in the setter below.
                initialScroll = -scroller.AutoScrollPosition.Y;
                pressed = true;
            };
            control.MouseMove += (_, e) =>
            {
                if (!pressed || e.Button != MouseButtons.Left) return;
                Point current = Control.MousePosition;
                // Movements under 5 pixels are ignored, so a slightly shaky click does not scroll.
                if (Math.Abs(current.Y - start.Y) < 5) return;
                // Dragging up scrolls down. For example, with initialScroll 200, a start at y=500
                // and the mouse at y=400, the new offset is 300; it never goes below 0.
                scroller.AutoScrollPosition = new Point(-scroller.AutoScrollPosition.X, Math.Max(0, initialScroll + start.Y - current.Y));
            };
            control.MouseUp += (_, e) =>
            {
                if (e.Button == MouseButtons.Left) pressed = false;
            };
            foreach (Control child in control.Controls)
            {
                Attach(child);
            }
        }
        Attach(root);
    }

    private static string StatusLabel(KdsStatus status) => status switch
    {
        KdsStatus.Pending => "Pendente",
        KdsStatus.Preparing => "Preparação",
        KdsStatus.Ready => "Pronto",
        KdsStatus.Delivered => "Entregue",
        KdsStatus.Completed => "Concluído",
        KdsStatus.Cancelled => "Cancelado",
        _ => status.ToString()
    };

    private static string StatusIcon(KdsStatus status) => status switch
    {
        KdsStatus.Pending => "◷",
        KdsStatus.Preparing => "≋",
        KdsStatus.Ready => "✓",
        KdsStatus.Delivered => "↗",
        _ => "•"
    };

    /// <summary>
    /// The text becomes the accessible name of a card's arrow button and names the step that
    /// AdvanceKdsTicket performs.
    /// </summary>
    private static string NextLabel(KdsStatus status) => status switch
    {
        KdsStatus.Pending => "Começar preparação",
        KdsStatus.Preparing => "Marcar pronto",
        KdsStatus.Ready => "Entregar",
        KdsStatus.Delivered => "Concluir",
        _ => StatusLabel(status)
    };

    /// <summary>
    /// Any status not listed here, including Completed, gets the muted colour.
    /// </summary>
    private static Color StatusColor(KdsStatus status) => status switch
    {
        KdsStatus.Pending => Pending,
        KdsStatus.Preparing => Color.FromArgb(213, 154, 42),
        KdsStatus.Ready => Ready,
        KdsStatus.Delivered => Blue,
        KdsStatus.Cancelled => Red,
        _ => Muted
    };

    private static Color StatusChipBackground(KdsStatus status) => status switch
    {
        KdsStatus.Preparing => Color.FromArgb(245, 199, 92),
        KdsStatus.Ready => Color.FromArgb(223, 242, 231),
        KdsStatus.Delivered => Color.FromArgb(226, 238, 248),
        KdsStatus.Cancelled => Color.FromArgb(255, 229, 226),
        _ => Color.FromArgb(231, 235, 233)
    };

    /// <summary>
    /// Thresholds are strictly greater than. At 5 minutes the dot is still Ready, at 7 it is Watch,
    /// at 12 Orange, and at 16 Red.
    /// </summary>
    private static Color AgeColor(TimeSpan elapsed)
    {
        var minutes = elapsed.TotalMinutes;
        if (minutes > 15) return Red;
        if (minutes > 10) return Orange;
        if (minutes > 5) return Watch;
        return Ready;
    }

    /// <summary>
    /// An age of 75 minutes shows "1h 15m" and 42 minutes shows "42 min". A negative age, when
    /// CreatedAt is ahead of the local clock, shows "0 min".
    /// </summary>
    private static string ElapsedLabel(TimeSpan elapsed)
    {
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes:00}m"
            : $"{Math.Max(0, (int)elapsed.TotalMinutes)} min";
    }

    /// <summary>
    /// Returns null when the embedded resource is missing, and the constructor then keeps the
    /// default icon.
    /// </summary>
    private static Icon? LoadKdsIcon()
    {
        using var stream = typeof(KdsForm).Assembly.GetManifestResourceStream("Zenvitor.PosGourmet.WinForms.Assets.zenvitor-kds.ico");
        if (stream is null)
        {
            return null;
        }
        using var icon = new Icon(stream);
        // The clone is returned so the result stays usable after the using declarations dispose
        // the stream and the loaded icon.
        return (Icon)icon.Clone();
    }

    private static void ClearAndDispose(Control parent)
    {
        // Iterates over a copy because disposing a child removes it from the parent's collection,
        // which would change the collection during enumeration.
        foreach (var child in parent.Controls.Cast<Control>().ToArray())
        {
            child.Dispose();
        }
        parent.Controls.Clear();
    }

    /// <summary>
    /// Records stored in control Tags. The code tells buttons and cards apart by matching on these
    /// types.
    /// </summary>
    private sealed record FilterTag(string Id, string Label);
    private sealed record DestinationTag(string Code);
    private sealed record TicketCardTag(Guid TicketId);
}
