/*
 * A borderless customer-facing window that mirrors the account being served: table and account
 * number, customer, tax id, total, the item lines, and a featured picture. The featured area
 * either rotates highlighted product images on a timer or, when rotation is off or there are no
 * images, shows the last item that has an image. When an operator window is given, the form hides
 * itself whenever its bounds leave the safe area the settings manager resolves from that window's
 * screen. Callers feed data through SetAdvertisements and Render, and can call ApplySettings again
 * at any time.
 */
namespace Zenvitor.PosGourmet.WinForms;

internal sealed class CustomerDisplayForm : Form
{
    private readonly Label _context = Label("Zenvitor POS", 16, FontStyle.Regular, Theme.Muted);
    private readonly Label _clock = Label(string.Empty, 18, FontStyle.Bold, Theme.Orange);
    private readonly Label _customer = Label("Consumidor final", 18, FontStyle.Bold, Theme.Text);
    private readonly Label _taxId = Label("NIF não indicado", 11, FontStyle.Regular, Theme.Muted);
    private readonly Label _total = Label("0,00 Kz", 34, FontStyle.Bold, Theme.Orange);
    private readonly Label _featuredName = Label("Obrigado pela preferência", 22, FontStyle.Bold, Theme.Text);
    private readonly PictureBox _featuredImage = new()
    {
        Dock = DockStyle.Fill,
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Theme.Input
    };
    private readonly Label _imagePlaceholder = Label("ZENVITOR\n\nPRODUTO EM DESTAQUE", 18, FontStyle.Bold, Theme.Muted);
    private readonly DataGridView _lines = new();
    /// <summary>
    /// Ticks every second to refresh the clock and to re-check placement.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _advertisingTimer = new();
    private readonly List<CustomerDisplayAdvertisement> _advertisements = new();
    /// <summary>
    /// Indices into _advertisements in display order; _advertisementPosition is the index into this
    /// list of the ad now shown, and -1 means none shown yet.
    /// </summary>
    private readonly List<int> _advertisementOrder = new();
    private int _advertisementPosition = -1;
    private bool _advertisingEnabled;
    private bool _advertisingRandomOrder;
    /// <summary>
    /// Owned copy of the shown image; it is disposed on every SetFeatured call and in Dispose.
    /// </summary>
    private Image? _loadedImage;
    /// <summary>
    /// When null, placement checks are skipped and bounds come from ResolveBounds alone.
    /// </summary>
    private readonly Form? _operatorWindow;
    private readonly CustomerDisplaySettingsManager _manager;
    private CustomerDisplaySettings _settings;

    public CustomerDisplayForm(CustomerDisplaySettings settings, CustomerDisplaySettingsManager manager, Form? operatorWindow = null)
    {
        _operatorWindow = operatorWindow;
        _manager = manager;
        _settings = settings;
        Text = "Visor do cliente";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Theme.Background;
        Font = new Font("Segoe UI", 10);
        // At this point _advertisements is still empty, so no ad is shown and the ad timer stays
        // off.
        ApplySettings(settings, manager);
        BuildLayout();
        _timer.Tick += (_, _) => { _clock.Text = DateTime.Now.ToString("HH:mm"); EnsureSafePlacement(); };
        _advertisingTimer.Tick += (_, _) => AdvanceAdvertisement();
        _clock.Text = DateTime.Now.ToString("HH:mm");
        _timer.Start();
    }

    /// <summary>
    /// Showing the form does not take focus away from the window the operator is using.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    /// <summary>
    /// Only hides the form, never shows it. The form is hidden when the operator window is
    /// disposed, when no safe bounds can be resolved for its screen, or when the safe area does not
    /// fully contain this form.
    /// </summary>
    private void EnsureSafePlacement()
    {
        if (_operatorWindow is null || !Visible)
            return;
        if (_operatorWindow.IsDisposed || !_manager.TryResolveOperationalBounds(_settings, Screen.FromControl(_operatorWindow).Bounds, out var safe) || !safe.Contains(Bounds))
            SuspendDisplay();
    }

    /// <summary>
    /// Hide raises OnVisibleChanged, but EnsureSafePlacement returns early once Visible is false,
    /// so this does not recurse. A caller must Show the form again.
    /// </summary>
    private void SuspendDisplay()
    {
        TopMost = false;
        Hide();
        _advertisingTimer.Stop();
    }

    protected override void WndProc(ref Message m)
    {
        // Any monitor or resolution change hides a linked display before the base handling runs.
        if (m.Msg == 0x007E && _operatorWindow is not null) // WM_DISPLAYCHANGE
            SuspendDisplay();
        base.WndProc(ref m);
    }
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); EnsureSafePlacement(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); EnsureSafePlacement(); }

    /// <summary>
    /// If the display is linked and no safe bounds can be resolved, it is suspended and the
    /// previous bounds, TopMost and ad settings stay unchanged.
    /// </summary>
    public void ApplySettings(CustomerDisplaySettings settings, CustomerDisplaySettingsManager manager)
    {
        _settings = settings;
        var validBounds = Rectangle.Empty;
        if (_operatorWindow is not null && !manager.TryResolveOperationalBounds(settings, Screen.FromControl(_operatorWindow).Bounds, out validBounds))
        {
            SuspendDisplay();
            return;
        }
        // Setting Bounds raises OnLocationChanged, so _settings must already hold the new settings
        // for that check.
        Bounds = _operatorWindow is null ? manager.ResolveBounds(settings) : validBounds;
        TopMost = settings.AlwaysOnTop;
        _advertisingEnabled = settings.AdvertisingEnabled;
        _advertisingRandomOrder = settings.AdvertisingRandomOrder;
        // The interval in seconds is clamped to 3–120; for example 1 becomes 3000 ms, 10 becomes
        // 10000 ms and 300 becomes 120000 ms.
        _advertisingTimer.Interval = Math.Clamp(settings.AdvertisingIntervalSeconds, 3, 120) * 1000;
        // A single ad never needs changing, so the timer runs only with two or more.
        _advertisingTimer.Enabled = _advertisingEnabled && _advertisements.Count > 1;
        if (_advertisingEnabled && _advertisements.Count > 0 && _advertisementPosition < 0)
            AdvanceAdvertisement();
    }

    /// <summary>
    /// Keeps highlighted products whose image file exists, and keeps only the first of any paths
    /// that differ only by case.
    /// </summary>
    public void SetAdvertisements(IEnumerable<Core.Domain.Product> products)
    {
        var advertisements = products
            .Where(x => x.IsHighlighted && !string.IsNullOrWhiteSpace(x.ImagePath) && File.Exists(x.ImagePath))
            .Select(x => new CustomerDisplayAdvertisement(x.Name, x.ImagePath!))
            .DistinctBy(x => x.ImagePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The signature is the ordered paths joined by "|"; for example "a.png|B.png" matches
        // "A.png|b.png", so nothing is reset. A reordered list or a changed path restarts the
        // rotation, but a renamed product with the same path does not.
        var currentSignature = string.Join("|", advertisements.Select(x => x.ImagePath));
        var existingSignature = string.Join("|", _advertisements.Select(x => x.ImagePath));
        if (currentSignature.Equals(existingSignature, StringComparison.OrdinalIgnoreCase)) return;
        _advertisements.Clear();
        _advertisements.AddRange(advertisements);
        _advertisementOrder.Clear();
        // Clearing the order with position -1 makes AdvanceAdvertisement build a fresh order and
        // show its first entry.
        _advertisementPosition = -1;
        _advertisingTimer.Enabled = _advertisingEnabled && _advertisements.Count > 1;
        if (_advertisingEnabled && _advertisements.Count > 0) AdvanceAdvertisement();
    }

    /// <summary>
    /// While ads are rotating, Render leaves the featured area alone so the rotation keeps showing.
    /// </summary>
    public void Render(Core.Domain.Account? account, Core.Domain.DiningTable? table)
    {
        if (account is null || table is null)
        {
            _context.Text = "Próximo cliente";
            _customer.Text = "Consumidor final";
            _taxId.Text = "Aguardando registo de artigos";
            _total.Text = "0,00 Kz";
            _lines.DataSource = Array.Empty<CustomerDisplayLine>();
            if (!_advertisingEnabled || _advertisements.Count == 0) SetFeatured(null, "Obrigado pela preferência");
            return;
        }
        // Format 0000 pads the number, so account 24 shows as "#0024".
        _context.Text = $"Mesa {table.Name}  •  Conta #{account.Number:0000}";
        _customer.Text = string.IsNullOrWhiteSpace(account.CustomerName) ? "Consumidor final" : account.CustomerName;
        var taxId = Core.Domain.PosCustomerDefaults.NormalizeTaxId(account.CustomerId, account.CustomerName, account.CustomerTaxId);
        // The country code is shown only next to a non-blank normalized tax id.
        _taxId.Text = string.IsNullOrWhiteSpace(taxId) ? "NIF não indicado" : $"{account.CustomerTaxCountryCode}  •  {taxId}";
        _total.Text = $"{account.Total:N2} Kz";
        // Removed lines are left out. The quantity format 0.## drops trailing zeros, so 2 shows as
        // "2" and 1.25 as "1.25" (with the culture's separator).
        _lines.DataSource = account.Lines.Where(x => !x.IsRemoved)
            .Select(x => new CustomerDisplayLine($"{x.Quantity:0.##} × {x.Description}", x.Total)).ToList();
        // This picks the last non-removed line whose image file exists; if none exists, the
        // placeholder shows with the thank-you text. Each Render reloads that image from disk.
        var lastAvailableImage = account.Lines.LastOrDefault(x => !x.IsRemoved && !string.IsNullOrWhiteSpace(x.ImagePath) && File.Exists(x.ImagePath));
        if (!_advertisingEnabled || _advertisements.Count == 0)
            SetFeatured(lastAvailableImage?.ImagePath, lastAvailableImage?.Description ?? "Obrigado pela preferência");
    }

    /// <summary>
    /// Fixed sample data for previewing the layout. It replaces the featured area even when ads are
    /// on, until the next ad tick.
    /// </summary>
    public void RenderPreview()
    {
        _context.Text = "Mesa 12  •  Conta #0024";
        _customer.Text = "Cliente de demonstração";
        _taxId.Text = "AO  •  5000000000";
        _total.Text = "18 750,00 Kz";
        _lines.DataSource = new CustomerDisplayLine[] { new("2 × Café", 2400), new("1 × Super Bock", 1500), new("1 × Prato do dia", 14850) };
        SetFeatured(null, "Obrigado pela preferência");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _timer.Dispose(); _advertisingTimer.Dispose(); _loadedImage?.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Two columns split 43/57. On the left the picture takes 82% and its name 18%. On the right,
    /// fixed rows of 70, 88 and 112 px hold the header, customer and total, and the grid takes the
    /// rest.
    /// </summary>
    private void BuildLayout()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(24), BackColor = Theme.Background };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57));
        var hero = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(10, 30, 24, 10), BackColor = Theme.Background };
        hero.RowStyles.Add(new RowStyle(SizeType.Percent, 82));
        hero.RowStyles.Add(new RowStyle(SizeType.Percent, 18));
        _imagePlaceholder.Dock = DockStyle.Fill; _imagePlaceholder.TextAlign = ContentAlignment.MiddleCenter;
        // The placeholder sits inside the picture box and is hidden only once an image loads.
        _featuredImage.Controls.Add(_imagePlaceholder);
        hero.Controls.Add(_featuredImage, 0, 0);
        _featuredName.Dock = DockStyle.Fill; _featuredName.TextAlign = ContentAlignment.MiddleCenter;
        hero.Controls.Add(_featuredName, 0, 1);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(16), BackColor = Theme.Surface };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 75));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        _context.Dock = DockStyle.Fill;
        _clock.Dock = DockStyle.Fill; _clock.TextAlign = ContentAlignment.MiddleRight;
        header.Controls.Add(_context, 0, 0); header.Controls.Add(_clock, 1, 0);
        var customer = new Panel { Dock = DockStyle.Fill, BackColor = Theme.AlternateRow, Padding = new Padding(16, 10, 16, 8), Margin = new Padding(0, 4, 0, 8) };
        _taxId.Dock = DockStyle.Bottom; _taxId.Height = 28;
        _customer.Dock = DockStyle.Fill;
        // Docking handles the last-added control first, so the bottom-docked tax id claims its
        // strip before the name fills what remains. The same applies to the TOTAL caption and
        // amount below.
        customer.Controls.Add(_customer); customer.Controls.Add(_taxId);
        var total = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(10) };
        var label = Label("TOTAL", 11, FontStyle.Bold, Theme.Muted); label.Dock = DockStyle.Top; label.Height = 25; label.TextAlign = ContentAlignment.MiddleRight;
        _total.Dock = DockStyle.Fill; _total.TextAlign = ContentAlignment.MiddleRight;
        total.Controls.Add(_total); total.Controls.Add(label);
        ConfigureGrid();
        panel.Controls.Add(header, 0, 0); panel.Controls.Add(customer, 0, 1); panel.Controls.Add(total, 0, 2); panel.Controls.Add(_lines, 0, 3);
        root.Controls.Add(hero, 0, 0); root.Controls.Add(panel, 1, 0); Controls.Add(root);
    }

    /// <summary>
    /// Columns are declared by hand and bound to Description and TotalText. Selection colours equal
    /// the normal colours, so a selected row looks like any other.
    /// </summary>
    private void ConfigureGrid()
    {
        _lines.Dock = DockStyle.Fill;
        _lines.AutoGenerateColumns = false; _lines.ReadOnly = true; _lines.AllowUserToAddRows = false; _lines.AllowUserToDeleteRows = false;
        _lines.RowHeadersVisible = false; _lines.ColumnHeadersVisible = false; _lines.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _lines.MultiSelect = false; _lines.BackgroundColor = Theme.Surface; _lines.BorderStyle = BorderStyle.None; _lines.GridColor = Theme.Border;
        _lines.RowTemplate.Height = 46; _lines.DefaultCellStyle.BackColor = Theme.Surface; _lines.DefaultCellStyle.ForeColor = Theme.Text;
        _lines.DefaultCellStyle.SelectionBackColor = Theme.Surface; _lines.DefaultCellStyle.SelectionForeColor = Theme.Text;
        _lines.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Description", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TotalText", Width = 145, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
    }

    /// <summary>
    /// The form resets to the placeholder with the given name first, so a missing or unreadable
    /// file leaves that state in place; load errors are swallowed.
    /// </summary>
    private void SetFeatured(string? path, string name)
    {
        _loadedImage?.Dispose(); _loadedImage = null;
        _featuredImage.Image = null;
        _featuredName.Text = name;
        _imagePlaceholder.Visible = true;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        try
        {
            // FileShare.ReadWrite lets other processes keep writing the file while it is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var image = Image.FromStream(stream);
            // An image from Image.FromStream needs its stream kept open, so a copy is made here
            // and the stream and file are released when this block ends.
            _loadedImage = new Bitmap(image);
            _featuredImage.Image = _loadedImage;
            _imagePlaceholder.Visible = false;
        }
        catch { }
    }

    /// <summary>
    /// Shows the next ad, building a new order when none exists or the current one is used up.
    /// Sequential mode cycles 0, 1, 2, 0…
    /// </summary>
    private void AdvanceAdvertisement()
    {
        if (!_advertisingEnabled || _advertisements.Count == 0) return;
        if (_advertisementOrder.Count == 0 || _advertisementPosition + 1 >= _advertisementOrder.Count)
        {
            // The index shown last is captured before the order is rebuilt, and is -1 after
            // SetAdvertisements reset the order.
            var previous = _advertisementPosition >= 0 && _advertisementPosition < _advertisementOrder.Count
                ? _advertisementOrder[_advertisementPosition]
                : -1;
            _advertisementOrder.Clear();
            _advertisementOrder.AddRange(Enumerable.Range(0, _advertisements.Count));
            if (_advertisingRandomOrder)
            {
                // A Fisher–Yates shuffle, so every order is equally likely.
                for (var i = _advertisementOrder.Count - 1; i > 0; i--)
                {
                    var j = Random.Shared.Next(i + 1);
                    (_advertisementOrder[i], _advertisementOrder[j]) = (_advertisementOrder[j], _advertisementOrder[i]);
                }
                // This avoids showing the same ad twice across a cycle boundary; for example, with
                // previous 2, a shuffle of [2,0,1] becomes [0,2,1].
                if (_advertisementOrder.Count > 1 && _advertisementOrder[0] == previous)
                    (_advertisementOrder[0], _advertisementOrder[1]) = (_advertisementOrder[1], _advertisementOrder[0]);
            }
            _advertisementPosition = -1;
        }
        _advertisementPosition++;
        var advertisement = _advertisements[_advertisementOrder[_advertisementPosition]];
        SetFeatured(advertisement.ImagePath, advertisement.Name);
    }

    /// <summary>
    /// The grid binds its amount column to TotalText, which formats Total with two decimals and the
    /// Kz suffix.
    /// </summary>
    private sealed record CustomerDisplayLine(string Description, decimal Total)
    { public string TotalText => $"{Total:N2} Kz"; }
    private sealed record CustomerDisplayAdvertisement(string Name, string ImagePath);

    /// <summary>
    /// AutoSize is off so docking sets each label's size; the transparent background shows the
    /// parent panel's colour.
    /// </summary>
    private static Label Label(string text, float size, FontStyle style, Color color) => new()
    {
        Text = text, AutoSize = false, Font = new Font("Segoe UI", size, style), ForeColor = color,
        BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft
    };
}
