/*
 * Turns the orders view model's requests into modal windows. Each handler returns true only when
 * the user confirms or the edit window closes with true, which tells the view model whether to go
 * on. The handlers follow the data context, leaving the old view model and joining the new one.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Desktop.Views.Common;
using WelmeDex.Desktop.Views.Invoices;
using WelmeDex.Desktop.Views.Sales;

namespace WelmeDex.Desktop.Views.Modules;

/// <summary>Paid invoices: it confirms a cancellation and hosts the edit window with its variant choice.</summary>
public partial class OrdersView : UserControl
{
    public OrdersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is OrdersViewModel oldVm)
        {
            oldVm.CancelInvoiceConfirmationRequested -= OnCancelInvoiceConfirmationRequested;
            oldVm.EditInvoiceRequested -= OnEditInvoiceRequested;
        }
        if (e.NewValue is OrdersViewModel newVm)
        {
            newVm.CancelInvoiceConfirmationRequested += OnCancelInvoiceConfirmationRequested;
            newVm.EditInvoiceRequested += OnEditInvoiceRequested;
        }
    }

    private bool OnEditInvoiceRequested(InvoiceEditViewModel vm)
    {
        var owner = Window.GetWindow(this);
        // The variant handler is attached to each edit view model as it arrives. It captures the
        // owning window so the variant chooser opens over it.
        vm.VariantSelectionRequested += (product, variants) => ProductVariantSelectionDialog.Choose(owner, product, variants);
        return new InvoiceEditView(vm) { Owner = owner }.ShowDialog() == true;
    }

    private bool OnCancelInvoiceConfirmationRequested(InvoiceSummary invoice)
    {
        var dialog = new ConfirmActionDialog(
            "Xác nhận hủy hóa đơn",
            $"Hủy hóa đơn {invoice.OrderId} - {invoice.CustomerName} - {invoice.TotalDisplay}?\n\n"
            + "Hàng trong hóa đơn được trả lại kho, công nợ của hóa đơn bị hủy và hóa đơn không còn tính vào doanh thu.")
        {
            Owner = Window.GetWindow(this)
        };
        // Closing the confirmation any way other than Đồng ý leaves DialogResult not true, so the
        // view model gets false.
        return dialog.ShowDialog() == true;
    }
}
