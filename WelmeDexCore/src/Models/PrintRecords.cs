/*
 * Rows handed to the print-state stores, one per order line and product. Kitchen records hold a
 * decimal quantity and also serve for recording cancellations, while cup-label records count
 * labels as an int.
 */
namespace WelmeDex.Core.Models;

public class KitchenPrintRecord
{
    public string OrderId { get; set; } = string.Empty;
    public string OrderLineId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string? UserExternalId { get; set; }
    public string? Note { get; set; }
}

public class CupLabelPrintRecord
{
    public string OrderId { get; set; } = string.Empty;
    public string OrderLineId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string? UserExternalId { get; set; }
    public string? Note { get; set; }
}
