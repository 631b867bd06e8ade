namespace WelmeDex.Core.Models.Inventory;

/// <summary>A product's stock now: manual documents in and out, less what sales took out.</summary>
public class InventoryStockItem
{
    public string ProductExternalId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal CurrentStock { get; set; }
    public decimal LastImportPrice { get; set; }
    public decimal SalePrice { get; set; }
    public bool IsManaged { get; set; }
    public bool HasImportMovement { get; set; }
    public bool IsInventoryCategory { get; set; }
    public bool IsOrderVisible { get; set; } = true;
    public int CategoryDefaultStockMode { get; set; }
    public int StockMode { get; set; }
    public string StockModeName => InventoryStockModes.GetName(StockMode);
    public decimal MinStock { get; set; }
    public decimal EstimatedValue => Math.Max(0m, CurrentStock) * LastImportPrice;
    public bool IsOutOfStock => CurrentStock <= 0m;
    /// <summary>At or under the item's minimum; an item without a minimum is never low.</summary>
    public bool IsLowStock => MinStock > 0m && !IsOutOfStock && CurrentStock <= MinStock;
}
