/*
 * Drives the paid-invoice screen. A date preset, or a day picked on the calendar and added as an
 * extra preset, sets the range. Load fills Invoices from the report repository, and selecting an
 * invoice fills SelectedLines. Reprint, edit and cancel need both a selected invoice and a
 * permission of the session's current user. Edit and cancel ask the view through events, then
 * reload and raise InventoryChanged. Printing builds a PrintContext from the invoice, its lines
 * and the shop settings read from the store.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Paid invoices of the shell's "Hóa đơn" section: the list for a date preset and the lines of the
/// selected invoice. It loads on its first visit and again after MarkDirty (sales or stock changed).
/// Reprint, edit and cancel each need their own permission.
/// </summary>
public partial class OrdersViewModel : ObservableObject
{
    private readonly RetailReportRepository _reports;
    private readonly IProductRepository _products;
    private readonly RetailInvoiceEditService _invoiceEditService;
    private readonly ProductVariantDataService _variantData;
    private readonly RetailSalesDataService _salesData;
    private readonly RetailFifoCostService _fifoCostService;
    /// <summary>
    /// Starts true, so the first EnsureLoaded always loads.
    /// </summary>
    private bool _isDirty = true;
    /// <summary>
    /// The single calendar-day preset currently in DatePresets, or null until a day is picked.
    /// </summary>
    private InvoiceDatePreset? _dayPreset;

    /// <summary>
    /// The dates are taken when the view model is built, so they do not move past midnight. "7
    /// ngày" covers today and the 6 days before it. On 15 March, "Tháng này" runs from 1 March to
    /// 15 March. "Tất cả" passes null bounds.
    /// </summary>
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
    /// <summary>
    /// A change of selection makes the three buttons query their CanExecute methods again.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReprintCommand), nameof(EditInvoiceCommand), nameof(CancelInvoiceCommand))]
    private InvoiceSummary? _selectedInvoice;
    [ObservableProperty] private string _errorMessage = string.Empty;
    /// <summary>A day picked on the calendar lists that day's invoices.</summary>
    [ObservableProperty] private DateTime? _selectedDate;

    /// <summary>Raised when an invoice change moved stock, so the shell refreshes sales and stock.</summary>
    public event Action? InventoryChanged;

    /// <summary>The view asks the user; the invoice is cancelled only on true.</summary>
    public event Func<InvoiceSummary, bool>? CancelInvoiceConfirmationRequested;

    /// <summary>The view shows the edit window; true means the invoice was saved.</summary>
    public event Func<InvoiceEditViewModel, bool>? EditInvoiceRequested;

    /// <summary>
    /// These are read from the current user on each call and are false when nobody is logged in.
    /// Commands query them again only when the selection changes.
    /// </summary>
    public bool CanReprint => HasPermission("WELMEDEX_INVOICE_REPRINT");
    public bool CanEditPaidInvoice => HasPermission("WELMEDEX_INVOICE_EDIT_PAID");
    public bool CanCancelPaidInvoice => HasPermission("WELMEDEX_INVOICE_DELETE_PAID");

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
        // Assigning the field directly skips OnSelectedDatePresetChanged, so the constructor does
        // not load. Loading waits for EnsureLoaded.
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
            // The list is cleared first, so a failed query leaves an empty list with the error
            // shown.
            Invoices.Clear();
            // The end of a preset is a whole day; the repository takes an exclusive bound.
            foreach (var invoice in _reports.GetInvoices(SelectedDatePreset.From, SelectedDatePreset.To?.AddDays(1)))
                Invoices.Add(invoice);
            // The flag is cleared only after a successful query, so a failed load is retried on
            // the next EnsureLoaded.
            _isDirty = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = DatabaseErrorFormatter.ToUserMessage(ex);
        }
    }

    /// <summary>
    /// A new preset reloads at once, whether or not the list is dirty.
    /// </summary>
    partial void OnSelectedDatePresetChanged(InvoiceDatePreset value) => Load();

    partial void OnSelectedDateChanged(DateTime? value)
    {
        // Clearing the calendar changes nothing, and the current preset stays.
        if (value is not { } day) return;
        // The day joins the presets in place of a day picked earlier, so the list shows it chosen.
        var previous = _dayPreset;
        // From and To are the same day, so with the next-day exclusive bound Load lists only that
        // day.
        _dayPreset = new InvoiceDatePreset(day.ToString("dd/MM/yyyy"), day.Date, day.Date);
        DatePresets.Add(_dayPreset);
        // This assignment triggers OnSelectedDatePresetChanged, which reloads the list for the
        // day.
        SelectedDatePreset = _dayPreset;
        // The old day is removed only after the new one is selected, so the selected preset is
        // never taken out of the list.
        if (previous is not null) DatePresets.Remove(previous);
    }

    partial void OnSelectedInvoiceChanged(InvoiceSummary? value)
    {
        // The lines are cleared before the null check, so deselecting empties the lines panel.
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

    [RelayCommand(CanExecute = nameof(CanReprintSelected))]
    private async Task Reprint()
    {
        if (SelectedInvoice is { } invoice)
            await PrintInvoiceAsync(invoice, SelectedLines.ToList());
    }

    [RelayCommand(CanExecute = nameof(CanEditSelected))]
    private async Task EditInvoice()
    {
        if (SelectedInvoice is not { } invoice) return;
        InvoiceEditViewModel editor;
        try
        {
            ErrorMessage = string.Empty;
            // The negative-stock setting is read fresh from the store for each edit.
            var allowNegativeStock = App.GetService<ShopSettingsStore>().Load().AllowNegativeInventorySale;
            // All data for the editor is gathered before the view is asked. If any query fails,
            // the method returns with the error and no window opens.
            editor = new InvoiceEditViewModel(
                invoice,
                _reports.GetInvoiceLines(invoice.OrderId),
                _products.GetByCategory(0, true),
                _invoiceEditService,
                _variantData,
                _salesData.GetOrderLineVariants(invoice.OrderId),
                _fifoCostService.GetSellableStocks(),
                allowNegativeStock);
        }
        catch (Exception ex)
        {
            ErrorMessage = DatabaseErrorFormatter.ToUserMessage(ex);
            return;
        }

        // With no handler subscribed, or when the user does not save, nothing is reloaded.
        if (EditInvoiceRequested?.Invoke(editor) != true) return;
        Load();
        InventoryChanged?.Invoke();
        // The saved invoice is selected again, so its new lines show and print.
        SelectedInvoice = Invoices.FirstOrDefault(item => item.OrderId == invoice.OrderId);
        // Setting SelectedInvoice runs OnSelectedInvoiceChanged, which refills SelectedLines
        // before they are copied for printing. If the saved invoice is not in the reloaded list,
        // nothing prints.
        if (editor.ShouldPrintAfterSave && SelectedInvoice is { } saved)
            await PrintInvoiceAsync(saved, SelectedLines.ToList());
    }

    [RelayCommand(CanExecute = nameof(CanCancelSelected))]
    private void CancelInvoice()
    {
        if (SelectedInvoice is not { } invoice) return;
        // Without a subscribed handler that returns true, the invoice is not cancelled.
        if (CancelInvoiceConfirmationRequested?.Invoke(invoice) != true) return;
        try
        {
            ErrorMessage = string.Empty;
            // The user id is passed as text, with 0 when no user is logged in.
            _invoiceEditService.CancelInvoice(invoice.OrderId, (UserSession.Instance.CurrentUser?.Id ?? 0).ToString());
            // Clearing the selection before reload empties the lines and disables the three
            // commands.
            SelectedInvoice = null;
            Load();
            InventoryChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = DatabaseErrorFormatter.ToUserMessage(ex);
        }
    }

    /// <summary>
    /// These are the CanExecute checks: a selected invoice plus the matching permission.
    /// </summary>
    private bool CanReprintSelected() => SelectedInvoice is not null && CanReprint;
    private bool CanEditSelected() => SelectedInvoice is not null && CanEditPaidInvoice;
    private bool CanCancelSelected() => SelectedInvoice is not null && CanCancelPaidInvoice;

    /// <summary>The bill as the payment printed it: shop header, customer, lines, discount and total.</summary>
    private async Task PrintInvoiceAsync(InvoiceSummary invoice, IReadOnlyList<InvoiceLine> lines)
    {
        // When no bill printer or template resolves, the user gets a message and nothing is sent
        // to print.
        var target = App.GetService<PrinterProfileStore>().ResolvePrintTarget(PrintTemplateType.Bill);
        if (target is null)
        {
            ErrorMessage = "Chưa cấu hình máy in bill/tạm tính.";
            return;
        }

        var shop = App.GetService<ShopSettingsStore>().Load();
        try
        {
            ErrorMessage = string.Empty;
            // The subtotal is rebuilt as Total plus Discount; for example, a Total of 90 with a
            // Discount of 10 prints a subtotal of 100. The order date uses EndTime and falls back
            // to StartTime.
            await App.GetService<IPrintService>().PrintBillAsync(target.Printer, target.Template, new PrintContext
            {
                ShopName = shop.ShopName,
                ShopAddress = shop.ShopAddress,
                ShopPhone = shop.ShopPhone,
                TaxCode = shop.TaxCode,
                WifiPassword = shop.WifiPassword,
                LogoPath = shop.LogoPath,
                OrderId = invoice.OrderId,
                OrderDate = invoice.EndTime ?? invoice.StartTime,
                TableName = invoice.TableName,
                Cashier = invoice.CashierName,
                CustomerName = invoice.CustomerName,
                CustomerPhone = invoice.CustomerPhone,
                CustomerAddress = invoice.CustomerAddress,
                OrderNote = invoice.OrderNote,
                Subtotal = invoice.Total + invoice.Discount,
                Discount = invoice.Discount,
                Total = invoice.Total,
                Items = lines.Select(line => new PrintLineItem
                {
                    OrderLineId = line.Id,
                    ProductId = line.ProductId,
                    ProductName = line.ProductName,
                    ProductType = line.ProductType,
                    Qty = line.Quantity,
                    UnitName = line.UnitName,
                    UnitPrice = line.UnitPrice,
                    LineTotal = line.LineTotal,
                    Note = line.Note ?? string.Empty
                }).ToList()
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi in lại hóa đơn: {ex.Message}";
        }
    }

    /// <summary>
    /// A null current user counts as having no permission.
    /// </summary>
    private static bool HasPermission(string key) => UserSession.Instance.CurrentUser?.HasPermission(key) == true;
}
