/*
 * Code-behind for a category list: when the bound CategoriesViewModel raises EditRequested it
 * opens a modal edit dialog, and a row's delete button runs the view model's DeleteCommand only
 * after the user confirms.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class CategoriesView : System.Windows.Controls.UserControl
{
    public CategoriesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Moves the EditRequested subscription from the old view model to the new one, so a replaced
    /// view model can no longer open edit dialogs from this view.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is CategoriesViewModel oldVm)
            oldVm.EditRequested -= OnEditRequested;

        if (e.NewValue is CategoriesViewModel newVm)
            newVm.EditRequested += OnEditRequested;
    }

    private void OnEditRequested(CategoryEditViewModel vm)
    {
        var win = new CategoryEditDialog(vm) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el)
            return;
        // The clicked button's DataContext is the row's ProductCategory, which identifies the item
        // to delete; any type mismatch exits without asking.
        if (el.DataContext is not ProductCategory item)
            return;
        if (DataContext is not CategoriesViewModel vm)
            return;

        if (MessageBox.Show(
                "Bạn có chắc muốn xóa mục này?",
                "Xác nhận xóa",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteCommand.Execute(item);
        }
    }
}
