/*
 * Code-behind for the catalog management screen, opening category edit, product edit and product
 * import preview dialogs when the ManagementViewModel or its Categories and Products children
 * raise requests. Subscriptions are moved from the old view model to the new one on each
 * DataContext change. Tree selection is pushed into the view model, and the view model can ask for
 * a tree node to be reselected after the tree is rebuilt. Both delete buttons ask for confirmation
 * and run the delete command only on Yes.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Desktop.Views.Management;

namespace WelmeDex.Desktop.Views.Modules;

public partial class ManagementView : UserControl
{
    public ManagementView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Handlers hang off the child Categories and Products objects as well, so both levels must
        // be detached from the old view model to avoid duplicate dialogs.
        if (e.OldValue is ManagementViewModel oldVm)
        {
            oldVm.Categories.EditRequested -= OnCategoryEditRequested;
            oldVm.Products.EditRequested -= OnProductEditRequested;
            oldVm.RestoreTreeSelectionRequested -= OnRestoreTreeSelection;
            oldVm.ProductImportRequested -= OnProductImportRequested;
        }

        if (e.NewValue is ManagementViewModel newVm)
        {
            newVm.Categories.EditRequested += OnCategoryEditRequested;
            newVm.Products.EditRequested += OnProductEditRequested;
            newVm.RestoreTreeSelectionRequested += OnRestoreTreeSelection;
            newVm.ProductImportRequested += OnProductImportRequested;
        }
    }

    private void OnRestoreTreeSelection(CatalogCategoryNodeViewModel node)
    {
        // Selection is deferred to ContextIdle so item containers exist after the tree has been
        // rebuilt; the TreeView's own generator only finds root-level items, so a nested node gets
        // no container and nothing is selected.
        Dispatcher.BeginInvoke(() =>
        {
            var tvi = CatalogTree.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
            if (tvi is not null)
            {
                tvi.IsSelected = true;
            }
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnCategoryEditRequested(CategoryEditViewModel vm)
    {
        var dialog = new Management.CategoryEditDialog(vm)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }

    private void OnProductEditRequested(ProductEditViewModel vm)
    {
        var dialog = new Management.ProductEditDialog(vm)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }

    private void OnProductImportRequested(ProductImportPreviewViewModel vm)
    {
        var dialog = new Management.ProductImportPreviewDialog(vm)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }

    private void CatalogTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is ManagementViewModel vm)
        {
            // The raw selected item is passed on, which may be a category node, a product node or
            // null when the selection is cleared.
            vm.SelectedCatalogNode = e.NewValue;
        }
    }

    private void DeleteSelectedCatalogItem_Click(object sender, RoutedEventArgs e)
    {
        // Checking CanModifySelectedCatalogItem before prompting avoids asking about an item that
        // cannot be deleted.
        if (DataContext is not ManagementViewModel vm || !vm.CanModifySelectedCatalogItem)
        {
            return;
        }

        if (MessageBox.Show("Bạn có chắc muốn xóa danh mục đang chọn?",
                "Xác nhận xóa", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteSelectedCatalogItemCommand.Execute(null);
        }
    }

    private void DeleteProduct_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ManagementViewModel vm)
        {
            return;
        }

        // The product to delete is read from the clicked element's Tag, so each row's button must
        // carry its CatalogProductNodeViewModel there.
        if (sender is not FrameworkElement element || element.Tag is not CatalogProductNodeViewModel product)
        {
            return;
        }

        if (MessageBox.Show($"Bạn có chắc muốn xóa sản phẩm \"{product.DisplayName}\"?",
                "Xác nhận xóa", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteProductCommand.Execute(product);
        }
    }
}
