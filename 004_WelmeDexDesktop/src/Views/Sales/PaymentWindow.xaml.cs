using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Sales;

/// <summary>
/// The payment dialog. It closes when the view model reports the payment completed or cancelled;
/// the caller then reads WasPaid.
/// </summary>
public partial class PaymentWindow : Window
{
    public PaymentWindow(PaymentViewModel vm)
    {
        DataContext = vm;
        vm.PaymentCompleted += () => DialogResult = vm.WasPaid;
        InitializeComponent();
    }
}
