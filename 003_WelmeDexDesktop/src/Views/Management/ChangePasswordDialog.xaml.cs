/*
 * Modal password-change window bound to ChangePasswordViewModel; the view model's Saved event
 * closes it with DialogResult true and Cancelled closes it with false.
 */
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
    /// Both PasswordChanged handlers copy the box's current text into the view model on every edit,
    /// which is how it receives the typed passwords from this window.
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
