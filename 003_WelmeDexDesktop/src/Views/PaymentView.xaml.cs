using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views;

/// <summary>Pays a table's whole order; it closes when the view model reports paid or given up.</summary>
public partial class PaymentView : Window
{
    public PaymentView(PaymentViewModel vm)
    {
        DataContext = vm;
        vm.PaymentCompleted += () => DialogResult = vm.WasPaid;
        InitializeComponent();
    }
}
