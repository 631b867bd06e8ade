/*
 * Hosts LicenseView in a fixed-size window bound to the given LicenseViewModel. When the view
 * model raises IsActivated as true, the window sets DialogResult true and closes, so ShowDialog
 * returns true only after activation. The property handler is detached when the window closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Desktop.Views.Settings;

namespace WelmeDex.Desktop.Views;

public sealed class LicenseActivationDialog : Window
{
    private readonly LicenseViewModel _viewModel;

    public LicenseActivationDialog(LicenseViewModel viewModel)
    {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        Title = "BK POS - Kích hoạt bản quyền";
        Width = 740;
        Height = 760;
        MinWidth = 720;
        MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Content = new LicenseView
        {
            DataContext = _viewModel
        };
        Closed += OnClosed;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores every other property, and an IsActivated change to false.
        if (e.PropertyName != nameof(LicenseViewModel.IsActivated) || !_viewModel.IsActivated)
            return;

        DialogResult = true;
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Unsubscribes so the view model, which the caller created and may keep, no longer holds a
        // reference to this window.
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        Closed -= OnClosed;
    }
}
