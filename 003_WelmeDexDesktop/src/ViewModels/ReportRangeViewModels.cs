/*
 * Shares date-range handling among the report screens. The base class keeps an inclusive day
 * range, rejects a start after the end, and passes subclasses a half-open range from the first
 * day's midnight to the midnight after the last day. Each subclass clears its collection, fills it
 * from the repository and raises the totals it sums from those rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models.Reports;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>A report over a range of days (both ends included), with the usual quick ranges.</summary>
public abstract partial class ReportRangeViewModel : ObservableObject
{
    protected ReportRangeViewModel(IReportRepository repo) => Repo = repo;

    protected IReportRepository Repo { get; }

    /// <summary>
    /// Defaults to the last seven days, today included.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-6);
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private string _errorMessage = string.Empty;

    [RelayCommand]
    private void Load()
    {
        ErrorMessage = string.Empty;
        // Only dates are compared, so the time of day never rejects a range.
        if (DateFrom.Date > DateTo.Date)
        {
            ErrorMessage = "Ngày bắt đầu không được lớn hơn ngày kết thúc.";
            return;
        }

        try
        {
            // 1 to 7 March becomes 1 March 00:00 up to, but not including, 8 March 00:00.
            LoadRange(DateFrom.Date, DateTo.Date.AddDays(1));
        }
        catch (Exception ex)
        {
            // Subclasses clear their rows before reading, so a failed read leaves them empty or
            // partly filled.
            ErrorMessage = "Lỗi tải báo cáo: " + ex.Message;
        }
    }

    /// <summary>"today", "week" (the last seven days), "month" (this month so far) or "lastmonth".</summary>
    [RelayCommand]
    private void SetRange(string? range)
    {
        var today = DateTime.Today;
        // For "lastmonth" on 15 March, the range is 1 February to the day before 1 March. Any
        // other value, including "week" and null, gives the last seven days.
        var month = new DateTime(today.Year, today.Month, 1);
        (DateFrom, DateTo) = range switch
        {
            "today" => (today, today),
            "month" => (month, today),
            "lastmonth" => (month.AddMonths(-1), month.AddDays(-1)),
            _ => (today.AddDays(-6), today),
        };
        // Loads at once after the range changes.
        Load();
    }

    /// <summary>Loads the rows dated from <paramref name="from"/> up to (not including) <paramref name="to"/>.</summary>
    protected abstract void LoadRange(DateTime from, DateTime to);
}

/// <summary>Paid orders and revenue per day.</summary>
public sealed class RevenueViewModel(IReportRepository repo) : ReportRangeViewModel(repo)
{
    public ObservableCollection<DailyRevenue> Rows { get; } = [];
    public int TotalOrders => Rows.Sum(row => row.OrderCount);
    public string TotalRevenueDisplay => MoneyFormatter.FormatCurrency(Rows.Sum(row => row.Revenue));

    protected override void LoadRange(DateTime from, DateTime to)
    {
        Rows.Clear();
        foreach (var row in Repo.GetDailyRevenue(from, to)) Rows.Add(row);
        // The totals are sums over the rows, so they are raised after the rows are filled.
        OnPropertyChanged(nameof(TotalOrders));
        OnPropertyChanged(nameof(TotalRevenueDisplay));
    }
}

/// <summary>The twenty best-selling products by quantity.</summary>
public sealed class TopProductsViewModel(IReportRepository repo) : ReportRangeViewModel(repo)
{
    public ObservableCollection<ProductSales> Items { get; } = [];
    public string TotalRevenueDisplay => MoneyFormatter.FormatCurrency(Items.Sum(item => item.Revenue));

    protected override void LoadRange(DateTime from, DateTime to)
    {
        Items.Clear();
        foreach (var item in Repo.GetTopProducts(from, to, 20)) Items.Add(item);
        OnPropertyChanged(nameof(TotalRevenueDisplay));
    }
}
