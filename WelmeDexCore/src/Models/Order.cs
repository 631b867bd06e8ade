/*
 * An order on a table and its lines. LineTotal is computed from the line's own Quantity and
 * UnitPrice, e.g. 1.5 × 30000 = 45000. Quantities are decimal, so units that allow fractions fit.
 * ProductType defaults to Drink, the same fallback ProductTypes.Normalize uses for unknown values.
 */
namespace WelmeDex.Core.Models;

public class Order
{
    public string Id { get; set; } = string.Empty;
    public int TableId { get; set; }
    public string TableExternalId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? Note { get; set; }
    public int UserId { get; set; }
    public string UserExternalId { get; set; } = string.Empty;
}

public class OrderLine
{
    public string Id { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal => Quantity * UnitPrice;
    public string? Note { get; set; }
    public int ProductType { get; set; } = ProductTypes.Drink;
    public string? UserExternalId { get; set; }
}
