/*
 * Lists products and turns view model requests into dialogs. Whichever ProductsViewModel is the
 * current DataContext has its EditRequested wired to open a modal ProductEditDialog. Row delete
 * buttons ask for a Yes/No confirmation before handing their Product to DeleteCommand.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Moving the subscription from the old view model to the new one means a replaced view model
    /// no longer opens dialogs here.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ProductsViewModel oldVm)
            oldVm.EditRequested -= OnEditRequested;
        if (e.NewValue is ProductsViewModel newVm)
            newVm.EditRequested += OnEditRequested;
    }

    private void OnEditRequested(ProductEditViewModel vm)
    {
        var dialog = new ProductEditDialog(vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // The button inherits its row's Product as DataContext, and any other item ends the click
        // with no action.
        if (sender is not FrameworkElement { DataContext: Product product }) return;
        if (DataContext is not ProductsViewModel vm) return;

        if (MessageBox.Show("Bạn có chắc muốn xóa mục này?", "Xác nhận xóa",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            vm.DeleteCommand.Execute(product);
        }
    }
}
