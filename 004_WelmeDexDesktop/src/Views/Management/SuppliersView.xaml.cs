/*
 * Connects the supplier management view model to dialogs and confirmations. When the data context
 * changes, the edit events move to the new view model, which then loads at once. Edit requests
 * open the group or supplier dialog owned by the containing window. Both delete buttons ask a
 * yes/no question before running the matching command.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class SuppliersView : UserControl
{
    public SuppliersView()
    {
        InitializeComponent();
        // Subscribing to the change covers the first DataContext as well as any later swap.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Moves both edit events to the new view model and loads its groups and suppliers.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the old view model stops it from opening dialogs over a view that no
        // longer shows it.
        if (e.OldValue is SupplierManagementViewModel oldVm)
        {
            oldVm.GroupEditRequested -= OnGroupEditRequested;
            oldVm.EditRequested -= OnSupplierEditRequested;
        }

        if (e.NewValue is SupplierManagementViewModel newVm)
        {
            newVm.GroupEditRequested += OnGroupEditRequested;
            newVm.EditRequested += OnSupplierEditRequested;
            newVm.LoadCommand.Execute(null);
        }
    }

    private void OnGroupEditRequested(SupplierGroupEditViewModel vm)
    {
        new SupplierGroupEditDialog(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void OnSupplierEditRequested(SupplierEditViewModel vm)
    {
        new SupplierEditDialog(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void DeleteSelectedGroup_Click(object sender, RoutedEventArgs e)
    {
        // CanModifySelectedGroup is checked before asking, so no question appears for a group that
        // cannot be changed.
        if (DataContext is not SupplierManagementViewModel vm || !vm.CanModifySelectedGroup)
            return;

        if (MessageBox.Show($"Bạn có chắc muốn xóa danh mục nhà cung cấp \"{vm.SelectedGroup?.Name}\"?",
                "Xác nhận xóa", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteSelectedGroupCommand.Execute(null);
        }
    }

    /// <summary>The supplier comes from the button's Tag; it is set inactive, not deleted.</summary>
    private void DeleteSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SupplierManagementViewModel vm || sender is not FrameworkElement { Tag: SupplierRecord supplier })
            return;

        if (MessageBox.Show($"Ngừng sử dụng nhà cung cấp \"{supplier.Name}\"?",
                "Xác nhận", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteSupplierCommand.Execute(supplier);
        }
    }
}
