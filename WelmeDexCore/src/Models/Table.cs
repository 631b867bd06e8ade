/*
 * Zones, tables and the row each table shows in the table grid. Zone and TableSummary carry string
 * external ids next to int ids, while Table has only int ids.
 */
namespace WelmeDex.Core.Models;

public class Zone
{
    public int Id { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class Table
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ZoneId { get; set; }
}

public class TableSummary
{
    public int TableId { get; set; }
    public string TableExternalId { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public int ZoneId { get; set; }
    public string ZoneExternalId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable along with OccupiedAt; ItemQuantity is decimal because line quantities are decimal.
    /// </summary>
    public string? OrderId { get; set; }
    public DateTime? OccupiedAt { get; set; }
    public decimal Total { get; set; }
    public decimal ItemQuantity { get; set; }
}
