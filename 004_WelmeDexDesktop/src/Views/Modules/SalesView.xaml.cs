using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelmeDex.Core.Formatting;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Modules;

/// <summary>
/// The retail sale screen. A scanner types into the search box and ends with Enter: a known code
/// adds its product, other text adds the one product the search finds. Line quantity, price and
/// note are saved when their box loses focus or Enter is pressed. The shell handles the payment and
/// variant windows.
/// </summary>
public partial class SalesView : UserControl
{
    public SalesView()
    {
        InitializeComponent();
        Loaded += (_, _) => ProductSearchBox.Focus();
    }

    private SalesViewModel? ViewModel => DataContext as SalesViewModel;

    private async void ProductSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await AddFromSearchAsync();
    }

    private async void AddFromSearch_Click(object sender, RoutedEventArgs e) => await AddFromSearchAsync();

    private async Task AddFromSearchAsync()
    {
        if (ViewModel is not { } vm) return;
        var text = ProductSearchBox.Text;
        if (vm.ContainsProductScanCode(text))
            await vm.AddProductByScanCodeAsync(text);
        else
            await vm.AddProductFromSearchAsync();
        ProductSearchBox.Focus();
    }

    /// <summary>Enter in a line box moves focus on, which saves the box.</summary>
    private void LineBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    private async void QuantityBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm || sender is not TextBox { DataContext: OrderLineViewModel line } box) return;
        var quantity = MoneyFormatter.ParseQuantity(box.Text);
        if (quantity != line.Quantity)
            await vm.SetLineQuantityAsync(line, quantity);
        // A refused value gives way to the line's own again.
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }

    private async void PriceBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm || sender is not TextBox { DataContext: OrderLineViewModel line } box) return;
        var price = MoneyFormatter.Parse(box.Text);
        if (price != line.UnitPrice)
            await vm.SetLineUnitPriceAsync(line, price);
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }

    private void NoteBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm && sender is FrameworkElement { DataContext: OrderLineViewModel line })
            vm.SaveLineNoteCommand.Execute(line);
    }
}
