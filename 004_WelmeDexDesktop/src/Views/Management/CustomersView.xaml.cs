/*
 * Customer management screen. Assigning a CustomerManagementViewModel routes its group and
 * customer edit requests to modal dialogs and immediately runs LoadCommand to fill the lists. Both
 * delete buttons ask for Yes/No confirmation and only then execute the matching delete command.
 * Group deletion acts on the view model's selected group, while customer deletion takes the
 * customer from the clicked element's Tag.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Swaps both subscriptions from the old view model to the new one. Loading is triggered on
    /// every new assignment, so setting a fresh view model reloads its data.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is CustomerManagementViewModel oldVm)
        {
            oldVm.GroupEditRequested -= OnGroupEditRequested;
            oldVm.CustomerEditRequested -= OnCustomerEditRequested;
        }

        if (e.NewValue is CustomerManagementViewModel newVm)
        {
            newVm.GroupEditRequested += OnGroupEditRequested;
            newVm.CustomerEditRequested += OnCustomerEditRequested;
            newVm.LoadCommand.Execute(null);
        }
    }

    private void OnGroupEditRequested(CustomerGroupEditViewModel vm)
    {
        var dlg = new CustomerGroupEditDialog(vm) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    private void OnCustomerEditRequested(CustomerEditViewModel vm)
    {
        var dlg = new CustomerEditDialog(vm) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    private void DeleteSelectedGroup_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CustomerManagementViewModel vm)
            return;

        // Returns without a prompt when the selected group cannot be modified, so no confirmation
        // appears for a delete that would not be allowed.
        if (!vm.CanModifySelectedGroup)
            return;

        if (MessageBox.Show(
            $"Bạn có chắc muốn xóa nhóm khách hàng \"{vm.SelectedGroup?.Name}\"?",
            "Xác nhận xóa",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteSelectedGroupCommand.Execute(null);
        }
    }

    private void DeleteCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CustomerManagementViewModel vm)
            return;

        if (sender is not FrameworkElement fe || fe.Tag is not CustomerRecord customer)
            return;

        if (MessageBox.Show(
            $"Bạn có chắc muốn xóa khách hàng \"{customer.Name}\"?",
            "Xác nhận xóa",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteCustomerCommand.Execute(customer);
        }
    }
}
