/*
 * The form is the main point-of-sale window. Its constructor takes a POS service and many optional
 * ERP readers and managers, stores them, reads per-company layout settings, builds the controls,
 * and wires timers and close-time cleanup. It then renders rooms and tables at once. When the form
 * is first shown, it loads menus, refreshes the customer display, asks about the open shift, shows
 * tables again, and starts online order polling, reservation polling and the barcode scanner, in
 * that order. If the catalog reader has a snapshot client, a two-second timer feeds the newest
 * published product list into the service and redraws only when the visible fields change.
 */
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Infrastructure;
using System.IO;

namespace Zenvitor.PosGourmet.WinForms;

public sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Standard Win32 message identifiers for mouse move, left button up, pointer update and
    /// pointer up, which messages passing through the application-wide filter registered in the
    /// constructor can be compared with.
    /// </summary>
    private const int WmMouseMove = 0x0200;
    private const int WmLeftButtonUp = 0x0202;
    private const int WmPointerUpdate = 0x0245;
    private const int WmPointerUp = 0x0247;
    private readonly PosService _service;
    private readonly int _companyId;
    private readonly string _dataFile;
    private readonly string _dataSourceLabel;
    private readonly ErpUserSession _user;
    private readonly AccessErpReportReader _reportReader;
    private readonly AccessErpProductManager? _productManager;
    private readonly AccessErpCatalogReader? _catalogReader;
    private readonly AccessErpOperationsManager? _operationsManager;
    private readonly AccessErpPosSettingsManager? _settingsManager;
    private readonly AccessErpCustomerManager? _customerManager;
    private readonly ZenvitorWhatsAppService _whatsAppService;
    private readonly AccessErpCreditNoteManager? _creditNoteManager;
    private readonly AccessErpDocumentOperationsManager? _documentOperationsManager;
    private readonly AccessErpHotelReader? _hotelReader;
    private readonly AccessErpFiscalDocumentWriter? _fiscalDocumentWriter;
    private readonly AccessErpPosPermissionReader? _permissionReader;
    private readonly ErpPosPermissionMap _permissions;
    private OnlineOrderManager? _onlineOrderManager;
    private readonly ITableReservationReader? _reservationReader;
    private readonly IOnlineOrderStockReader? _onlineOrderStockReader;
    private readonly string _onlineOrderDocumentType;
    private readonly ProductMenuStore _menuStore;
    private readonly CustomerDisplaySettingsManager? _customerDisplaySettingsManager;
    private readonly LineDisplayController? _lineDisplayController;
    private SerialBarcodeScanner? _barcodeScanner;
    private CustomerDisplayForm? _customerDisplay;
    private Label? _sidebarTitle;
    private ErpShiftSummary? _activeShift;
    private int _roomId;
    /// <summary>
    /// Current navigation state of the product area: room, product filter, family and subfamily,
    /// plus the open account or a table that is waiting for a new account.
    /// </summary>
    private ProductSelectorFilter _productSelectorFilter;
    private int? _familyId;
    private int? _subFamilyId;
    private Guid? _accountId;
    private int? _pendingTableId;
    private bool _resizingProductCards;
    /// <summary>
    /// True while a press on the product area is in progress; ApplyPublishedCatalog returns early
    /// while it is set, so a catalog swap never redraws cards under a finger or mouse.
    /// </summary>
    private bool _productGesturePressed;
    private bool _productGestureDragged;
    private bool _productDetailsOpened;
    private Point _productGestureStart;
    private int _productGestureScrollStartX;
    private int _productGestureScrollStartY;
    private ScrollableControl? _productGestureScrollHost;
    private bool _familyGestureCaptured;
    private Action? _productGestureActivate;
    private Action? _productGestureOpenDetails;
    private Action? _syncWorkspaceToolbar;
    private int _productRenderGeneration;
    private Panel? _headerPanel;
    private TableLayoutPanel? _bodyLayout;
    private Panel? _roomsPanel;
    private TableLayoutPanel? _roomsSession;
    private bool _resizingFamilyButtons;
    private Panel? _workspacePanel;
    private Panel? _cartPanel;
    private Panel? _cartHead;
    private Panel? _cartFooter;
    private const int ProductCardHorizontalMargin = 14;
    private const int OnlineTableAlertFlashTicks = 12;
    private const string ProductCardControlName = "ProductCard";
    private const string TableCardControlName = "TableCard";
    private const string TableCardAccentControlName = "TableCardAccent";
    private bool _refreshingMenus;
    private bool _menuReadWarning;
    private DateTime _nextMenuPublicationAt;
    private Guid? _selectedMenuId;
    /// <summary>
    /// True when an account is open or a table is pending. The search debounce and the catalog
    /// refresh use it to skip product redraws when the tables view is showing.
    /// </summary>
    private bool HasOrderContext => _accountId.HasValue || _pendingTableId.HasValue;
    private AccountVisibilityScope _accountVisibilityScope = AccountVisibilityScope.Unrestricted;
    private string _currentZoneName = string.Empty;
    private readonly FlowLayoutPanel _roomList = new();
    private readonly FlowLayoutPanel _familyList = new();
    private readonly FlowLayoutPanel _subFamilyList = new();
    private readonly FlowLayoutPanel _content = new();
    private readonly FlowLayoutPanel _cartList = new();
    private readonly Label _pageTitle = Theme.Label("Mesas", 17, FontStyle.Bold);
    private readonly Label _pageSubtitle = Theme.Label("Seleccione uma mesa para iniciar", 9, color: Theme.Muted);
    private readonly Label _cartTitle = Theme.Label("CONTA", 11, FontStyle.Bold);
    private readonly Label _cartSubtitle = Theme.Label("Nenhuma mesa seleccionada", 9, color: Theme.Muted);
    private readonly Button _accountOptionsButton = CartActionVisuals.Create("OPÇÕES DA CONTA", 70);
    private readonly Label _totalLabel = Theme.Label("0,00 Kz", 22, FontStyle.Bold, Theme.Text);
    private readonly TextBox _search = new();
    private readonly Button _backButton = Theme.Button("←  MESAS", Theme.NavySoft, 44);
    private readonly Button _openAccountsButton = Theme.Button("CONTAS ABERTAS", Theme.Blue, 44);
    private readonly Button _newAccountButton = Theme.Button("NOVA CONTA", Theme.NavySoft, 44);
    private readonly Button _sendButton = CartActionVisuals.Create("ENVIAR PEDIDO", 52);
    private readonly Button _closeButton = CartActionVisuals.Create("FECHAR CONTA", 52);
    private Button? _onlineOrdersButton;
    private readonly Button _reservationsButton = Theme.Button("Reservas", Theme.Blue, 48);
    private readonly Panel _cartEmpty = new();
    private readonly Label _cartEmptyLabel = new();
    private readonly Label _brandLabel = new();
    private readonly Label _operationalContextLabel = new();
    private string _currentCashRegisterType = string.Empty;
    /// <summary>
    /// Images created for product and cart cards are owned by the form and released on close
    /// through DisposeProductImages and DisposeCartImages.
    /// </summary>
    private readonly List<Image> _loadedProductImages = [];
    private readonly List<Image> _loadedCartImages = [];
    private readonly object _productImageCacheGate = new();
    /// <summary>
    /// Image cache keyed by a case-insensitive string, guarded by _productImageCacheGate, and
    /// emptied on close by DisposeProductImageCache.
    /// </summary>
    private readonly Dictionary<string, Image> _productImageCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Semaphore with six permits, so at most six holders can run at once. It is disposed on close
    /// only after the cancellation source has been cancelled.
    /// </summary>
    private readonly SemaphoreSlim _productImageSlots = new(6, 6);
    private readonly CancellationTokenSource _productImageCancellation = new();
    /// <summary>
    /// Fires 700 ms after it starts. Each tick is handled by ProductLongPressTimerTick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _productLongPressTimer = new() { Interval = 700 };
    /// <summary>
    /// Debounce for the search box: each tick stops the timer and then redraws products only if an
    /// order context exists, so typing quickly causes one redraw 180 ms after the last restart.
    /// </summary>
    private readonly System.Windows.Forms.Timer _productSearchTimer = new() { Interval = 180 };
    private System.Windows.Forms.Timer? _onlineOrderTimer;
    private System.Windows.Forms.Timer? _onlineTableAlertTimer;
    private System.Windows.Forms.Timer? _reservationTimer;
    /// <summary>
    /// Polls every 2000 ms, but it is started only when the catalog reader exposes a snapshot
    /// client.
    /// </summary>
    private readonly System.Windows.Forms.Timer _catalogCacheTimer = new() { Interval = 2000 };
    private IReadOnlyList<Product>? _appliedCatalogProducts;
    private string _catalogVisualSignature = string.Empty;
    private bool _refreshingOnlineOrders;
    private bool _refreshingReservations;
    private bool _reservationReadFailureLogged;
    private bool _onlineTableAlertPhase;
    private readonly Dictionary<int, int> _onlineTableAlertTicks = [];
    private PosUiLayoutSettings _uiLayoutSettings = new();
    /// <summary>
    /// Restarted on every client-size change while the form is visible, so a drag-resize produces a
    /// single tick 200 ms after the last size event.
    /// </summary>
    private readonly System.Windows.Forms.Timer _uiLayoutResizeTimer = new() { Interval = 200 };
    /// <summary>
    /// Placeholder metrics from default settings at 1366x768. The constructor replaces them once
    /// the stored settings and the real screen bounds are known.
    /// </summary>
    private PosUiLayoutMetrics _uiLayout = PosUiLayout.Resolve(new PosUiLayoutSettings(), new Size(1366, 768));
    private readonly Dictionary<Button, int> _headerButtonBaseWidths = [];
    /// <summary>
    /// Ten-second timer that is stopped and disposed on close along with the others.
    /// </summary>
    private readonly System.Windows.Forms.Timer _menuTimer = new() { Interval = 10000 };
    private string _menuSignature = string.Empty;

    public MainForm(
        PosService service,
        string dataFile,
        string dataSourceLabel,
        ErpUserSession user,
        AccessErpReportReader? reportReader = null,
        AccessErpProductManager? productManager = null,
        AccessErpCatalogReader? catalogReader = null,
        AccessErpOperationsManager? operationsManager = null,
        AccessErpPosSettingsManager? settingsManager = null,
        AccessErpCustomerManager? customerManager = null,
        ZenvitorWhatsAppService? whatsAppService = null,
        AccessErpCreditNoteManager? creditNoteManager = null,
        AccessErpHotelReader? hotelReader = null,
        CustomerDisplaySettingsManager? customerDisplaySettingsManager = null,
        AccessErpFiscalDocumentWriter? fiscalDocumentWriter = null,
        AccessErpDocumentOperationsManager? documentOperationsManager = null,
        AccessErpPosPermissionReader? permissionReader = null,
        ErpPosPermissionMap? permissions = null,
        OnlineOrderManager? onlineOrderManager = null,
        string onlineOrderDocumentType = "",
        ITableReservationReader? reservationReader = null,
        IOnlineOrderStockReader? onlineOrderStockReader = null,
        int companyId = 0,
        ProductMenuStore? menuStore = null)
    {
        _service = service;
        _companyId = companyId;
        // Without an injected store, menus are kept in a "Menus" folder beside the absolute path
        // of dataFile, under the key "DEMO-" plus the company id. For example, company 0 gives
        // "DEMO-0".
        _menuStore = menuStore ?? new ProductMenuStore(
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, "Menus"), "DEMO-" + companyId);
        _dataFile = dataFile;
        _dataSourceLabel = dataSourceLabel;
        _user = user;
        _reportReader = reportReader;
        _productManager = productManager;
        _catalogReader = catalogReader;
        _operationsManager = operationsManager;
        _settingsManager = settingsManager;
        _customerManager = customerManager;
        _whatsAppService = whatsAppService!;
        _creditNoteManager = creditNoteManager;
        _documentOperationsManager = documentOperationsManager;
        _hotelReader = hotelReader;
        _fiscalDocumentWriter = fiscalDocumentWriter;
        _permissionReader = permissionReader;
        _permissions = permissions!;
        _onlineOrderManager = onlineOrderManager;
        _reservationReader = reservationReader;
        _onlineOrderStockReader = onlineOrderStockReader;
        _onlineOrderDocumentType = onlineOrderDocumentType;
        _customerDisplaySettingsManager = customerDisplaySettingsManager;
        // A line display exists only when a settings manager was supplied. It is created with the
        // label "POS GOURMET" and disposed on close.
        _lineDisplayController = settingsManager is null ? null : new LineDisplayController(
            settingsManager,
            "POS GOURMET");
        // Runs before the layout is built, and again on Shown after the shift prompt.
        RefreshAccountVisibilityContext();
        Text = "Zenvitor POS Gourmet";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10);
        // The window is borderless with manual placement and covers the primary screen, falling
        // back to 1366x768 when no primary screen is reported. On Shown, the bounds are reset to
        // the screen the form is actually on.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Normal;
        MinimumSize = new Size(1024, 768);
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1366, 768);
        // Layout settings are stored per company, and the metrics are resolved against the full
        // window size set just above.
        _uiLayoutSettings = new PosUiLayoutSettingsStore(_companyId)
            .Read();
        _uiLayout = PosUiLayout.Resolve(_uiLayoutSettings, Bounds.Size);
        // Lets the form receive key events before the focused child control does.
        KeyPreview = true;
        _productLongPressTimer.Tick += ProductLongPressTimerTick;
        _productSearchTimer.Tick += (_, _) => { _productSearchTimer.Stop(); if (HasOrderContext) RenderProducts(); };
        // The filter sees messages for the whole UI thread, not only this form, which is why
        // FormClosed removes it again.
        Application.AddMessageFilter(this);
        BuildLayout();
        BindEvents();
        ClientSizeChanged += (_, _) =>
        {
            if (Visible)
            {
                _uiLayoutResizeTimer.Stop();
                _uiLayoutResizeTimer.Start();
            }
        };
        _uiLayoutResizeTimer.Tick += (_, _) =>
        {
            _uiLayoutResizeTimer.Stop();
            // Compares the current metrics with those resolved for the new client size, so a
            // resize that resolves to the same metrics skips ReloadUiLayout entirely.
            if (!IsDisposed && _uiLayout != PosUiLayout.Resolve(_uiLayoutSettings, ClientSize))
            {
                ReloadUiLayout(false);
            }
        };
        FormClosed += (_, _) =>
        {
            _uiLayoutResizeTimer.Stop();
            _uiLayoutResizeTimer.Dispose();
        };
        // Captures the current snapshot and its signature before polling starts, so the first tick
        // reacts only to a newer publication.
        if (_catalogReader?.SnapshotClient is not null)
        {
            _appliedCatalogProducts = _catalogReader.Read().Products;
            _catalogVisualSignature = CatalogVisualSignature(_appliedCatalogProducts);
            _catalogCacheTimer.Tick += (_, _) => ApplyPublishedCatalog();
            _catalogCacheTimer.Start();
        }
        FormClosed += (_, _) =>
        {
            _catalogCacheTimer.Stop();
            _catalogCacheTimer.Dispose();
        };
        // This async handler awaits menu loading. The form can be closed during that wait, so the
        // IsDisposed check stops the rest of the start-up sequence.
        Shown += async (_, _) =>
        {
            Bounds = Screen.FromControl(this).Bounds;
            await InitializeMenusAsync();
            if (IsDisposed) return;
            RefreshCustomerDisplay();
            PromptForOpenShift();
            RefreshAccountVisibilityContext();
            ShowTables();
            AppDiagnostics.LogLoginShift(_user.Id, _activeShift?.Id);
            StartOnlineOrderPolling();
            StartReservationPolling();
            StartBarcodeScanner();
        };
        FormClosed += (_, _) =>
        {
            _menuTimer.Stop();
            _menuTimer.Dispose();
        };
        // Image loading is cancelled before the semaphore its work uses is disposed. Timers are
        // stopped before disposal so no tick runs against released resources.
        FormClosed += (_, _) =>
        {
            Application.RemoveMessageFilter(this);
            _productLongPressTimer.Stop();
            _productLongPressTimer.Dispose();
            _productSearchTimer.Stop();
            _productSearchTimer.Dispose();
            _productImageCancellation.Cancel();
            _productImageCancellation.Dispose();
            _productImageSlots.Dispose();
            _onlineOrderTimer?.Stop();
            _onlineOrderTimer?.Dispose();
            _onlineTableAlertTimer?.Stop();
            _onlineTableAlertTimer?.Dispose();
            _reservationTimer?.Stop();
            _reservationTimer?.Dispose();
            _onlineOrderManager?.Dispose();
            _customerDisplay?.Close();
            _customerDisplay?.Dispose();
            _lineDisplayController?.Dispose();
            _barcodeScanner?.Dispose();
            DisposeProductImages();
            DisposeProductImageCache();
            DisposeCartImages();
        };
        // Starts in the first room, or 0 when the service has no rooms.
        _roomId = _service.Rooms.FirstOrDefault()?.Id ?? 0;
        RenderRooms();
        ShowTables();
    }

    public bool LogoutRequested { get; private set; }

    /// <summary>
    /// Called by the catalog timer. It does nothing when there is no snapshot client, while a
    /// product press is active, or when the form is disabled or lacks focus.
    /// </summary>
    private void ApplyPublishedCatalog()
    {
        if (_catalogReader?.SnapshotClient is null || _productGesturePressed
            || !Enabled || !ContainsFocus) return;
        var catalog = _catalogReader.Read();
        // The header is refreshed on every tick that gets this far, even when the catalog has not
        // changed.
        RefreshOperationalHeader();
        // The reader returning the same list instance means no new snapshot has been published
        // since the last apply.
        if (ReferenceEquals(catalog.Products, _appliedCatalogProducts)) return;
        var signature = CatalogVisualSignature(catalog.Products);
        // Products are replaced even when the signature matches, so non-visual data stays current.
        // The redraw below is skipped in that case.
        _service.ReplaceProducts(catalog.Products, false);
        _appliedCatalogProducts = catalog.Products;
        if (signature == _catalogVisualSignature) return;
        _catalogVisualSignature = signature;
        // The signature is saved before this check, so a change made while the tables view is
        // showing does not trigger a redraw when an order is opened later.
        if (!HasOrderContext) return;
        RenderFamilies();
        RenderSubFamilies();
        RenderProducts();
    }

    /// <summary>
    /// Builds one string per product from its id, name, family and subfamily ids and names, gross
    /// price, image path and favourite and highlight flags, joined with "|". Any change in these
    /// values, or in product order, changes the result. For example, a price change on one product
    /// is enough to trigger a redraw.
    /// </summary>
    private static string CatalogVisualSignature(
        IReadOnlyList<Product> products) => string.Join(
            "|",
            products.Select(p => $"{p.Id}:{p.Name}:{p.FamilyId}:{p.FamilyName}:" +
                                 $"{p.SubFamilyId}:{p.SubFamilyName}:{p.GrossPrice}:" +
                                 $"{p.ImagePath}:{p.IsFavorite}:{p.IsHighlighted}"));

    private void BuildLayout()
    {
        // The body is added before the header. The order of addition sets the z-order that
        // WinForms docking uses, so swapping these calls can change which control takes its edge
        // first.
        Controls.Add(BuildBody());
        Controls.Add(BuildHeader());
    }
}
