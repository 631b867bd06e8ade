/*
 * Lets the user pick products and turns them into a list of labels to print. The constructor wraps
 * each source record as a selectable item, builds the printer status text, fills the filtered list
 * and raises the summary properties. Products taken from the filtered list go into PrintItems, and
 * adding a product that is already there raises its quantity instead. Each print item's Quantity
 * change refreshes the summary through a handler attached when the item is created.
 * BuildPrintItems then expands every item into one entry per label.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public sealed partial class ProductLabelPrintViewModel : ObservableObject
{
    private readonly PrinterProfileStore _printerStore;
    /// <summary>
    /// Master product list, filled only in the constructor; FilteredProducts is always rebuilt from
    /// it in its original order.
    /// </summary>
    private readonly List<ProductLabelSourceItemViewModel> _allProducts = [];

    public ObservableCollection<ProductLabelSourceItemViewModel> FilteredProducts { get; } = [];
    public ObservableCollection<ProductLabelPrintItemViewModel> PrintItems { get; } = [];

    [ObservableProperty]
    private string _productSearchText = string.Empty;

    [ObservableProperty]
    private ProductLabelPrintItemViewModel? _selectedPrintItem;

    [ObservableProperty]
    private bool _isSelectAllChosen;

    [ObservableProperty]
    private string _printerRouteDisplay = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public ProductLabelPrintViewModel(
        IReadOnlyList<ProductLabelSourceItem> products,
        PrinterProfileStore printerStore)
    {
        _printerStore = printerStore;

        foreach (var source in products)
        {
            _allProducts.Add(new ProductLabelSourceItemViewModel(
                source.DisplayName,
                source.ProductCode,
                source.Barcode,
                source.UnitName,
                source.Price));
        }

        // ProductSearchText is still empty here, so ApplyProductFilter puts every product into
        // FilteredProducts.
        RefreshPrinterRoute();
        ApplyProductFilter();
        RefreshSummary();
    }

    public int SelectedProductCount => PrintItems.Count;

    /// <summary>
    /// Negative quantities count as zero, although OnQuantityChanged already keeps stored values
    /// within 0..999.
    /// </summary>
    public int TotalLabelCount => PrintItems.Sum(item => Math.Max(0, item.Quantity));

    /// <summary>
    /// Computed on each read, so it changes in the UI only when RefreshSummary raises its
    /// notification.
    /// </summary>
    public string Summary => $"{SelectedProductCount:N0} sản phẩm, {TotalLabelCount:N0} tem";

    /// <summary>
    /// Repeats each item Quantity times and skips zero quantities; for example, items with
    /// quantities 3 and 0 give three identical entries.
    /// </summary>
    public IReadOnlyList<ProductLabelPrintItem> BuildPrintItems()
    {
        var result = new List<ProductLabelPrintItem>();
        foreach (var item in PrintItems.Where(item => item.Quantity > 0))
        {
            for (var index = 0; index < item.Quantity; index++)
            {
                result.Add(new ProductLabelPrintItem(
                    item.ProductName,
                    item.ProductCode,
                    item.Barcode,
                    item.UnitName,
                    item.Price,
                    item.PriceDisplay));
            }
        }
        return result;
    }

    /// <summary>
    /// Reads the CupLabel route and returns early when it is disabled or has no printer id. Any
    /// exception from the store is shown in the display text instead of being thrown, and the
    /// method is public so callers can run it again.
    /// </summary>
    public void RefreshPrinterRoute()
    {
        try
        {
            var settings = _printerStore.GetRoutingSettings();
            var route = settings.CupLabel;
            if (!route.IsEnabled)
            {
                PrinterRouteDisplay = "Máy in tem: route tem đang tắt trong Cài đặt";
                return;
            }

            if (string.IsNullOrWhiteSpace(route.PrinterId))
            {
                PrinterRouteDisplay = "Máy in tem: chưa chọn trong Cài đặt > Máy in và mẫu in";
                return;
            }

            // Printer ids are matched ignoring case; if no profile matches, the missing-printer
            // text is shown even when the template exists.
            var printer = _printerStore.GetAll().FirstOrDefault(item =>
                string.Equals(item.Id, route.PrinterId, StringComparison.OrdinalIgnoreCase));
            // A null TemplateId is passed as an empty string.
            var template = _printerStore.GetTemplate(route.TemplateId ?? string.Empty);
            // The layout exists only when the template does, so the label! dereference below is
            // reached only on the branch where the template is not null.
            var label = template == null ? (RetailLabelLayout?)null : RetailLabelLayout.FromTemplate(template);
            PrinterRouteDisplay = printer == null
                ? "Máy in tem: cấu hình máy in không còn tồn tại"
                : template == null
                    ? $"Máy in tem: {printer.Name} - {printer.PrinterName} | Chưa chọn mẫu tem"
                    : $"Máy in tem: {printer.Name} - {printer.PrinterName} | Mẫu: {template.Name} " +
                      $"(khổ {label!.Value.PaperWidthMm:0.##}x{label.Value.LabelHeightMm:0.##} mm, {label.Value.ColumnCount} cột, mỗi tem {label.Value.LabelWidthMm:0.##}x{label.Value.LabelHeightMm:0.##} mm, " +
                      $"gap {label.Value.HorizontalGapMm:0.##}/{label.Value.VerticalGapMm:0.##} mm)";
        }
        catch (Exception ex)
        {
            PrinterRouteDisplay = "Máy in tem: lỗi đọc cấu hình (" + ex.Message + ")";
        }
    }

    [RelayCommand]
    private void AddChosenProducts()
    {
        // Only chosen products that pass the current filter are added; chosen products hidden by
        // the search are left out.
        AddProductsToPrintList(FilteredProducts.Where(product => product.IsChosen));
    }

    [RelayCommand]
    private void AddAllFilteredProducts()
    {
        AddProductsToPrintList(FilteredProducts);
    }

    [RelayCommand]
    private void RemovePrintItem(ProductLabelPrintItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        PrintItems.Remove(item);
        RefreshSummary();
    }

    [RelayCommand]
    private void ClearPrintItems()
    {
        PrintItems.Clear();
        RefreshSummary();
    }

    partial void OnProductSearchTextChanged(string value)
    {
        ApplyProductFilter();
    }

    /// <summary>
    /// Sets IsChosen only on the products the filter currently shows.
    /// </summary>
    partial void OnIsSelectAllChosenChanged(bool value)
    {
        foreach (var product in FilteredProducts)
        {
            product.IsChosen = value;
        }
    }

    /// <summary>
    /// A whitespace-only search trims to empty and shows all products; otherwise a product matches
    /// if its code, barcode or name contains the filter.
    /// </summary>
    private void ApplyProductFilter()
    {
        FilteredProducts.Clear();
        var filter = ProductSearchText.Trim();
        foreach (var product in _allProducts.Where(product =>
                     filter.Length == 0 ||
                     ContainsSearchText(product.ProductCode, filter) ||
                     ContainsSearchText(product.Barcode, filter) ||
                     ContainsSearchText(product.ProductName, filter)))
        {
            FilteredProducts.Add(product);
        }
    }

    private void AddProductsToPrintList(IEnumerable<ProductLabelSourceItemViewModel> products)
    {
        foreach (var product in products.ToList())
        {
            // Code, barcode and name must all match, ignoring case; a repeat add raises the
            // quantity by one, which the item caps at 999.
            var existing = PrintItems.FirstOrDefault(item =>
                string.Equals(item.ProductCode, product.ProductCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.Barcode, product.Barcode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.ProductName, product.ProductName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Quantity += 1;
                continue;
            }

            var item = new ProductLabelPrintItemViewModel(
                product.ProductName,
                product.ProductCode,
                product.Barcode,
                product.UnitName,
                product.Price);
            // The Quantity change of each new item triggers RefreshSummary, so edits made in the
            // list update the totals.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ProductLabelPrintItemViewModel.Quantity))
                {
                    RefreshSummary();
                }
            };
            PrintItems.Add(item);
        }

        // Runs even when only quantities of existing items changed, which already refreshed per
        // item.
        RefreshSummary();
    }

    /// <summary>
    /// The three properties are computed, so they must be raised by hand after any change to the
    /// collection or to a quantity.
    /// </summary>
    private void RefreshSummary()
    {
        OnPropertyChanged(nameof(SelectedProductCount));
        OnPropertyChanged(nameof(TotalLabelCount));
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// Returns false for a blank source. It first tries a case-insensitive match in the current
    /// culture, then an accent-insensitive one: "ca phe" matches "Cà Phê" because both normalize to
    /// "ca phe".
    /// </summary>
    private static bool ContainsSearchText(string source, string filter)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(filter))
        {
            return false;
        }

        var normalizedSource = source.Trim();
        var normalizedFilter = filter.Trim();
        return normalizedSource.Contains(normalizedFilter, StringComparison.CurrentCultureIgnoreCase) ||
               NormalizeSearchText(normalizedSource).Contains(NormalizeSearchText(normalizedFilter), StringComparison.Ordinal);
    }

    private static string NormalizeSearchText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Lowercasing first turns 'Đ' into 'đ'. FormD splits accented letters into a base letter
        // plus combining marks, but 'đ' has no such split, so the loop maps it to 'd' by hand.
        var normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character == 'đ' ? 'd' : character);
            }
        }

        // Recomposes whatever characters remain after the marks are removed.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}

/// <summary>
/// Input record for the view model; DisplayName becomes ProductName on the wrapper.
/// </summary>
public sealed record ProductLabelSourceItem(
    string DisplayName,
    string ProductCode,
    string Barcode,
    string UnitName,
    decimal Price);

public sealed partial class ProductLabelSourceItemViewModel : ObservableObject
{
    public ProductLabelSourceItemViewModel(
        string productName,
        string productCode,
        string barcode,
        string unitName,
        decimal price)
    {
        ProductName = productName;
        ProductCode = productCode;
        Barcode = barcode;
        UnitName = unitName;
        Price = price;
        // The formatted price is computed once, since Price cannot change.
        PriceDisplay = MoneyFormatter.FormatCurrency(price);
    }

    public string ProductName { get; }
    public string ProductCode { get; }
    public string Barcode { get; }
    public string UnitName { get; }
    public decimal Price { get; }
    public string PriceDisplay { get; }

    /// <summary>
    /// Set by the user and in bulk by the select-all toggle.
    /// </summary>
    [ObservableProperty]
    private bool _isChosen;
}

public sealed partial class ProductLabelPrintItemViewModel : ObservableObject
{
    public ProductLabelPrintItemViewModel(
        string productName,
        string productCode,
        string barcode,
        string unitName,
        decimal price)
    {
        ProductName = productName;
        ProductCode = productCode;
        Barcode = barcode;
        UnitName = unitName;
        Price = price;
        PriceDisplay = MoneyFormatter.FormatCurrency(price);
    }

    public string ProductName { get; }
    public string ProductCode { get; }
    public string Barcode { get; }
    public string UnitName { get; }
    public decimal Price { get; }
    public string PriceDisplay { get; }

    [ObservableProperty]
    private int _quantity = 1;

    /// <summary>
    /// Keeps the quantity within 0..999. Setting Quantity here re-enters this handler with the
    /// clamped value, which passes both checks, so entering 1200 leaves 999 stored.
    /// </summary>
    partial void OnQuantityChanged(int value)
    {
        if (value < 0)
        {
            Quantity = 0;
            return;
        }

        if (value > 999)
        {
            Quantity = 999;
        }
    }
}
