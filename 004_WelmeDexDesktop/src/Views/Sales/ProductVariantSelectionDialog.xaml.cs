/*
 * Shows a product's variants in a modal window. Choose builds the view model and opens the dialog
 * over the given owner. It returns SelectedVariant only when DialogResult comes back true, so
 * closing the window otherwise yields null.
 */
using System.Windows;
using System.Windows.Input;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Sales;

/// <summary>Picks one variant of a product: OK or a double-click on a row, or cancel.</summary>
public partial class ProductVariantSelectionDialog : Window
{
    private readonly ProductVariantSelectionViewModel _vm;

    public ProductVariantSelectionDialog(ProductVariantSelectionViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
    }

    /// <summary>The choice for a VariantSelectionRequested handler; null when the user cancels.</summary>
    public static ProductVariantRecord? Choose(Window? owner, Product product, IReadOnlyList<ProductVariantRecord> variants)
    {
        var vm = new ProductVariantSelectionViewModel(product, variants);
        return new ProductVariantSelectionDialog(vm) { Owner = owner }.ShowDialog() == true ? vm.SelectedVariant : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // OK with nothing selected shows a notice and leaves the dialog open, so a confirmed pick
        // always has a variant.
        if (_vm.SelectedVariant is null)
        {
            MessageBox.Show("Vui lòng chọn một biến thể.", "WelmeDex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult closes the modal window and makes ShowDialog in Choose return true.
        DialogResult = true;
    }

    private void Items_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no selected row does nothing and leaves the dialog open.
        if (_vm.SelectedVariant is not null) DialogResult = true;
    }
}
