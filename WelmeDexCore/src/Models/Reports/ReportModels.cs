/*
 * Result rows for the report store: overview counters, revenue per day, product sales, order
 * history and invoices with their lines. InvoiceSummary adds display strings for a grid: the date
 * from BusinessDate as dd/MM/yyyy, the start and end times as HH:mm, and the total through
 * MoneyFormatter.
 */
using WelmeDex.Core.Formatting;

namespace WelmeDex.Core.Models.Reports;

public class OverviewStats
{
    public int TodayOrders { get; set; }
    public decimal TodayRevenue { get; set; }
    public int MonthOrders { get; set; }
    public decimal MonthRevenue { get; set; }
    public string? TopProductToday { get; set; }
    public decimal AvgOrderValue { get; set; }
}

public class DailyRevenue
{
    public DateTime Date { get; set; }
    public int OrderCount { get; set; }
    public decimal Revenue { get; set; }
}

public class ProductSales
{
    public string ProductName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    /// <summary>
    /// Decimal because sold quantities may be fractional, e.g. 2.5 of a weighed item.
    /// </summary>
    public decimal QtySold { get; set; }
    public decimal Revenue { get; set; }
}

public class OrderSummary
{
    public string OrderId { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string CashierName { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public decimal Total { get; set; }
}

public class InvoiceSummary
{
    public string OrderId { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public DateTime StartTime { get; set; }
    /// <summary>
    /// Nullable; when it is null, EndTimeDisplay gives an empty string rather than a time.
    /// </summary>
    public DateTime? EndTime { get; set; }
    public DateTime BusinessDate { get; set; }
    public string CashierName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string OrderNote { get; set; } = string.Empty;
    /// <summary>
    /// The date comes from BusinessDate, not StartTime, so the shown day is the business day even
    /// when it differs from the clock date. The "/" and ":" in these formats are the current
    /// culture's date and time separators, so a culture that uses dots shows dots.
    /// </summary>
    public string DateDisplay => BusinessDate.ToString("dd/MM/yyyy");
    public string StartTimeDisplay => StartTime.ToString("HH:mm");
    public string EndTimeDisplay => EndTime?.ToString("HH:mm") ?? string.Empty;
    public string TotalDisplay => MoneyFormatter.FormatCurrency(Total);
}

public class InvoiceLine
{
    public string Id { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Stored, not computed from Quantity and UnitPrice; ProductType defaults to Drink, as on
    /// OrderLine.
    /// </summary>
    public decimal LineTotal { get; set; }
    public string? Note { get; set; }
    public int ProductType { get; set; } = ProductTypes.Drink;
}
