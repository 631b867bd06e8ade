/*
 * Backs an add-or-edit dialog for a product category. The constructor treats a null category as
 * new and otherwise copies the category's identity and name. Save builds a fresh ProductCategory
 * from the trimmed name and the kept identity, passes it to the repository, and raises Saved. Save
 * stays disabled until Name holds non-whitespace text.
 */
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>ViewModel dialog thêm/sửa nhóm sản phẩm.</summary>
public partial class CategoryEditViewModel : ObservableObject
{
    private readonly IProductRepository _repo;
    private readonly string _originalExternalId = string.Empty;
    private readonly bool   _isNew;
    private readonly int    _originalId;
    /// <summary>
    /// Kept only so Save can carry over the stock flags of the category being edited; it is null
    /// for a new one.
    /// </summary>
    private readonly ProductCategory? _existing;

    public string Title => _isNew ? "Thêm nhóm sản phẩm" : "Sửa nhóm sản phẩm";
    public bool CanSave => !string.IsNullOrWhiteSpace(Name);

    /// <summary>
    /// Changing Name re-raises CanSave and re-queries SaveCommand, so the button enables as soon as
    /// non-blank text is typed.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSave))][NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name = string.Empty;

    [ObservableProperty] private string _errorMessage = string.Empty;

    public event Action? Saved;
    public event Action? Cancelled;

    public CategoryEditViewModel(ProductCategory? existing, IProductRepository repo)
    {
        _repo   = repo;
        _isNew  = existing == null;
        _existing = existing;
        if (existing != null)
        {
            _originalId   = existing.Id;
            _originalExternalId = existing.ExternalId;
            Name = existing.Name;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            ErrorMessage = string.Empty;
            // A new category is not stock-tracked and shows on the order screens; an edit keeps the
            // stock flags the café's stock screen set.
            var c = new ProductCategory
            {
                Id                = _isNew ? 0 : _originalId,
                ExternalId        = _isNew ? string.Empty : _originalExternalId,
                CreatedByExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty,
                Name              = Name.Trim(),
                InventoryEnabled  = _existing?.InventoryEnabled ?? false,
                OrderVisible      = _existing?.OrderVisible ?? true,
                DefaultStockMode  = _existing?.DefaultStockMode ?? 0
            };
            // Id 0 and an empty ExternalId go to AddCategory, while the original Id and ExternalId
            // let UpdateCategory target the same row.
            if (_isNew) _repo.AddCategory(c); else _repo.UpdateCategory(c);
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            // Saved is not raised here, so the dialog stays open and shows the error.
            ErrorMessage = $"Lỗi lưu nhóm: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
