/*
 * Backs a dialog that edits the lines of an existing retail invoice and saves them through the
 * edit service. The constructor turns stored invoice lines into editable line models, taking each
 * variant from the supplied map or the product's default variant. Only products with at least one
 * sellable variant are offered, filtered by the search text. Adding a product picks a variant
 * (asking the view through an event when variants carry attributes) and merges it into a matching
 * line or appends a new one. Saving validates the lines, sends parallel line and variant arrays,
 * then raises Saved or shows the error.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using WelmeDex.Application.Invoices;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace WelmeDex.Desktop.ViewModels;
public partial class InvoiceEditViewModel : ObservableObject
{
    private readonly InvoiceSummary _invoice;
    private readonly IReadOnlyList<Product> _allProducts;
    private readonly RetailInvoiceEditService _service;
    private readonly ProductVariantDataService _variantService;
    /// <summary>
    /// Stock and sale price keyed by variant id; it decides which variants and products can be
    /// added.
    /// </summary>
    private readonly IReadOnlyDictionary<string, RetailSellableStock> _sellableStocks;
    private readonly bool _allowNegativeStock;
    public ObservableCollection<InvoiceEditLineViewModel> Lines { get; } = [];
    public ObservableCollection<Product> Products { get; } = [];
    [ObservablePropertyAttribute]
    private Product? _selectedProduct;
    [ObservablePropertyAttribute]
    private string _searchText = string.Empty;
    /// <summary>
    /// Raising change notifications for both save commands lets their CanExecute (CanSave) disable
    /// the buttons while a save is running.
    /// </summary>
    [ObservablePropertyAttribute, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyCanExecuteChangedFor(nameof(SaveAndPrintCommand))]
    private bool _isSaving;
    [ObservablePropertyAttribute]
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Set only after a successful save and before Saved is raised, so a Saved handler can read
    /// both flags.
    /// </summary>
    public bool WasSaved { get; private set; }
    public bool ShouldPrintAfterSave { get; private set; }
    public event Action? Saved;
    public event Action? Cancelled;
    /// <summary>
    /// The handler returns the chosen variant; returning null, or having no subscriber, means no
    /// line is added.
    /// </summary>
    public event Func<Product, IReadOnlyList<ProductVariantRecord>, ProductVariantRecord?>? VariantSelectionRequested;
    public InvoiceEditViewModel(InvoiceSummary invoice, IEnumerable<InvoiceLine> invoiceLines, IReadOnlyList<Product> products, RetailInvoiceEditService service, ProductVariantDataService variantService, IReadOnlyDictionary<string, RetailOrderLineVariantRecord>? variantsByLineId = null, IReadOnlyDictionary<string, RetailSellableStock>? sellableStocks = null, bool allowNegativeStock = false)
    {
        _invoice = invoice; _allProducts = products; _service = service; _variantService = variantService;
        // With no stock map, an empty case-insensitive one is used, so no variant is sellable and
        // the product list starts empty.
        _sellableStocks = sellableStocks ?? new Dictionary<string, RetailSellableStock>(StringComparer.OrdinalIgnoreCase);
        _allowNegativeStock = allowNegativeStock;
        foreach (var line in invoiceLines)
        {
            RetailOrderLineVariantRecord? variant = null;
            variantsByLineId?.TryGetValue(line.Id, out variant);
            // The default variant is looked up only when the map has no record for this line id.
            var fallback = variant is null ? _variantService.GetDefaultVariant(line.ProductId) : null;
            // A quantity of zero or less becomes 1, and the stored price is rounded to a whole
            // number and clamped at zero.
            AddLine(new InvoiceEditLineViewModel { ExistingLineId = line.Id, ProductId = line.ProductId, ProductName = line.ProductName, VariantId = variant?.VariantId ?? fallback?.Id ?? string.Empty, VariantSku = variant?.Sku ?? fallback?.Sku ?? string.Empty, VariantBarcode = variant?.Barcode ?? fallback?.Barcode ?? string.Empty, VariantAttr1Value = variant?.Attr1Value ?? fallback?.Attr1Value ?? string.Empty, VariantAttr2Value = variant?.Attr2Value ?? fallback?.Attr2Value ?? string.Empty, UnitName = line.UnitName, AllowDecimalQuantity = AllowsDecimalQuantity(line.ProductId, line.UnitName), UnitPrice = NormalizePrice(line.UnitPrice), ProductType = ProductTypes.Normalize(line.ProductType), Quantity = line.Quantity > 0 ? line.Quantity : 1, Note = line.Note ?? string.Empty });
        }
        // Runs after all lines are added, with the empty initial search text, so every sellable
        // product is listed.
        RefreshProducts();
    }
    /// <summary>
    /// Falls back to the order id when the invoice has no table name.
    /// </summary>
    public string Title => "Sửa hóa đơn - " + (_invoice.TableName.Length == 0 ? _invoice.OrderId : _invoice.TableName);
    /// <summary>
    /// Shows the end time when one exists, otherwise the start time.
    /// </summary>
    public string InvoiceInfo => _invoice.DateDisplay + " " + (_invoice.EndTimeDisplay.Length == 0 ? _invoice.StartTimeDisplay : _invoice.EndTimeDisplay);
    public decimal Subtotal => Lines.Sum(line => line.LineTotal);
    public string SubtotalDisplay => MoneyFormatter.FormatCurrency(Subtotal);
    partial void OnSearchTextChanged(string value) => RefreshProducts();
    [RelayCommand]
    private void AddSelectedProduct()
    {
        if (SelectedProduct is null) { ErrorMessage = "Vui lòng chọn mặt hàng cần thêm."; return; }
        ProductVariantRecord? selectedVariant = ResolveVariantForNewLine(SelectedProduct);
        if (selectedVariant is null) return;
        // The variant's PriceOverride was replaced with its stock sale price, which the sellable
        // filter requires to be above zero; the product price is only a fallback. Example: 12500.5
        // rounds to 12501.
        var selectedUnitPrice = NormalizePrice(selectedVariant.PriceOverride is > 0 ? selectedVariant.PriceOverride.Value : SelectedProduct.Price);
        var productId = SalesViewModel.ResolveProductId(SelectedProduct);
        // A line is reused only when product id and variant id match ignoring case and surrounding
        // spaces, and the prices differ by less than 0.01; otherwise a new line is added.
        var existing = Lines.FirstOrDefault(line => SameProduct(line.ProductId, productId) && SameVariant(line.VariantId, selectedVariant.Id) && SamePrice(line.UnitPrice, selectedUnitPrice));
        if (existing is not null) { existing.Quantity++; RefreshTotals(); ErrorMessage = string.Empty; return; }
        AddLine(new InvoiceEditLineViewModel { ProductId = productId, ProductName = BuildVariantProductName(SelectedProduct.Name, selectedVariant), VariantId = selectedVariant.Id, VariantSku = selectedVariant.Sku, VariantBarcode = selectedVariant.Barcode, VariantAttr1Value = selectedVariant.Attr1Value, VariantAttr2Value = selectedVariant.Attr2Value, UnitName = SelectedProduct.UnitName, AllowDecimalQuantity = SelectedProduct.UnitAllowsDecimalQuantity, UnitPrice = selectedUnitPrice, ProductType = ProductTypes.Normalize(SelectedProduct.ProductType), Quantity = 1 });
        ErrorMessage = string.Empty;
    }
    [RelayCommand]
    private void IncreaseLine(InvoiceEditLineViewModel? line)
    {
        if (line is null) return;
        line.Quantity++;
        RefreshTotals();
    }

    [RelayCommand]
    private void DecreaseLine(InvoiceEditLineViewModel? line)
    {
        if (line is null) return;
        // Any quantity of 1 or less, including a decimal such as 0.5, removes the line rather than
        // going to zero.
        if (line.Quantity <= 1) RemoveLineCore(line);
        else line.Quantity--;
        RefreshTotals();
    }

    [RelayCommand]
    private void RemoveLine(InvoiceEditLineViewModel? line)
    {
        if (line is null) return;
        RemoveLineCore(line);
        RefreshTotals();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save() => await SaveCoreAsync(false).ConfigureAwait(true);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAndPrint() => await SaveCoreAsync(true).ConfigureAwait(true);

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    private async Task SaveCoreAsync(bool printAfterSave)
    {
        // Checked before IsSaving is set, so an empty invoice never disables the save commands.
        if (Lines.Count == 0) { ErrorMessage = "Hóa đơn phải có ít nhất một mặt hàng."; return; }
        IsSaving = true; ErrorMessage = string.Empty;
        try
        {
            // Both arrays are built from Lines in the same order, so item i of each describes the
            // same line.
            var lines = Lines.Select(line => new InvoiceEditLineRequest(line.ExistingLineId, line.ProductId, line.ProductName, line.UnitName, line.UnitPrice, line.Quantity, line.ProductType, line.Note)).ToArray();
            var variants = Lines.Select(line => new RetailOrderLineVariantUpdate(line.ProductId, line.ProductName, line.Quantity, line.UnitPrice, line.VariantId, line.VariantSku, line.VariantBarcode, line.VariantAttr1Value, line.VariantAttr2Value)).ToArray();
            // Thrown inside the try, so the message lands in ErrorMessage and the service is never
            // called.
            if (variants.Any(line => string.IsNullOrWhiteSpace(line.VariantId))) throw new InvalidOperationException("Có dòng hàng chưa xác định mã biến thể kho.");
            await _service.SaveInvoiceAsync(_invoice.OrderId, lines, variants, _allowNegativeStock).ConfigureAwait(true);
            // Reached only when SaveInvoiceAsync completes; any exception leaves WasSaved false
            // and Saved not raised.
            WasSaved = true; ShouldPrintAfterSave = printAfterSave; Saved?.Invoke();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsSaving = false; }
    }
    private bool CanSave() => !IsSaving;
    /// <summary>
    /// Subscribing here and unsubscribing in RemoveLineCore keeps edits on removed lines from
    /// refreshing totals.
    /// </summary>
    private void AddLine(InvoiceEditLineViewModel line) { line.PropertyChanged += OnLinePropertyChanged; Lines.Add(line); RefreshTotals(); }
    private void RemoveLineCore(InvoiceEditLineViewModel line) { line.PropertyChanged -= OnLinePropertyChanged; Lines.Remove(line); }
    /// <summary>
    /// Only changes that can alter the line total trigger a subtotal refresh; other line edits are
    /// ignored.
    /// </summary>
    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName is nameof(InvoiceEditLineViewModel.Quantity) or nameof(InvoiceEditLineViewModel.UnitPrice) or nameof(InvoiceEditLineViewModel.LineTotal)) RefreshTotals(); }
    /// <summary>
    /// Rebuilds the whole list on each search change, and each product costs a variant lookup
    /// through IsProductSellable.
    /// </summary>
    private void RefreshProducts()
    {
        Products.Clear();
        var filter = SearchText.Trim();
        foreach (var product in _allProducts.Where(product => IsProductSellable(product) && (filter.Length == 0 || product.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)))) Products.Add(product);
    }
    private void RefreshTotals() { OnPropertyChanged(nameof(Subtotal)); OnPropertyChanged(nameof(SubtotalDisplay)); }
    private ProductVariantRecord? ResolveVariantForNewLine(Product product)
    {
        try
        {
            var productId = SalesViewModel.ResolveProductId(product);
            // The indexer below only sees variant ids that passed IsVariantSellable's TryGetValue,
            // so the key is present.
            var sellableVariants = _variantService.GetVariants(productId)
                .Where(IsVariantSellable)
                .Select(variant => variant with { PriceOverride = _sellableStocks[variant.Id].SalePrice })
                .ToList();
            // Covers products that lost their price or stock after the list was built.
            if (sellableVariants.Count == 0)
            {
                ErrorMessage = "Sản phẩm chưa có giá bán hoặc không còn tồn kho để thêm vào hóa đơn.";
                return null;
            }

            // When any variant has an attribute value the choice goes to the view; otherwise the
            // first sellable variant is used without asking.
            return sellableVariants.Any(HasVariantAttributes)
                ? VariantSelectionRequested?.Invoke(product, sellableVariants)
                : sellableVariants[0];
        }
        catch (Exception ex) { ErrorMessage = ex.Message; return null; }
    }

    private static bool HasVariantAttributes(ProductVariantRecord variant)
        => !string.IsNullOrWhiteSpace(variant.Attr1Value) || !string.IsNullOrWhiteSpace(variant.Attr2Value);
    /// <summary>
    /// A variant needs a stock entry with a positive sale price; positive stock is required only
    /// when negative stock is not allowed.
    /// </summary>
    private bool IsVariantSellable(ProductVariantRecord variant)
        => _sellableStocks.TryGetValue(variant.Id, out var stock) && stock.HasSalePrice && stock.SalePrice > 0 && (_allowNegativeStock || stock.CurrentStock > 0);
    private bool IsProductSellable(Product product)
    {
        var productId = SalesViewModel.ResolveProductId(product);
        return _variantService.GetVariants(productId).Any(IsVariantSellable);
    }
    private static bool SameProduct(string left, string right) => string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    private static bool SameVariant(string left, string right) => string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Prices within 0.01 of each other count as equal, which absorbs decimal noise on whole-number
    /// prices.
    /// </summary>
    private static bool SamePrice(decimal left, decimal right) => Math.Abs(left - right) < 0.01m;
    /// <summary>
    /// Rounds half away from zero to whole units, then clamps at zero: 1500.5 becomes 1501, and
    /// -2.5 becomes -3 and then 0.
    /// </summary>
    private static decimal NormalizePrice(decimal value) => Math.Max(0m, Math.Round(value, 0, MidpointRounding.AwayFromZero));
    private static string BuildVariantProductName(string productName, ProductVariantRecord variant)
    {
        // Blank parts are dropped, so a variant without attributes keeps the plain product name.
        var parts = new[] { BuildVariantPart(variant.Attr1Name, variant.Attr1Value), BuildVariantPart(variant.Attr2Name, variant.Attr2Value) }.Where(part => !string.IsNullOrWhiteSpace(part)).ToList();
        // Example: "Tea" with attributes ("Size", "L") and ("", "Hot") becomes "Tea - Size L /
        // Hot".
        return parts.Count == 0 ? productName : productName + " - " + string.Join(" / ", parts);
    }
    private static string BuildVariantPart(string name, string value)
    {
        name = name.Trim(); value = value.Trim();
        // A blank name yields the value alone; a blank value yields an empty part whatever the
        // name.
        return string.IsNullOrWhiteSpace(name) ? value : string.IsNullOrWhiteSpace(value) ? string.Empty : name + " " + value;
    }
    /// <summary>
    /// Matches the product by trimmed external id or by its numeric id as text, ignoring case;
    /// returns false when no product matches.
    /// </summary>
    private bool AllowsDecimalQuantity(string productId, string unitName)
        => _allProducts.FirstOrDefault(item =>
            string.Equals(item.ExternalId?.Trim(), productId.Trim(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.Id.ToString(), productId.Trim(), StringComparison.OrdinalIgnoreCase))?.UnitAllowsDecimalQuantity ?? false;
}
