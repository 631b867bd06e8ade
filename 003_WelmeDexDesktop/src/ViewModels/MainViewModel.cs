/*
 * Builds the main window's state: it creates the repositories and services against the session's
 * database path, makes one child view model per screen, and switches CurrentViewModel between them
 * according to the signed-in user's permissions. Child view models raise change events for the
 * catalog, zones and tables, inventory and order data. This class turns those events into
 * immediate refreshes or dirty marks, so other screens reload when they are next shown. Two
 * dispatcher timers drive a one-second clock and a thirty-minute license recheck, and logout or a
 * data change stops both. A status indicator for the mobile server is driven by shop settings and
 * an asynchronous startup check.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Application.Caching;
using WelmeDex.Application.Invoices;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Infrastructure.Repositories;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly SalesViewModel _salesVm;
    private readonly OrdersViewModel _ordersVm;
    private readonly ManagementViewModel _managementVm;
    private readonly InventoryViewModel _inventoryVm;
    private readonly HrViewModel _hrVm;
    private readonly ReportsViewModel _reportsVm;
    private readonly SettingsViewModel _settingsVm;
    private readonly MobileServerStartupService _mobileServerStartupService = new();
    private readonly ShopSettingsStore _shopSettingsStore;
    /// <summary>
    /// Set when the management catalog changes and cleared only after the sales view model has
    /// refreshed its catalog, so a change made while another screen is shown is applied on the next
    /// visit to sales.
    /// </summary>
    private bool _salesCatalogDirty;

    public string UserDisplayName => UserSession.Instance.CurrentUser?.DisplayName ?? "—";

    /// <summary>
    /// Shows only the file name of the session's database path; for example "C:\data\shop.fdb"
    /// gives "shop.fdb".
    /// </summary>
    public string DatabaseName => global::System.IO.Path.GetFileName(UserSession.Instance.DatabasePath);

    public string TrialStatusText
    {
        get
        {
            // The services are fetched on every read, so the text reflects current state whenever
            // PropertyChanged is raised for it. Activation takes precedence over the trial. An
            // unactivated copy with 0 or fewer days left yields an empty string, which shows
            // nothing.
            int remainingDays = WelmeDex.Desktop.App.GetService<TrialService>().RemainingDays;
            return WelmeDex.Desktop.App.GetService<WelmeDex.Licensing.LicenseManager>().IsActivated
                ? "Đã kích hoạt bản quyền"
                : remainingDays > 0
                    ? $"Thời gian dùng thử còn {remainingDays} ngày"
                    : string.Empty;
        }
    }
    /// <summary>
    /// These flags are computed from the type of CurrentViewModel and do not notify on their own;
    /// OnCurrentViewModelChanged raises them.
    /// </summary>
    public bool IsSalesActive => CurrentViewModel is SalesViewModel;

    public bool IsOrdersActive => CurrentViewModel is OrdersViewModel;

    public bool IsManagementActive => CurrentViewModel is ManagementViewModel;

    public bool IsInventoryActive => CurrentViewModel is InventoryViewModel;

    public bool IsHrActive => CurrentViewModel is HrViewModel;

    public bool IsReportsActive => CurrentViewModel is ReportsViewModel;

    public bool IsSettingsActive => CurrentViewModel is SettingsViewModel;

    public bool IsManagementSubmenuVisible => IsManagementActive && CanAccessManagement;

    /// <summary>
    /// These depend on both the current screen and the management view model's menu flags, so they
    /// are re-raised from the constructor's PropertyChanged handler and from
    /// OnCurrentViewModelChanged.
    /// </summary>
    public bool IsManagementCatalogActive => IsManagementActive && _managementVm.IsCatalogMenu;

    public bool IsManagementTableZoneActive => IsManagementActive && _managementVm.IsTableZoneMenu;

    public bool IsManagementStaffActive => IsManagementActive && _managementVm.IsStaffMenu;
    public bool IsAdmin => UserSession.Instance.CurrentUser?.IsAdmin ?? false;

    public bool IsDesktopMode => !IsTouchMode;

    public bool CanAccessSales => HasPermission("WELMEDEX_SALES_ACCESS");

    /// <summary>
    /// Any one of the three invoice permissions is enough to open the orders screen.
    /// </summary>
    public bool CanAccessOrders =>
        HasPermission("WELMEDEX_INVOICE_REPRINT") ||
        HasPermission("WELMEDEX_INVOICE_EDIT_PAID") ||
        HasPermission("WELMEDEX_INVOICE_DELETE_PAID");

    public bool CanAccessManagement =>
        CanAccessManagementCatalog ||
        CanAccessManagementTableZone ||
        CanAccessUserManagement;

    public bool CanAccessManagementCatalog => HasPermission("WELMEDEX_MANAGEMENT_CATALOG");

    public bool CanAccessManagementTableZone => HasPermission("WELMEDEX_MANAGEMENT_TABLE_ZONE");

    public bool CanAccessUserManagement => HasPermission("WELMEDEX_USER_MANAGE");

    public bool CanAccessInventory => HasPermission("WELMEDEX_INVENTORY_ACCESS");

    /// <summary>
    /// HR has no permission key of its own. It needs the attendance feature flag plus either admin
    /// rights or the user-management permission.
    /// </summary>
    public bool CanAccessHr => DesktopFeatureFlags.AttendanceEnabled && (IsAdmin || CanAccessUserManagement);

    public bool CanAccessReports => HasPermission("WELMEDEX_REPORTS_ACCESS");

    public bool CanAccessSettings => HasPermission("WELMEDEX_SETTINGS_ACCESS");

    public SalesViewModel SalesDashboard => _salesVm;

    /// <summary>
    /// Raised after the timers are stopped and the session is logged out, leaving the host to
    /// decide what to show next.
    /// </summary>
    public event Action? LogoutRequested;
    public event Action? ChangeDataRequested;

    /// <summary>
    /// The constructor assigns this through ResolveInitialViewModel before the view can read it.
    /// </summary>
    [ObservableProperty] private object _currentViewModel = null!;
    [ObservableProperty] private string _currentTime = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDesktopMode))]
    private bool _isTouchMode;
    [ObservableProperty] private string _mobileServerStatusText = "Mobile Server: chưa kiểm tra";
    [ObservableProperty] private Brush _mobileServerStatusBrush = Brushes.Gray;
    [ObservableProperty] private string _mobileServerStatusToolTip = "Bấm để kiểm tra WelmeDex Mobile Server khi cần.";

    private readonly DispatcherTimer _clock;
    private readonly DispatcherTimer _licenseTimer;
    /// <summary>
    /// Set only when a check actually starts, so a call made while phone ordering is off leaves it
    /// false and a later call can still start the check.
    /// </summary>
    private bool _mobileServerAutoCheckStarted;

    public MainViewModel()
    {
        // Every repository shares this factory, which is bound to the database path read at
        // construction; a later change to the session path does not affect this instance's
        // repositories.
        var factory = new DbConnectionFactory(UserSession.Instance.DatabasePath);
        var zoneRepo = new ZoneRepository(factory);
        var tableRepo = new TableRepository(factory);
        var productRepo = new ProductRepository(factory);
        var orderRepo = new OrderRepository(factory);
        var cupLabelRepo = new CupLabelPrintStateRepository(factory);
        var kitchenStateRepo = new KitchenPrintStateRepository(factory);
        var userRepo = new UserRepository(factory);
        var reportRepo = new ReportRepository(factory);
        var inventoryRepo = new InventoryRepository(factory);
        var shopSettingsStore = WelmeDex.Desktop.App.GetService<ShopSettingsStore>();
        _shopSettingsStore = shopSettingsStore;
        var printerProfileStore = WelmeDex.Desktop.App.GetService<PrinterProfileStore>();
        var printService = WelmeDex.Desktop.App.GetService<IPrintService>();
        var activationService = WelmeDex.Desktop.App.GetService<LicenseActivationService>();
        var licenseManager = WelmeDex.Desktop.App.GetService<WelmeDex.Licensing.LicenseManager>();
        var databaseProfileStore = WelmeDex.Desktop.App.GetService<DatabaseProfileStore>();
        // Keeps the trial or activation text current when the license manager reports a state
        // change outside the thirty-minute recheck.
        licenseManager.StateChanged += () => OnPropertyChanged(nameof(TrialStatusText));
        // One lock service instance is shared by order mutation, payment and the print facade, so
        // all three coordinate through the same locks.
        var orderLockService = new OrderLockService();
        var schemaResolver = new FirebirdSchemaResolver();
        var orderMutation = new OrderMutationService(factory, orderLockService, schemaResolver);
        var paymentService = new PaymentService(factory, orderLockService, schemaResolver, new IdempotencyService());
        var invoiceEdit = new InvoiceEditService(factory, schemaResolver);
        var printServiceFacade = new PrintServiceFacade(factory, orderLockService, schemaResolver, printerProfileStore, printService);
        _salesVm = new SalesViewModel(zoneRepo, tableRepo, productRepo, orderRepo, cupLabelRepo, kitchenStateRepo, orderMutation, paymentService, printServiceFacade);
        _ordersVm = new OrdersViewModel(reportRepo, productRepo, invoiceEdit);
        _managementVm = new ManagementViewModel(zoneRepo, tableRepo, productRepo, userRepo, shopSettingsStore);
        _inventoryVm = new InventoryViewModel(inventoryRepo, new InventorySettingsStore());
        _hrVm = new HrViewModel(new HrDataService(UserSession.Instance.DatabasePath), userRepo);
        _reportsVm = new ReportsViewModel(reportRepo);
        _settingsVm = new SettingsViewModel(shopSettingsStore, printerProfileStore, printService, licenseManager, activationService);
        _managementVm.ZoneTableChanged += OnZoneTableChanged;
        _managementVm.CatalogChanged += OnCatalogChanged;
        _salesVm.InventoryChanged += OnInventoryChanged;
        _salesVm.OrderDataChanged += OnSalesOrderDataChanged;
        _ordersVm.InventoryChanged += OnInventoryChanged;
        // Forwards the management view model's menu changes so the submenu highlight follows a
        // menu switch made inside that screen.
        _managementVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ManagementViewModel.IsCatalogMenu)
                or nameof(ManagementViewModel.IsTableZoneMenu)
                or nameof(ManagementViewModel.IsStaffMenu))
            {
                OnPropertyChanged(nameof(IsManagementCatalogActive));
                OnPropertyChanged(nameof(IsManagementTableZoneActive));
                OnPropertyChanged(nameof(IsManagementStaffActive));
            }
        };

        // Picks the first screen the user may open; ResolveInitialViewModel also loads the chosen
        // screen's data where needed.
        CurrentViewModel = ResolveInitialViewModel();
        if (ReferenceEquals(CurrentViewModel, _inventoryVm))
            _inventoryVm.EnsureLoaded();

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => CurrentTime = DateTime.Now.ToString("HH:mm:ss");
        _clock.Start();
        // Sets the time once immediately so the display is not empty during the first second
        // before the first tick.
        CurrentTime = DateTime.Now.ToString("HH:mm:ss");

        // The first license recheck runs thirty minutes after construction, not at startup.
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _licenseTimer.Tick += async (_, _) => await RevalidateLicenseAsync();
        _licenseTimer.Start();
    }

    [RelayCommand(CanExecute = nameof(CanAccessSales))]
    private void NavigateSales()
    {
        // Initializes before applying any pending catalog refresh, so that refresh acts on a ready
        // view model before the screen is shown.
        _salesVm.EnsureInitialized();
        RefreshSalesCatalogIfDirty();
        CurrentViewModel = _salesVm;
    }

    [RelayCommand(CanExecute = nameof(CanAccessOrders))]
    private void NavigateOrders()
    {
        _ordersVm.EnsureLoaded();
        CurrentViewModel = _ordersVm;
    }

    [RelayCommand(CanExecute = nameof(CanAccessManagement))]
    private void NavigateManagement()
    {
        // A submenu the current user may not open is replaced with the first permitted one before
        // loading.
        if (!CanAccessManagementMenu(_managementVm.SelectedMenu))
            _managementVm.SelectedMenu = ResolveDefaultManagementMenu();

        _managementVm.EnsureSelectedMenuLoaded();
        CurrentViewModel = _managementVm;
    }

    [RelayCommand(CanExecute = nameof(CanAccessInventory))]
    private void NavigateInventory()
    {
        // Unlike the other screens, inventory reloads on every visit instead of loading once.
        _inventoryVm.LoadCommand.Execute(null);
        CurrentViewModel = _inventoryVm;
    }

    [RelayCommand(CanExecute = nameof(CanAccessHr))]
    private void NavigateHr()
    {
        // Rechecks access so a direct call cannot open HR when the feature flag or the user's
        // rights deny it.
        if (!CanAccessHr)
            return;
        _hrVm.EnsureLoaded();
        CurrentViewModel = _hrVm;
    }

    private void OnInventoryChanged()
    {
        // Inventory reloads now only if it was loaded before; otherwise its first visit loads
        // fresh data anyway.
        _reportsVm.MarkDirty();
        if (_inventoryVm.IsLoaded)
            _inventoryVm.LoadCommand.Execute(null);
    }

    private void OnSalesOrderDataChanged()
    {
        _ordersVm.MarkDirty();
        _reportsVm.MarkDirty();
    }

    private void OnCatalogChanged()
    {
        _salesCatalogDirty = true;
        // While sales is visible the catalog refreshes at once; otherwise the dirty flag defers it
        // to NavigateSales.
        if (CurrentViewModel is SalesViewModel)
            RefreshSalesCatalogIfDirty();
    }

    private void RefreshSalesCatalogIfDirty()
    {
        if (!_salesCatalogDirty)
            return;
        _salesVm.RefreshCatalog();
        _salesCatalogDirty = false;
    }

    [RelayCommand(CanExecute = nameof(CanAccessManagementCatalog))]
    private void NavigateManagementCatalog() =>
        NavigateManagementSubmenu(ManagementMenu.Catalog);

    [RelayCommand(CanExecute = nameof(CanAccessManagementTableZone))]
    private void NavigateManagementTableZone() =>
        NavigateManagementSubmenu(ManagementMenu.TableZone);

    [RelayCommand(CanExecute = nameof(CanAccessUserManagement))]
    private void NavigateManagementStaff() =>
        NavigateManagementSubmenu(ManagementMenu.Staff);

    [RelayCommand(CanExecute = nameof(CanAccessReports))]
    private void NavigateReports()
    {
        CurrentViewModel = _reportsVm;
        // The forced refresh reloads the current reports tab on every visit.
        _reportsVm.RefreshCurrentTab(forceRefresh: true);
    }

    [RelayCommand(CanExecute = nameof(CanAccessSettings))]
    private void NavigateSettings() => CurrentViewModel = _settingsVm;

    [RelayCommand]
    private void ToggleTouchMode() => IsTouchMode = !IsTouchMode;

    [RelayCommand]
    private async Task CheckMobileServer() => await EnsureMobileServerAsync();

    /// <summary>
    /// Runs at most once per instance and fires without awaiting, which is why
    /// EnsureMobileServerAsync catches its own exceptions.
    /// </summary>
    public void StartMobileServerAutoCheck()
    {
        if (_mobileServerAutoCheckStarted)
            return;

        if (!IsPhoneOrderEnabled())
        {
            SetMobileServerDisabledStatus();
            return;
        }

        _mobileServerAutoCheckStarted = true;
        _ = EnsureMobileServerAsync();
    }

    [RelayCommand]
    private void Logout()
    {
        // The timers stop before the session is cleared, so no clock or license tick runs after
        // logout.
        _clock.Stop();
        _licenseTimer.Stop();
        UserSession.Instance.Logout();
        LogoutRequested?.Invoke();
    }

    [RelayCommand]
    private void ChangeData()
    {
        _clock.Stop();
        _licenseTimer.Stop();
        UserSession.Instance.Logout();
        ChangeDataRequested?.Invoke();
    }

    /// <summary>
    /// Checks screens in priority order: sales, inventory, orders, HR, management, reports,
    /// settings. For example, a user holding only reports and settings lands on reports. A user
    /// with none of these permissions still gets sales.
    /// </summary>
    private object ResolveInitialViewModel()
    {
        if (CanAccessSales) return _salesVm;
        if (CanAccessInventory) { _inventoryVm.LoadCommand.Execute(null); return _inventoryVm; }
        if (CanAccessOrders) { _ordersVm.EnsureLoaded(); return _ordersVm; }
        if (CanAccessHr)
        {
            _hrVm.EnsureLoaded();
            return _hrVm;
        }
        if (CanAccessManagement)
        {
            // No previous menu applies at startup, so the management screen starts on the default
            // submenu the user may open.
            _managementVm.SelectedMenu = ResolveDefaultManagementMenu();
            _managementVm.EnsureSelectedMenuLoaded();
            return _managementVm;
        }
        if (CanAccessReports) return _reportsVm;
        if (CanAccessSettings) return _settingsVm;
        return _salesVm;
    }

    private void NavigateManagementSubmenu(ManagementMenu submenu)
    {
        _managementVm.SelectedMenu = submenu;
        _managementVm.EnsureSelectedMenuLoaded();
        CurrentViewModel = _managementVm;
    }

    /// <summary>
    /// Reached only when a management permission holds, so falling through to Staff means user
    /// management is the permission held.
    /// </summary>
    private ManagementMenu ResolveDefaultManagementMenu()
    {
        if (CanAccessManagementCatalog)
            return ManagementMenu.Catalog;
        if (CanAccessManagementTableZone)
            return ManagementMenu.TableZone;
        return ManagementMenu.Staff;
    }

    /// <summary>
    /// Unknown menu values count as not permitted, which sends NavigateManagement to the default
    /// submenu.
    /// </summary>
    private bool CanAccessManagementMenu(ManagementMenu menu) => menu switch
    {
        ManagementMenu.Catalog => CanAccessManagementCatalog,
        ManagementMenu.TableZone => CanAccessManagementTableZone,
        ManagementMenu.Staff => CanAccessUserManagement,
        _ => false
    };

    /// <summary>
    /// A missing user has no permissions, so every permission-based access check is false after
    /// logout.
    /// </summary>
    private static bool HasPermission(string permissionKey) =>
        UserSession.Instance.CurrentUser?.HasPermission(permissionKey) == true;

    partial void OnIsTouchModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDesktopMode));
        // Turning touch mode on switches to the sales screen when the user may access it. Turning
        // it off keeps the current screen.
        if (value && CurrentViewModel is not SalesViewModel && CanAccessSales)
            NavigateSales();
    }

    /// <summary>
    /// The indicator properties are computed, so each screen change has to raise every one of them
    /// for the navigation highlights to update.
    /// </summary>
    partial void OnCurrentViewModelChanged(object value)
    {
        OnPropertyChanged(nameof(IsSalesActive));
        OnPropertyChanged(nameof(IsOrdersActive));
        OnPropertyChanged(nameof(IsManagementActive));
        OnPropertyChanged(nameof(IsInventoryActive));
        OnPropertyChanged(nameof(IsHrActive));
        OnPropertyChanged(nameof(IsReportsActive));
        OnPropertyChanged(nameof(IsSettingsActive));
        OnPropertyChanged(nameof(IsManagementSubmenuVisible));
        OnPropertyChanged(nameof(IsManagementCatalogActive));
        OnPropertyChanged(nameof(IsManagementTableZoneActive));
        OnPropertyChanged(nameof(IsManagementStaffActive));
    }

    private void OnZoneTableChanged()
    {
        // Zone and table changes refresh the sales layout at once whichever screen is showing,
        // unlike catalog changes, which wait until sales is shown.
        _salesVm.RefreshStructure();
    }

    private async Task RevalidateLicenseAsync()
    {
        // Awaited first so that the license refresh runs after it.
        await WelmeDex.Desktop.App.GetService<RevocationService>().RefreshIfStaleAsync();
        var result = WelmeDex.Desktop.App.GetService<WelmeDex.Licensing.LicenseManager>().Refresh();
        OnPropertyChanged(nameof(TrialStatusText));

        // A revoked license shows the recovery dialog and returns without shutting down. The text
        // is raised again only when the dialog reports recovery.
        if (result.IsRevoked)
        {
            if (App.ShowRevokedRecoveryDialog())
                OnPropertyChanged(nameof(TrialStatusText));
            return;
        }

        // The app shuts down only when the license is invalid and the trial has also expired; an
        // invalid license inside the trial keeps running.
        if (!result.IsValid && WelmeDex.Desktop.App.GetService<TrialService>().IsExpired)
        {
            MessageBox.Show(
                "Bản quyền không hợp lệ hoặc thời gian dùng thử đã hết. Ứng dụng sẽ đóng để bảo vệ dữ liệu bản quyền.",
                "WelmeDex - Bản quyền",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            System.Windows.Application.Current.Shutdown();
        }
    }

    private async Task EnsureMobileServerAsync()
    {
        // Reads the setting on each call, so turning phone ordering on or off in Settings takes
        // effect on the next check without a restart.
        if (!IsPhoneOrderEnabled())
        {
            SetMobileServerDisabledStatus();
            return;
        }

        MobileServerStatusText = "Mobile Server: đang kiểm tra...";
        MobileServerStatusBrush = Brushes.DarkOrange;
        MobileServerStatusToolTip = "Đang kiểm tra WelmeDex Mobile Server.";

        try
        {
            MobileServerStartupResult result = await _mobileServerStartupService.EnsureRunningAsync();
            MobileServerStatusText = result.Message;
            // Green means the server is reachable and connected to the database, orange means
            // reachable without a database connection, and red means unreachable.
            MobileServerStatusBrush = result.IsReachable
                ? result.DbConnected ? Brushes.ForestGreen : Brushes.DarkOrange
                : Brushes.IndianRed;
            // The details go on a second tooltip line only when they contain text; otherwise the
            // tooltip repeats the message.
            MobileServerStatusToolTip = string.IsNullOrWhiteSpace(result.Details)
                ? result.Message
                : $"{result.Message}\n{result.Details}";
        }
        catch (Exception ex)
        {
            // Any failure becomes a red status carrying the exception message instead of
            // propagating, which matters for the fire-and-forget call in
            // StartMobileServerAutoCheck.
            MobileServerStatusText = "Mobile Server: lỗi kiểm tra";
            MobileServerStatusBrush = Brushes.IndianRed;
            MobileServerStatusToolTip = ex.Message;
        }
    }

    private bool IsPhoneOrderEnabled() => _shopSettingsStore.Load().PhoneOrderEnabled;

    private void SetMobileServerDisabledStatus()
    {
        MobileServerStatusText = "Order điện thoại: tắt";
        MobileServerStatusBrush = Brushes.Gray;
        MobileServerStatusToolTip = "Bật Order điện thoại trong Cài đặt > Bán hàng nếu cần dùng app order qua điện thoại.";
    }
}
