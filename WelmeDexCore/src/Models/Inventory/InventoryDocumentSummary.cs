namespace WelmeDex.Core.Models.Inventory;

/// <summary>A saved stock document (TNHAPXUAT) with the total of its lines.</summary>
public class InventoryDocumentSummary
{
    public string ExternalId { get; set; } = string.Empty;
    public string DirectionName { get; set; } = string.Empty;
    public string DocumentNo { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public string Note { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
}
