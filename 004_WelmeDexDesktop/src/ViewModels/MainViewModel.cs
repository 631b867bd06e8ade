/*
 * Acts as the main window's view model. It builds the data, stock, order, payment and print
 * services over one database connection factory, creates one child view model per screen, and
 * switches between them through `CurrentViewModel`. Each navigation command is gated by a
 * permission check on the session user. Events from the child screens set "dirty" flags so the
 * sales catalog, orders and reports reload lazily, or at once when the affected screen is showing.
 * Two dispatcher timers drive a clock and a license recheck every 30 minutes, and logging out or
 * changing data stops both timers.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Repositories;
using Microsoft.Win32;

using System.Windows;
using System.Windows.Threading;
using WelmeDex.Licensing;
using WelmeDex.Core.Interfaces;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Application.Caching;

namespace WelmeDex.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shows a dash when no user is signed in.
    /// </summary>
    public string UserDisplayName => UserSession.Instance.CurrentUser?.DisplayName ?? "—";
    public string DatabaseName => Path.GetFileName(UserSession.Instance.DatabasePath);
    /// <summary>
    /// Activation wins over the trial. An activated license always shows the fixed text. Otherwise
    /// the countdown shows only while days remain. For example, not activated with 0 days left
    /// gives an empty string.
    /// </summary>
    public string TrialStatusText
    {
        get
        {
            var days = App.GetService<TrialService>().RemainingDays;
            if (App.GetService<LicenseManager>().IsActivated) return "Đã kích hoạt bản quyền";
            return days > 0 ? $"Thời gian dùng thử còn {days} ngày" : string.Empty;
        }
    }
    /// <summary>
    /// `CurrentViewModel` holds one screen at a time, so at most one of these six flags is true.
    /// `OnCurrentViewModelChanged` re-raises them all.
    /// </summary>
    public bool IsSalesActive => CurrentViewModel is SalesViewModel;
    public bool IsOrdersActive => CurrentViewModel is OrdersViewModel;
    public bool IsManagementActive => CurrentViewModel is ManagementViewModel;
    public bool IsInventoryActive => CurrentViewModel is InventoryViewModel;
    public bool IsReportsActive => CurrentViewModel is ReportsViewModel;
    public bool IsSettingsActive => CurrentViewModel is SettingsViewModel;
    /// <summary>
    /// A submenu shows only when its screen is active and the user may open it.
    /// </summary>
    public bool IsManagementSubmenuVisible => IsManagementActive && CanAccessManagement;
    public bool IsInventorySubmenuVisible => IsInventoryActive && CanAccessInventory;
    /// <summary>
    /// These flags combine the active screen with the child's section or menu state. They are
    /// re-raised both when the screen changes and when the child reports a section or menu change.
    /// </summary>
    public bool IsInventoryStockActive => IsInventoryActive && _inventoryVm.IsStockSection;
    public bool IsInventoryMovementActive => IsInventoryActive && _inventoryVm.IsMovementSection;
    public bool IsInventoryDocumentsActive => IsInventoryActive && _inventoryVm.IsDocumentSection;
    public bool IsManagementCatalogActive => IsManagementActive && _managementVm.IsCatalogMenu;
    public bool IsManagementCustomersActive => IsManagementActive && _managementVm.IsCustomersMenu;
    public bool IsManagementSuppliersActive => IsManagementActive && _managementVm.IsSuppliersMenu;
    public bool IsManagementDebtsActive => IsManagementActive && _managementVm.IsDebtsMenu;
    public bool IsManagementStaffActive => IsManagementActive && _managementVm.IsStaffMenu;
    public bool IsAdmin => UserSession.Instance.CurrentUser?.IsAdmin ?? false;

    /// <summary>
    /// The generated `IsTouchMode` property also raises `IsDesktopMode`, which is always its
    /// negation.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDesktopMode))] private bool _isTouchMode;
    public bool IsDesktopMode => !IsTouchMode;

    public bool CanAccessSales => HasPermission("WELMEDEX_SALES_ACCESS");
    /// <summary>
    /// The orders screen opens with any one of the three invoice permissions.
    /// </summary>
    public bool CanAccessOrders => HasPermission("WELMEDEX_INVOICE_REPRINT") || HasPermission("WELMEDEX_INVOICE_EDIT_PAID") || HasPermission("WELMEDEX_INVOICE_DELETE_PAID");
    /// <summary>
    /// Management is reachable if any one of its five submenus is permitted.
    /// </summary>
    public bool CanAccessManagement => CanAccessManagementCatalog || CanAccessManagementCustomers || CanAccessManagementSuppliers || CanAccessManagementDebts || CanAccessUserManagement;
    public bool CanAccessManagementCatalog => HasPermission("WELMEDEX_MANAGEMENT_CATALOG");
    private const string ManagementCustomersPermissionKey = "WELMEDEX_MANAGEMENT_TABLE_ZONE";
    public bool CanAccessManagementCustomers => HasPermission(ManagementCustomersPermissionKey);
    /// <summary>
    /// Suppliers and debts have no key of their own and follow the inventory permission.
    /// </summary>
    public bool CanAccessManagementSuppliers => CanAccessInventory;
    public bool CanAccessManagementDebts => CanAccessInventory;
    public bool CanAccessUserManagement => HasPermission("WELMEDEX_USER_MANAGE");
    public bool CanAccessInventory => HasPermission("WELMEDEX_INVENTORY_ACCESS");
    public bool CanAccessReports => HasPermission("WELMEDEX_REPORTS_ACCESS");
    public bool CanAccessSettings => HasPermission("WELMEDEX_SETTINGS_ACCESS");
    public SalesViewModel SalesDashboard => _salesVm;
    public event Action? LogoutRequested;
    public event Action? ChangeDataRequested;

    private readonly SalesViewModel _salesVm;
    private readonly OrdersViewModel _ordersVm;
    private readonly ManagementViewModel _managementVm;
    private readonly InventoryViewModel _inventoryVm;
    private readonly ReportsViewModel _reportsVm;
    private readonly SettingsViewModel _settingsVm;
    private readonly DispatcherTimer _clock;
    private readonly DispatcherTimer _licenseTimer;
    /// <summary>
    /// Set by any catalog or stock change and cleared only after a sales catalog refresh succeeds
    /// with no newer change.
    /// </summary>
    private bool _salesCatalogDirty;
    /// <summary>
    /// Counts changes so a refresh can tell whether another change arrived while it was running.
    /// </summary>
    private int _salesCatalogChangeVersion;

    [ObservableProperty] private object _currentViewModel;
    [ObservableProperty] private string _currentTime = string.Empty;

    public MainViewModel()
    {
        // Every repository and service below shares this factory, built from the session's
        // database path, so the session must already hold that path when this constructor runs.
        var factory = new DbConnectionFactory(UserSession.Instance.DatabasePath);
        var productRepo = new RetailProductRepository(new ProductRepository(factory), factory);
        var variantData = new ProductVariantDataService(factory);
        // Each `EnsureSchema` call runs right after its service is built, before any dependent
        // service or screen uses it.
        variantData.EnsureSchema();
        var fifoCostService = new RetailFifoCostService(factory);
        fifoCostService.EnsureSchema();
        var variantMovement = new RetailInventoryVariantMovementService(factory, variantData, fifoCostService);
        variantMovement.EnsureSchema();
        var orderRepo = new OrderRepository(factory);
        var userRepo = new UserRepository(factory);
        var reportRepo = new RetailReportRepository(new ReportRepository(factory), factory);
        var shopSettings = App.GetService<ShopSettingsStore>();
        var printerStore = App.GetService<PrinterProfileStore>();
        var printService = App.GetService<IPrintService>();
        var licenseActivation = App.GetService<LicenseActivationService>();
        var themeService = App.GetService<AppThemeService>();
        var categoryDiscountStore = App.GetService<RetailCategoryDiscountSettingsStore>();
        // One lock service instance is passed to order mutation, payments and the print facade, so
        // all three lock through the same object.
        var mutationLockService = new OrderLockService();
        var schemaResolver = new FirebirdSchemaResolver();
        var orderMutationService = new OrderMutationService(factory, mutationLockService, schemaResolver);
        var paymentService = new PaymentService(factory, mutationLockService, schemaResolver, new IdempotencyService());
        var debtData = new RetailDebtDataService(factory);
        debtData.EnsureSchema();
        var stockData = new RetailStockDataService(factory, productRepo, variantData, fifoCostService, debtData);
        var settlementService = new RetailSaleSettlementService(factory, schemaResolver, variantMovement, debtData);
        var salesData = new RetailSalesDataService(factory);
        var invoiceEditService = new RetailInvoiceEditService(factory, schemaResolver, variantMovement, salesData, debtData);
        var printFacade = new PrintServiceFacade(factory, mutationLockService, schemaResolver, printerStore, printService);
        var customerData = new CustomerDataService(factory);
        var supplierData = new SupplierDataService(factory);
        supplierData.EnsureSchema();
        var licenseManager = App.GetService<LicenseManager>();
        App.GetService<DatabaseProfileStore>();
        // Activation or trial changes elsewhere update the status text at once instead of waiting
        // for the 30-minute recheck.
        licenseManager.StateChanged += () => OnPropertyChanged(nameof(TrialStatusText));
        _salesVm       = new SalesViewModel(productRepo, orderRepo, orderMutationService, paymentService, settlementService, printFacade, salesData, variantData, fifoCostService);
        _ordersVm      = new OrdersViewModel(reportRepo, productRepo, invoiceEditService, variantData, salesData, fifoCostService);
        _managementVm  = new ManagementViewModel(productRepo, userRepo, customerData, supplierData, debtData, variantData);
        _inventoryVm   = new InventoryViewModel(stockData, supplierData, new InventorySettingsStore());
        _reportsVm     = new ReportsViewModel(reportRepo);
        _settingsVm    = new SettingsViewModel(shopSettings, printerStore, printService, licenseManager, licenseActivation, themeService, categoryDiscountStore, productRepo, UserSession.Instance.DatabasePath);
        // Child screens report data changes through these events. The handlers below decide which
        // other screens must reload.
        _managementVm.CatalogChanged += OnCatalogChanged;
        _salesVm.InventoryChanged += OnInventoryChanged;
        _salesVm.OrderDataChanged += OnSalesOrderDataChanged;
        _ordersVm.InventoryChanged += OnInventoryChanged;
        _inventoryVm.InventoryChanged += OnInventoryDocumentChanged;
        _inventoryVm.SectionChanged += OnInventorySectionChanged;
        // The management submenu highlights depend on the child's menu flags, so any change to one
        // of those flags re-raises all five.
        _managementVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ManagementViewModel.IsCatalogMenu)
                or nameof(ManagementViewModel.IsCustomersMenu)
                or nameof(ManagementViewModel.IsSuppliersMenu)
                or nameof(ManagementViewModel.IsDebtsMenu)
                or nameof(ManagementViewModel.IsStaffMenu))
            {
                OnPropertyChanged(nameof(IsManagementCatalogActive));
                OnPropertyChanged(nameof(IsManagementCustomersActive));
                OnPropertyChanged(nameof(IsManagementSuppliersActive));
                OnPropertyChanged(nameof(IsManagementDebtsActive));
                OnPropertyChanged(nameof(IsManagementStaffActive));
            }
        };

        // Picks the first permitted screen. If that screen is inventory, it is also made sure to
        // be loaded.
        CurrentViewModel = ResolveInitialViewModel();
        if (CurrentViewModel == _inventoryVm)
            _inventoryVm.EnsureLoaded();

        // Ticks once a second on the UI thread. The line after `Start` sets the time at once, so
        // the clock is not blank during the first second.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => CurrentTime = DateTime.Now.ToString("HH:mm:ss");
        _clock.Start();
        CurrentTime = DateTime.Now.ToString("HH:mm:ss");

        // Rechecks the license every 30 minutes. The async lambda is fire-and-forget, so its
        // errors are not observed here.
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _licenseTimer.Tick += async (_, _) => await RevalidateLicenseAsync();
        _licenseTimer.Start();
    }

    [RelayCommand(CanExecute = nameof(CanAccessSales))]
    private async Task NavigateSales()
    {
        // The catalog is refreshed when entering sales from another screen or when it is marked
        // dirty. Re-selecting sales with a clean catalog only makes sure the screen is
        // initialized.
        var wasSelected = CurrentViewModel is SalesViewModel;
        var shouldRefreshCatalog = !wasSelected || _salesCatalogDirty;
        // The screen switches before the refresh is awaited, so the view appears while the catalog
        // loads.
        CurrentViewModel = _salesVm;
        if (!shouldRefreshCatalog)
            _salesVm.EnsureInitialized();
        else
            await RefreshSalesCatalogAsync(forceSalesRefresh: true);
    }
    [RelayCommand(CanExecute = nameof(CanAccessOrders))]
    private void NavigateOrders()
    {
        // Loads the orders before the screen becomes current.
        _ordersVm.EnsureLoaded();
        CurrentViewModel = _ordersVm;
    }
    [RelayCommand(CanExecute = nameof(CanAccessManagement))]
    private void NavigateManagement()
    {
        // A previously selected submenu may not be permitted for the current user. In that case
        // the default menu is chosen before loading.
        if (!CanAccessManagementMenu(_managementVm.SelectedMenu))
            _managementVm.SelectedMenu = ResolveDefaultManagementMenu();
        _managementVm.EnsureSelectedMenuLoaded(); CurrentViewModel = _managementVm;
    }
    [RelayCommand(CanExecute = nameof(CanAccessInventory))]
    private void NavigateInventory()
    {
        // Unlike the section commands, the main inventory command reloads through `LoadCommand` on
        // every visit.
        _inventoryVm.LoadCommand.Execute(null);
        CurrentViewModel = _inventoryVm;
    }

    [RelayCommand(CanExecute = nameof(CanAccessInventory))]
    private void NavigateInventoryStock() => NavigateInventorySection(() => _inventoryVm.ShowStockCommand.Execute(null));

    [RelayCommand(CanExecute = nameof(CanAccessInventory))]
    private void NavigateInventoryMovement() => NavigateInventorySection(() => _inventoryVm.ShowMovementCommand.Execute(null));

    [RelayCommand(CanExecute = nameof(CanAccessInventory))]
    private void NavigateInventoryDocuments() => NavigateInventorySection(() => _inventoryVm.ShowDocumentsCommand.Execute(null));

    /// <summary>
    /// The data is loaded only if needed, then the section is selected, then the view switches. The
    /// view therefore never shows inventory before a section is set.
    /// </summary>
    private void NavigateInventorySection(Action selectSection)
    {
        _inventoryVm.EnsureLoaded();
        selectSection();
        CurrentViewModel = _inventoryVm;
    }

    /// <summary>
    /// Raised by the inventory child when its section changes, so the three section highlights stay
    /// in step.
    /// </summary>
    private void OnInventorySectionChanged()
    {
        OnPropertyChanged(nameof(IsInventoryStockActive));
        OnPropertyChanged(nameof(IsInventoryMovementActive));
        OnPropertyChanged(nameof(IsInventoryDocumentsActive));
    }

    /// <summary>
    /// Handles stock changes from sales and orders. Reports and the sales catalog are marked dirty.
    /// The catalog refreshes at once, without waiting, only if sales is showing. Inventory reloads
    /// only if it was loaded before.
    /// </summary>
    private void OnInventoryChanged()
    {
        _reportsVm.MarkDirty();
        MarkSalesCatalogDirty();
        if (CurrentViewModel is SalesViewModel)
            _ = RefreshSalesCatalogAsync();
        if (_inventoryVm.IsLoaded)
            _inventoryVm.LoadCommand.Execute(null);
    }
    /// <summary>
    /// Stock documents only mark reports and the catalog dirty. They reload on the next visit to
    /// those screens.
    /// </summary>
    private void OnInventoryDocumentChanged()
    {
        _reportsVm.MarkDirty();
        MarkSalesCatalogDirty();
    }
    /// <summary>
    /// New or changed sales orders make the orders and reports screens reload on their next
    /// refresh.
    /// </summary>
    private void OnSalesOrderDataChanged()
    {
        _ordersVm.MarkDirty();
        _reportsVm.MarkDirty();
    }
    /// <summary>
    /// Catalog edits from management mark the sales catalog dirty. It refreshes at once, without
    /// waiting, only while sales is showing.
    /// </summary>
    private void OnCatalogChanged()
    {
        MarkSalesCatalogDirty();
        if (CurrentViewModel is SalesViewModel)
            _ = RefreshSalesCatalogAsync();
    }

    /// <summary>
    /// The counter is raised on every mark, even when the flag is already set, so an in-flight
    /// refresh can detect the new change.
    /// </summary>
    private void MarkSalesCatalogDirty()
    {
        _salesCatalogDirty = true;
        _salesCatalogChangeVersion++;
    }

    /// <summary>
    /// Without `forceSalesRefresh`, a clean catalog is left alone. The version is captured before
    /// the refresh and compared after it. If it was 3 at the start and a change made it 4
    /// meanwhile, the flag stays set even when `RefreshCatalogAsync` returns true. The flag is also
    /// kept when the refresh returns false.
    /// </summary>
    private async Task RefreshSalesCatalogAsync(bool forceSalesRefresh = false)
    {
        if (!forceSalesRefresh && !_salesCatalogDirty)
            return;

        var changeVersion = _salesCatalogChangeVersion;
        if (await _salesVm.RefreshCatalogAsync() && changeVersion == _salesCatalogChangeVersion)
            _salesCatalogDirty = false;
    }

    /// <summary>
    /// Each submenu command is gated by its own permission and routes through
    /// `NavigateManagementSubmenu`.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAccessManagementCatalog))]
    private void NavigateManagementCatalog()
    {
        NavigateManagementSubmenu(ManagementMenu.Catalog);
    }
    [RelayCommand(CanExecute = nameof(CanAccessManagementCustomers))]
    private void NavigateManagementCustomers()
    {
        NavigateManagementSubmenu(ManagementMenu.Customers);
    }
    [RelayCommand(CanExecute = nameof(CanAccessManagementSuppliers))]
    private void NavigateManagementSuppliers()
    {
        NavigateManagementSubmenu(ManagementMenu.Suppliers);
    }
    [RelayCommand(CanExecute = nameof(CanAccessManagementDebts))]
    private void NavigateManagementDebts()
    {
        NavigateManagementSubmenu(ManagementMenu.Debts);
    }
    [RelayCommand(CanExecute = nameof(CanAccessUserManagement))]
    private void NavigateManagementStaff()
    {
        NavigateManagementSubmenu(ManagementMenu.Staff);
    }
    [RelayCommand(CanExecute = nameof(CanAccessReports))]
    private void NavigateReports() { CurrentViewModel = _reportsVm; _reportsVm.RefreshCurrentTab(force: true); }
    [RelayCommand(CanExecute = nameof(CanAccessSettings))]
    private void NavigateSettings() { _settingsVm.RefreshDiscountCategories(); CurrentViewModel = _settingsVm; }
    [RelayCommand] private void ToggleTouchMode() => IsTouchMode = !IsTouchMode;
    /// <summary>
    /// Both timers are stopped before the session ends, so this view model no longer ticks
    /// afterwards. The event then lets the window react.
    /// </summary>
    [RelayCommand] private void Logout()
    {
        _clock.Stop();
        _licenseTimer.Stop();
        UserSession.Instance.Logout();
        LogoutRequested?.Invoke();
    }

    /// <summary>
    /// This follows the same shutdown order as `Logout`, but raises `ChangeDataRequested` instead.
    /// </summary>
    [RelayCommand]
    private void ChangeData()
    {
        _clock.Stop();
        _licenseTimer.Stop();
        UserSession.Instance.Logout();
        ChangeDataRequested?.Invoke();
    }

    /// <summary>
    /// Generated hook run after `CurrentViewModel` changes. Every derived flag reads
    /// `CurrentViewModel`, so all sixteen are re-raised here.
    /// </summary>
    partial void OnCurrentViewModelChanged(object value)
    {
        OnPropertyChanged(nameof(IsSalesActive));
        OnPropertyChanged(nameof(IsOrdersActive));
        OnPropertyChanged(nameof(IsManagementActive));
        OnPropertyChanged(nameof(IsInventoryActive));
        OnPropertyChanged(nameof(IsReportsActive));
        OnPropertyChanged(nameof(IsSettingsActive));
        OnPropertyChanged(nameof(IsManagementSubmenuVisible));
        OnPropertyChanged(nameof(IsInventorySubmenuVisible));
        OnPropertyChanged(nameof(IsInventoryStockActive));
        OnPropertyChanged(nameof(IsInventoryMovementActive));
        OnPropertyChanged(nameof(IsInventoryDocumentsActive));
        OnPropertyChanged(nameof(IsManagementCatalogActive));
        OnPropertyChanged(nameof(IsManagementCustomersActive));
        OnPropertyChanged(nameof(IsManagementSuppliersActive));
        OnPropertyChanged(nameof(IsManagementDebtsActive));
        OnPropertyChanged(nameof(IsManagementStaffActive));
    }

    partial void OnIsTouchModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDesktopMode));
        // Entering touch mode forces the sales screen when sales is permitted. The returned task is not awaited.
        if (value && CurrentViewModel is not SalesViewModel && CanAccessSales)
            NavigateSales();
    }

    /// <summary>
    /// Selects the submenu, loads its data, then shows the management screen. The caller's command
    /// has already checked the permission.
    /// </summary>
    private void NavigateManagementSubmenu(ManagementMenu submenu)
    {
        _managementVm.SelectedMenu = submenu;
        _managementVm.EnsureSelectedMenuLoaded();
        CurrentViewModel = _managementVm;
    }

    /// <summary>
    /// Screens are tried in a fixed order: sales, inventory, orders, management, reports, settings.
    /// Each screen that needs it is loaded before it is returned. A user with none of these
    /// permissions still lands on sales.
    /// </summary>
    private object ResolveInitialViewModel()
    {
        if (CanAccessSales)
            return _salesVm;
        if (CanAccessInventory)
        {
            _inventoryVm.LoadCommand.Execute(null);
            return _inventoryVm;
        }
        if (CanAccessOrders)
        {
            _ordersVm.EnsureLoaded();
            return _ordersVm;
        }
        if (CanAccessManagement)
        {
            _managementVm.SelectedMenu = ResolveDefaultManagementMenu();
            _managementVm.EnsureSelectedMenuLoaded();
            return _managementVm;
        }
        if (CanAccessReports)
            return _reportsVm;
        if (CanAccessSettings)
            return _settingsVm;
        return _salesVm;
    }

    /// <summary>
    /// The first permitted submenu wins. Staff is returned as the final fallback without its own
    /// permission check.
    /// </summary>
    private ManagementMenu ResolveDefaultManagementMenu()
    {
        if (CanAccessManagementCatalog)
            return ManagementMenu.Catalog;
        if (CanAccessManagementCustomers)
            return ManagementMenu.Customers;
        if (CanAccessManagementSuppliers)
            return ManagementMenu.Suppliers;
        if (CanAccessManagementDebts)
            return ManagementMenu.Debts;
        return ManagementMenu.Staff;
    }

    /// <summary>
    /// Unlisted menu values count as not permitted, which sends `NavigateManagement` to the default
    /// menu.
    /// </summary>
    private bool CanAccessManagementMenu(ManagementMenu menu) => menu switch
    {
        ManagementMenu.Catalog => CanAccessManagementCatalog,
        ManagementMenu.Customers => CanAccessManagementCustomers,
        ManagementMenu.Suppliers => CanAccessManagementSuppliers,
        ManagementMenu.Debts => CanAccessManagementDebts,
        ManagementMenu.Staff => CanAccessUserManagement,
        _ => false
    };

    /// <summary>
    /// A missing user makes every permission false.
    /// </summary>
    private static bool HasPermission(string permissionKey) =>
        UserSession.Instance.CurrentUser?.HasPermission(permissionKey) == true;

    /// <summary>
    /// The revocation data is refreshed before the license is refreshed, so `Refresh` sees current
    /// revocation state. The status text is updated after each recheck.
    /// </summary>
    private async Task RevalidateLicenseAsync()
    {
        await App.GetService<RevocationService>().RefreshIfStaleAsync();
        var result = App.GetService<LicenseManager>().Refresh();
        OnPropertyChanged(nameof(TrialStatusText));

        // A revoked license only shows the recovery dialog. The text is refreshed again if that
        // dialog returns true, and the method stops there.
        if (result.IsRevoked)
        {
            if (App.ShowRevokedRecoveryDialog())
                OnPropertyChanged(nameof(TrialStatusText));
            return;
        }

        // The app closes only when the license is invalid and the trial is also expired. An
        // invalid license with trial days left keeps running.
        if (!result.IsValid && App.GetService<TrialService>().IsExpired)
        {
            MessageBox.Show("Bản quyền không hợp lệ hoặc thời gian dùng thử đã hết. Ứng dụng sẽ đóng để bảo vệ dữ liệu bản quyền.",
                "WelmeDex - Bản quyền", MessageBoxButton.OK, MessageBoxImage.Warning);
            System.Windows.Application.Current.Shutdown();
        }
    }
}
