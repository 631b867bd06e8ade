/*
 * Modal settlement window; the view model's Saved and Cancelled events set DialogResult and close
 * it, through lambdas attached after the content is built.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class DebtSettlementDialog : Window
{
    public DebtSettlementDialog(DebtSettlementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Saved += () =>
        {
            DialogResult = true;
            Close();
        };
        viewModel.Cancelled += () =>
        {
            DialogResult = false;
            Close();
        };
    }
}
