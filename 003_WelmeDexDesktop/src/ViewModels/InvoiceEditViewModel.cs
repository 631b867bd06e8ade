/*
 * Holds an editable copy of one paid invoice's lines next to a searchable product list; nothing is
 * stored until a save. Each line's LineTotal changes are relayed so the subtotal refreshes. Saving
 * sends every line in one call, keeping ExistingLineId for lines that came from the invoice. On
 * success it sets WasSaved and ShouldPrintAfterSave before raising Saved, so whatever hosts the
 * window can read both flags. Cancel only raises Cancelled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Application.Invoices;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models;
using WelmeDex.Core.Models.Reports;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Editing a paid café invoice: add menu items, change quantities, remove lines, then save through
/// 006's InvoiceEditService, which reprices it with the discount saved at payment and resyncs stock.
/// </summary>
public partial class InvoiceEditViewModel : ObservableObject
{
    private readonly InvoiceSummary _invoice;
    private readonly IReadOnlyList<Product> _allProducts;
    private readonly InvoiceEditService _service;

    public ObservableCollection<InvoiceEditLineViewModel> Lines { get; } = [];
    public ObservableCollection<Product> Products { get; } = [];

    [ObservableProperty] private Product? _selectedProduct;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAndPrintCommand))]
    private bool _isSaving;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public bool WasSaved { get; private set; }
    public bool ShouldPrintAfterSave { get; private set; }
    public event Action? Saved;
    public event Action? Cancelled;

    public InvoiceEditViewModel(InvoiceSummary invoice, IEnumerable<InvoiceLine> invoiceLines, IReadOnlyList<Product> products, InvoiceEditService service)
    {
        _invoice = invoice;
        _allProducts = products;
        _service = service;
        // Lines from the invoice keep their id. A stored quantity of zero or less is loaded as 1.
        // Decimal quantities are allowed only if the product is still in the list and its unit
        // allows them.
        foreach (var line in invoiceLines)
        {
            AddLine(new InvoiceEditLineViewModel
            {
                ExistingLineId = line.Id,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                UnitName = line.UnitName,
                AllowDecimalQuantity = FindProduct(line.ProductId)?.UnitAllowsDecimalQuantity == true,
                UnitPrice = line.UnitPrice,
                ProductType = ProductTypes.Normalize(line.ProductType),
                Quantity = line.Quantity > 0 ? line.Quantity : 1,
                Note = line.Note ?? string.Empty,
            });
        }

        // Fills the picker with all products, since the search text is still empty.
        RefreshProducts();
    }

    /// <summary>
    /// Falls back to the order id when the invoice has no table name.
    /// </summary>
    public string Title => "Sửa hóa đơn - " + (_invoice.TableName.Length == 0 ? _invoice.OrderId : _invoice.TableName);
    /// <summary>
    /// Shows the end time, or the start time when there is no end time.
    /// </summary>
    public string InvoiceInfo => _invoice.DateDisplay + " " + (_invoice.EndTimeDisplay.Length == 0 ? _invoice.StartTimeDisplay : _invoice.EndTimeDisplay);
    public decimal Subtotal => Lines.Sum(line => line.LineTotal);
    public string SubtotalDisplay => MoneyFormatter.FormatCurrency(Subtotal);

    partial void OnSearchTextChanged(string value) => RefreshProducts();

    /// <summary>The same product at the same price adds to its line; otherwise a new line.</summary>
    [RelayCommand]
    private void AddSelectedProduct()
    {
        if (SelectedProduct is not { } product)
        {
            ErrorMessage = "Vui lòng chọn món cần thêm.";
            return;
        }

        // Uses the same key as FindProduct: the trimmed external id, or the numeric id when the
        // external id is blank.
        var productId = ProductKey(product);
        // A match needs the same product id, ignoring case, and the same unit price. A product
        // whose price has changed since payment gets a separate line at the new price.
        var existing = Lines.FirstOrDefault(line => string.Equals(line.ProductId, productId, StringComparison.OrdinalIgnoreCase) && line.UnitPrice == product.Price);
        if (existing is not null) existing.Quantity++;
        else AddLine(new InvoiceEditLineViewModel
        {
            ProductId = productId,
            ProductName = product.Name,
            UnitName = product.UnitName,
            AllowDecimalQuantity = product.UnitAllowsDecimalQuantity,
            UnitPrice = product.Price,
            ProductType = ProductTypes.Normalize(product.ProductType),
            Quantity = 1,
        });
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void IncreaseLine(InvoiceEditLineViewModel? line)
    {
        if (line is not null) line.Quantity++;
    }

    /// <summary>At one or less, decreasing removes the line.</summary>
    [RelayCommand]
    private void DecreaseLine(InvoiceEditLineViewModel? line)
    {
        if (line is null) return;
        // At quantity 1 or less, including a decimal such as 0.5, the line is removed rather than
        // taken to zero or below.
        if (line.Quantity <= 1) RemoveLine(line);
        else line.Quantity--;
    }

    [RelayCommand]
    private void RemoveLine(InvoiceEditLineViewModel? line)
    {
        if (line is null) return;
        line.PropertyChanged -= OnLinePropertyChanged;
        Lines.Remove(line);
        // Removing a line raises no LineTotal change, so the totals are refreshed here.
        RefreshTotals();
    }

    /// <summary>
    /// Both save commands are disabled while IsSaving is true, because IsSaving notifies both of
    /// them.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task Save() => SaveCoreAsync(false);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAndPrint() => SaveCoreAsync(true);

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    private bool CanSave() => !IsSaving;

    private async Task SaveCoreAsync(bool printAfterSave)
    {
        // An invoice with no lines is rejected before anything is sent, and IsSaving is never set.
        if (Lines.Count == 0)
        {
            ErrorMessage = "Hóa đơn phải có ít nhất một món.";
            return;
        }

        IsSaving = true;
        ErrorMessage = string.Empty;
        try
        {
            // Lines added in this window carry no ExistingLineId set here, which tells them apart
            // from lines already on the invoice.
            await _service.SaveInvoiceAsync(_invoice.OrderId, Lines
                .Select(line => new InvoiceEditLineRequest(line.ExistingLineId, line.ProductId, line.ProductName, line.UnitName, line.UnitPrice, line.Quantity, line.ProductType, line.Note))
                .ToArray());
            WasSaved = true;
            ShouldPrintAfterSave = printAfterSave;
            // Raised only after both flags are set, so a listener can read them.
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            // The exception text is shown without a prefix. WasSaved stays false, so the window
            // stays open for another try.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // The commands are enabled again whether the save succeeded or failed.
            IsSaving = false;
        }
    }

    private void AddLine(InvoiceEditLineViewModel line)
    {
        line.PropertyChanged += OnLinePropertyChanged;
        Lines.Add(line);
        RefreshTotals();
    }

    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(InvoiceEditLineViewModel.LineTotal)) RefreshTotals();
    }

    private void RefreshTotals()
    {
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(SubtotalDisplay));
    }

    private void RefreshProducts()
    {
        var filter = SearchText.Trim();
        Products.Clear();
        foreach (var product in _allProducts.Where(product => filter.Length == 0 || product.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
            Products.Add(product);
    }

    /// <summary>
    /// The stored id is trimmed before comparing, and case is ignored.
    /// </summary>
    private Product? FindProduct(string productId) =>
        _allProducts.FirstOrDefault(product => string.Equals(ProductKey(product), productId.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string ProductKey(Product product) =>
        string.IsNullOrWhiteSpace(product.ExternalId) ? product.Id.ToString(CultureInfo.InvariantCulture) : product.ExternalId.Trim();
}
