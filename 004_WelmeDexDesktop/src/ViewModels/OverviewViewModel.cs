/*
 * Loads a dashboard snapshot from the report repository and exposes it as bindable KPI values, a
 * seven-day revenue column chart and a ranked list of today's top five products. The constructor
 * calls Load at once, and the generated LoadCommand reruns it. Load fills the KPI properties first
 * and only then rebuilds the chart and the list, so a failing overview query skips both and shows
 * its message in ErrorMessage. Chart and list failures are swallowed, leaving the KPIs visible.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Interfaces;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace WelmeDex.Desktop.ViewModels;

public partial class OverviewViewModel : ObservableObject
{
    private readonly IReportRepository _repo;

    // ── KPI cards ─────────────────────────────────────────────────────────────
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TodayRevenueDisplay))] private decimal _todayRevenue;
    [ObservableProperty] private int     _todayOrders;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MonthRevenueDisplay))] private decimal _monthRevenue;
    [ObservableProperty] private int     _monthOrders;
    [ObservableProperty] private string  _topProductToday = "-";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(AvgOrderDisplay))]     private decimal _avgOrderValue;
    [ObservableProperty] private bool    _isLoading;
    [ObservableProperty] private string  _errorMessage = string.Empty;

    public string TodayRevenueDisplay => MoneyFormatter.FormatCurrency(TodayRevenue);
    public string MonthRevenueDisplay => MoneyFormatter.FormatCurrency(MonthRevenue);
    public string AvgOrderDisplay     => MoneyFormatter.FormatCurrency(AvgOrderValue);
    /// <summary>
    /// Computed at each read with no change notification, so a bound view keeps the date it read
    /// until it rereads.
    /// </summary>
    public string TodayDate           => DateTime.Today.ToString("dd/MM/yyyy");

    // ── Chart: 7-day revenue bar ──────────────────────────────────────────────
    public ISeries[]  WeekSeries   { get; private set; } = Array.Empty<ISeries>();
    public Axis[]     WeekXAxes    { get; private set; } = Array.Empty<Axis>();

    // ── Top 5 products today ──────────────────────────────────────────────────
    public ObservableCollection<TopProductItem> TopTodayItems { get; } = new();

    public OverviewViewModel(IReportRepository repo)
    {
        _repo = repo;
        // Runs synchronously during construction, so the repository is queried before the view
        // binds, and errors end up in ErrorMessage rather than escaping the constructor.
        Load();
    }

    /// <summary>
    /// RelayCommand generates a LoadCommand property wrapping this method for the view's refresh
    /// action.
    /// </summary>
    [RelayCommand]
    private void Load()
    {
        ErrorMessage = string.Empty;
        IsLoading    = true;
        try
        {
            var ov = _repo.GetOverview(DateTime.Today);
            TodayRevenue  = ov.TodayRevenue;
            TodayOrders   = ov.TodayOrders;
            MonthRevenue  = ov.MonthRevenue;
            MonthOrders   = ov.MonthOrders;
            // Blank or whitespace names fall back to the same "-" placeholder the field starts
            // with.
            TopProductToday = string.IsNullOrWhiteSpace(ov.TopProductToday) ? "-" : ov.TopProductToday;
            AvgOrderValue = ov.AvgOrderValue;

            LoadWeekChart();
            LoadTopToday();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally { IsLoading = false; }
    }

    private void LoadWeekChart()
    {
        try
        {
            // The start is six days back and the end is tomorrow's midnight: with today the 10th,
            // the range runs from the 4th to the start of the 11th, so today is included.
            var from = DateTime.Today.AddDays(-6);
            var to   = DateTime.Today.AddDays(1);
            var rows = _repo.GetDailyRevenue(from, to);

            // Values and labels are both taken from the same rows in the same order, so bar i
            // matches label i; the bar count equals the rows returned, and days missing from the
            // result are not filled in.
            WeekSeries = new ISeries[]
            {
                new ColumnSeries<decimal>
                {
                    Name   = "Doanh thu",
                    Values = rows.Select(d => d.Revenue).ToArray(),
                    Fill   = new SolidColorPaint(SKColor.Parse("#1D4ED8")),
                    MaxBarWidth = 36,
                    Rx = 4, Ry = 4,
                }
            };

            WeekXAxes = new[]
            {
                new Axis
                {
                    // For example, 5 March renders as "05/3".
                    Labels = rows.Select(d => d.Date.ToString("dd/M")).ToArray(),
                    TextSize = 11,
                    LabelsRotation = -25,
                }
            };

            // Both arrays have private setters without notification, so these calls are what make
            // the chart redraw.
            OnPropertyChanged(nameof(WeekSeries));
            OnPropertyChanged(nameof(WeekXAxes));
        }
        catch { /* chart is best-effort */ }
    }

    private void LoadTopToday()
    {
        try
        {
            // Cleared before the query, so a failing query leaves an empty list rather than
            // yesterday's stale rows.
            TopTodayItems.Clear();
            var rows = _repo.GetTopProducts(DateTime.Today, DateTime.Today.AddDays(1), 5);
            // Ranks start at 1 and follow the order the repository returns.
            int rank = 0;
            foreach (var r in rows)
            {
                rank++;
                TopTodayItems.Add(new TopProductItem(rank, r.ProductName, r.QtySold, r.UnitName));
            }
        }
        catch { /* best-effort */ }
    }
}

/// <summary>
/// Immutable row for the top-products list: rank becomes "#1", "#2" and so on, and QtyDisplay
/// appends the unit name only when one is given.
/// </summary>
public sealed class TopProductItem
{
    public TopProductItem(int rank, string name, decimal qty, string unitName)
    {
        RankLabel = $"#{rank}";
        Name      = name;
        Qty       = qty;
        _unitName = unitName;
    }

    public string RankLabel { get; }
    public string Name      { get; }
    public decimal Qty      { get; }

    private readonly string _unitName;
    public string QtyDisplay => string.IsNullOrWhiteSpace(_unitName)
        ? MoneyFormatter.FormatQuantity(Qty)
        : $"{MoneyFormatter.FormatQuantity(Qty)} {_unitName}";
}
