using WelmeDex.Core.Models;

namespace WelmeDex.Core.Interfaces;

/// <summary>
/// Categories, products and units. Category 0 in GetByCategory means every category;
/// orderVisibleOnly keeps only what the order screens may show.
/// </summary>
public interface IProductRepository
{
    IReadOnlyList<ProductCategory> GetCategories(bool orderVisibleOnly = false);
    IReadOnlyList<Product> GetByCategory(int categoryId, bool orderVisibleOnly = false);
    IReadOnlyList<ProductUnit> GetUnits();
    void AddCategory(ProductCategory category);
    void UpdateCategory(ProductCategory category);
    void DeleteCategory(string categoryExternalId);
    bool CategoryHasProducts(string categoryExternalId);
    void SaveCategoryOrder(IReadOnlyList<string> categoryExternalIdsInOrder);
    void AddProduct(Product product);
    void UpdateProduct(Product product);
    void DeleteProduct(string productExternalId);
    bool ProductHasOpenOrders(string productExternalId);
    void AddUnit(ProductUnit unit);
    void UpdateUnit(ProductUnit unit);
    void DeleteUnit(string unitExternalId);
    bool UnitHasProducts(string unitExternalId);
}
