/*
 * Lists users and opens dialogs on behalf of the current UsersViewModel. EditRequested shows a
 * UserEditDialog, and ChangePasswordRequested shows a ChangePasswordDialog, both modal over the
 * host window. Delete buttons confirm with a Yes/No warning before passing their row's AppUser to
 * DeleteCommand.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Both events are detached from the old view model before the new one is attached, so a
    /// swapped view model never opens dialogs twice or from a stale list.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is UsersViewModel oldVm)
        {
            oldVm.EditRequested -= OnEditRequested;
            oldVm.ChangePasswordRequested -= OnChangePasswordRequested;
        }
        if (e.NewValue is UsersViewModel newVm)
        {
            newVm.EditRequested += OnEditRequested;
            newVm.ChangePasswordRequested += OnChangePasswordRequested;
        }
    }

    private void OnEditRequested(UserEditViewModel vm)
    {
        var dialog = new UserEditDialog(vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    /// <summary>
    /// The view model prepares the ChangePasswordViewModel, and this view only shows it modally.
    /// </summary>
    private void OnChangePasswordRequested(ChangePasswordViewModel vm)
    {
        var dialog = new ChangePasswordDialog(vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked row supplies the AppUser, and a missing user or view model makes the click
        // do nothing.
        if (sender is not FrameworkElement { DataContext: AppUser user }) return;
        if (DataContext is not UsersViewModel vm) return;

        if (MessageBox.Show("Bạn có chắc muốn xóa mục này?", "Xác nhận xóa",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            vm.DeleteCommand.Execute(user);
        }
    }
}
