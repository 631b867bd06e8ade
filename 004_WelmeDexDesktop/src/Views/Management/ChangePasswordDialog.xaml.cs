/*
 * Password-change window whose two password fields reach the view model through PasswordChanged
 * handlers, because PasswordBox.Password is not a bindable property. The view model's Saved and
 * Cancelled events close the window with DialogResult true or false.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class ChangePasswordDialog : Window
{
    private readonly ChangePasswordViewModel _vm;

    public ChangePasswordDialog(ChangePasswordViewModel vm)
    {
        _vm = vm;
        _vm.Saved += OnSaved;
        _vm.Cancelled += OnCancelled;

        DataContext = _vm;
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every keystroke, so the view model always holds the box's latest value.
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
