using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views;

/// <summary>Pays the ticked lines of a table's order; it closes when the view model reports done or given up.</summary>
public partial class PartialPaymentView : Window
{
    public PartialPaymentView(PartialPaymentViewModel vm)
    {
        DataContext = vm;
        vm.PaymentCompleted += () => DialogResult = vm.WasPaid;
        InitializeComponent();
    }
}
