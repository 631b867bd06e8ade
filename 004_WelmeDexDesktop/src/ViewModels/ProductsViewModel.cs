/*
 * Loads all products and categories from the repositories into a full list, then fills the bound
 * Items collection with the products whose name matches the search text. Add and Edit build a
 * ProductEditViewModel and hand it out through EditRequested. When that editor saves, and after a
 * delete, the list is reloaded and DataChanged is raised. Load errors and delete errors are shown
 * through ErrorMessage rather than thrown.
 */
using System.Collections.ObjectModel;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public sealed record ProductLabelPrintItem(
    string ProductName,
    string ProductCode,
    string Barcode,
    string UnitName,
    decimal Price,
    string PriceDisplay
);

public partial class ProductsViewModel : ObservableObject
{
    private readonly IProductRepository _repo;
    private readonly IProductRepository _categoryRepo;
    private readonly ProductVariantDataService? _variantService;
    /// <summary>
    /// This is the unfiltered list from the last Load. Items is rebuilt from it, so typing in the
    /// search box never queries the repository.
    /// </summary>
    private readonly List<Product> _allItems = [];

    public ObservableCollection<Product> Items { get; } = [];
    public ObservableCollection<ProductCategory> Categories { get; } = [];
    public IReadOnlyList<Product> AllItems => _allItems;

    [ObservableProperty] private Product? _selectedItem;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isLoading;

    /// <summary>Raised when user clicks Add New or Edit.</summary>
    public event Action<ProductEditViewModel>? EditRequested;
    public event Action? DataChanged;

    public ProductsViewModel(
        IProductRepository repo,
        IProductRepository categoryRepo,
        ProductVariantDataService? variantService = null)
    {
        _repo         = repo;
        _categoryRepo = categoryRepo;
        _variantService = variantService;
    }

    [RelayCommand]
    private void Load()
    {
        try
        {
            IsLoading    = true;
            ErrorMessage = string.Empty;

            _allItems.Clear();
            _allItems.AddRange(_repo.GetByCategory(0, orderVisibleOnly: false));
            // The list object itself never changes, so bindings to AllItems are notified by hand
            // after it is refilled.
            OnPropertyChanged(nameof(AllItems));

            Categories.Clear();
            foreach (var c in _categoryRepo.GetCategories(orderVisibleOnly: false))
                Categories.Add(c);

            // The current search text is applied to the fresh data, so a reload keeps the user's
            // filter.
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải dữ liệu sản phẩm: " + ex.Message;
        }
        finally
        {
            // IsLoading is cleared whether the load succeeded or failed.
            IsLoading = false;
        }
    }

    /// <summary>Takes the categories screen's list, so editors opened next offer the current categories.</summary>
    public void SyncCategories(IEnumerable<ProductCategory> categories)
    {
        Categories.Clear();
        foreach (var category in categories) Categories.Add(category);
    }

    [RelayCommand]
    private void AddNew()
    {
        // ToArray hands the editor a snapshot, so a later SyncCategories call does not change an
        // editor that is already open.
        var edit = new ProductEditViewModel(null, Categories.ToArray(), _repo.GetUnits(), _repo, _variantService);
        // Reloading before raising DataChanged lets subscribers read the refreshed AllItems.
        edit.Saved += () => { Load(); DataChanged?.Invoke(); };
        EditRequested?.Invoke(edit);
    }

    [RelayCommand]
    private void Edit(Product? item)
    {
        if (item is null) return;
        var edit = new ProductEditViewModel(item, Categories.ToArray(), _repo.GetUnits(), _repo, _variantService);
        edit.Saved += () => { Load(); DataChanged?.Invoke(); };
        EditRequested?.Invoke(edit);
    }

    [RelayCommand]
    private void Delete(Product? item)
    {
        if (item is null) return;
        try
        {
            ErrorMessage = string.Empty;
            // If the delete throws, Load and DataChanged are skipped and the list stays as it was.
            _repo.DeleteProduct(item.ExternalId);
            Load();
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xóa sản phẩm: " + ex.Message;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        Items.Clear();
        // For example, " milk " becomes "milk" and matches "Milk Tea" ignoring case; blank or
        // whitespace-only text shows every product.
        var filter = SearchText.Trim();
        var filtered = _allItems.Where(p =>
            filter.Length == 0 ||
            p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase));

        foreach (var p in filtered) Items.Add(p);
    }
}

public sealed record ProductVariantBuildResult(
    IReadOnlyList<string> Colors,
    IReadOnlyList<string> Sizes
);
