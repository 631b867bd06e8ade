/*
 * Lists tables and turns view model requests into dialogs. EditRequested from the current
 * TablesViewModel opens a modal TableEditDialog over the host window. Each delete button confirms
 * with a Yes/No warning, then passes its row's TableItemViewModel to DeleteCommand.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class TablesView : UserControl
{
    public TablesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is TablesViewModel oldVm)
            oldVm.EditRequested -= OnEditRequested;
        if (e.NewValue is TablesViewModel newVm)
            newVm.EditRequested += OnEditRequested;
    }

    /// <summary>
    /// The owner is whichever window contains this control, which keeps the dialog in front of it
    /// while ShowDialog blocks.
    /// </summary>
    private void OnEditRequested(TableEditViewModel vm)
    {
        var dialog = new TableEditDialog(vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Only rows bound to a TableItemViewModel are deletable, and other senders are ignored.
        if (sender is not FrameworkElement { DataContext: TableItemViewModel table }) return;
        if (DataContext is not TablesViewModel vm) return;

        if (MessageBox.Show("Bạn có chắc muốn xóa mục này?", "Xác nhận xóa",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            vm.DeleteCommand.Execute(table);
        }
    }
}
