/*
 * Backs a revenue report screen: it loads daily revenue and profit rows for a date range from
 * RetailReportRepository, keeps them in Rows, and exposes summed totals, a two-series column chart
 * and Excel/PDF export commands. Load is the single refresh path. The constructor, every change to
 * DateFrom or DateTo, and each preset range command reach it. It rebuilds Rows, raises change
 * notices for the computed totals and replaces the chart arrays. Presets set both dates under
 * _suppressLoad, so only one load runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Desktop.Services;
using WelmeDex.Core.Formatting;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Win32;
using SkiaSharp;

namespace WelmeDex.Desktop.ViewModels;

public partial class RevenueViewModel : ObservableObject
{
    private readonly RetailReportRepository _repo;
    /// <summary>
    /// While true, the date change hooks skip Load so SetDateRange can assign both ends before one
    /// reload.
    /// </summary>
    private bool _suppressLoad;

    [ObservableProperty]
    private DateTime _dateFrom = DateTime.Today.AddDays(-6);

    [ObservableProperty]
    private DateTime _dateTo = DateTime.Today;

    public ObservableCollection<RetailDailyRevenueReportRow> Rows { get; } = [];
    public ISeries[] ChartSeries { get; private set; } = [];
    public Axis[] XAxes { get; private set; } = [];

    /// <summary>
    /// Each total is recomputed from Rows on every read and has no backing field, so
    /// NotifyTotalsChanged must run after Rows changes.
    /// </summary>
    public decimal TotalRevenue => Rows.Sum(r => r.Revenue);
    public string TotalRevenueDisplay => MoneyFormatter.FormatCurrency(TotalRevenue);

    public decimal TotalCashAmount => Rows.Sum(r => r.CashAmount);
    public string TotalCashAmountDisplay => MoneyFormatter.FormatCurrency(TotalCashAmount);

    public decimal TotalTransferAmount => Rows.Sum(r => r.TransferAmount);
    public string TotalTransferAmountDisplay => MoneyFormatter.FormatCurrency(TotalTransferAmount);

    public decimal TotalDebtAmount => Rows.Sum(r => r.DebtAmount);
    public string TotalDebtAmountDisplay => MoneyFormatter.FormatCurrency(TotalDebtAmount);

    public decimal TotalCostOfGoods => Rows.Sum(r => r.CostOfGoods);
    public string TotalCostOfGoodsDisplay => MoneyFormatter.FormatCurrency(TotalCostOfGoods);

    public decimal TotalGrossProfit => Rows.Sum(r => r.GrossProfit);
    public string TotalGrossProfitDisplay => MoneyFormatter.FormatCurrency(TotalGrossProfit);

    public int TotalOrders => Rows.Sum(r => r.OrderCount);

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// The field initializers set the default dates without the change hooks, so this explicit Load
    /// is what fills the screen first.
    /// </summary>
    public RevenueViewModel(RetailReportRepository repo)
    {
        _repo = repo;
        Load();
    }

    [RelayCommand]
    private void Load()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // An inverted range clears the rows, chart and totals so nothing stale stays on screen,
        // and the repository is not called.
        if (DateFrom.Date > DateTo.Date)
        {
            ErrorMessage = "Ngày bắt đầu không được lớn hơn ngày kết thúc.";
            Rows.Clear();
            BuildChart([]);
            NotifyTotalsChanged();
            return;
        }

        IsLoading = true;
        try
        {
            // The end passed is the start of the day after DateTo. For example, DateTo 10/05
            // becomes 11/05 00:00, so rows from late on DateTo are still in range.
            var rows = _repo.GetDailyRevenueWithProfit(DateFrom.Date, DateTo.Date.AddDays(1));
            Rows.Clear();
            foreach (var row in rows)
                Rows.Add(row);
            // Totals are announced only after all rows are added, so bindings read the full sums.
            NotifyTotalsChanged();
            BuildChart(rows);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            Rows.Clear();
            BuildChart([]);
            NotifyTotalsChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ExportExcel()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // Exporting an empty report is refused before any dialog opens.
        if (Rows.Count == 0)
        {
            ErrorMessage = "Không có dữ liệu để xuất.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Xuất báo cáo doanh thu",
            FileName = $"bao-cao-doanh-thu-{DateFrom:yyyyMMdd}-{DateTo:yyyyMMdd}.xlsx",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx"
        };

        // A cancelled dialog returns quietly and leaves both messages empty.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            ReportExportService.ExportRevenueExcel(dialog.FileName, Rows, DateFrom.Date, DateTo.Date);
            StatusMessage = "Đã xuất báo cáo: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xuất báo cáo: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ExportPdf()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        if (Rows.Count == 0)
        {
            ErrorMessage = "Không có dữ liệu để xuất.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Xuất báo cáo doanh thu PDF",
            FileName = $"bao-cao-doanh-thu-{DateFrom:yyyyMMdd}-{DateTo:yyyyMMdd}.pdf",
            Filter = "PDF (*.pdf)|*.pdf"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            ReportExportService.ExportRevenuePdf(dialog.FileName, Rows, DateFrom.Date, DateTo.Date);
            StatusMessage = "Đã xuất báo cáo: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xuất báo cáo PDF: " + ex.Message;
        }
    }

    [RelayCommand]
    private void SetToday()
    {
        SetDateRange(DateTime.Today, DateTime.Today);
    }

    [RelayCommand]
    private void SetThisWeek()
    {
        // Seven days including today, which matches the initial DateFrom/DateTo defaults.
        SetDateRange(DateTime.Today.AddDays(-6), DateTime.Today);
    }

    [RelayCommand]
    private void SetThisMonth()
    {
        var from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        SetDateRange(from, DateTime.Today);
    }

    [RelayCommand]
    private void SetLastMonth()
    {
        var firstOfThisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var firstOfLastMonth = firstOfThisMonth.AddMonths(-1);
        // One month after the first of last month, minus a day, gives the last day of last month.
        // For example, from 15/03 this gives 01/02 to 28/02, or 29/02 in a leap year.
        var lastDayOfLastMonth = firstOfLastMonth.AddMonths(1).AddDays(-1);
        SetDateRange(firstOfLastMonth, lastDayOfLastMonth);
    }

    /// <summary>
    /// Both series and the axis labels are projected from the same list in order, so index i of
    /// each refers to the same day.
    /// </summary>
    private void BuildChart(IReadOnlyList<RetailDailyRevenueReportRow> data)
    {
        ChartSeries =
        [
            new ColumnSeries<decimal>
            {
                Name = "Doanh thu",
                Values = data.Select(d => d.Revenue).ToArray(),
                Fill = new SolidColorPaint(SKColor.Parse("#1565C0")),
                MaxBarWidth = 40
            },
            new ColumnSeries<decimal>
            {
                Name = "Lợi nhuận",
                Values = data.Select(d => d.GrossProfit).ToArray(),
                Fill = new SolidColorPaint(SKColor.Parse("#16A34A")),
                MaxBarWidth = 40
            }
        ];

        XAxes =
        [
            new Axis
            {
                Labels = data.Select(d => d.Date.ToString("dd/MM")).ToArray(),
                LabelsRotation = -30
            }
        ];

        // ChartSeries and XAxes are plain properties replaced with new arrays, so the chart only
        // redraws on these explicit notices.
        OnPropertyChanged(nameof(ChartSeries));
        OnPropertyChanged(nameof(XAxes));
    }

    /// <summary>
    /// Without suppression, assigning DateFrom first could briefly form an inverted range and show
    /// a spurious error. For example, when going from last month to today, From would become today
    /// while To is still last month's end. It would also trigger two loads.
    /// </summary>
    private void SetDateRange(DateTime from, DateTime to)
    {
        _suppressLoad = true;
        DateFrom = from;
        DateTo = to;
        _suppressLoad = false;
        Load();
    }

    partial void OnDateFromChanged(DateTime value)
    {
        if (!_suppressLoad)
            Load();
    }

    partial void OnDateToChanged(DateTime value)
    {
        if (!_suppressLoad)
            Load();
    }

    private void NotifyTotalsChanged()
    {
        OnPropertyChanged(nameof(TotalRevenue));
        OnPropertyChanged(nameof(TotalRevenueDisplay));
        OnPropertyChanged(nameof(TotalCashAmount));
        OnPropertyChanged(nameof(TotalCashAmountDisplay));
        OnPropertyChanged(nameof(TotalTransferAmount));
        OnPropertyChanged(nameof(TotalTransferAmountDisplay));
        OnPropertyChanged(nameof(TotalDebtAmount));
        OnPropertyChanged(nameof(TotalDebtAmountDisplay));
        OnPropertyChanged(nameof(TotalCostOfGoods));
        OnPropertyChanged(nameof(TotalCostOfGoodsDisplay));
        OnPropertyChanged(nameof(TotalGrossProfit));
        OnPropertyChanged(nameof(TotalGrossProfitDisplay));
        OnPropertyChanged(nameof(TotalOrders));
    }
}
