/*
 * Shows a product import preview window that closes whenever its view model raises CloseRequested,
 * and drops both event subscriptions once the window has closed.
 */
using System;
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class ProductImportPreviewDialog : Window
{
    private readonly ProductImportPreviewViewModel _viewModel;

    public ProductImportPreviewDialog(ProductImportPreviewViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        _viewModel.CloseRequested += OnCloseRequested;
        Closed += OnClosed;
    }

    private void OnCloseRequested()
    {
        Close();
    }

    /// <summary>
    /// Unhooking here keeps the view model from calling Close on a window that is already gone.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.CloseRequested -= OnCloseRequested;
        Closed -= OnClosed;
    }
}
