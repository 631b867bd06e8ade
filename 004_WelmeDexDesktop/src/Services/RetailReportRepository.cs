/*
 * Wraps another report repository, forwarding most calls to it unchanged, and adds two report
 * views. The first is a per-day revenue view that adds cash, transfer, receivable-debt and
 * cost-of-goods amounts read straight from Firebird tables. GetDailyRevenueWithProfit takes daily
 * totals and invoices from the inner repository and maps each order id to its business date. It
 * then reads payments, debts and cost allocations in batches of 100 ids and adds each amount to
 * the row for its order's date. Each of the three reads asks the factory for its own connection.
 * The second view projects top products into display rows.
 */
using System.Globalization;
using System.Linq;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// One report row per calendar date; the amount fields start at zero and GetDailyRevenueWithProfit
/// adds to them.
/// </summary>
public sealed class RetailDailyRevenueReportRow
{
    public DateTime Date { get; set; }
    public int OrderCount { get; set; }
    public decimal Revenue { get; set; }
    public decimal CashAmount { get; set; }
    public decimal TransferAmount { get; set; }
    public decimal DebtAmount { get; set; }
    public decimal CostOfGoods { get; set; }
    /// <summary>
    /// Set when any cost allocation summed into this day was provisional; it chooses which of the
    /// two labels CostStatusDisplay shows.
    /// </summary>
    public bool HasProvisionalCost { get; set; }
    /// <summary>
    /// Computed on every read, e.g. Revenue 500000 and CostOfGoods 320000 give 180000; it goes
    /// negative when cost exceeds revenue.
    /// </summary>
    public decimal GrossProfit => Revenue - CostOfGoods;
    public string DateDisplay => Date.ToString("dd/MM/yyyy");
    public string RevenueDisplay => Core.Formatting.MoneyFormatter.FormatCurrency(Revenue);
    public string CashAmountDisplay => Core.Formatting.MoneyFormatter.FormatCurrency(CashAmount);
    public string TransferAmountDisplay => Core.Formatting.MoneyFormatter.FormatCurrency(TransferAmount);
    public string DebtAmountDisplay => Core.Formatting.MoneyFormatter.FormatCurrency(DebtAmount);
    public string CostOfGoodsDisplay => Core.Formatting.MoneyFormatter.FormatCurrency(CostOfGoods);
    public string GrossProfitDisplay => Core.Formatting.MoneyFormatter.FormatCurrency(GrossProfit);
    public string CostStatusDisplay => HasProvisionalCost ? "Tạm tính (bán âm)" : "Đã chốt FIFO";
}

public sealed class RetailProductSalesReportRow
{
    public string ProductName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal QtySold { get; set; }
    public decimal GrossSales { get; set; }
    public string QtySoldDisplay => Core.Formatting.MoneyFormatter.FormatQuantity(QtySold);
    /// <summary>
    /// Shows the quantity text, a space, then the unit name; a blank or whitespace unit name gives
    /// the quantity text alone.
    /// </summary>
    public string QtySoldWithUnitDisplay => string.IsNullOrWhiteSpace(UnitName) ? QtySoldDisplay : $"{QtySoldDisplay} {UnitName}";
    public string GrossSalesDisplay => Core.Formatting.MoneyFormatter.FormatCurrency(GrossSales);
}

/// <summary>
/// Methods that only forward to the inner repository add no behaviour of their own.
/// </summary>
public sealed class RetailReportRepository : IReportRepository
{
    /// <summary>
    /// Interpolated into the allocation query text rather than bound as a parameter.
    /// </summary>
    private const string AllocationTable = "WELMEDEX_RETAIL_COST_ALLOC";
    /// <summary>
    /// Status value that the debt and allocation queries filter on; rows with any other status are
    /// not counted.
    /// </summary>
    private const int ActiveStatus = 30;
    private readonly IReportRepository _inner;
    private readonly DbConnectionFactory _factory;

    public RetailReportRepository(IReportRepository inner, DbConnectionFactory factory)
    {
        _inner = inner;
        _factory = factory;
    }

    public OverviewStats GetOverview(DateTime today) => _inner.GetOverview(today);
    public IReadOnlyList<DailyRevenue> GetDailyRevenue(DateTime from, DateTime to) => _inner.GetDailyRevenue(from, to);

    public IReadOnlyList<RetailDailyRevenueReportRow> GetDailyRevenueWithProfit(DateTime from, DateTime to)
    {
        // Keyed by the date part only; two inner rows with the same date would make ToDictionary
        // throw.
        var rows = GetDailyRevenue(from, to)
            .ToDictionary(
                row => row.Date.Date,
                row => new RetailDailyRevenueReportRow
                {
                    Date = row.Date.Date,
                    OrderCount = row.OrderCount,
                    Revenue = row.Revenue
                });

        // Maps order id to business date without regard to case; these ids are the only ones the
        // three reads below query.
        var invoices = _inner.GetInvoices(from, to)
            .ToDictionary(
                invoice => invoice.OrderId,
                invoice => invoice.BusinessDate.Date,
                StringComparer.OrdinalIgnoreCase);

        // A payment is skipped when its order has no invoice or its date has no revenue row;
        // methods other than cash and transfer are not added to either column.
        foreach (var payment in ReadSalePayments(invoices.Keys))
        {
            if (!invoices.TryGetValue(payment.OrderId, out var date) || !rows.TryGetValue(date, out var row)) continue;
            if (IsCashMethod(payment.Method)) row.CashAmount += payment.Amount;
            else if (IsTransferMethod(payment.Method)) row.TransferAmount += payment.Amount;
        }

        // Uses the same skip rule as payments, so debt never creates a row.
        foreach (var debt in ReadSaleDebts(invoices.Keys))
        {
            if (!invoices.TryGetValue(debt.OrderId, out var date) || !rows.TryGetValue(date, out var row)) continue;
            row.DebtAmount += debt.Amount;
        }

        // Unlike payments and debts, a cost allocation on a date with no revenue row creates one.
        // The day can then show cost with zero orders and zero revenue.
        foreach (var item in ReadSalesAllocations(invoices.Keys))
        {
            if (!invoices.TryGetValue(item.OrderId, out var date)) continue;
            if (!rows.TryGetValue(date, out var row))
            {
                row = new RetailDailyRevenueReportRow { Date = date };
                rows[date] = row;
            }

            row.CostOfGoods += item.CostAmount;
            // Uses OR so that one provisional order keeps the whole day flagged.
            row.HasProvisionalCost |= item.IsProvisional;
        }

        // Rows are returned in ascending date order, including any created by allocations.
        return rows.Values.OrderBy(row => row.Date).ToList();
    }

    public IReadOnlyList<ProductSales> GetTopProducts(DateTime from, DateTime to, int top = 20) => _inner.GetTopProducts(from, to, top);

    /// <summary>
    /// Copies each inner top-product row into a display row, renaming Revenue to GrossSales.
    /// </summary>
    public IReadOnlyList<RetailProductSalesReportRow> GetTopProductsReport(DateTime from, DateTime to, int top = 20)
    {
        return GetTopProducts(from, to, top)
            .Select(row => new RetailProductSalesReportRow
            {
                ProductName = row.ProductName,
                CategoryName = row.CategoryName,
                UnitName = row.UnitName,
                QtySold = row.QtySold,
                GrossSales = row.Revenue
            })
            .ToList();
    }

    public IReadOnlyList<OrderSummary> GetOrderHistory(DateTime from, DateTime to, string? search = null) => _inner.GetOrderHistory(from, to, search);
    public IReadOnlyList<OrderLine> GetOrderLines(string orderId) => _inner.GetOrderLines(orderId);
    public IReadOnlyList<InvoiceSummary> GetInvoices(DateTime? from, DateTime? to) => _inner.GetInvoices(from, to);
    public IReadOnlyList<InvoiceLine> GetInvoiceLines(string orderId) => _inner.GetInvoiceLines(orderId);
    public void CancelInvoice(string orderId) => _inner.CancelInvoice(orderId);

    /// <summary>
    /// Returns one entry per order id and payment method, with amounts summed by the database.
    /// </summary>
    private IReadOnlyList<SalePayment> ReadSalePayments(IEnumerable<string> orderIds)
    {
        var ids = NormalizeOrderIds(orderIds);
        // An empty id set returns before any connection is requested.
        if (ids.Count == 0) return [];

        using var connection = _factory.CreateConnection();
        var values = new List<SalePayment>();

        // Ids are split into batches of 100, e.g. 250 ids run three queries of 100, 100 and 50,
        // all on the same connection.
        for (var offset = 0; offset < ids.Count; offset += 100)
        {
            var batch = ids.Skip(offset).Take(100).ToList();
            using var command = connection.CreateCommand();
            var names = AddOrderIdParameters(command, batch);
            // Only the generated parameter names are placed in the SQL; the id values themselves
            // are bound as parameters.
            command.CommandText = $@"SELECT ORDERID, METHOD, COALESCE(SUM(AMOUNT), 0)
FROM WELMEDEX_PAYMENT
WHERE ORDERID IN ({string.Join(", ", names)})
GROUP BY ORDERID, METHOD";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                values.Add(new SalePayment(
                    ReadText(reader, 0),
                    ReadText(reader, 1),
                    reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture)));
            }
        }

        return values;
    }

    /// <summary>
    /// Returns the summed amount of active receivable documents per sales order, keyed by
    /// SOURCE_ID.
    /// </summary>
    private IReadOnlyList<SaleDebt> ReadSaleDebts(IEnumerable<string> orderIds)
    {
        var ids = NormalizeOrderIds(orderIds);
        if (ids.Count == 0) return [];

        using var connection = _factory.CreateConnection();
        var values = new List<SaleDebt>();

        for (var offset = 0; offset < ids.Count; offset += 100)
        {
            var batch = ids.Skip(offset).Take(100).ToList();
            using var command = connection.CreateCommand();
            var names = AddOrderIdParameters(command, batch);
            command.CommandText = $@"SELECT SOURCE_ID, COALESCE(SUM(DOCUMENT_AMOUNT), 0)
FROM WELMEDEX_RETAIL_DEBT_DOCUMENT
WHERE DEBT_TYPE = @debtType
  AND SOURCE_TYPE = @sourceType
  AND STATUS = @status
  AND SOURCE_ID IN ({string.Join(", ", names)})
GROUP BY SOURCE_ID";
            command.Parameters.Add("@debtType", FbDbType.VarChar).Value = "RECEIVABLE";
            command.Parameters.Add("@sourceType", FbDbType.VarChar).Value = "SALES_ORDER";
            command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                values.Add(new SaleDebt(
                    ReadText(reader, 0),
                    reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture)));
            }
        }

        return values;
    }

    /// <summary>
    /// Returns the active sales cost per order, plus a flag that is true only when the largest
    /// IS_PROVISIONAL in that order's group equals 1.
    /// </summary>
    private IReadOnlyList<SalesAllocation> ReadSalesAllocations(IEnumerable<string> orderIds)
    {
        var ids = NormalizeOrderIds(orderIds);
        if (ids.Count == 0) return [];

        using var connection = _factory.CreateConnection();
        var values = new List<SalesAllocation>();

        for (var offset = 0; offset < ids.Count; offset += 100)
        {
            var batch = ids.Skip(offset).Take(100).ToList();
            using var command = connection.CreateCommand();
            // Builds its own @p0, @p1… names instead of calling AddOrderIdParameters; they do not
            // collide with @sourceType or @status.
            var names = new List<string>(batch.Count);
            for (var i = 0; i < batch.Count; i++)
            {
                var name = $"@p{i}";
                names.Add(name);
                command.Parameters.Add(name, FbDbType.VarChar).Value = batch[i];
            }

            command.CommandText = $@"SELECT DOCUMENT_ID,
       COALESCE(SUM(COST_AMOUNT), 0),
       COALESCE(MAX(IS_PROVISIONAL), 0)
FROM {AllocationTable}
WHERE SOURCE_TYPE = @sourceType
  AND STATUS = @status
  AND DOCUMENT_ID IN ({string.Join(", ", names)})
GROUP BY DOCUMENT_ID";
            command.Parameters.Add("@sourceType", FbDbType.VarChar).Value = "SALES";
            command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL flag column reads as not provisional.
                values.Add(new SalesAllocation(
                    ReadText(reader, 0),
                    reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture),
                    !reader.IsDBNull(2) && Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture) == 1));
            }
        }

        return values;
    }

    /// <summary>
    /// Drops blank ids, trims the rest and removes case-insensitive duplicates, keeping the first,
    /// e.g. [" A1", "a1", ""] becomes ["A1"].
    /// </summary>
    private static List<string> NormalizeOrderIds(IEnumerable<string> orderIds)
        => orderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Adds one VarChar parameter per id and returns the names in the same order as the ids, for
    /// use in an IN list.
    /// </summary>
    private static IReadOnlyList<string> AddOrderIdParameters(FbCommand command, IReadOnlyList<string> ids)
    {
        var names = new List<string>(ids.Count);
        for (var i = 0; i < ids.Count; i++)
        {
            var name = $"@orderId{i}";
            names.Add(name);
            command.Parameters.Add(name, FbDbType.VarChar).Value = ids[i];
        }

        return names;
    }

    /// <summary>
    /// Compares the trimmed method without regard to case; ReadText turns NULL into an empty
    /// string, which matches neither method.
    /// </summary>
    private static bool IsCashMethod(string method) => string.Equals(method.Trim(), "cash", StringComparison.OrdinalIgnoreCase);
    private static bool IsTransferMethod(string method) => string.Equals(method.Trim(), "transfer", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// NULL becomes an empty string and any other text is trimmed, so ids read back here match the
    /// trimmed invoice keys.
    /// </summary>
    private static string ReadText(FbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal).Trim();

    /// <summary>
    /// Holds one result row of each query; OrderId is the trimmed id read back from the database.
    /// </summary>
    private sealed record SalesAllocation(string OrderId, decimal CostAmount, bool IsProvisional);
    private sealed record SalePayment(string OrderId, string Method, decimal Amount);
    private sealed record SaleDebt(string OrderId, decimal Amount);
}
