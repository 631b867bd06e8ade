/*
 * Drives a management screen that switches between catalog, customer, supplier, debt and staff
 * sections, each backed by a child view model that is loaded when its section is first shown;
 * debts reload on every visit. For the catalog, the category and product child view models are
 * merged into a flat tree: a virtual "all" node first, one node per category, and a virtual
 * unassigned node last when needed. Products of the selected node are filtered by the search text
 * into FilteredCatalogProducts. Collection, loading-state and data events from the two catalog
 * children rebuild the tree or raise CatalogChanged, and a suppression flag limits this to one
 * rebuild per forced load.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels;

public partial class ManagementViewModel : ObservableObject
{
    /// <summary>
    /// Keys of the two virtual tree nodes; RebuildCatalogTree compares the previously selected
    /// node's key with these to restore the selection after rebuilding.
    /// </summary>
    private const string AllCatalogNodeKey = "__all";
    private const string UnassignedCatalogNodeKey = "__unassigned";
    private readonly IProductRepository _productRepo;
    private readonly ProductVariantDataService? _productVariantDataService;
    /// <summary>
    /// Per-section flags set after the first load, so later menu switches skip the load unless it
    /// is forced.
    /// </summary>
    private bool _catalogLoaded;
    private bool _customersLoaded;
    private bool _suppliersLoaded;
    private bool _debtsLoaded;
    private bool _usersLoaded;
    /// <summary>
    /// True only while LoadCatalogIfNeeded runs the two child loads, so their collection and
    /// IsLoading notifications do not rebuild the tree part-way; a single rebuild follows once both
    /// loads finish.
    /// </summary>
    private bool _suppressCatalogRebuild;

    public ProductsViewModel Products { get; }
    public CategoriesViewModel Categories { get; }
    public UsersViewModel Users { get; }
    public CustomerManagementViewModel Customers { get; }
    public SupplierManagementViewModel Suppliers { get; }
    public DebtManagementViewModel Debts { get; }
    /// <summary>
    /// Read from the shared session on every access; false when no user is signed in.
    /// </summary>
    public bool IsAdmin => WelmeDex.Desktop.Services.UserSession.Instance.CurrentUser?.IsAdmin == true;
    public bool IsCatalogMenu => SelectedMenu == ManagementMenu.Catalog;
    public bool IsCustomersMenu => SelectedMenu == ManagementMenu.Customers;
    public bool IsSuppliersMenu => SelectedMenu == ManagementMenu.Suppliers;
    public bool IsDebtsMenu => SelectedMenu == ManagementMenu.Debts;
    public bool IsStaffMenu => SelectedMenu == ManagementMenu.Staff;
    /// <summary>
    /// The category error takes precedence; the product error is shown only when the category error
    /// is blank.
    /// </summary>
    public string CatalogErrorMessage => string.IsNullOrWhiteSpace(Categories.ErrorMessage)
        ? Products.ErrorMessage
        : Categories.ErrorMessage;
    public CatalogCategoryNodeViewModel? SelectedCatalogCategory => SelectedCatalogNode as CatalogCategoryNodeViewModel;
    /// <summary>
    /// False for the virtual "all" and unassigned nodes and for any selection that is not a
    /// category node, which disables edit, delete and move.
    /// </summary>
    public bool CanModifySelectedCatalogItem => SelectedCatalogCategory is { IsVirtual: false };
    public bool HasSelectedCatalogCategory => SelectedCatalogCategory is not null;
    public event Action? CatalogChanged;
    public event Action<ProductImportPreviewViewModel>? ProductImportRequested;
    /// <summary>
    /// Raised with the node chosen after a rebuild or reorder, because those recreate every node
    /// and a listener may need to reselect the new instance in the tree.
    /// </summary>
    public event Action<CatalogCategoryNodeViewModel>? RestoreTreeSelectionRequested;
    public ObservableCollection<CatalogCategoryNodeViewModel> CatalogTree { get; } = new();
    public ObservableCollection<CatalogProductNodeViewModel> FilteredCatalogProducts { get; } = new();
    /// <summary>
    /// Setting this runs OnSelectedMenuChanged, which loads the chosen section.
    /// </summary>
    [ObservableProperty] private ManagementMenu _selectedMenu;
    /// <summary>
    /// Holds any tree item; only a category node counts as SelectedCatalogCategory.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditSelectedCatalogItemCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedCatalogItemCommand))]
    private object? _selectedCatalogNode;
    [ObservableProperty] private string _productSearchText = string.Empty;

    /// <summary>
    /// Both catalog children share the product repository. The subscriptions are made before the
    /// first rebuild so later loads keep the tree in sync.
    /// </summary>
    public ManagementViewModel(
        IProductRepository productRepo,
        IUserRepository userRepo,
        CustomerDataService customerDataService,
        SupplierDataService supplierDataService,
        RetailDebtDataService debtDataService,
        ProductVariantDataService? productVariantDataService = null)
    {
        _productRepo = productRepo;
        _productVariantDataService = productVariantDataService;
        Categories = new CategoriesViewModel(productRepo);
        Products = new ProductsViewModel(productRepo, productRepo, productVariantDataService);
        Users = new UsersViewModel(userRepo);
        Customers = new CustomerManagementViewModel(customerDataService);
        Suppliers = new SupplierManagementViewModel(supplierDataService);
        Debts = new DebtManagementViewModel(debtDataService);
        Categories.Items.CollectionChanged += OnCatalogSourceChanged;
        Products.Items.CollectionChanged += OnCatalogSourceChanged;
        Categories.PropertyChanged += OnCatalogViewModelPropertyChanged;
        Products.PropertyChanged += OnCatalogViewModelPropertyChanged;
        Categories.DataChanged += OnCatalogDataChanged;
        Products.DataChanged += OnCatalogDataChanged;
        // Builds a tree from whatever the children already hold, at least the "all" node; nothing
        // is read from the repository until the catalog section is loaded.
        RebuildCatalogTree();
    }

    /// <summary>
    /// Refreshes the five section flags for the view, then loads the new section. Debts pass force,
    /// so the debt list is reloaded on each visit.
    /// </summary>
    partial void OnSelectedMenuChanged(ManagementMenu value)
    {
        OnPropertyChanged(nameof(IsCatalogMenu));
        OnPropertyChanged(nameof(IsCustomersMenu));
        OnPropertyChanged(nameof(IsSuppliersMenu));
        OnPropertyChanged(nameof(IsDebtsMenu));
        OnPropertyChanged(nameof(IsStaffMenu));

        switch (value)
        {
            case ManagementMenu.Catalog:
                LoadCatalogIfNeeded();
                break;
            case ManagementMenu.Customers:
                LoadCustomersIfNeeded();
                break;
            case ManagementMenu.Suppliers:
                LoadSuppliersIfNeeded();
                break;
            case ManagementMenu.Debts:
                LoadDebtsIfNeeded(force: true);
                break;
            case ManagementMenu.Staff:
                LoadUsersIfNeeded();
                break;
        }
    }

    /// <summary>
    /// The move commands are not in the attribute list on the field, so their availability is
    /// refreshed here along with the filtered product list.
    /// </summary>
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
    /// If the menu was already selected, the setter raises no change, so this call performs the
    /// load. For Debts, which always force, a real menu change loads in both places.
    /// </summary>
    [RelayCommand]
    private void ShowCatalogMenu()
    {
        SelectedMenu = ManagementMenu.Catalog;
        EnsureSelectedMenuLoaded();
    }

    [RelayCommand]
    private void ShowCustomersMenu()
    {
        SelectedMenu = ManagementMenu.Customers;
        EnsureSelectedMenuLoaded();
    }

    [RelayCommand]
    private void ShowSuppliersMenu()
    {
        SelectedMenu = ManagementMenu.Suppliers;
        EnsureSelectedMenuLoaded();
    }

    [RelayCommand]
    private void ShowDebtsMenu()
    {
        SelectedMenu = ManagementMenu.Debts;
        EnsureSelectedMenuLoaded();
    }

    /// <summary>
    /// CanExecute follows IsAdmin; the check inside repeats it for direct calls.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsAdmin))]
    private void ShowStaffMenu()
    {
        if (!IsAdmin) return;
        SelectedMenu = ManagementMenu.Staff;
        EnsureSelectedMenuLoaded();
    }

    /// <summary>
    /// Loads the current section; shared by the menu commands and outside callers.
    /// </summary>
    public void EnsureSelectedMenuLoaded()
    {
        switch (SelectedMenu)
        {
            case ManagementMenu.Catalog:
                LoadCatalogIfNeeded();
                break;
            case ManagementMenu.Customers:
                LoadCustomersIfNeeded();
                break;
            case ManagementMenu.Suppliers:
                LoadSuppliersIfNeeded();
                break;
            case ManagementMenu.Debts:
                LoadDebtsIfNeeded(force: true);
                break;
            case ManagementMenu.Staff:
                LoadUsersIfNeeded();
                break;
        }
    }

    [RelayCommand]
    private void AddCategory() => Categories.AddNewCommand.Execute(null);

    /// <summary>
    /// Loads the product list first so the add starts from current data.
    /// </summary>
    [RelayCommand]
    private void AddProduct()
    {
        Products.LoadCommand.Execute(null);
        Products.AddNewCommand.Execute(null);
    }

    /// <summary>
    /// Cancelling the dialog returns silently. Errors, including a missing variant service, are
    /// caught and shown as the product error. The preview is built from the chosen file and handed
    /// to the ProductImportRequested listener, which owns showing it.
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
            {
                return;
            }

            // Checked after the dialog, so the service is required only once a file has been
            // picked.
            if (_productVariantDataService is null)
            {
                throw new InvalidOperationException("Chức năng import sản phẩm chưa được cấu hình dịch vụ mã sản phẩm.");
            }

            var importer = new ProductImportService(_productRepo, _productVariantDataService);
            var preview = new ProductImportPreviewViewModel(importer.BuildPreview(dialog.FileName), importer);
            // When the preview reports a finished import, the catalog is reloaded from the
            // repository and listeners are told the catalog changed.
            preview.Imported += () =>
            {
                LoadCatalogIfNeeded(force: true);
                CatalogChanged?.Invoke();
            };
            ProductImportRequested?.Invoke(preview);
        }
        catch (Exception ex)
        {
            Products.ErrorMessage = $"Lỗi import sản phẩm: {ex.Message}";
            OnPropertyChanged(nameof(CatalogErrorMessage));
        }
    }

    /// <summary>
    /// Both edit and delete pass the node's underlying category to the Categories commands; the
    /// null check covers a product node or an empty selection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelectedCatalogItem))]
    private void EditSelectedCatalogItem()
    {
        var selected = SelectedCatalogCategory;
        if (selected is null)
        {
            return;
        }

        Categories.EditCommand.Execute(selected.Category);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedCatalogItem))]
    private void DeleteSelectedCatalogItem()
    {
        var selected = SelectedCatalogCategory;
        if (selected is null)
        {
            return;
        }

        Categories.DeleteCommand.Execute(selected.Category);
    }

    /// <summary>
    /// Index 0 always holds the virtual "all" node, so a category at index 1 is already at the top;
    /// the check also rejects -1 for a node that is not in the tree.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelectedCatalogItem))]
    private void MoveCategoryUp()
    {
        if (SelectedCatalogCategory is null)
        {
            return;
        }

        var index = CatalogTree.IndexOf(SelectedCatalogCategory);
        if (index <= 1)
        {
            return;
        }

        // The tree is moved first because PersistCategoryOrder reads the new order from
        // CatalogTree.
        CatalogTree.Move(index, index - 1);
        PersistCategoryOrder(SelectedCatalogCategory);
    }

    /// <summary>
    /// The last node may be the virtual unassigned node. Example: tree [all, A, B, unassigned] with
    /// B at index 2; index 3 is virtual, so B stays put.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModifySelectedCatalogItem))]
    private void MoveCategoryDown()
    {
        if (SelectedCatalogCategory is null)
        {
            return;
        }

        var index = CatalogTree.IndexOf(SelectedCatalogCategory);
        if (index < 0 || index >= CatalogTree.Count - 1)
        {
            return;
        }

        if (CatalogTree[index + 1].IsVirtual)
        {
            return;
        }

        CatalogTree.Move(index, index + 1);
        PersistCategoryOrder(SelectedCatalogCategory);
    }

    /// <summary>
    /// The product node arrives as the command parameter from the view.
    /// </summary>
    [RelayCommand]
    private void EditProduct(CatalogProductNodeViewModel? node)
    {
        if (node is null)
        {
            return;
        }

        Products.EditCommand.Execute(node.Product);
    }

    [RelayCommand]
    private void DeleteProduct(CatalogProductNodeViewModel? node)
    {
        if (node is null)
        {
            return;
        }

        Products.DeleteCommand.Execute(node.Product);
    }

    /// <summary>
    /// Skipped while either child is loading; the rebuild after a load comes from
    /// OnCatalogViewModelPropertyChanged once IsLoading returns to false.
    /// </summary>
    private void OnCatalogSourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_suppressCatalogRebuild || Categories.IsLoading || Products.IsLoading)
        {
            return;
        }

        RebuildCatalogTree();
    }

    private void OnCatalogDataChanged()
    {
        CatalogChanged?.Invoke();
    }

    /// <summary>
    /// nameof yields only the member name, so these checks match ErrorMessage and IsLoading changes
    /// from either child. The tree is rebuilt when a loading flag changes and neither child is
    /// still loading.
    /// </summary>
    private void OnCatalogViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Categories.ErrorMessage))
        {
            OnPropertyChanged(nameof(CatalogErrorMessage));
        }

        if (!_suppressCatalogRebuild && e.PropertyName == nameof(Categories.IsLoading)
            && !Products.IsLoading && !Categories.IsLoading)
        {
            RebuildCatalogTree();
        }
    }

    /// <summary>
    /// Every product appears twice: under "all" and under its own category node or the unassigned
    /// node. Products are sorted by name, case-insensitively in the current culture; categories
    /// keep the order of Categories.AllItems.
    /// </summary>
    private void RebuildCatalogTree()
    {
        var selectedKey = SelectedCatalogCategory?.NodeKey;
        var categories = Categories.AllItems.ToList();
        var products = Products.AllItems.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Codes are fetched in one batch before any node is built.
        var productCodes = LoadDefaultProductCodes(products);

        CatalogTree.Clear();

        // A product lands under a category only when GetProductCategoryKey gives the same string
        // as that category node's NodeKey, ignoring case.
        var categoryNodes = new Dictionary<string, CatalogCategoryNodeViewModel>(StringComparer.OrdinalIgnoreCase);
        CatalogCategoryNodeViewModel? selectedNode = null;
        var rootNode = new CatalogCategoryNodeViewModel(
            new ProductCategory { Id = 0, Name = "Tất cả" },
            isVirtual: true,
            nodeKey: AllCatalogNodeKey);
        CatalogTree.Add(rootNode);
        if (string.Equals(selectedKey, AllCatalogNodeKey, StringComparison.OrdinalIgnoreCase))
        {
            selectedNode = rootNode;
        }

        foreach (var category in categories)
        {
            var node = new CatalogCategoryNodeViewModel(category);
            CatalogTree.Add(node);
            categoryNodes[node.NodeKey] = node;
            // A previously selected unassigned node is not matched here, so in that case the
            // selection falls back to the first node.
            if (!string.IsNullOrWhiteSpace(selectedKey) &&
                string.Equals(node.NodeKey, selectedKey, StringComparison.OrdinalIgnoreCase))
            {
                selectedNode = node;
            }
        }

        CatalogCategoryNodeViewModel? unassignedNode = null;
        foreach (var product in products)
        {
            // Each parent gets its own product node instance for the same product.
            rootNode.Products.Add(new CatalogProductNodeViewModel(product, GetProductCode(product, productCodes)));

            var categoryKey = GetProductCategoryKey(product);
            if (!string.IsNullOrWhiteSpace(categoryKey) && categoryNodes.TryGetValue(categoryKey, out var node))
            {
                node.Products.Add(new CatalogProductNodeViewModel(product, GetProductCode(product, productCodes)));
                continue;
            }

            // Created on first need and appended after the loop, so it appears only when some
            // product has no matching category and always stays last.
            unassignedNode ??= new CatalogCategoryNodeViewModel(
                new ProductCategory { Id = 0, Name = "Chưa phân nhóm" },
                isVirtual: true,
                nodeKey: UnassignedCatalogNodeKey);
            unassignedNode.Products.Add(new CatalogProductNodeViewModel(product, GetProductCode(product, productCodes)));
        }

        if (unassignedNode is not null)
        {
            CatalogTree.Add(unassignedNode);
        }

        // Falls back to the first node, which is always the "all" node.
        var selected = selectedNode ?? CatalogTree.FirstOrDefault();
        // Setting the property runs OnSelectedCatalogNodeChanged; the notifications below also
        // cover the case where the reference is unchanged.
        if (!ReferenceEquals(SelectedCatalogNode, selected))
        {
            SelectedCatalogNode = selected;
        }

        if (selected is not null)
        {
            RestoreTreeSelectionRequested?.Invoke(selected);
        }

        OnPropertyChanged(nameof(CatalogErrorMessage));
        OnPropertyChanged(nameof(SelectedCatalogCategory));
        OnPropertyChanged(nameof(CanModifySelectedCatalogItem));
        OnPropertyChanged(nameof(HasSelectedCatalogCategory));
        RefreshFilteredCatalogProducts();
        EditSelectedCatalogItemCommand.NotifyCanExecuteChanged();
        DeleteSelectedCatalogItemCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The list is cleared before refilling, so it is empty when no category node is selected. A
    /// trimmed empty filter shows all of the node's products; otherwise a product matches on its
    /// code, display name or category name.
    /// </summary>
    private void RefreshFilteredCatalogProducts()
    {
        FilteredCatalogProducts.Clear();
        if (SelectedCatalogCategory is null)
        {
            return;
        }

        var filter = ProductSearchText.Trim();
        foreach (var item in SelectedCatalogCategory.Products.Where(item =>
            filter.Length == 0 ||
            ContainsSearchText(item.ProductCode, filter) ||
            ContainsSearchText(item.DisplayName, filter) ||
            ContainsSearchText(item.CategoryName, filter)))
        {
            FilteredCatalogProducts.Add(item);
        }
    }

    /// <summary>
    /// A blank source never matches. The first test is a culture-aware, case-insensitive substring
    /// match; the second compares forms with diacritics removed, so "ca phe" finds "Cà Phê".
    /// </summary>
    private static bool ContainsSearchText(string? source, string filter)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(filter))
        {
            return false;
        }

        var normalizedSource = source.Trim();
        var normalizedFilter = filter.Trim();
        return normalizedSource.Contains(normalizedFilter, StringComparison.CurrentCultureIgnoreCase)
            || NormalizeSearchText(normalizedSource).Contains(NormalizeSearchText(normalizedFilter), StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes diacritics: after FormD decomposition, combining marks are dropped and the result is
    /// recomposed. Example: "Đường" becomes "duong".
    /// </summary>
    private static string NormalizeSearchText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Lowercasing first turns 'Đ' into 'đ', so the single check below handles both cases.
        var normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // 'đ' has no Unicode decomposition, so dropping marks leaves it intact; it is mapped
            // to 'd' by hand.
            builder.Append(ch == 'đ' ? 'd' : ch);
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Saves the order of real categories with an ExternalId and a nonzero Id, read from the tree
    /// after the move. The forced reload then recreates every node, so the selection is found again
    /// by ExternalId rather than kept by reference. Failures are shown as the category error.
    /// </summary>
    private void PersistCategoryOrder(CatalogCategoryNodeViewModel selectedNode)
    {
        try
        {
            var orderedExternalIds = CatalogTree
                .Where(node => !node.IsVirtual && node.Category.Id != 0 && !string.IsNullOrWhiteSpace(node.Category.ExternalId))
                .Select(node => node.Category.ExternalId!.Trim())
                .ToList();

            _productRepo.SaveCategoryOrder(orderedExternalIds);
            LoadCatalogIfNeeded(force: true);

            var selectedId = selectedNode.Category.ExternalId;
            var refreshedNode = CatalogTree.FirstOrDefault(node =>
                !string.IsNullOrWhiteSpace(selectedId) &&
                string.Equals(node.Category.ExternalId, selectedId, StringComparison.OrdinalIgnoreCase));
            if (refreshedNode is not null)
            {
                SelectedCatalogNode = refreshedNode;
                RestoreTreeSelectionRequested?.Invoke(refreshedNode);
            }

            CatalogChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Categories.ErrorMessage = $"Lỗi lưu thứ tự danh mục: {ex.Message}";
            OnPropertyChanged(nameof(CatalogErrorMessage));
        }
    }

    /// <summary>
    /// The flag is cleared in finally so it cannot stay set. If a load call throws, _catalogLoaded
    /// stays false and the rebuild is skipped, so the next visit tries again.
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

        RebuildCatalogTree();
    }

    /// <summary>
    /// Customers, suppliers and debts follow the same pattern: skip if already loaded and not
    /// forced, then mark as loaded.
    /// </summary>
    private void LoadCustomersIfNeeded(bool force = false)
    {
        if (_customersLoaded && !force) return;
        Customers.LoadCommand.Execute(null);
        _customersLoaded = true;
    }

    private void LoadSuppliersIfNeeded(bool force = false)
    {
        if (_suppliersLoaded && !force) return;
        Suppliers.LoadCommand.Execute(null);
        _suppliersLoaded = true;
    }

    private void LoadDebtsIfNeeded(bool force = false)
    {
        if (_debtsLoaded && !force) return;
        Debts.Load();
        _debtsLoaded = true;
    }

    /// <summary>
    /// Non-admins never load users, and the flag stays false, so a later admin session still loads
    /// them.
    /// </summary>
    private void LoadUsersIfNeeded(bool force = false)
    {
        if (!IsAdmin || (_usersLoaded && !force)) return;
        Users.LoadCommand.Execute(null);
        _usersLoaded = true;
    }

    /// <summary>
    /// Uses the trimmed category external id when present, else the numeric CategoryId as invariant
    /// text; for example, CategoryId 7 with a blank external id gives "7".
    /// </summary>
    private static string GetProductCategoryKey(WelmeDex.Core.Models.Product product)
    {
        if (string.IsNullOrWhiteSpace(product.CategoryExternalId))
        {
            return product.CategoryId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return product.CategoryExternalId.Trim();
    }
    /// <summary>
    /// Maps a product external id to the code of its default variant, ignoring case. Without the
    /// variant service the map is empty and every node gets a null code. Blank codes are skipped,
    /// and a failure is reported as the product error while the partial map is still returned.
    /// </summary>
    private IReadOnlyDictionary<string, string> LoadDefaultProductCodes(IReadOnlyList<WelmeDex.Core.Models.Product> products)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_productVariantDataService is null)
        {
            return result;
        }

        try
        {
            var defaultVariants = _productVariantDataService.GetDefaultVariantsByProductIds(
                products.Select(product => product.ExternalId));

            foreach (var entry in defaultVariants)
            {
                var code = ProductVariantDataService.ResolveProductCode(entry.Value);
                if (!string.IsNullOrWhiteSpace(code))
                {
                    result[entry.Key] = code;
                }
            }
        }
        catch (Exception ex)
        {
            Products.ErrorMessage = $"Lỗi tải mã sản phẩm: {ex.Message}";
            OnPropertyChanged(nameof(CatalogErrorMessage));
        }

        return result;
    }

    /// <summary>
    /// The external id is trimmed before lookup; products without one, or without a resolved code,
    /// get null.
    /// </summary>
    private static string? GetProductCode(Product product, IReadOnlyDictionary<string, string> productCodes)
    {
        return !string.IsNullOrWhiteSpace(product.ExternalId)
            && productCodes.TryGetValue(product.ExternalId.Trim(), out var code)
                ? code
                : null;
    }
}
