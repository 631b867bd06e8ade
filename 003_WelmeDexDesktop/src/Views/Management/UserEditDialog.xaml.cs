/*
 * Hosts the user editor, closing with dialog result true on Saved or false on Cancelled. It also
 * forwards both password boxes to the view model.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class UserEditDialog : Window
{
    private readonly UserEditViewModel _vm;

    public UserEditDialog(UserEditViewModel vm)
    {
        _vm = vm;
        _vm.Saved += OnSaved;
        _vm.Cancelled += OnCancelled;
        DataContext = _vm;
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so each change is copied into the view model by
    /// hand.
    /// </summary>
    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.SetNewPassword(NewPasswordBox.Password);
    }

    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.SetConfirmPassword(ConfirmPasswordBox.Password);
    }

    private void OnSaved()
    {
        DialogResult = true;
        Close();
    }

    private void OnCancelled()
    {
        DialogResult = false;
        Close();
    }
}
