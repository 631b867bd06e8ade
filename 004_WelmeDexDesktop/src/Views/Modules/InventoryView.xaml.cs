/*
 * Hosts the inventory module's view and turns requests raised by an InventoryViewModel into modal
 * dialogs: a supplier editor, a label printer pre-filled from draft stock lines, and a label
 * printer for stock items. Handlers are moved from the old view model to the new one whenever
 * DataContext changes, so only the current view model can open dialogs from this control. The
 * remaining handlers forward double-clicks and Enter/Escape keys in the catalog, document and
 * supplier-search controls to view model commands and methods, all of which do nothing unless
 * DataContext is an InventoryViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Desktop.Views.Management;

namespace WelmeDex.Desktop.Views.Modules;

public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
        // The view model is not known at construction time, so subscriptions are made and removed
        // as DataContext changes rather than here.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model first keeps a replaced view model from still opening
        // dialogs over this view; the pattern-match also skips null or non-inventory contexts.
        if (e.OldValue is InventoryViewModel oldVm)
        {
            oldVm.SupplierEditRequested -= ShowSupplierEditor;
            oldVm.PrintLabelsRequested -= ShowLabelPrinter;
            oldVm.StockLabelPrintRequested -= this.ShowStockLabelPrinter;
        }

        if (e.NewValue is InventoryViewModel newVm)
        {
            newVm.SupplierEditRequested += ShowSupplierEditor;
            newVm.PrintLabelsRequested += ShowLabelPrinter;
            newVm.StockLabelPrintRequested += this.ShowStockLabelPrinter;
        }
    }

    private void ShowSupplierEditor(SupplierEditViewModel viewModel)
    {
        // Owning the dialog by the containing window keeps it in front of that window while
        // ShowDialog blocks; GetWindow yields null if the control is not hosted in a window.
        var dialog = new Views.Management.SupplierEditDialog(viewModel)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }

    private void ShowLabelPrinter(IReadOnlyList<RetailStockDraftLineViewModel> lines)
    {
        var vm = new ProductLabelPrintViewModel(
            lines.Select(line => new ProductLabelSourceItem(
                line.DisplayName,
                line.VariantCode,
                line.Barcode,
                line.UnitName,
                line.SalePrice)).ToList(),
            App.GetService<PrinterProfileStore>());
        // Marking every filtered product as chosen and then running the add command puts each
        // draft line into the print queue without user input.
        foreach (var item in vm.FilteredProducts)
        {
            item.IsChosen = true;
        }

        vm.AddChosenProductsCommand.Execute(null);
        foreach (var line in lines)
        {
            // Print items are matched back to draft lines by product code against VariantCode,
            // ignoring case; a line with no match keeps whatever quantity the add command gave it.
            var printItem = vm.PrintItems.FirstOrDefault(item =>
                string.Equals(item.ProductCode, line.VariantCode, StringComparison.OrdinalIgnoreCase));
            if (printItem is not null)
            {
                // Fractional stock quantities are rounded up and forced into 1..999, for example
                // 2.3 becomes 3, 0 becomes 1 and 1500 becomes 999.
                printItem.Quantity = Math.Clamp((int)Math.Ceiling(line.Quantity), 1, 999);
            }
        }

        var dialog = new ProductLabelPrintDialog(vm)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }

    private void ShowStockLabelPrinter(IReadOnlyList<RetailStockItemViewModel> items)
    {
        var vm = new ProductLabelPrintViewModel(
            items.Select(item => new ProductLabelSourceItem(
                item.DisplayName,
                string.IsNullOrWhiteSpace(item.VariantCode) ? item.ProductCode : item.VariantCode,
                item.Barcode,
                item.UnitName,
                item.SalePrice)).ToList(),
            App.GetService<PrinterProfileStore>());
        // Unlike the draft-line printer, nothing is preselected or given a quantity here; the
        // dialog opens with the full list for the user to pick from.
        var dialog = new ProductLabelPrintDialog(vm)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }

    private void ProductCatalog_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with nothing selected is ignored rather than passing null to the command.
        if (DataContext is InventoryViewModel vm && vm.SelectedCatalogItem is not null)
        {
            vm.AddCatalogProductCommand.Execute(vm.SelectedCatalogItem);
        }
    }

    private void Documents_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is InventoryViewModel vm && vm.SelectedDocument is not null)
        {
            vm.EditDocumentCommand.Execute(vm.SelectedDocument);
        }
    }

    private void ProductSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not InventoryViewModel vm)
        {
            return;
        }

        // Enter first looks for an exact, case-insensitive match of the trimmed search text on
        // barcode or variant code; failing that it takes the first catalog entry, so a partial
        // search still adds the top result.
        var match = vm.ProductCatalog.FirstOrDefault(item =>
                        string.Equals(item.Barcode, vm.ProductSearchText.Trim(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.VariantCode, vm.ProductSearchText.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? vm.ProductCatalog.FirstOrDefault();

        // With an empty catalog nothing is added, the search text is kept and the key is left
        // unhandled.
        if (match is not null)
        {
            vm.AddCatalogProductCommand.Execute(match);
            vm.ProductSearchText = string.Empty;
            e.Handled = true;
        }
    }

    private void SupplierSearch_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is InventoryViewModel vm)
        {
            // Focusing the supplier box opens the suggestion list straight away, before anything
            // is typed.
            vm.OpenSupplierSuggestions();
        }
    }

    private void SupplierSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not InventoryViewModel vm)
        {
            return;
        }

        // Escape only closes the suggestion list and marks the key handled.
        if (e.Key == Key.Escape)
        {
            vm.IsSupplierSuggestionsOpen = false;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter picks the first suggestion; with no suggestions the key passes on unhandled.
            var suggestion = vm.SupplierSuggestions.FirstOrDefault();
            if (suggestion is not null)
            {
                vm.SelectSupplierSuggestion(suggestion);
                e.Handled = true;
            }
        }
    }

    private void SupplierSuggestionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not InventoryViewModel vm)
        {
            return;
        }

        var addedSupplier = e.AddedItems.OfType<SupplierRecord>().FirstOrDefault();
        if (addedSupplier is null)
        {
            return;
        }

        vm.SelectSupplierSuggestion(addedSupplier);
        // Clearing the selection lets the same supplier be picked again later; the resulting
        // SelectionChanged carries no added items and returns at the null check.
        SupplierSuggestionList.SelectedItem = null;
    }
}
