/*
 * Connects the category list to its view model. When a CategoriesViewModel becomes the
 * DataContext, its edit requests open a modal CategoryEditDialog owned by the host window. The
 * delete button asks for Yes/No confirmation before running DeleteCommand with the clicked row's
 * category.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class CategoriesView : UserControl
{
    public CategoriesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Moves the EditRequested subscription from the old view model to the new one, so a replaced
    /// view model no longer opens dialogs from this view.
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
        var dlg = new CategoryEditDialog(vm)
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ProductCategory category)
            return;
        if (DataContext is not CategoriesViewModel vm)
            return;

        if (MessageBox.Show("Bạn có chắc muốn xóa mục này?", "Xác nhận xóa",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteCommand.Execute(category);
        }
    }
}
