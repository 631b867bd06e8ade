/*
 * Lists zones and opens dialogs for the current ZonesViewModel. EditRequested shows a modal
 * ZoneEditDialog owned by the host window. Each delete button asks for Yes/No confirmation, then
 * sends its row's Zone to DeleteCommand.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class ZonesView : UserControl
{
    public ZonesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Subscriptions follow the DataContext, so only the view model currently bound can open an
    /// editor here.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ZonesViewModel oldVm)
            oldVm.EditRequested -= OnEditRequested;
        if (e.NewValue is ZonesViewModel newVm)
            newVm.EditRequested += OnEditRequested;
    }

    private void OnEditRequested(ZoneEditViewModel vm)
    {
        var dialog = new ZoneEditDialog(vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: Zone zone }) return;
        if (DataContext is not ZonesViewModel vm) return;

        // A No answer or a closed box skips deletion, because only a Yes result reaches
        // DeleteCommand.
        if (MessageBox.Show("Bạn có chắc muốn xóa mục này?", "Xác nhận xóa",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            vm.DeleteCommand.Execute(zone);
        }
    }
}
