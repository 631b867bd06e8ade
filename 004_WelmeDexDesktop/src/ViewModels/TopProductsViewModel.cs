/*
 * Loads up to 20 top-selling products for an inclusive date range into Items, shows quantity and
 * gross-sales totals over them, and exports the loaded rows to Excel or PDF. Load runs from the
 * constructor and again whenever either date changes. The totals are computed on read, so each
 * path that changes Items must call NotifyTotalsChanged for bindings to refresh. Every command
 * first clears ErrorMessage and StatusMessage, then writes failures to the first and successes to
 * the second.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using WelmeDex.Core.Formatting;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class TopProductsViewModel : ObservableObject
{
    private readonly RetailReportRepository _repo;
    /// <summary>
    /// While true, the date-change hooks skip Load, so SetDateRange changes both dates with a
    /// single reload instead of two.
    /// </summary>
    private bool _suppressLoad;

    /// <summary>
    /// The default range covers the last 30 days including today: today minus 29 days through
    /// today.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-29);
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public ObservableCollection<RetailProductSalesReportRow> Items { get; } = new();

    /// <summary>
    /// Each total re-sums Items on every read; nothing is cached.
    /// </summary>
    public decimal TotalQty => Items.Sum(i => i.QtySold);
    public string TotalQtyDisplay => MoneyFormatter.FormatQuantity(TotalQty);
    public decimal TotalGrossSales => Items.Sum(i => i.GrossSales);
    public string TotalGrossSalesDisplay => MoneyFormatter.FormatCurrency(TotalGrossSales);

    public TopProductsViewModel(RetailReportRepository repo)
    {
        _repo = repo;
        Load();
    }

    [RelayCommand]
    private void Load()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // Only the date parts are compared. An inverted range empties Items, so stale rows cannot
        // be shown or exported.
        if (DateFrom.Date > DateTo.Date)
        {
            ErrorMessage = "Ngày bắt đầu không được lớn hơn ngày kết thúc.";
            Items.Clear();
            NotifyTotalsChanged();
            return;
        }

        IsLoading = true;
        try
        {
            Items.Clear();
            // The upper bound is the midnight after DateTo, so all of DateTo is included; a DateTo
            // of the 5th queries up to the 6th at 00:00. The last argument caps the result at 20
            // rows.
            foreach (var item in _repo.GetTopProductsReport(DateFrom.Date, DateTo.Date.AddDays(1), 20))
            {
                Items.Add(item);
            }

            NotifyTotalsChanged();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            // Items is cleared on failure so a half-filled list is not left behind.
            Items.Clear();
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

        // Exports the rows already loaded without querying again, so they match what is on screen.
        if (Items.Count == 0)
        {
            ErrorMessage = "Không có dữ liệu để xuất.";
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất báo cáo sản phẩm",
            FileName = $"bao-cao-san-pham-{DateFrom:yyyyMMdd}-{DateTo:yyyyMMdd}.xlsx",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx"
        };
        // ShowDialog returns a nullable bool; cancelling (false or null) returns without any
        // message.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            ReportExportService.ExportTopProductsExcel(dlg.FileName, Items, DateFrom.Date, DateTo.Date);
            StatusMessage = "Đã xuất báo cáo: " + dlg.FileName;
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

        if (Items.Count == 0)
        {
            ErrorMessage = "Không có dữ liệu để xuất.";
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất báo cáo sản phẩm PDF",
            FileName = $"bao-cao-san-pham-{DateFrom:yyyyMMdd}-{DateTo:yyyyMMdd}.pdf",
            Filter = "PDF (*.pdf)|*.pdf"
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            ReportExportService.ExportTopProductsPdf(dlg.FileName, Items, DateFrom.Date, DateTo.Date);
            StatusMessage = "Đã xuất báo cáo: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xuất báo cáo PDF: " + ex.Message;
        }
    }

    /// <summary>
    /// Sets both dates with the hooks suppressed, then reloads once.
    /// </summary>
    private void SetDateRange(DateTime from, DateTime to)
    {
        _suppressLoad = true;
        DateFrom = from;
        DateTo = to;
        _suppressLoad = false;
        Load();
    }

    private void NotifyTotalsChanged()
    {
        OnPropertyChanged(nameof(TotalQty));
        OnPropertyChanged(nameof(TotalQtyDisplay));
        OnPropertyChanged(nameof(TotalGrossSales));
        OnPropertyChanged(nameof(TotalGrossSalesDisplay));
    }

    /// <summary>
    /// Generated hook that runs when DateFrom changes value; it reloads unless SetDateRange is
    /// applying a range.
    /// </summary>
    partial void OnDateFromChanged(DateTime value)
    {
        if (!_suppressLoad) Load();
    }

    partial void OnDateToChanged(DateTime value)
    {
        if (!_suppressLoad) Load();
    }
}
