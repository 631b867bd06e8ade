using System.Collections.ObjectModel;
using System.Globalization;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels;

public enum ManagementMenu
{
    Catalog,
    Customers,
    Suppliers,
    Debts,
    Staff
}

/// <summary>
/// A category in the catalogue tree. Its key is the category's external id (or its number when it
/// has none), the form products name their category by; virtual nodes ("Tất cả", "Chưa phân nhóm")
/// bring their own key.
/// </summary>
public sealed class CatalogCategoryNodeViewModel
{
    public CatalogCategoryNodeViewModel(ProductCategory category, bool isVirtual = false, string? nodeKey = null)
    {
        Category = category;
        IsVirtual = isVirtual;
        NodeKey = nodeKey ?? (string.IsNullOrWhiteSpace(category.ExternalId)
            ? category.Id.ToString(CultureInfo.InvariantCulture)
            : category.ExternalId.Trim());
    }

    public ProductCategory Category { get; }
    public bool IsVirtual { get; }
    public string NodeKey { get; }
    public string Name => Category.Name;
    public ObservableCollection<CatalogProductNodeViewModel> Products { get; } = [];
}

public sealed class CatalogProductNodeViewModel
{
    public CatalogProductNodeViewModel(Product product, string? productCode)
    {
        Product = product;
        ProductCode = productCode ?? string.Empty;
    }

    public Product Product { get; }
    public string ProductCode { get; }
    public string DisplayName => ProductCode.Length == 0 ? Product.Name : $"{ProductCode} - {Product.Name}";
    public string CategoryName => Product.CategoryName;
}
