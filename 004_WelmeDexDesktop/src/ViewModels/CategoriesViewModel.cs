/*
 * Backs the category screen: Load reads every category from the product repository into a private
 * list and copies it into the bound Items collection. Add and edit save nothing here. They build a
 * CategoryEditViewModel and pass it to the view through EditRequested, and the editor's Saved
 * event triggers a reload and DataChanged. Delete works by ExternalId and refuses a category that
 * still has products. Repository errors are shown in ErrorMessage instead of being thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>Product categories: load, add, edit and delete (a category that holds products stays).</summary>
public partial class CategoriesViewModel : ObservableObject
{
    private readonly IProductRepository _repo;
    private readonly List<ProductCategory> _allItems = [];

    public ObservableCollection<ProductCategory> Items { get; } = [];
    public IReadOnlyList<ProductCategory> AllItems => _allItems;

    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isLoading;

    public event Action<CategoryEditViewModel>? EditRequested;
    public event Action? DataChanged;

    public CategoriesViewModel(IProductRepository repo)
    {
        _repo = repo;
    }

    /// <summary>The café edition's form; the category list itself keeps no shop settings.</summary>
    public CategoriesViewModel(IProductRepository repo, Services.ShopSettingsStore shopSettings) : this(repo)
    {
    }

    [RelayCommand]
    private void Load()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = string.Empty;
            _allItems.Clear();
            // Passing orderVisibleOnly false includes categories hidden from ordering, so every
            // category can be managed here.
            _allItems.AddRange(_repo.GetCategories(orderVisibleOnly: false));
            // AllItems wraps a list that is changed in place, so without this call bindings to it
            // would not see the reload.
            OnPropertyChanged(nameof(AllItems));
            Items.Clear();
            foreach (var category in _allItems) Items.Add(category);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải danh mục: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddNew() => RequestEdit(null);

    [RelayCommand]
    private void Edit(ProductCategory? item)
    {
        if (item is not null) RequestEdit(item);
    }

    [RelayCommand]
    private void Delete(ProductCategory? item)
    {
        if (item is null) return;
        try
        {
            ErrorMessage = string.Empty;
            // The products check and the delete both go by ExternalId, so the check must pass
            // before anything is removed.
            if (_repo.CategoryHasProducts(item.ExternalId))
            {
                ErrorMessage = "Danh mục còn sản phẩm, không thể xóa.";
                return;
            }

            _repo.DeleteCategory(item.ExternalId);
            Load();
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xóa danh mục: " + ex.Message;
        }
    }

    private void RequestEdit(ProductCategory? item)
    {
        var edit = new CategoryEditViewModel(item, _repo);
        // Each editor gets its own handler, so a save reloads the list and tells listeners only
        // for that edit.
        edit.Saved += () => { Load(); DataChanged?.Invoke(); };
        EditRequested?.Invoke(edit);
    }
}
