/*
 * Runs a management screen with three menus (catalog, tables and zones, staff) by building five
 * child view models from the repositories and mirroring their items into its own bindable
 * collections. Collection changes, loading-state changes and data-changed events from the children
 * flow into handlers that rebuild CatalogTree or ZoneNodes, keep the selection by key, and
 * re-raise CatalogChanged or ZoneTableChanged. Data loads lazily when a menu is chosen, guarded by
 * per-menu loaded flags that a force argument bypasses. Reordering moves a node in place, saves
 * the new order through a repository, reloads, and reselects the moved item by external id.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using Microsoft.Win32;

namespace WelmeDex.Desktop.ViewModels;

public partial class ManagementViewModel : ObservableObject
{
    /// <summary>
    /// Child view models own the actual items and CRUD commands; this class only forwards commands
    /// to them and listens to their events.
    /// </summary>
    public ProductsViewModel Products { get; }
    public CategoriesViewModel Categories { get; }
    public TablesViewModel Tables { get; }
    public ZonesViewModel Zones { get; }
    public UsersViewModel Users { get; }

    /// <summary>
    /// Raised after zone or table data changes and after a zone reorder is saved.
    /// </summary>
    public event Action? ZoneTableChanged;
    /// <summary>
    /// Raised after product or category data changes, after a finished import and after a category
    /// reorder is saved.
    /// </summary>
    public event Action? CatalogChanged;
    /// <summary>
    /// Carries a ready preview view model so a view can show the import dialog; this class does not
    /// display it.
    /// </summary>
    public event Action<ProductImportPreviewViewModel>? ProductImportRequested;

    /// <summary>
    /// Node keys of the two virtual tree nodes, compared case-insensitively with the previously
    /// selected NodeKey so a rebuild can restore a virtual selection.
    /// </summary>
    private const string AllCatalogNodeKey = "__all";
    private const string UnassignedCatalogNodeKey = "__unassigned";

    private readonly IProductRepository _productRepo;
    private readonly IZoneRepository _zoneRepo;
    /// <summary>
    /// Set once the matching load has run; LoadXIfNeeded skips work while set unless called with
    /// force.
    /// </summary>
    private bool _catalogLoaded;
    private bool _zoneTableLoaded;
    private bool _usersLoaded;
    /// <summary>
    /// True only while LoadCatalogIfNeeded runs the child load commands, so item-by-item collection
    /// changes don't each rebuild the tree.
    /// </summary>
    private bool _suppressCatalogRebuild;

    [ObservableProperty]
    private ManagementMenu _selectedMenu;

    [ObservableProperty]
    private ZoneNodeViewModel? _selectedZoneNode;

    /// <summary>
    /// Typed as object because the tree can hand back any node; only category nodes count for
    /// SelectedCatalogCategory and the edit, delete and move commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditSelectedCatalogItemCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedCatalogItemCommand))]
    private object? _selectedCatalogNode;

    public ObservableCollection<CatalogCategoryNodeViewModel> CatalogTree { get; } = new();
    /// <summary>
    /// Products of the selected category after the search filter; refilled by
    /// RefreshFilteredCatalogProducts on selection, search or tree rebuild.
    /// </summary>
    public ObservableCollection<CatalogProductNodeViewModel> FilteredCatalogProducts { get; } = new();
    public ObservableCollection<ZoneNodeViewModel> ZoneNodes { get; } = new();
    [ObservableProperty] private string _productSearchText = string.Empty;

    /// <summary>
    /// Wires every child event before the first rebuilds, then builds the tree and zone nodes from
    /// whatever the children hold before any load command has run.
    /// </summary>
    public ManagementViewModel(IZoneRepository zoneRepo, ITableRepository tableRepo,
        IProductRepository productRepo, IUserRepository userRepo, ShopSettingsStore shopSettingsStore)
    {
        _zoneRepo = zoneRepo;
        _productRepo = productRepo;
        Zones = new ZonesViewModel(zoneRepo);
        Tables = new TablesViewModel(tableRepo, zoneRepo);
        Categories = new CategoriesViewModel(productRepo, shopSettingsStore);
        Products = new ProductsViewModel(productRepo, productRepo);
        Users = new UsersViewModel(userRepo);
        // Both catalog collections feed the same handler, so adding or removing either a category
        // or a product rebuilds the whole tree.
        Categories.Items.CollectionChanged += OnCatalogSourceChanged;
        Products.Items.CollectionChanged += OnCatalogSourceChanged;
        Categories.PropertyChanged += OnCatalogViewModelPropertyChanged;
        Products.PropertyChanged += OnCatalogViewModelPropertyChanged;
        // Category edits also push the category list into Products, while product edits only raise
        // CatalogChanged.
        Categories.DataChanged += OnCategoryDataChanged;
        Products.DataChanged += OnCatalogDataChanged;
        Zones.Items.CollectionChanged += OnZoneTableSourceChanged;
        Tables.Items.CollectionChanged += OnZoneTableSourceChanged;
        Zones.PropertyChanged += OnZoneTableViewModelPropertyChanged;
        Tables.PropertyChanged += OnZoneTableViewModelPropertyChanged;
        Zones.DataChanged += OnZoneTableDataChanged;
        Tables.DataChanged += OnZoneTableDataChanged;
        RebuildCatalogTree();
        RebuildZoneNodes();
    }

    /// <summary>
    /// Reads through the selected node; writing picks a node from ZoneNodes instead of storing the
    /// Zone itself.
    /// </summary>
    public Zone? SelectedZone
    {
        get => SelectedZoneNode?.Zone;
        set
        {
            // Null clears the selection; a zone whose Id already matches the selection is ignored.
            if (value == null) { if (SelectedZoneNode != null) SelectedZoneNode = null; return; }
            if (SelectedZoneNode?.Zone?.Id == value.Id) return;
            // Matches by Id or by non-blank ExternalId ignoring case, so a Zone instance from
            // another source can still select its node; if nothing matches, the selection is left
            // unchanged.
            var node = ZoneNodes.FirstOrDefault(node => node.Zone.Id == value.Id
                || (!string.IsNullOrWhiteSpace(node.Zone.ExternalId)
                    && !string.IsNullOrWhiteSpace(value.ExternalId)
                    && string.Equals(node.Zone.ExternalId, value.ExternalId, StringComparison.OrdinalIgnoreCase)));
            if (node != null) SelectedZoneNode = node;
        }
    }

    public bool CanModifySelectedZone => SelectedZoneNode != null;
    public bool HasSelectedZone => SelectedZoneNode != null;

    /// <summary>
    /// Computed on each read, not stored, which is why selection changes and rebuilds raise its
    /// change notification by hand.
    /// </summary>
    public IEnumerable<TableItemViewModel> TablesInSelectedZone =>
        SelectedZone is { } zone
            ? Tables.Items.Where(t => t.ZoneId == zone.Id)
            : Array.Empty<TableItemViewModel>();

    /// <summary>
    /// Zone errors take precedence: with Zones "" and Tables "X" the result is "X"; with both set,
    /// the zone message wins.
    /// </summary>
    public string ZoneTableErrorMessage =>
        string.IsNullOrWhiteSpace(Zones.ErrorMessage) ? Tables.ErrorMessage : Zones.ErrorMessage;

    public bool IsCatalogMenu => SelectedMenu == ManagementMenu.Catalog;
    public bool IsTableZoneMenu => SelectedMenu == ManagementMenu.TableZone;
    public bool IsStaffMenu => SelectedMenu == ManagementMenu.Staff;
    /// <summary>
    /// Read from the shared session each time; non-admins cannot open the staff menu or load users.
    /// </summary>
    public bool IsAdmin => UserSession.Instance.CurrentUser?.IsAdmin == true;

    public string CatalogErrorMessage =>
        string.IsNullOrWhiteSpace(Categories.ErrorMessage)
            ? Products.ErrorMessage
            : Categories.ErrorMessage;

    public CatalogCategoryNodeViewModel? SelectedCatalogCategory =>
        SelectedCatalogNode as CatalogCategoryNodeViewModel;

    /// <summary>
    /// Changing the menu triggers the lazy load for that menu; the loaded flags make repeated calls
    /// cheap.
    /// </summary>
    partial void OnSelectedMenuChanged(ManagementMenu value)
    {
        OnPropertyChanged(nameof(IsCatalogMenu));
        OnPropertyChanged(nameof(IsTableZoneMenu));
        OnPropertyChanged(nameof(IsStaffMenu));
        switch (value)
        {
            case ManagementMenu.Catalog:
                LoadCatalogIfNeeded();
                break;
            case ManagementMenu.TableZone:
                LoadZoneTableIfNeeded();
                break;
            case ManagementMenu.Staff:
                LoadUsersIfNeeded();
                break;
        }
    }

    partial void OnSelectedZoneNodeChanged(ZoneNodeViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedZone));
        OnPropertyChanged(nameof(CanModifySelectedZone));
        OnPropertyChanged(nameof(HasSelectedZone));
        OnPropertyChanged(nameof(TablesInSelectedZone));
        EditSelectedZoneCommand.NotifyCanExecuteChanged();
        DeleteSelectedZoneCommand.NotifyCanExecuteChanged();
        MoveZoneUpCommand.NotifyCanExecuteChanged();
        MoveZoneDownCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedCatalogNodeChanged(object? value)
    {
        OnPropertyChanged(nameof(CanModifySelectedCatalogItem));
        OnPropertyChanged(nameof(HasSelectedCatalogCategory));
        RefreshFilteredCatalogProducts();
        EditSelectedCatalogItemCommand.NotifyCanExecuteChanged();
        DeleteSelectedCatalogItemCommand.NotifyCanExecuteChanged();
        MoveCategoryUpCommand.NotifyCanExecuteChanged();
        MoveCategoryDownCommand.NotifyCanExecuteChanged();
    }

    partial void OnProductSearchTextChanged(string value)
    {
        RefreshFilteredCatalogProducts();
    }

    /// <summary>
    /// EnsureSelectedMenuLoaded also runs here because assigning the menu already selected raises
    /// no change, so the load would otherwise be skipped.
    /// </summary>
    [RelayCommand] private void ShowCatalogMenu() { SelectedMenu = ManagementMenu.Catalog; EnsureSelectedMenuLoaded(); }
    [RelayCommand] private void ShowTableZoneMenu() { SelectedMenu = ManagementMenu.TableZone; EnsureSelectedMenuLoaded(); }
    /// <summary>
    /// A non-admin call does nothing, even if the command is invoked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsAdmin))] private void ShowStaffMenu() { if (IsAdmin) { SelectedMenu = ManagementMenu.Staff; EnsureSelectedMenuLoaded(); } }
    /// <summary>
    /// Public so the view can trigger the lazy load for the current menu, for example when the
    /// screen is shown again.
    /// </summary>
    public void EnsureSelectedMenuLoaded()
    {
        switch (SelectedMenu)
        {
            case ManagementMenu.Catalog:
                LoadCatalogIfNeeded();
                break;
            case ManagementMenu.TableZone:
                LoadZoneTableIfNeeded();
                break;
            case ManagementMenu.Staff:
                LoadUsersIfNeeded();
                break;
        }
    }

    [RelayCommand]
    private void AddCategory()
    {
        Categories.AddNewCommand.Execute(null);
    }

    [RelayCommand]
    private void AddProduct()
    {
        // Loads the catalog first so the product editor works from loaded data.
        LoadCatalogIfNeeded();
        Products.AddNewCommand.Execute(null);
    }

    /// <summary>
    /// Errors from the dialog or from building the preview go to Products.ErrorMessage; a cancelled
    /// dialog only clears the previous error.
    /// </summary>
    [RelayCommand]
    private void ImportProducts()
    {
        try
        {
            Products.ErrorMessage = string.Empty;
            var dialog = new OpenFileDialog
            {
                Title = "Chọn file Excel import sản phẩm",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                Multiselect = false,
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true)
                return;

            var service = new ProductImportService(_productRepo);
            var preview = service.BuildPreview(dialog.FileName);
            var importVm = new ProductImportPreviewViewModel(preview, service);
            // After the import completes, a forced reload rebuilds the tree before listeners hear
            // CatalogChanged.
            importVm.Imported += () =>
            {
                LoadCatalogIfNeeded(force: true);
                CatalogChanged?.Invoke();
            };
            ProductImportRequested?.Invoke(importVm);
        }
        catch (Exception ex)
        {
            Products.ErrorMessage = $"Lỗi import sản phẩm: {ex.Message}";
            // Raised explicitly so the combined catalog error refreshes at once.
            OnPropertyChanged(nameof(CatalogErrorMessage));
        }
    }

    /// <summary>
    /// Only real category nodes can be edited or deleted; virtual nodes and non-category selections
    /// leave CanModifySelectedCatalogItem false.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelectedCatalogItem))]
    private void EditSelectedCatalogItem()
    {
        if (SelectedCatalogCategory is { } node)
            Categories.EditCommand.Execute(node.Category);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedCatalogItem))]
    private void DeleteSelectedCatalogItem()
    {
        if (SelectedCatalogCategory is { } node)
            Categories.DeleteCommand.Execute(node.Category);
    }

    /// <summary>
    /// With a tree [Tất cả, A, B, Chưa phân nhóm], selecting B (index 2) moves it to index 1, while
    /// A at index 1 stays put.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelectedCatalogItem))]
    private void MoveCategoryUp()
    {
        if (SelectedCatalogCategory == null) return;
        int index = CatalogTree.IndexOf(SelectedCatalogCategory);
        if (index <= 1) return; // index 0 is the virtual "Tất cả" node and stays first
        CatalogTree.Move(index, index - 1);
        PersistCategoryOrder(SelectedCatalogCategory);
    }

    /// <summary>
    /// In [Tất cả, A, B, Chưa phân nhóm], A at 1 swaps with B, but B at 2 stays because the next
    /// node is virtual.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelectedCatalogItem))]
    private void MoveCategoryDown()
    {
        if (SelectedCatalogCategory == null) return;
        int index = CatalogTree.IndexOf(SelectedCatalogCategory);
        if (index < 0 || index >= CatalogTree.Count - 1) return;
        if (CatalogTree[index + 1].IsVirtual) return; // don't swap past 'Chưa phân nhóm'
        CatalogTree.Move(index, index + 1);
        PersistCategoryOrder(SelectedCatalogCategory);
    }

    /// <summary>
    /// Raised with the node that should appear selected after the tree is rebuilt or reordered,
    /// since rebuilding replaces every node instance and the tree control must be told to select it
    /// again.
    /// </summary>
    public event Action<CatalogCategoryNodeViewModel>? RestoreTreeSelectionRequested;
    public bool CanModifySelectedCatalogItem
    {
        get
        {
            var node = SelectedCatalogCategory;
            return node != null && !node.IsVirtual;
        }
    }
    public bool HasSelectedCatalogCategory => SelectedCatalogCategory != null;

    /// <summary>
    /// Product rows pass their own node; a null parameter is ignored.
    /// </summary>
    [RelayCommand]
    private void EditProduct(CatalogProductNodeViewModel? node)
    {
        if (node == null) return;
        Products.EditCommand.Execute(node.Product);
    }

    [RelayCommand]
    private void DeleteProduct(CatalogProductNodeViewModel? node)
    {
        if (node == null) return;
        Products.DeleteCommand.Execute(node.Product);
    }

    [RelayCommand]
    private void AddZone()
    {
        Zones.AddNewCommand.Execute(null);
    }

    /// <summary>
    /// Passes the Zone from the selected node; the command is disabled without a selection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelectedZone))]
    private void EditSelectedZone()
    {
        Zones.EditCommand.Execute(SelectedZone);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedZone))]
    private void DeleteSelectedZone()
    {
        Zones.DeleteCommand.Execute(SelectedZone);
    }

    /// <summary>
    /// Zones have no virtual nodes, so index 0 is the only upper bound.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelectedZone))]
    private void MoveZoneUp()
    {
        if (SelectedZoneNode == null) return;
        var index = ZoneNodes.IndexOf(SelectedZoneNode);
        if (index <= 0) return;
        ZoneNodes.Move(index, index - 1);
        PersistZoneOrder(SelectedZoneNode);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedZone))]
    private void MoveZoneDown()
    {
        if (SelectedZoneNode == null) return;
        var index = ZoneNodes.IndexOf(SelectedZoneNode);
        if (index < 0 || index >= ZoneNodes.Count - 1) return;
        ZoneNodes.Move(index, index + 1);
        PersistZoneOrder(SelectedZoneNode);
    }

    [RelayCommand]
    private void AddTable()
    {
        // Reloads tables before the add flow starts.
        Tables.LoadCommand.Execute(null);
        Tables.AddNewCommand.Execute(null);
    }

    [RelayCommand]
    private void EditTable(TableItemViewModel? item)
    {
        if (item == null) return;
        Tables.EditCommand.Execute(item);
    }

    [RelayCommand]
    private void DeleteTable(TableItemViewModel? item)
    {
        if (item == null) return;
        Tables.DeleteCommand.Execute(item);
    }

    /// <summary>
    /// Any change in zones or tables rebuilds every zone node so table counts stay current.
    /// </summary>
    private void OnZoneTableSourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildZoneNodes();
    }

    private void OnZoneTableDataChanged()
    {
        ZoneTableChanged?.Invoke();
    }

    private void OnZoneTableViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The name comparison is the plain "ErrorMessage" string, so it matches changes from both
        // Zones and Tables.
        if (e.PropertyName == nameof(ZonesViewModel.ErrorMessage))
            OnPropertyChanged(nameof(ZoneTableErrorMessage));
    }

    /// <summary>
    /// Captures the selected zone Id before clearing, because clearing the collection discards the
    /// old node objects.
    /// </summary>
    private void RebuildZoneNodes()
    {
        var selectedZoneId = SelectedZone?.Id;
        ZoneNodes.Clear();
        ZoneNodeViewModel? restoredNode = null;
        foreach (var zone in Zones.Items)
        {
            // Counts are recomputed per zone on every rebuild by scanning all tables.
            var tableCount = Tables.Items.Count(t => t.ZoneId == zone.Id);
            var node = new ZoneNodeViewModel(zone, tableCount);
            ZoneNodes.Add(node);
            if (selectedZoneId.HasValue && zone.Id == selectedZoneId.Value)
                restoredNode = node;
        }

        // If the old zone is gone the first zone is selected, or null when there are none; new
        // node instances usually differ by reference, so the change handlers normally run.
        var nextSelected = restoredNode ?? ZoneNodes.FirstOrDefault();
        if (!ReferenceEquals(SelectedZoneNode, nextSelected))
            SelectedZoneNode = nextSelected;
        OnPropertyChanged(nameof(TablesInSelectedZone));
        OnPropertyChanged(nameof(ZoneTableErrorMessage));
    }

    private void OnCatalogSourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Catalog tree is owned by ManagementViewModel and must not be cleared by child
        // category/product reloads while a save/load is in progress.
        if (_suppressCatalogRebuild || Categories.IsLoading || Products.IsLoading)
            return;
        RebuildCatalogTree();
    }

    /// <summary>
    /// Product-only changes need no category sync, only the outward notification.
    /// </summary>
    private void OnCatalogDataChanged() => CatalogChanged?.Invoke();

    private void OnCategoryDataChanged()
    {
        // Pushes the current categories into Products before notifying, so product editing sees
        // categories added, renamed or removed.
        Products.SyncCategories(Categories.AllItems);
        CatalogChanged?.Invoke();
    }

    /// <summary>
    /// The second condition covers loads the children start themselves: once Products stops loading
    /// and Categories is idle, the tree is rebuilt once.
    /// </summary>
    private void OnCatalogViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ProductsViewModel.ErrorMessage) ||
            e.PropertyName == nameof(CategoriesViewModel.ErrorMessage))
        {
            OnPropertyChanged(nameof(CatalogErrorMessage));
        }

        if (!_suppressCatalogRebuild &&
            e.PropertyName == nameof(ProductsViewModel.IsLoading) &&
            !Products.IsLoading &&
            !Categories.IsLoading)
        {
            RebuildCatalogTree();
        }
    }

    /// <summary>
    /// Builds the tree in a fixed order: "Tất cả" first, real categories in Categories.AllItems
    /// order, then "Chưa phân nhóm" last, and that node appears only when some product has no
    /// matching category.
    /// </summary>
    private void RebuildCatalogTree()
    {
        var selectedNodeKey = SelectedCatalogCategory?.NodeKey;
        var categories = Categories.AllItems.ToList();
        // Products are sorted by name with current-culture, case-insensitive comparison, and this
        // order carries into every node.
        var products = Products.AllItems
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        CatalogTree.Clear();

        // Maps NodeKey to node ignoring case; if two categories share a key, the later one wins
        // and receives the products.
        var categoryLookup = new Dictionary<string, CatalogCategoryNodeViewModel>(StringComparer.OrdinalIgnoreCase);
        CatalogCategoryNodeViewModel? restoredNode = null;
        // The virtual "Tất cả" node uses Id 0 and lists every product.
        var allNode = new CatalogCategoryNodeViewModel(new ProductCategory { Id = 0, Name = "Tất cả" }, isVirtual: true, virtualKey: AllCatalogNodeKey);
        CatalogTree.Add(allNode);
        if (string.Equals(selectedNodeKey, AllCatalogNodeKey, StringComparison.OrdinalIgnoreCase))
            restoredNode = allNode;
        foreach (var category in categories)
        {
            var node = new CatalogCategoryNodeViewModel(category);
            CatalogTree.Add(node);
            var nodeKey = node.NodeKey;
            categoryLookup[nodeKey] = node;
            if (!string.IsNullOrWhiteSpace(selectedNodeKey) &&
                string.Equals(nodeKey, selectedNodeKey, StringComparison.OrdinalIgnoreCase))
            {
                restoredNode = node;
            }
        }

        CatalogCategoryNodeViewModel? unassignedNode = null;
        foreach (var product in products)
        {
            // Each product gets two separate node instances: one under "Tất cả" and one under its
            // category or the unassigned node.
            allNode.Products.Add(new CatalogProductNodeViewModel(product));
            // For example, CategoryExternalId " C1 " gives key "C1", which matches a category
            // whose NodeKey is "c1"; a blank external id with CategoryId 5 gives "5".
            var categoryKey = GetProductCategoryKey(product);
            if (!string.IsNullOrWhiteSpace(categoryKey) &&
                categoryLookup.TryGetValue(categoryKey, out var node))
            {
                node.Products.Add(new CatalogProductNodeViewModel(product));
            }
            else
            {
                unassignedNode ??= new CatalogCategoryNodeViewModel(
                    new ProductCategory { Id = 0, Name = "Chưa phân nhóm" },
                    isVirtual: true,
                    virtualKey: UnassignedCatalogNodeKey);
                unassignedNode.Products.Add(new CatalogProductNodeViewModel(product));
            }
        }
        if (unassignedNode != null)
            CatalogTree.Add(unassignedNode);
        if (unassignedNode != null &&
            string.Equals(selectedNodeKey, UnassignedCatalogNodeKey, StringComparison.OrdinalIgnoreCase))
            restoredNode = unassignedNode;
        // If the previously selected category no longer exists, selection falls back to "Tất cả".
        var nextSelected = restoredNode ?? CatalogTree.FirstOrDefault();
        if (!ReferenceEquals(SelectedCatalogNode, nextSelected))
            SelectedCatalogNode = nextSelected;
        if (nextSelected != null)
            RestoreTreeSelectionRequested?.Invoke(nextSelected);
        // Notifies the derived properties and commands explicitly, since the selection may point
        // to a new node even when its key is unchanged.
        OnPropertyChanged(nameof(CatalogErrorMessage));
        OnPropertyChanged(nameof(SelectedCatalogCategory));
        OnPropertyChanged(nameof(CanModifySelectedCatalogItem));
        OnPropertyChanged(nameof(HasSelectedCatalogCategory));
        RefreshFilteredCatalogProducts();
        EditSelectedCatalogItemCommand.NotifyCanExecuteChanged();
        DeleteSelectedCatalogItemCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// With no category selected the list stays empty; the price-column flags are refreshed on both
    /// paths.
    /// </summary>
    private void RefreshFilteredCatalogProducts()
    {
        FilteredCatalogProducts.Clear();
        if (SelectedCatalogCategory is null)
        {
            NotifyPriceColumnVisibilityChanged();
            return;
        }
        // A blank or whitespace search shows every product of the selected category.
        var filter = ProductSearchText.Trim();
        foreach (var item in SelectedCatalogCategory.Products.Where(item =>
            filter.Length == 0 ||
            ContainsSearchText(item.DisplayName, filter) ||
            ContainsSearchText(item.CategoryName, filter)))
        {
            FilteredCatalogProducts.Add(item);
        }

        NotifyPriceColumnVisibilityChanged();
    }

    /// <summary>
    /// A price column is shown only if at least one visible product has that price above zero.
    /// </summary>
    public bool ShowPrice2Column => FilteredCatalogProducts.Any(item => item.Price2 > 0);
    public bool ShowPrice3Column => FilteredCatalogProducts.Any(item => item.Price3 > 0);
    public bool ShowPrice4Column => FilteredCatalogProducts.Any(item => item.Price4 > 0);

    /// <summary>
    /// Tries a plain culture-aware, case-insensitive match first, then a match with diacritics
    /// removed, so "ca phe" finds "Cà phê".
    /// </summary>
    private static bool ContainsSearchText(string? source, string filter)
    {
        // Blank text on either side never matches; the caller handles an empty filter before
        // reaching here.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(filter)) return false;
        var raw = source.Trim();
        var key = filter.Trim();
        return raw.Contains(key, StringComparison.CurrentCultureIgnoreCase) ||
               NormalizeSearchText(raw).Contains(NormalizeSearchText(key), StringComparison.Ordinal);
    }

    /// <summary>
    /// Lowercases, splits letters from their accents with FormD, drops the nonspacing marks, and
    /// recomposes; for example "Đường" becomes "duong".
    /// </summary>
    private static string NormalizeSearchText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category != UnicodeCategory.NonSpacingMark)
                sb.Append(c == '\u0111' ? 'd' : c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private void NotifyPriceColumnVisibilityChanged()
    {
        OnPropertyChanged(nameof(ShowPrice2Column));
        OnPropertyChanged(nameof(ShowPrice3Column));
        OnPropertyChanged(nameof(ShowPrice4Column));
    }

    /// <summary>
    /// Saves the order of real categories as shown, after the move has already been applied to
    /// CatalogTree.
    /// </summary>
    private void PersistCategoryOrder(CatalogCategoryNodeViewModel selectedNode)
    {
        try
        {
            // Skips virtual nodes, Id 0 and categories without an ExternalId, so only categories
            // with a stable external id are ordered.
            var orderedCategoryIds = CatalogTree
                .Where(node => !node.IsVirtual && node.Category.Id != 0 && !string.IsNullOrWhiteSpace(node.Category.ExternalId))
                .Select(node => node.Category.ExternalId!.Trim())
                .ToList();

            _productRepo.SaveCategoryOrder(orderedCategoryIds);
            // Reload from DB to restore canonical Product.CategoryId linkage after category display-order changes.
            LoadCatalogIfNeeded(force: true);

            // The forced reload replaced every node, so the moved category is found again by
            // ExternalId rather than by reference.
            var selectedId = selectedNode.Category.ExternalId;
            var restoredNode = CatalogTree.FirstOrDefault(node =>
                !string.IsNullOrWhiteSpace(selectedId) &&
                string.Equals(node.Category.ExternalId, selectedId, StringComparison.OrdinalIgnoreCase));
            if (restoredNode != null)
            {
                SelectedCatalogNode = restoredNode;
                RestoreTreeSelectionRequested?.Invoke(restoredNode);
            }

            CatalogChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Categories.ErrorMessage = $"Lỗi lưu thứ tự danh mục: {ex.Message}";
            OnPropertyChanged(nameof(CatalogErrorMessage));
        }
    }

    private static string GetCategoryKey(ProductCategory? category) =>
        category == null
            ? string.Empty
            : string.IsNullOrWhiteSpace(category.ExternalId)
                ? category.Id.ToString(CultureInfo.InvariantCulture)
                : category.ExternalId!.Trim();

    /// <summary>
    /// The suppress flag is reset in finally even if a load throws; in that case _catalogLoaded
    /// stays false and the final rebuild is skipped.
    /// </summary>
    private void LoadCatalogIfNeeded(bool force = false)
    {
        if (_catalogLoaded && !force) return;
        _suppressCatalogRebuild = true;
        try
        {
            Categories.LoadCommand.Execute(null);
            Products.LoadCommand.Execute(null);
            _catalogLoaded = true;
        }
        finally
        {
            _suppressCatalogRebuild = false;
        }
        // Rebuilds once after both collections are loaded, instead of once per item change.
        RebuildCatalogTree();
    }

    /// <summary>
    /// No suppression here: each collection change during loading already rebuilds the zone nodes,
    /// and the last rebuild runs after both loads.
    /// </summary>
    private void LoadZoneTableIfNeeded(bool force = false)
    {
        if (_zoneTableLoaded && !force) return;
        Zones.LoadCommand.Execute(null);
        Tables.LoadCommand.Execute(null);
        _zoneTableLoaded = true;
        RebuildZoneNodes();
    }

    private void LoadUsersIfNeeded(bool force = false)
    {
        // For a non-admin nothing loads and the flag stays unset, so a later admin session still
        // loads users.
        if (!IsAdmin || (_usersLoaded && !force)) return;
        Users.LoadCommand.Execute(null);
        _usersLoaded = true;
    }

    /// <summary>
    /// Uses the trimmed CategoryExternalId when present, otherwise the invariant-culture text of
    /// CategoryId; the rebuild matches this against category NodeKeys.
    /// </summary>
    private static string GetProductCategoryKey(Product product) =>
        string.IsNullOrWhiteSpace(product.CategoryExternalId)
            ? product.CategoryId.ToString(CultureInfo.InvariantCulture)
            : product.CategoryExternalId!.Trim();

    /// <summary>
    /// Saves zone order using only zones that have an ExternalId, in current ZoneNodes order.
    /// </summary>
    private void PersistZoneOrder(ZoneNodeViewModel selectedNode)
    {
        try
        {
            var orderedZoneIds = ZoneNodes
                .Where(node => !string.IsNullOrWhiteSpace(node.Zone.ExternalId))
                .Select(node => node.Zone.ExternalId!.Trim())
                .ToList();
            _zoneRepo.SaveZoneOrder(orderedZoneIds);

            // Captured before reloading because the reload replaces the Zone objects.
            var selectedId = selectedNode.Zone.ExternalId;
            Zones.LoadCommand.Execute(null);
            Tables.LoadCommand.Execute(null);
            // The rebuild restores selection by Id; the lookup below reselects by ExternalId if
            // the Id is unchanged but the node moved.
            RebuildZoneNodes();
            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                var restoredNode = ZoneNodes.FirstOrDefault(node =>
                    string.Equals(node.Zone.ExternalId, selectedId, StringComparison.OrdinalIgnoreCase));
                if (restoredNode != null)
                    SelectedZoneNode = restoredNode;
            }
            ZoneTableChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // On failure the moved node stays where it is and the zone error message is refreshed.
            Zones.ErrorMessage = $"Lỗi lưu thứ tự khu vực: {ex.Message}";
            OnPropertyChanged(nameof(ZoneTableErrorMessage));
        }
    }
}
