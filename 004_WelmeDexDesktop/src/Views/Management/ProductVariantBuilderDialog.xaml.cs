/*
 * Hosts the variant builder as a modal window. Applied closes it with true and Cancelled with
 * false, and the build result passed with Applied is ignored here. Both handlers are removed in
 * OnClosed, so the view model keeps no reference to the closed window.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

/// <summary>Colour and size lists for the variant matrix; Applied and Cancelled close it.</summary>
public partial class ProductVariantBuilderDialog : Window
{
    private readonly ProductVariantBuilderViewModel _vm;

    public ProductVariantBuilderDialog(ProductVariantBuilderViewModel vm)
    {
        _vm = vm;
        _vm.Applied += OnApplied;
        _vm.Cancelled += OnCancelled;
        DataContext = _vm;
        InitializeComponent();
    }

    private void OnApplied(ProductVariantBuildResult _)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancelled()
    {
        DialogResult = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.Applied -= OnApplied;
        _vm.Cancelled -= OnCancelled;
        base.OnClosed(e);
    }
}
