/*
 * Answers two OrdersViewModel requests, invoice editing and invoice cancellation, with modal
 * dialogs owned by the hosting window. Handlers are moved from the old view model to the new one
 * whenever the DataContext changes. Each handler returns true only when its dialog reports true,
 * so the view model learns whether the user accepted.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Modules;

/// <summary>Sơ đồ bàn: nhóm theo khu vực, click bàn trống để mở hóa đơn.</summary>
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
        var dialog = new Views.Invoices.InvoiceEditView(vm)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        // ShowDialog returns a nullable bool, so both false and null count as not accepted.
        return dialog.ShowDialog() == true;
    }

    private bool OnCancelInvoiceConfirmationRequested(WelmeDex.Core.Models.Reports.InvoiceSummary invoice)
    {
        // The prompt shows the invoice's table name and formatted total, so the user can check
        // which invoice is being cancelled.
        var dialog = new Views.Common.ConfirmActionDialog(
            "Xác nhận hủy hóa đơn",
            $"Hủy hóa đơn bàn {invoice.TableName} - {invoice.TotalDisplay}?\n\n"
            + "Hóa đơn bị hủy sẽ không còn tính vào doanh thu. Dữ liệu chi tiết vẫn được giữ trong DB để đối soát.")
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        return dialog.ShowDialog() == true;
    }
}
