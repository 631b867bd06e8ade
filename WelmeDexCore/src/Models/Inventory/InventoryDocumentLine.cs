namespace WelmeDex.Core.Models.Inventory;

/// <summary>One product on a stock import or export document, with its stock when it was picked.</summary>
public class InventoryDocumentLine
{
    public string ProductExternalId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal CurrentStock { get; set; }
    public decimal MinStock { get; set; }
    public int StockMode { get; set; }
    public decimal LineTotal => Quantity * UnitPrice;
    public string Note { get; set; } = string.Empty;
}
