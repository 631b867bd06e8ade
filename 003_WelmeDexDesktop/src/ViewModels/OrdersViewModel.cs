using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Application.Invoices;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models.Reports;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Paid invoices of the "Hóa đơn" section for a date range, with the lines of the selected one. It
/// loads on its first visit and again after MarkDirty (a sale was paid or changed).
/// </summary>
public partial class OrdersViewModel : ObservableObject
{
    private readonly IReportRepository _reports;
    private readonly IProductRepository _products;
    private readonly InvoiceEditService _invoiceEdit;
    private bool _isDirty = true;

    public ObservableCollection<InvoiceSummary> Invoices { get; } = [];
    public ObservableCollection<InvoiceLine> SelectedLines { get; } = [];

    [ObservableProperty] private DateTime _dateFrom = DateTime.Today;
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private InvoiceSummary? _selectedInvoice;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>Raised when an invoice change moved stock, so the shell refreshes stock and reports.</summary>
    public event Action? InventoryChanged;

    public OrdersViewModel(IReportRepository reports, IProductRepository products, InvoiceEditService invoiceEdit)
    {
        _reports = reports;
        _products = products;
        _invoiceEdit = invoiceEdit;
    }

    public void EnsureLoaded()
    {
        if (_isDirty) Load();
    }

    public void MarkDirty() => _isDirty = true;

    [RelayCommand]
    private void Load()
    {
        ErrorMessage = string.Empty;
        IsLoading = true;
        try
        {
            var selectedId = SelectedInvoice?.OrderId;
            Invoices.Clear();
            foreach (var invoice in _reports.GetInvoices(DateFrom.Date, DateTo.Date)) Invoices.Add(invoice);
            SelectedInvoice = Invoices.FirstOrDefault(invoice => invoice.OrderId == selectedId) ?? Invoices.FirstOrDefault();
            _isDirty = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải hóa đơn: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedInvoiceChanged(InvoiceSummary? value)
    {
        SelectedLines.Clear();
        if (value is null) return;
        try
        {
            foreach (var line in _reports.GetInvoiceLines(value.OrderId)) SelectedLines.Add(line);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải chi tiết hóa đơn: " + ex.Message;
        }
    }
}
