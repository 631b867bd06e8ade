using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Paid invoices of the shell's "Hóa đơn" section: the list for a date preset and the lines of the
/// selected invoice. It loads on its first visit and again after MarkDirty (sales or stock changed).
/// </summary>
public partial class OrdersViewModel : ObservableObject
{
    private readonly RetailReportRepository _reports;
    private readonly IProductRepository _products;
    private readonly RetailInvoiceEditService _invoiceEditService;
    private readonly ProductVariantDataService _variantData;
    private readonly RetailSalesDataService _salesData;
    private readonly RetailFifoCostService _fifoCostService;
    private bool _isDirty = true;

    public ObservableCollection<InvoiceDatePreset> DatePresets { get; } =
    [
        new("Hôm nay", DateTime.Today, DateTime.Today),
        new("7 ngày", DateTime.Today.AddDays(-6), DateTime.Today),
        new("Tháng này", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today),
        new("Tất cả", null, null),
    ];

    public ObservableCollection<InvoiceSummary> Invoices { get; } = [];
    public ObservableCollection<InvoiceLine> SelectedLines { get; } = [];

    [ObservableProperty] private InvoiceDatePreset _selectedDatePreset;
    [ObservableProperty] private InvoiceSummary? _selectedInvoice;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>Raised when an invoice change moved stock, so the shell refreshes sales and stock.</summary>
    public event Action? InventoryChanged;

    public OrdersViewModel(
        RetailReportRepository reports,
        IProductRepository products,
        RetailInvoiceEditService invoiceEditService,
        ProductVariantDataService variantData,
        RetailSalesDataService salesData,
        RetailFifoCostService fifoCostService)
    {
        _reports = reports;
        _products = products;
        _invoiceEditService = invoiceEditService;
        _variantData = variantData;
        _salesData = salesData;
        _fifoCostService = fifoCostService;
        _selectedDatePreset = DatePresets[0];
    }

    public void EnsureLoaded()
    {
        if (_isDirty) Load();
    }

    public void MarkDirty() => _isDirty = true;

    [RelayCommand]
    private void Load()
    {
        try
        {
            ErrorMessage = string.Empty;
            Invoices.Clear();
            // The end of a preset is a whole day; the repository takes an exclusive bound.
            foreach (var invoice in _reports.GetInvoices(SelectedDatePreset.From, SelectedDatePreset.To?.AddDays(1)))
                Invoices.Add(invoice);
            _isDirty = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = DatabaseErrorFormatter.ToUserMessage(ex);
        }
    }

    partial void OnSelectedDatePresetChanged(InvoiceDatePreset value) => Load();

    partial void OnSelectedInvoiceChanged(InvoiceSummary? value)
    {
        SelectedLines.Clear();
        if (value is null) return;
        try
        {
            foreach (var line in _reports.GetInvoiceLines(value.OrderId))
                SelectedLines.Add(line);
        }
        catch (Exception ex)
        {
            ErrorMessage = DatabaseErrorFormatter.ToUserMessage(ex);
        }
    }
}
