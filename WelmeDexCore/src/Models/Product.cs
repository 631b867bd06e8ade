namespace WelmeDex.Core.Models;

/// <summary>
/// A catalogue product (DMATHANG). Id is the int the screens key on, ExternalId the stored key; the
/// category and unit fields are read along with it.
/// </summary>
public class Product
{
    public int Id { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal Price2 { get; set; }
    public decimal Price3 { get; set; }
    public decimal Price4 { get; set; }
    public decimal ImportPrice { get; set; }
    public int ProductType { get; set; } = ProductTypes.Drink;
    public string ProductTypeName => ProductTypes.GetName(ProductType);
    public int CategoryId { get; set; }
    public string CategoryExternalId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public bool CategoryInventoryEnabled { get; set; }
    public bool CategoryOrderVisible { get; set; } = true;
    public int CategoryDefaultStockMode { get; set; }
    public int UnitId { get; set; }
    public string UnitExternalId { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public bool UnitAllowsDecimalQuantity { get; set; }
    public string CreatedByExternalId { get; set; } = string.Empty;
}

/// <summary>A product category (DNHOMMATHANG) with its WELMEDEX_CATEGORY_CONFIG flags.</summary>
public class ProductCategory
{
    public int Id { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool InventoryEnabled { get; set; }
    public bool OrderVisible { get; set; } = true;
    public int DefaultStockMode { get; set; }
    public string CreatedByExternalId { get; set; } = string.Empty;
}

/// <summary>A unit of measure (DDONVITINH).</summary>
public class ProductUnit
{
    public int Id { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool AllowDecimalQuantity { get; set; }
    public string CreatedByExternalId { get; set; } = string.Empty;
}
