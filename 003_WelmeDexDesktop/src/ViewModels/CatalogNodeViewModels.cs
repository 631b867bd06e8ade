using System.Collections.ObjectModel;
using System.Globalization;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels;

public enum ManagementMenu
{
    Catalog,
    TableZone,
    Staff
}

/// <summary>
/// A category in the catalogue tree. Its key is the category's external id (or its number when it
/// has none), the form products name their category by; virtual nodes ("Tất cả", "Chưa phân nhóm")
/// bring their own key.
/// </summary>
public sealed class CatalogCategoryNodeViewModel
{
    public CatalogCategoryNodeViewModel(ProductCategory category, bool isVirtual = false, string? virtualKey = null)
    {
        Category = category;
        IsVirtual = isVirtual;
        NodeKey = virtualKey ?? (string.IsNullOrWhiteSpace(category.ExternalId)
            ? category.Id.ToString(CultureInfo.InvariantCulture)
            : category.ExternalId.Trim());
    }

    public ProductCategory Category { get; }
    public bool IsVirtual { get; }
    public string NodeKey { get; }
    public string Name => Category.Name;
    public ObservableCollection<CatalogProductNodeViewModel> Products { get; } = [];
}

/// <summary>A product row of the catalogue, with the extra prices the café's price columns show.</summary>
public sealed class CatalogProductNodeViewModel
{
    public CatalogProductNodeViewModel(Product product)
    {
        Product = product;
    }

    public Product Product { get; }
    public string DisplayName => Product.Name;
    public string CategoryName => Product.CategoryName;
    public decimal Price2 => Product.Price2;
    public decimal Price3 => Product.Price3;
    public decimal Price4 => Product.Price4;
}
