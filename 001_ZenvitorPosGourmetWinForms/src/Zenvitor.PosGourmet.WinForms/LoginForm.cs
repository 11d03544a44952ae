/*
 * A full-screen POS login window. The operator picks a company, and the form reads that company's
 * configuration and POS users on a worker thread. It shows the users as paged cards and passes
 * PIN-pad or keyboard digits to an OperatorLoginController. When the controller returns an
 * authenticated session, the form exposes it through Session, sets DialogResult.OK and closes. The
 * _loading flag and the controller's Busy flag block reloads, closing and input while work is
 * running. RenderState redraws the pin pad, selection and enabled states after each controller
 * change and on each one-second timer tick. The company's module summary loads separately and
 * carries a generation number, so only the most recent request updates its label.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed class LoginForm : Form
{
    /// <summary>
    /// Set only in Complete, when the controller reports Authenticated with a non-null session;
    /// otherwise it stays null.
    /// </summary>
    public ErpUserSession? Session { get; private set; }
    /// <summary>
    /// Configuration of the company that loaded successfully; reset to null when a company load
    /// fails.
    /// </summary>
    public ZenvitorErpConfiguration? Configuration { get; private set; }
    readonly string _productName;
    readonly Action<bool>? _themeChanged;
    /// <summary>
    /// Non-null only through the private constructor; when set, the window opens in Normal state
    /// and keeps its 1024x768 size instead of covering the screen.
    /// </summary>
    readonly IReadOnlyList<ErpLoginUser>? _previewUsers;
    readonly LoginVisualThemeManager _visual = new(LoginVisualPalette.Zenvitor(Theme.IsDark));
    readonly ComboBox _companies = new();
    readonly FlowLayoutPanel _users = new();
    readonly TextBox _search = new();
    readonly PictureBox _logo = new();
    readonly Label _recentCaption = new();
    readonly Label _connection = new(), _clock = new(), _empty = new(), _companyModules = new();
    readonly ToolTip _moduleTip = new();
    /// <summary>
    /// Incremented by each company load and on close; a module read applies its result only if its
    /// captured number still matches. Example: loading company A takes 1, switching to B takes 2,
    /// so A's late result (1 ≠ 2) is discarded.
    /// </summary>
    int _moduleLoadGeneration;
    readonly PosLoginButton _others = new("Outros", LoginButtonKind.Neutral);
    readonly PosLoginButton _previous = new("Anteriores", LoginButtonKind.Neutral);
    readonly PosLoginButton _next = new("Seguintes", LoginButtonKind.Neutral);
    readonly OperatorPinPad _pinPad = new();
    readonly TableLayoutPanel _body = new();
    readonly Panel _brand = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Holds the cards of the current page only; RenderOperators disposes and rebuilds them every
    /// time it runs.
    /// </summary>
    readonly List<PosLoginUserCard> _cards = [];
    List<ErpLoginUser> _operators = [];
    AccessErpUserAuthenticator? _authenticator;
    OperatorLoginStore? _store;
    OperatorLoginController? _controller;
    /// <summary>
    /// _loading blocks reloads, closing and input during background work, and mutes
    /// SelectedIndexChanged while the constructor fills the combo. _allOperators switches between
    /// the recent list and the full searchable list. _passwordDialog stops key handling and
    /// re-entry while a virtual-keyboard dialog is open.
    /// </summary>
    bool _loading, _allOperators, _passwordDialog;
    /// <summary>
    /// Zero-based page index; RenderOperators clamps it to the valid range, so callers may
    /// over-increment it.
    /// </summary>
    int _page;

    /// <summary>
    /// Public entry point: passes no preview users, so the form runs maximized and full screen.
    /// </summary>
    public LoginForm(IReadOnlyList<ZenvitorErpCompany> companies, int selectedCompanyId, string productName = "POS GOURMET", Action<bool>? themeChanged = null)
        : this(companies, selectedCompanyId, productName, themeChanged, null)
    {
    }

    LoginForm(IReadOnlyList<ZenvitorErpCompany> companies, int selectedCompanyId, string productName, Action<bool>? themeChanged, IReadOnlyList<ErpLoginUser>? previewUsers)
    {
        // A blank name falls back to the default. The trimmed name is also used in the title, the
        // header caption and the operator store path.
        _productName = string.IsNullOrWhiteSpace(productName) ? "POS GOURMET" : productName.Trim();
        _themeChanged = themeChanged;
        _previewUsers = previewUsers;
        Text = $"Iniciar sessão — Zenvitor {_productName}";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = previewUsers is null ? FormWindowState.Maximized : FormWindowState.Normal;
        ClientSize = new(1024, 768);
        MinimumSize = new(1024, 768);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new("Segoe UI", 11f);
        // _loading is raised around the data-source assignment so the SelectedIndexChanged handler
        // does not start a load from the constructor; the first load runs from Shown instead.
        KeyPreview = true; DoubleBuffered = true; Theme.Ignore(this); BuildLayout(); _loading = true;
        _companies.DataSource = companies.ToList();
        // Falls back to the first company when the requested id is absent; this leaves no
        // selection if the list is empty, and the load then fails into the retry state.
        _companies.SelectedItem = companies.FirstOrDefault(x => x.Id == selectedCompanyId) ?? companies.FirstOrDefault();
        _loading = false;
        // Outside preview mode, the borderless form is stretched over the whole screen that
        // contains it before the first company load.
        Shown += async (_, _) => { if (_previewUsers is null) Bounds = Screen.FromControl(this).Bounds; ApplyResponsiveLayout(); await LoadCompanyAsync(); };
        SizeChanged += (_, _) => ApplyResponsiveLayout();
        // Closing is vetoed while a load or a controller operation is in flight, so awaited work
        // does not resume against a closed form.
        FormClosing += (_, e) => { if (_loading || (_controller?.Busy ?? false)) e.Cancel = true; };
        // Incrementing the generation makes any pending module read drop its result once the form
        // is gone.
        FormClosed += (_, _) => { _moduleLoadGeneration++; _moduleTip.Dispose(); _timer.Stop(); _timer.Dispose(); _controller?.Cancel(); };
        KeyDown += HandleKeyDown;
        // Each tick also calls RenderState, so the "Aguarde N s" countdown built from RetryAfter
        // is refreshed every second.
        _timer.Tick += (_, _) => { _clock.Text = DateTime.Now.ToString("HH:mm:ss  •  dd/MM/yyyy"); RenderState(); };
        _timer.Start(); _visual.Apply(this, null); ApplyResponsiveLayout(); RenderState();
    }

    /// <summary>
    /// Shell rows: a 96 px header, a body that fills the rest, and a 32 px footer. The body has
    /// three columns: brand panel, operator cards, and pin pad.
    /// </summary>
    void BuildLayout()
    {
        var shell = Grid(1, 3); shell.Padding = new(16);
        shell.RowStyles.Add(new(SizeType.Absolute, 96));
        shell.RowStyles.Add(new(SizeType.Percent, 100));
        shell.RowStyles.Add(new(SizeType.Absolute, 32));
        _visual.Register(shell, LoginVisualRole.Background);

        var top = Grid(3, 2); top.ColumnStyles[0].Width = 27; top.ColumnStyles[1].Width = 48; top.ColumnStyles[2].Width = 25;
        top.RowStyles.Add(new(SizeType.Absolute, 56)); top.RowStyles.Add(new(SizeType.Percent, 100));
        var brand = Grid(2, 1); brand.ColumnStyles[0].SizeType = SizeType.Absolute; brand.ColumnStyles[0].Width = 100;
        _logo.Dock = DockStyle.Fill; _logo.SizeMode = PictureBoxSizeMode.Zoom; _logo.Image = PosLoginBrandPanel.HeaderLogo;
        _logo.AccessibleName = "Zenvitor"; _logo.Margin = new(4); brand.Controls.Add(_logo, 0, 0);
        // Strips "POS " case-insensitively from the product name for the header caption; the
        // default "POS GOURMET" shows as "GOURMET".
        brand.Controls.Add(Caption(System.Text.RegularExpressions.Regex.Replace(_productName, "POS ", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase), 14, FontStyle.Bold), 1, 0); top.Controls.Add(brand, 0, 0);
        _companies.Dock = DockStyle.Fill; _companies.Margin = new(6); _companies.Font = new("Segoe UI", 12);
        _companies.DropDownStyle = ComboBoxStyle.DropDownList; _companies.DisplayMember = nameof(ZenvitorErpCompany.DisplayName);
        _companies.DrawMode = DrawMode.OwnerDrawFixed; _companies.ItemHeight = 38; _companies.IntegralHeight = false; _companies.DropDownHeight = 320; _companies.AccessibleName = "Empresa";
        // Owner-drawn so the 38 px items show their text vertically centred and ellipsized. Index
        // -1, with nothing selected, draws only background and focus.
        _companies.DrawItem += (_, e) => { e.DrawBackground(); if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, _companies.GetItemText(_companies.Items[e.Index]), _companies.Font, Rectangle.Inflate(e.Bounds, -8, 0), e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis); e.DrawFocusRectangle(); };
        _companies.SelectedIndexChanged += async (_, _) => { if (!_loading) await LoadCompanyAsync(); };
        top.Controls.Add(_companies, 1, 0);
        // The theme toggle persists the new mode, notifies the caller through _themeChanged, and
        // then recolours this form.
        var optionsTable = Grid(2, 1); var theme = Button("Tema"); theme.AccessibleName = "Alternar tema"; theme.Click += (_, _) => { Theme.SetRuntimeModeAndPersist(!Theme.IsDark); _themeChanged?.Invoke(Theme.IsDark); ApplyTheme(); }; var close = Button("Sair"); close.Click += (_, _) => Close();
        optionsTable.Controls.Add(theme, 0, 0); optionsTable.Controls.Add(close, 1, 0); top.Controls.Add(optionsTable, 2, 0);
        top.Controls.Add(Caption("Sessão: " + PosWorkstationIdentity.CurrentOperationalWorkstation, 10), 0, 1);
        _connection.Dock = _clock.Dock = DockStyle.Fill; _connection.TextAlign = _clock.TextAlign = ContentAlignment.MiddleLeft; _connection.Font = _clock.Font = new("Segoe UI", 10);
        _connection.Text = "Base: a verificar  •  Sync: não verificado"; _clock.Text = DateTime.Now.ToString("HH:mm:ss  •  dd/MM/yyyy");
        var connectionPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }; _connection.Dock = DockStyle.Top; _connection.Height = 19; _connection.AutoEllipsis = true; _companyModules.Dock = DockStyle.Fill; _companyModules.AutoSize = false; _companyModules.AutoEllipsis = true;
        _companyModules.Font = new("Segoe UI", 8.5f); _companyModules.TextAlign = ContentAlignment.MiddleLeft; _companyModules.Text = "Módulos: a verificar…"; _companyModules.AccessibleName = "Módulos da empresa seleccionada";
        _visual.Register(_companyModules, LoginVisualRole.Secondary); connectionPanel.Controls.Add(_companyModules); connectionPanel.Controls.Add(_connection); top.Controls.Add(connectionPanel, 1, 1); top.Controls.Add(_clock, 2, 1); shell.Controls.Add(top, 0, 0);

        _body.Dock = DockStyle.Fill; _body.Margin = Padding.Empty; _body.ColumnCount = 3; _body.RowCount = 1;
        _body.ColumnStyles.Add(new(SizeType.Percent, 22));
        _body.ColumnStyles.Add(new(SizeType.Percent, 43));
        _body.ColumnStyles.Add(new(SizeType.Percent, 35));
        _body.RowStyles.Add(new(SizeType.Percent, 100));
        _brand.Dock = DockStyle.Fill; _brand.Margin = new(0, 8, 12, 8); _brand.Controls.Add(new PosLoginBrandPanel { OperationalProductName = _productName }); _body.Controls.Add(_brand, 0, 0);
        var users = Grid(1, 4); users.RowStyles.Add(new(SizeType.Absolute, 70)); users.RowStyles.Add(new(SizeType.Absolute, 60)); users.RowStyles.Add(new(SizeType.Percent, 100)); users.RowStyles.Add(new(SizeType.Absolute, 60));
        users.Controls.Add(Caption("Quem vai atender?", 24, FontStyle.Bold), 0, 0);
        var search = Grid(2, 1); search.ColumnStyles[0].Width = 65; search.ColumnStyles[1].Width = 35;
        _search.Dock = DockStyle.Fill; _search.AutoSize = false; _search.Margin = new(4); _search.Font = new("Segoe UI", 16); _search.PlaceholderText = "Pesquisar operador"; _search.AccessibleName = "Pesquisar operador";
        // Any search change returns to page 0. A click opens the virtual keyboard, and the text is
        // replaced only when the keyboard returns true. _passwordDialog prevents a second keyboard
        // and pauses HandleKeyDown meanwhile.
        _search.TextChanged += (_, _) => { _page = 0; RenderOperators(); }; _search.Click += (_, _) => { if (_passwordDialog) return; _passwordDialog = true; try { if (VirtualKeyboardForm.EditText(this, _search, out var initial)) _search.Text = initial; } finally { _passwordDialog = false; } };
        // With no controller (load failed, button shows "Repetir"), the button retries the company
        // load. Otherwise it toggles recent/all, resets the page and clears the search.
        _others.Dock = DockStyle.Fill; _others.Margin = new(4); _others.Click += async (_, _) => { if (_controller is null) { await LoadCompanyAsync(); return; } _allOperators = !_allOperators; _page = 0; _search.Clear(); RenderOperators(); };
        var queryPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }; _recentCaption.Dock = DockStyle.Fill; _recentCaption.Text = "Operadores recentes"; _recentCaption.TextAlign = ContentAlignment.MiddleLeft; queryPanel.Controls.Add(_search); queryPanel.Controls.Add(_recentCaption);
        search.Controls.Add(queryPanel, 0, 0); search.Controls.Add(_others, 1, 0); users.Controls.Add(search, 0, 1);
        _users.Dock = DockStyle.Fill; _users.Margin = Padding.Empty; _users.Padding = new(4); _users.WrapContents = true; _users.AutoScroll = false; _empty.TextAlign = ContentAlignment.MiddleCenter; users.Controls.Add(_users, 0, 2);
        // Cards are rebuilt on resize because their width and height come from the panel's client
        // size.
        _users.SizeChanged += (_, _) => RenderOperators();
        var pager = Grid(2, 1); _previous.Dock = _next.Dock = DockStyle.Fill; _previous.Margin = _next.Margin = new(4);
        // Next is not bounded here; RenderOperators pulls _page back to the last valid page.
        _previous.Click += (_, _) => { _page = Math.Max(0, _page - 1); RenderOperators(); }; _next.Click += (_, _) => { _page++; RenderOperators(); };
        pager.Controls.Add(_previous, 0, 0); pager.Controls.Add(_next, 1, 0); users.Controls.Add(pager, 0, 3); _body.Controls.Add(users, 1, 0);
        _body.Controls.Add(_pinPad, 2, 0);
        // When AddDigit returns true, the PIN is submitted without pressing confirm.
        _pinPad.Digit += async d => { if (_controller?.AddDigit(d) ?? false) await SubmitAsync(); };
        _pinPad.Backspace += () => _controller?.Backspace();
        _pinPad.Confirm += async () => await SubmitAsync();
        // Cancel clears the controller's entry and returns focus to the first card, for arrow-key
        // selection.
        _pinPad.Cancel += () => { _controller?.Cancel(); _cards.FirstOrDefault()?.Focus(); };
        _pinPad.Password += async () => await PasswordAsync();
        _pinPad.ChangePassword += async () => await ChangePasswordAsync();
        shell.Controls.Add(_body, 0, 1);
        shell.Controls.Add(Caption("Selecionar operador → PIN → trabalhar     •     Versão " + Application.ProductVersion, 9), 0, 2);
        Controls.Add(shell);
    }

    /// <summary>
    /// Returns at once if a load is running or the controller is busy. The old controller is
    /// cancelled and the list emptied first, so stale cards cannot be used. Configuration,
    /// authenticator and user list are read on the thread pool, and the store and controller are
    /// built back on the UI thread.
    /// </summary>
    async Task LoadCompanyAsync()
    {
        if (_loading || _controller?.Busy == true) return;
        // The generation captured here ties the module read started below to this particular load.
        var moduleGeneration = ++_moduleLoadGeneration;
        SetCompanyModules(new("Módulos: a verificar…", "A consultar os módulos da empresa seleccionada."));
        _loading = true; _companies.Enabled = false; _controller?.Cancel(); _controller = null; _operators.Clear(); RenderOperators(); RenderState();
        _connection.Text = "Base: a verificar…  •  Sync: não verificado";
        try
        {
            // A missing selection is turned into an exception so it reaches the same failure path
            // as an unreachable database.
            if (_companies.SelectedItem is not ZenvitorErpCompany company) throw new InvalidOperationException();
            var loaded = await Task.Run(() =>
            {
                var configuration = ZenvitorErpConfiguration.Load(company.Id, company.Name);
                var authenticator = new AccessErpUserAuthenticator(configuration);
                return (configuration, authenticator, users: authenticator.ReadPosUsers());
            });
            // The form may have been disposed while the background read was running.
            if (IsDisposed) return;
            Configuration = loaded.configuration; _authenticator = loaded.authenticator; _operators = loaded.users.ToList();
            _store = new(OperatorLoginStore.PathFor(company.Id, _productName));
            _controller = new(_authenticator, _store, company.Id, AppDiagnostics.LogLogin);
            _connection.Text = "Base disponível  •  Sync: não verificado";
            // Not awaited: the module summary is informational, never delays operator login, and
            // handles its own errors.
            _ = LoadCompanyModulesAsync(loaded.configuration, moduleGeneration);
            // The new controller's changes drive RenderState. The view resets to the recent
            // operators on page 0, with focus on the first card.
            _controller.Changed += (_, _) => RenderState(); _allOperators = false; _page = 0; _search.Clear(); RenderOperators(); _cards.FirstOrDefault()?.Focus();
        }
        catch (Exception ex)
        {
            // With _controller null, RenderState labels _others "Repetir", and its click handler
            // retries the load.
            Configuration = null; _authenticator = null; _controller = null; _connection.Text = "Base indisponível — volte a seleccionar a empresa";
            AppDiagnostics.Log(ex, "Carregamento de operadores para login");
            SetCompanyModules(new("Módulos: indisponíveis", "Não foi possível consultar a base da empresa seleccionada."));
        }
        finally { _loading = false; _companies.Enabled = _companies.Items.Count > 0; RenderState(); if (_controller is not null) _cards.FirstOrDefault()?.Focus(); else _others.Focus(); }
    }

    /// <summary>
    /// Reads the module summary off the UI thread and discards the result or the error if a newer
    /// load or a close has changed the generation.
    /// </summary>
    async Task LoadCompanyModulesAsync(ZenvitorErpConfiguration configuration, int generation)
    {
        try
        {
            var overview = await Task.Run(() => new AccessErpLicenseValidator(configuration).ReadCompanyModules());
            if (!IsDisposed && generation == _moduleLoadGeneration) SetCompanyModules(overview);
        }
        catch (Exception ex)
        {
            if (IsDisposed || generation != _moduleLoadGeneration) return;
            // The failure is shown only in the module label; the configuration and controller from
            // the load stay in place.
            SetCompanyModules(new("Módulos: indisponíveis", "Falha de leitura dos módulos. A autenticação do operador continua disponível."));
            AppDiagnostics.Log(ex, "Leitura informativa dos módulos da empresa no login");
        }
    }

    /// <summary>
    /// The short caption goes in the label; the longer detail becomes both the accessible
    /// description and the tooltip.
    /// </summary>
    void SetCompanyModules(ErpCompanyModuleOverview overview)
    {
        _companyModules.Text = overview.Caption;
        _companyModules.AccessibleDescription = overview.Detail;
        _moduleTip.SetToolTip(_companyModules, overview.Detail);
    }

    /// <summary>
    /// Sorts recent operators first, in RecentOperatorIds order, then the rest by display name;
    /// recent [7,3] with operators 3,5,7 gives 7,3,5. In recent mode only the first limit (default
    /// 8) are kept. A non-empty query replaces the list with every matching operator in its loaded
    /// order.
    /// </summary>
    void RenderOperators()
    {
        // Skipped until the panel has a width, which keeps card sizes positive.
        if (_users.ClientSize.Width <= 0) return;
        _users.SuspendLayout(); foreach (var card in _cards) card.Dispose(); _cards.Clear(); _users.Controls.Clear();
        var recent = _store?.Settings.RecentOperatorIds ?? [];
        var items = _operators.OrderBy(x => recent.Contains(x.Id) ? recent.IndexOf(x.Id) : int.MaxValue).ThenBy(x => x.DisplayName).ToList();
        var limit = _store?.Settings.RecentOperatorCount ?? 8;
        if (!_allOperators) items = items.Take(limit).ToList();
        var query = _search.Text.Trim(); if (query.Length > 0) items = _operators.Where(x => TextSearch.Contains(x.DisplayName + " " + x.ProfileName, query)).ToList();
        // The last page is (count-1)/limit: 17 items with limit 8 allow pages 0 to 2; zero items
        // give page 0.
        _page = Math.Clamp(_page, 0, Math.Max(0, (items.Count - 1) / limit));
        _previous.Enabled = _page > 0; _next.Enabled = (_page + 1) * limit < items.Count; _others.Text = _allOperators ? "Recentes" : "Outros"; _search.Visible = _allOperators; _recentCaption.Visible = !_allOperators;
        foreach (var user in items.Skip(_page * limit).Take(limit))
        {
            // Two cards per row: each is half the panel width minus margins, at least 100 px.
            // Height divides the panel into limit/2 rows (8 → 4 rows), at least 56 px.
            var card = new PosLoginUserCard(user) { Width = Math.Max(100, (_users.ClientSize.Width - 8) / 2 - 8), Height = Math.Max(56, (_users.ClientSize.Height - 8) / (limit / 2) - 8), Margin = new(4), Selected = _controller?.Selected?.Id == user.Id };
            card.Click += (_, _) => { _controller?.Select(user); _pinPad.Focus(); }; _cards.Add(card); _users.Controls.Add(card); card.ApplyPalette(_visual.Palette, LoginVisualRole.Surface);
        }
        // When no cards exist, a centred placeholder fills the panel and says whether a load is
        // still in progress.
        if (_cards.Count == 0) { _empty.Text = _loading ? "A carregar operadores…" : "Nenhum operador encontrado."; _empty.Size = _users.ClientSize; _users.Controls.Add(_empty); }
        _users.ResumeLayout();
    }

    /// <summary>
    /// Derives enabled states, card highlighting and every pin-pad input from the controller and
    /// _loading, so it can run after any change.
    /// </summary>
    void RenderState()
    {
        if (IsDisposed) return;
        // A null controller means no company is loaded, so _others becomes the retry button.
        var c = _controller; var busy = _loading || (c?.Busy ?? false); if (c is null) _others.Text = "Repetir"; _search.Enabled = _users.Enabled = _others.Enabled = !busy; _companies.Enabled = !busy && _companies.Items.Count > 0;
        foreach (var card in _cards) card.Selected = c?.Selected?.Id == card.User.Id;
        // A positive RetryAfter replaces the controller's message with the wait countdown.
        var message = c?.Message ?? (_loading ? "A carregar…" : "Seleccione uma empresa disponível."); if (c?.RetryAfter > 0) message = $"Aguarde {c.RetryAfter} s e tente novamente.";
        // The fourth argument is true for the Failed, Locked, Wait and PinChangeRequired statuses;
        // the fifth only for Authenticated.
        _pinPad.Render(c?.Selected?.DisplayName, c?.Mask ?? "", message, busy, c?.Status is OperatorLoginStatus.Failed or OperatorLoginStatus.Locked or OperatorLoginStatus.Wait or OperatorLoginStatus.PinChangeRequired, c is not null && c.Status == OperatorLoginStatus.Authenticated);
    }

    /// <summary>
    /// Does nothing without a controller; the result is passed to Complete.
    /// </summary>
    async Task SubmitAsync() { if (_controller is not null) Complete(await _controller.SubmitPinAsync()); }
    async Task PasswordAsync()
    {
        // Needs a selected operator, an idle controller, and no other keyboard dialog open.
        if (_controller?.Selected is null || _controller.Busy || _passwordDialog) return;
        // A masked text box is handed to the virtual keyboard; the finally block clears it and
        // using disposes it, so the typed credential does not remain in the control.
        using var input = new TextBox { UseSystemPasswordChar = true };
        try
        {
            _passwordDialog = true;
            if (VirtualKeyboardForm.EditText(this, input, out var credential))
                Complete(await _controller.SubmitPasswordAsync(credential));
        }
        finally { input.Clear(); _passwordDialog = false; }
    }

    /// <summary>
    /// Authenticated with a session stores it and closes with OK. PasswordChangeRequired opens the
    /// change dialog with the returned reason and credential, and after OK selects the same
    /// operator again. Any other status leaves the form as is.
    /// </summary>
    void Complete(OperatorLoginResult result)
    {
        if (result.Status == OperatorLoginStatus.Authenticated && result.Session is not null) { Session = result.Session; DialogResult = DialogResult.OK; Close(); return; }
        if (result.Status == OperatorLoginStatus.PasswordChangeRequired && _authenticator is not null && _controller?.Selected is { } user)
            using (var dialog = new ChangePasswordDialog(_authenticator, user, result.InitialReason, result.InitialCredential))
                if (ModalMask.ShowDialog(dialog, this) == DialogResult.OK) _controller.Select(user);
    }

    /// <summary>
    /// Manual password change: _loading locks the UI while the requirement is detected on the
    /// thread pool with an empty credential. Failures are logged and shown in the connection label.
    /// </summary>
    async Task ChangePasswordAsync()
    {
        var user = _controller?.Selected; if (user is null || _authenticator is null || _controller!.Busy) return;
        _loading = true; RenderState();
        try
        {
            var reason = await Task.Run(() => _authenticator.DetectInitialPasswordRequirement(user.LoginName, ""));
            using var dialog = new ChangePasswordDialog(_authenticator, user, reason, "");
            if (ModalMask.ShowDialog(dialog, this) == DialogResult.OK) _controller.Select(user);
        }
        catch (Exception ex) { AppDiagnostics.Log(ex, "Preparação de alteração de senha"); _connection.Text = "Base indisponível. Tente novamente."; }
        finally { _loading = false; RenderState(); }
    }

    /// <summary>
    /// Ignored while a keyboard dialog is open or the search box has focus, so typed text is not
    /// taken as PIN input.
    /// </summary>
    async void HandleKeyDown(object? sender, KeyEventArgs e)
    {
        if (_passwordDialog || _search.Focused) return;
        if (_controller?.Selected is not null)
        {
            // Maps top-row and numeric-keypad digit keys to '0'–'9'; NumPad4 gives '4', and any
            // other key gives '\0'.
            var digit = e.KeyCode is >= Keys.D0 and <= Keys.D9 ? (char)('0' + e.KeyCode - Keys.D0) : e.KeyCode is >= Keys.NumPad0 and <= Keys.NumPad9 ? (char)('0' + e.KeyCode - Keys.NumPad0) : default;
            if (digit != default) { e.SuppressKeyPress = true; if (_controller.AddDigit(digit)) await SubmitAsync(); }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SubmitAsync(); }
            else if (e.KeyCode == Keys.Back) { e.SuppressKeyPress = true; _controller.Backspace(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _controller.Cancel(); _cards.FirstOrDefault()?.Focus(); }
            // While an operator is selected, every key stops here, so arrow navigation between
            // cards is inactive.
            return;
        }
        if (ActiveControl is PosLoginUserCard card && e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
        {
            // Cards sit two per row, so Up and Down move by two. The index is clamped, so moving
            // Left from the first card stays on it.
            var delta = e.KeyCode == Keys.Left ? -1 : e.KeyCode == Keys.Right ? 1 : e.KeyCode == Keys.Up ? -2 : 2;
            _cards[Math.Clamp(_cards.IndexOf(card) + delta, 0, _cards.Count - 1)].Focus(); e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Below 1280 px wide, the brand column collapses to 0% and the other columns widen; at 1024
    /// the split is 0/54/46 instead of 22/43/35.
    /// </summary>
    void ApplyResponsiveLayout()
    {
        // Returns if the body grid has no column styles yet.
        if (_body.ColumnStyles.Count == 0) return;
        var compact = ClientSize.Width < 1280;
        _body.ColumnStyles[0].Width = compact ? 0 : 22;
        _body.ColumnStyles[1].Width = compact ? 54 : 43;
        _body.ColumnStyles[2].Width = compact ? 46 : 35;
        _brand.Visible = !compact;
        RenderOperators();
    }

    void ApplyTheme()
    {
        // The logo is reassigned and the palette rebuilt for the current theme mode, then the
        // state is redrawn.
        _logo.Image = PosLoginBrandPanel.HeaderLogo;
        _visual.Apply(this, LoginVisualPalette.Zenvitor(Theme.IsDark)); RenderState();
    }

    /// <summary>
    /// Registered with the Secondary role so theme switches recolour every caption.
    /// </summary>
    Label Caption(string text, float size, FontStyle style = FontStyle.Regular) { var l = new Label { Text = text, Dock = DockStyle.Fill, AutoSize = false, Font = new("Segoe UI", size, style), TextAlign = ContentAlignment.MiddleLeft }; _visual.Register(l, LoginVisualRole.Secondary); return l; }
    static PosLoginButton Button(string text) => new(text, LoginButtonKind.Neutral) { Dock = DockStyle.Fill, Margin = new(4) };
    /// <summary>
    /// Columns get equal percentages. Single-row grids get one 100% row style; multi-row callers
    /// add their own row styles.
    /// </summary>
    static TableLayoutPanel Grid(int columns, int rows) { var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty }; for (var i = 0; i < columns; i++) t.ColumnStyles.Add(new(SizeType.Percent, 100f / columns)); if (rows == 1) t.RowStyles.Add(new(SizeType.Percent, 100)); return t; }
}
