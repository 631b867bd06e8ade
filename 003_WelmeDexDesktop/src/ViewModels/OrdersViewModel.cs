/*
 * Lists paid invoices for a date range and, each time the selection changes, reads that invoice's
 * lines. A dirty flag that starts true makes EnsureLoaded read on the first visit and after
 * MarkDirty. Editing and cancelling both ask the view through an event, then reload and raise
 * InventoryChanged. Reprinting builds a bill context from the selected summary and the lines on
 * screen and sends it to the configured bill printer.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Application.Invoices;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Paid invoices of the "Hóa đơn" section for a date range, with the lines of the selected one. It
/// loads on its first visit and again after MarkDirty (a sale was paid or changed). Reprint, edit and
/// cancel each need their own permission.
/// </summary>
public partial class OrdersViewModel : ObservableObject
{
    private readonly IReportRepository _reports;
    private readonly IProductRepository _products;
    private readonly InvoiceEditService _invoiceEdit;
    /// <summary>
    /// Starts true so the first EnsureLoaded reads the list.
    /// </summary>
    private bool _isDirty = true;

    public ObservableCollection<InvoiceSummary> Invoices { get; } = [];
    public ObservableCollection<InvoiceLine> SelectedLines { get; } = [];

    [ObservableProperty] private DateTime _dateFrom = DateTime.Today;
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReprintCommand), nameof(EditInvoiceCommand), nameof(CancelInvoiceCommand))]
    private InvoiceSummary? _selectedInvoice;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>Raised when an invoice change moved stock, so the shell refreshes stock and reports.</summary>
    public event Action? InventoryChanged;

    /// <summary>The view asks the user; the invoice is cancelled only on true.</summary>
    public event Func<InvoiceSummary, bool>? CancelInvoiceConfirmationRequested;

    /// <summary>The view shows the edit window; true means the invoice was saved.</summary>
    public event Func<InvoiceEditViewModel, bool>? EditInvoiceRequested;

    /// <summary>
    /// Checked against the current session user on each read; with no user signed in, each
    /// permission is false.
    /// </summary>
    public bool CanReprint => HasPermission("WELMEDEX_INVOICE_REPRINT");
    public bool CanEditPaidInvoice => HasPermission("WELMEDEX_INVOICE_EDIT_PAID");
    public bool CanCancelPaidInvoice => HasPermission("WELMEDEX_INVOICE_DELETE_PAID");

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
            // The repository's end bound is exclusive, so the last day counts whole.
            var selectedId = SelectedInvoice?.OrderId;
            Invoices.Clear();
            foreach (var invoice in _reports.GetInvoices(DateFrom.Date, DateTo.Date.AddDays(1))) Invoices.Add(invoice);
            // Keeps the previous invoice selected by order id if it is still in range, otherwise
            // picks the first one, or none. Setting the selection loads its lines.
            SelectedInvoice = Invoices.FirstOrDefault(invoice => invoice.OrderId == selectedId) ?? Invoices.FirstOrDefault();
            // Cleared only on success, so a failed load is retried on the next visit.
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
        // The lines are cleared first, so a null selection or a failed read leaves the list empty.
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

    [RelayCommand(CanExecute = nameof(CanReprintSelected))]
    private async Task Reprint()
    {
        // Prints the lines currently on screen rather than reading them again.
        if (SelectedInvoice is { } invoice) await PrintInvoiceAsync(invoice, SelectedLines.ToList());
    }

    [RelayCommand(CanExecute = nameof(CanEditSelected))]
    private async Task EditInvoice()
    {
        if (SelectedInvoice is not { } invoice) return;
        InvoiceEditViewModel editor;
        try
        {
            ErrorMessage = string.Empty;
            // The invoice lines and the product list are read before the window opens. A failure
            // here shows an error and opens nothing.
            editor = new InvoiceEditViewModel(invoice, _reports.GetInvoiceLines(invoice.OrderId), _products.GetByCategory(0, orderVisibleOnly: true), _invoiceEdit);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi mở hóa đơn: " + ex.Message;
            return;
        }

        // Anything but true, including having no handler, ends here without a reload.
        if (EditInvoiceRequested?.Invoke(editor) != true) return;
        // Reloads before printing, so Load picks the invoice again by id and the print uses the
        // freshly read totals and lines.
        Load();
        InventoryChanged?.Invoke();
        // Prints only if the edited invoice is still selected after the reload.
        if (editor.ShouldPrintAfterSave && SelectedInvoice is { } saved && saved.OrderId == invoice.OrderId)
            await PrintInvoiceAsync(saved, SelectedLines.ToList());
    }

    /// <summary>Cancels a paid invoice: it leaves revenue and its stock comes back.</summary>
    [RelayCommand(CanExecute = nameof(CanCancelSelected))]
    private void CancelInvoice()
    {
        if (SelectedInvoice is not { } invoice) return;
        // Without a handler, or without a true answer, nothing is cancelled.
        if (CancelInvoiceConfirmationRequested?.Invoke(invoice) != true) return;
        try
        {
            ErrorMessage = string.Empty;
            _reports.CancelInvoice(invoice.OrderId);
            // Clearing the selection first makes Load fall back to the first invoice in the range.
            SelectedInvoice = null;
            Load();
            InventoryChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi hủy hóa đơn: " + ex.Message;
        }
    }

    /// <summary>
    /// Each command needs both a selected invoice and the matching permission.
    /// </summary>
    private bool CanReprintSelected() => SelectedInvoice is not null && CanReprint;
    private bool CanEditSelected() => SelectedInvoice is not null && CanEditPaidInvoice;
    private bool CanCancelSelected() => SelectedInvoice is not null && CanCancelPaidInvoice;

    /// <summary>The bill as the payment printed it: lines, discount and total.</summary>
    private async Task PrintInvoiceAsync(InvoiceSummary invoice, IReadOnlyList<InvoiceLine> lines)
    {
        var target = App.GetService<PrinterProfileStore>().ResolvePrintTarget(PrintTemplateType.Bill);
        // Without a bill printer and template, an error is shown and nothing is printed.
        if (target is null)
        {
            ErrorMessage = "Chưa cấu hình máy in bill.";
            return;
        }

        var context = CafePrintContexts.ForShop();
        context.OrderId = invoice.OrderId;
        // The date on the bill is the end time, or the start time when there is none.
        context.OrderDate = invoice.EndTime ?? invoice.StartTime;
        context.TableName = invoice.TableName;
        context.Cashier = invoice.CashierName;
        // The subtotal is rebuilt as the total plus the discount. A total of 90 000 with a 10 000
        // discount prints a subtotal of 100 000.
        context.Subtotal = invoice.Total + invoice.Discount;
        context.Discount = invoice.Discount;
        context.Total = invoice.Total;
        context.Items = lines.Select(line => new PrintLineItem
        {
            OrderLineId = line.Id,
            ProductId = line.ProductId,
            ProductName = line.ProductName,
            ProductType = line.ProductType,
            Qty = line.Quantity,
            UnitName = line.UnitName,
            UnitPrice = line.UnitPrice,
            LineTotal = line.LineTotal,
            Note = line.Note ?? string.Empty,
        }).ToList();
        try
        {
            ErrorMessage = string.Empty;
            // A print failure only sets the error message; any save or reload done before it
            // stands.
            await App.GetService<IPrintService>().PrintBillAsync(target.Printer, target.Template, context);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi in lại hóa đơn: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns false when no user is signed in.
    /// </summary>
    private static bool HasPermission(string key) => UserSession.Instance.CurrentUser?.HasPermission(key) == true;
}
