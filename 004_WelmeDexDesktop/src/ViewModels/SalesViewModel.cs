/*
 * Drives a retail sales screen: it loads a catalog of sellable products and variants, keeps one
 * open order at a time, and lets the cashier add items by clicking, searching or scanning, edit
 * lines, enter customer details, print a bill and hand the order to payment. InitializeAsync
 * builds in-memory indexes under a semaphore: sellable variants per product, all variants, scan
 * codes and unit caches. The add paths read those indexes but check stock and price again before
 * each line is written. Each order change goes through the services, then reloads the lines from
 * storage, refreshes the open-sales summary and raises OrderDataChanged. Search filtering and
 * customer suggestions wait 180 ms and use one cancellation token per request, so results from
 * older requests are dropped.
 */
using System.ComponentModel;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.Utilities;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Desktop.ViewModels;

public partial class SalesViewModel : ObservableObject
{
    /// <summary>
    /// Holds only products that have at least one sellable variant, in natural name order;
    /// ApplyProductFilter builds the visible Products list from it.
    /// </summary>
    private readonly List<Product> _allProducts = [];
    /// <summary>
    /// First sellable variant, kept only for products whose sellable variants all lack attribute
    /// values. The add paths use it as the fallback when no variant is picked.
    /// </summary>
    private readonly Dictionary<string, ProductVariantRecord> _defaultVariantsByProductId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sellable variants per product id, with PriceOverride set to the stock sale price; products
    /// with none map to an empty list.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ProductVariantRecord>> _variantsByProductId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every variant per product id, sellable or not, including a default variant created during
    /// loading when a product had none; the scan path uses it.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ProductVariantRecord>> _allVariantsByProductId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Normalized barcode, SKU and product-code alias to product. Every product and variant is
    /// indexed, not only sellable ones. The first registration of a code wins.
    /// </summary>
    private readonly Dictionary<string, Product> _productByScanCode = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Normalized barcode or SKU to its variant. Product-code aliases are absent here, so a scanned
    /// alias finds a product but no variant and goes through variant selection.
    /// </summary>
    private readonly Dictionary<string, ProductVariantRecord> _variantByScanCode = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-product caches keyed by ResolveProductId, filled by PrimeUnitCache and read by
    /// ToViewModel when order lines are rebuilt.
    /// </summary>
    private readonly Dictionary<string, string> _unitNameCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _unitDecimalCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _categoryKeyCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly IProductRepository _productRepo;
    private readonly IOrderRepository _orderRepo;
    private readonly OrderMutationService _orderMutationService;
    private readonly PaymentService _paymentService;
    private readonly RetailSaleSettlementService _retailSettlementService;
    private readonly PrintServiceFacade _printServiceFacade;
    private readonly RetailSalesDataService _retailSalesDataService;
    private readonly ProductVariantDataService _productVariantDataService;
    private readonly RetailFifoCostService _fifoCostService;
    /// <summary>
    /// Serializes catalog loads so overlapping reloads cannot interleave their Clear and rebuild
    /// steps on the shared dictionaries.
    /// </summary>
    private readonly SemaphoreSlim _catalogReloadGate = new(1, 1);
    /// <summary>
    /// Set by the first EnsureInitialized or RefreshCatalogAsync, so the constructor's automatic
    /// load runs at most once per instance.
    /// </summary>
    private bool _initialLoadStarted;
    /// <summary>
    /// Set while Categories is rebuilt, so assigning SelectedCategory does not filter against a
    /// half-built list.
    /// </summary>
    private bool _suppressCategoryFilter;
    /// <summary>
    /// Set while SelectCustomer writes CustomerSearchText, so the change handler does not overwrite
    /// CustomerName or start a new suggestion search.
    /// </summary>
    private bool _isSelectingCustomer;
    /// <summary>
    /// Current pending request of each debounced operation. A finishing task compares itself to
    /// this field by reference to tell whether it is still the latest.
    /// </summary>
    private CancellationTokenSource? _customerSuggestionRequest;
    private CancellationTokenSource? _productFilterRequest;

    [ObservableProperty]
    private ProductCategory? _selectedCategory;

    [ObservableProperty]
    private string _productSearchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private Order? _currentOrder;

    [ObservableProperty]
    private string _customerSearchText = string.Empty;

    [ObservableProperty]
    private string _customerName = string.Empty;

    [ObservableProperty]
    private string _customerPhone = string.Empty;

    [ObservableProperty]
    private string _customerAddress = string.Empty;

    [ObservableProperty]
    private string _orderNote = string.Empty;

    /// <summary>
    /// Number of open sales from GetOpenSalesSummary, formatted by ServingTableText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServingTableText))]
    private int _servingTableCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServingTotalDisplay))]
    private decimal _servingTotal;

    /// <summary>
    /// Categories starts with a synthetic entry whose Id is 0, which ApplyProductFilter treats as
    /// no category filter.
    /// </summary>
    public ObservableCollection<ProductCategory> Categories { get; } = new();
    public ObservableCollection<Product> Products { get; } = new();
    public ObservableCollection<OrderLineViewModel> OrderLines { get; } = new();
    public ObservableCollection<RetailCustomerOptionViewModel> CustomerSuggestions { get; } = new();
    public bool HasActiveOrder => CurrentOrder is not null;
    public string OrderHeaderText => CurrentOrder is null ? "Chưa tạo đơn hàng" : $"Đơn bán lẻ {CurrentOrder.CreatedAt:HH:mm}";
    public bool HasRequiredCustomerName => !string.IsNullOrWhiteSpace(CustomerName);
    public bool HasCustomerSuggestions => CustomerSuggestions.Count > 0;
    /// <summary>
    /// Recomputed on each read from the line view models; the CollectionChanged handler and the
    /// reload paths raise change notifications for it.
    /// </summary>
    public decimal OrderTotal => OrderLines.Sum(line => line.LineTotal);
    public string OrderTotalDisplay => MoneyFormatter.FormatCurrency(OrderTotal);
    public string ServingTableText => $"{ServingTableCount:N0} đơn";
    public string ServingTotalDisplay => MoneyFormatter.FormatCurrency(ServingTotal);
    public bool CanCreateOrder => CurrentOrder is null;
    public bool CanAddProduct => CurrentOrder is not null;
    /// <summary>
    /// Printing and payment both need an order with at least one line and a non-blank customer
    /// name. Payment also needs its own permission.
    /// </summary>
    public bool CanPrintOrder => CurrentOrder is not null && OrderLines.Count > 0 && HasRequiredCustomerName;
    public bool CanOpenPayment => CurrentOrder is not null && OrderLines.Count > 0 && HasRequiredCustomerName && HasPermission("WELMEDEX_SALES_PAYMENT");
    /// <summary>
    /// Cancelling the whole order checks the same permission key as removing a single line.
    /// </summary>
    public bool CanCancelCurrentOrder => CurrentOrder is not null && HasPermission("WELMEDEX_SALES_REMOVE_LINE");
    public bool CanModifyOrderLines => HasPermission("WELMEDEX_SALES_REMOVE_LINE");
    public bool CanEditOrderLinePrice => HasPermission("WELMEDEX_SALES_DISCOUNT");

    /// <summary>
    /// PaymentWindowRequested must finish the payment interaction before it returns, because
    /// OpenPayment reads WasPaid right after invoking it.
    /// </summary>
    public event Action<PaymentViewModel>? PaymentWindowRequested;
    /// <summary>
    /// The handler returns the chosen variant, or null to abort the add. With no handler attached
    /// the invoke yields null, so products with attribute variants cannot be added.
    /// </summary>
    public event Func<Product, IReadOnlyList<ProductVariantRecord>, ProductVariantRecord?>? VariantSelectionRequested;
    public event Action? InventoryChanged;
    public event Action? OrderDataChanged;

    public SalesViewModel(
        IProductRepository productRepo,
        IOrderRepository orderRepo,
        OrderMutationService orderMutationService,
        PaymentService paymentService,
        RetailSaleSettlementService retailSettlementService,
        PrintServiceFacade printServiceFacade,
        RetailSalesDataService retailSalesDataService,
        ProductVariantDataService productVariantDataService,
        RetailFifoCostService fifoCostService)
    {
        _productRepo = productRepo;
        _orderRepo = orderRepo;
        _orderMutationService = orderMutationService;
        _paymentService = paymentService;
        _retailSettlementService = retailSettlementService;
        _printServiceFacade = printServiceFacade;
        _retailSalesDataService = retailSalesDataService;
        _productVariantDataService = productVariantDataService;
        _fifoCostService = fifoCostService;
        // Adding, removing or clearing lines updates the totals and command states. Edits to an
        // existing line's properties do not raise CollectionChanged, so mutation paths reload or
        // re-notify themselves.
        OrderLines.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(OrderTotal));
            OnPropertyChanged(nameof(OrderTotalDisplay));
            RefreshCommandStates();
        };
        CustomerSuggestions.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasCustomerSuggestions));

        // Starts the catalog load without awaiting it; failures are reported through ErrorMessage
        // inside InitializeAsync.
        EnsureInitialized();
    }

    partial void OnSelectedCategoryChanged(ProductCategory? value)
    {
        // A category change applies the filter at once and cancels any pending search-text
        // debounce. The immediate filter already reads the current ProductSearchText.
        if (_suppressCategoryFilter)
        {
            return;
        }

        _productFilterRequest?.Cancel();
        ApplyProductFilter();
    }

    partial void OnProductSearchTextChanged(string value)
    {
        ScheduleProductFilter();
    }

    partial void OnCurrentOrderChanged(Order? value)
    {
        OnPropertyChanged(nameof(HasActiveOrder));
        OnPropertyChanged(nameof(OrderHeaderText));
        OnPropertyChanged(nameof(CanCreateOrder));
        OnPropertyChanged(nameof(CanAddProduct));
        OnPropertyChanged(nameof(CanPrintOrder));
        OnPropertyChanged(nameof(CanOpenPayment));
        OnPropertyChanged(nameof(CanCancelCurrentOrder));
        RefreshCommandStates();
    }

    /// <summary>
    /// Text typed in the customer search box also becomes the customer name, trimmed, so a
    /// free-typed name satisfies HasRequiredCustomerName without picking a suggestion.
    /// </summary>
    partial void OnCustomerSearchTextChanged(string value)
    {
        if (!_isSelectingCustomer)
        {
            CustomerName = value.Trim();
        }

        RefreshCustomerSuggestions(value);
    }

    partial void OnCustomerNameChanged(string value)
    {
        OnPropertyChanged(nameof(HasRequiredCustomerName));
        OnPropertyChanged(nameof(CanPrintOrder));
        OnPropertyChanged(nameof(CanOpenPayment));
        RefreshCommandStates();
    }

    public void EnsureInitialized()
    {
        if (_initialLoadStarted)
        {
            return;
        }

        _initialLoadStarted = true;
        _ = InitializeAsync();
    }

    /// <summary>
    /// Fire-and-forget reload. Callers that need to know the result should await
    /// RefreshCatalogAsync instead.
    /// </summary>
    public void ReloadCatalog()
    {
        _ = RefreshCatalogAsync();
    }

    public void RefreshCatalog()
    {
        ReloadCatalog();
    }

    /// <summary>
    /// Marks the initial load as started so a later EnsureInitialized does not queue a second load.
    /// The reload still waits on the gate if another load is running.
    /// </summary>
    public Task<bool> RefreshCatalogAsync()
    {
        _initialLoadStarted = true;
        return InitializeAsync();
    }

    /// <summary>
    /// Refreshes only the open-sales count and total, not the catalog or the current order.
    /// </summary>
    public void RefreshStructure()
    {
        _ = RefreshServingSummaryAsync();
    }

    public async Task SetLineQuantityAsync(OrderLineViewModel line, decimal quantity)
    {
        if (CurrentOrder is null)
        {
            return;
        }

        // Rounds to 2 decimals for decimal units, otherwise to a whole number, halves away from
        // zero. For example 0.4 on a whole-number unit becomes 0 and is rejected below, and 2.345
        // on a decimal unit becomes 2.35.
        quantity = NormalizeQuantity(quantity, line.AllowDecimalQuantity);
        if (quantity <= 0)
        {
            ErrorMessage = "Số lượng phải lớn hơn 0.";
            return;
        }

        try
        {
            ErrorMessage = string.Empty;
            // Only Quantity is set on the request. The lines are then reloaded from storage so the
            // line totals shown match what was saved.
            await _orderMutationService.UpdateLineAsync(new UpdateLineRequest(CurrentOrder.Id, line.LineId, Quantity: quantity));
            await ReloadOrderLinesAsync();
            await RefreshServingSummaryAsync();
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi cập nhật số lượng: {ex.Message}";
        }
    }

    public async Task SetLineUnitPriceAsync(OrderLineViewModel line, decimal unitPrice)
    {
        if (CurrentOrder is null)
        {
            return;
        }

        // Prices are whole amounts and never negative: 12345.5 becomes 12346, and -10 becomes 0.
        unitPrice = Math.Max(0m, Math.Round(unitPrice, 0, MidpointRounding.AwayFromZero));
        try
        {
            ErrorMessage = string.Empty;
            await _orderMutationService.UpdateLineAsync(new UpdateLineRequest(CurrentOrder.Id, line.LineId, UnitPrice: unitPrice));
            await ReloadOrderLinesAsync();
            await RefreshServingSummaryAsync();
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi cập nhật đơn giá: {ex.Message}";
        }
    }

    private async Task<bool> InitializeAsync()
    {
        await _catalogReloadGate.WaitAsync();
        IsLoading = true;
        try
        {
            ErrorMessage = string.Empty;
            // The negative-stock setting is read once per load and applied to all sellable checks
            // inside the background task below.
            var allowNegativeStock = App.GetService<ShopSettingsStore>().Load().AllowNegativeInventorySale;
            // Catalog queries run off the calling thread. The dictionaries and observable
            // collections are only touched after the await returns.
            var data = await Task.Run(() =>
            {
                _retailSalesDataService.EnsureSchema();
                var products = _productRepo.GetByCategory(0, true)
                    .OrderBy(product => product.Name, NaturalStringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // Sellable stock per variant id. It decides both which variants are sellable and
                // the sale price written into PriceOverride.
                var sellableStocks = _fifoCostService.GetSellableStocks();
                var allVariants = products
                    .Select(product =>
                    {
                        var productId = ResolveProductId(product);
                        var productVariants = _productVariantDataService.GetVariants(productId).ToList();
                        if (productVariants.Count == 0)
                        {
                            // A product with no stored variants gets a default variant, so every
                            // product has at least one variant to index and to sell.
                            productVariants.Add(_productVariantDataService.EnsureDefaultVariant(productId));
                        }

                        return (productId, Variants: (IReadOnlyList<ProductVariantRecord>)productVariants);
                    })
                    .ToDictionary(
                        row => row.productId,
                        row => row.Variants,
                        StringComparer.OrdinalIgnoreCase);
                var variants = allVariants
                    .Select(row =>
                    {
                        // The indexer on sellableStocks cannot miss here, because
                        // IsVariantSellable already required the key to exist.
                        var sellable = row.Value
                            .Where(variant => IsVariantSellable(variant, sellableStocks, allowNegativeStock))
                            .Select(variant => variant with { PriceOverride = sellableStocks[variant.Id].SalePrice })
                            .ToList();
                        return (row.Key, Variants: sellable);
                    })
                    .ToDictionary(
                        row => row.Key,
                        row => (IReadOnlyList<ProductVariantRecord>)row.Variants,
                        StringComparer.OrdinalIgnoreCase);
                // Products with no sellable variant are left out of the visible catalog, and
                // categories with no visible product are dropped next.
                var filteredProducts = products
                    .Where(product => variants.GetValueOrDefault(ResolveProductId(product))?.Count > 0)
                    .ToList();
                var visibleCategoryIds = filteredProducts.Select(product => product.CategoryId).ToHashSet();
                var categories = _productRepo.GetCategories(true)
                    .Where(category => visibleCategoryIds.Contains(category.Id))
                    .OrderBy(category => category.Name, NaturalStringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                var openSummary = _retailSalesDataService.GetOpenSalesSummary();
                return (categories, filteredProducts, products, variants, allVariants, openSummary);
            });

            // The shared indexes are cleared and rebuilt in one block after the await, while the
            // gate is still held.
            _allProducts.Clear();
            _allProducts.AddRange(data.filteredProducts);
            _defaultVariantsByProductId.Clear();
            _variantsByProductId.Clear();
            _allVariantsByProductId.Clear();
            foreach (var (productId, variants) in data.allVariants)
            {
                _allVariantsByProductId[productId] = variants;
            }

            foreach (var (productId, variants) in data.variants)
            {
                _variantsByProductId[productId] = variants;
                // A default variant is recorded only when none of the product's sellable variants
                // has attribute values. Products with attributes always go through variant
                // selection.
                if (!variants.Any(HasVariantAttributes))
                {
                    var defaultVariant = variants.FirstOrDefault();
                    if (defaultVariant is not null)
                    {
                        _defaultVariantsByProductId[productId] = defaultVariant;
                    }
                }
            }

            // The scan index uses all products and all variants, not the filtered lists, so codes
            // of unsellable items still resolve and then fail the stock check with a specific
            // error.
            RebuildProductCodeIndex(data.products, data.allVariants);
            // Only visible products are primed here; AddProductVariantAsync primes any other
            // product just before its line is reloaded.
            PrimeUnitCache(_allProducts);
            _suppressCategoryFilter = true;
            Categories.Clear();
            Categories.Add(new ProductCategory { Id = 0, ExternalId = string.Empty, Name = "Tất cả" });
            foreach (var category in data.categories)
            {
                Categories.Add(category);
            }

            // Each reload resets the selection to the first entry, the synthetic Id 0 entry, and
            // applies the filter once explicitly after suppression ends.
            SelectedCategory = Categories.FirstOrDefault();
            _suppressCategoryFilter = false;
            ApplyProductFilter();
            ServingTableCount = data.openSummary.Count;
            ServingTotal = data.openSummary.Total;
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi tải dữ liệu bán hàng: {ex.Message}";
            return false;
        }
        finally
        {
            IsLoading = false;
            // Released in finally, so a failed load does not block later reloads.
            _catalogReloadGate.Release();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCreateOrder))]
    private async Task CreateOrder()
    {
        try
        {
            ErrorMessage = string.Empty;
            var user = UserSession.Instance.CurrentUser;
            // With no logged-in user the order is created with user id 0 and a null external id.
            CurrentOrder = await Task.Run(() => _retailSalesDataService.CreateRetailOrder(user?.Id ?? 0, user?.ExternalId, null));
            // Clearing CustomerSearchText also blanks CustomerName through its change handler and
            // cancels any pending suggestion search.
            ClearCustomerForm();
            OrderLines.Clear();
            await RefreshServingSummaryAsync();
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi tạo đơn hàng: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelCurrentOrder))]
    private async Task CancelCurrentOrder()
    {
        if (CurrentOrder is null)
        {
            return;
        }

        try
        {
            ErrorMessage = string.Empty;
            // The order is cancelled first, then its line-variant records are deleted.
            // CurrentOrder is only set to null after both awaits, because the background lambda
            // reads its Id.
            await _orderMutationService.CancelOrderAsync(CurrentOrder.Id);
            await Task.Run(() => _retailSalesDataService.DeleteOrderLineVariants(CurrentOrder.Id));
            CurrentOrder = null;
            OrderLines.Clear();
            ClearCustomerForm();
            await RefreshServingSummaryAsync();
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi hủy đơn hàng: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddProduct))]
    private async Task AddProduct(Product product)
    {
        if (CurrentOrder is null || product is null)
        {
            return;
        }

        var productId = ResolveProductId(product);
        ProductVariantRecord? selectedVariant = null;
        // Variant choice: ask the user when any sellable variant has attributes, otherwise take
        // the first sellable one, and fall back to the stored or ensured default when the product
        // has no sellable variants.
        if (_variantsByProductId.TryGetValue(productId, out var variants) && variants.Count > 0)
        {
            if (variants.Any(HasVariantAttributes))
            {
                selectedVariant = VariantSelectionRequested?.Invoke(product, variants);
                if (selectedVariant is null)
                {
                    return;
                }
            }
            else
            {
                selectedVariant = variants[0];
            }
        }

        if (selectedVariant is null)
        {
            _defaultVariantsByProductId.TryGetValue(productId, out selectedVariant);
            // EnsureDefaultVariant is called on the UI thread here. The variant it returns will
            // normally fail the stock check in AddProductVariantAsync, which then shows the price
            // or stock error.
            selectedVariant ??= _productVariantDataService.EnsureDefaultVariant(productId);
        }

        await AddProductVariantAsync(product, selectedVariant);
    }

    private async Task AddProductVariantAsync(Product product, ProductVariantRecord variant)
    {
        if (CurrentOrder is null)
        {
            return;
        }

        try
        {
            ErrorMessage = string.Empty;
            // Stock is queried again at add time rather than taken from the catalog snapshot, so
            // price and stock changes made after the last reload are respected.
            var stock = await Task.Run(() => _fifoCostService.GetSellableStocks().GetValueOrDefault(variant.Id));
            var settings = App.GetService<ShopSettingsStore>().Load();
            // A variant needs a positive sale price from stock to be sold at all. Stock of zero or
            // below is allowed only when negative-inventory sales are enabled.
            if (stock is null || !stock.HasSalePrice || stock.SalePrice <= 0)
            {
                ErrorMessage = "Sản phẩm chưa có giá bán từ phiếu nhập kho nên chưa thể bán.";
                return;
            }

            if (!settings.AllowNegativeInventorySale && stock.CurrentStock <= 0)
            {
                ErrorMessage = "Sản phẩm đã hết tồn kho. Vui lòng nhập thêm hàng hoặc bật tùy chọn cho phép bán âm kho.";
                return;
            }

            var user = UserSession.Instance.CurrentUser;
            var productId = ResolveProductId(product);
            // The line price comes from the fresh stock query, not from the variant's
            // PriceOverride captured at catalog load.
            var unitPrice = stock.SalePrice;
            var line = new OrderLine
            {
                Id = _retailSalesDataService.CreateOrderLineId(),
                OrderId = CurrentOrder.Id,
                ProductId = productId,
                ProductName = BuildVariantProductName(product.Name, variant),
                UnitPrice = unitPrice,
                ProductType = product.ProductType,
                Quantity = 1,
                UserExternalId = string.IsNullOrWhiteSpace(user?.ExternalId)
                    ? (user?.Id ?? 0).ToString(CultureInfo.InvariantCulture)
                    : user.ExternalId
            };

            // Primes the unit caches before the reload so ToViewModel can resolve the unit name
            // and decimal rule, even for products outside the visible catalog.
            PrimeUnitCache(product);
            await Task.Run(() => _retailSalesDataService.AddRetailLine(line, variant));
            await ReloadOrderLinesAsync();
            await RefreshServingSummaryAsync();
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi thêm sản phẩm: {ex.Message}";
        }
    }

    public async Task AddProductFromSearchAsync()
    {
        if (CurrentOrder is null)
        {
            ErrorMessage = "Vui lòng tạo đơn hàng trước khi thêm sản phẩm.";
            return;
        }

        // A code match wins. Otherwise, if the filtered product list holds exactly one product,
        // that product is used. Products reflects the last applied debounced filter.
        var normalizedCode = NormalizeCode(ProductSearchText);
        Product? product = null;
        ProductVariantRecord? variant = null;
        if (normalizedCode is not null)
        {
            _productByScanCode.TryGetValue(normalizedCode, out product);
            _variantByScanCode.TryGetValue(normalizedCode, out variant);
        }

        product ??= Products.Count == 1 ? Products[0] : null;
        if (product is null)
        {
            ErrorMessage = string.IsNullOrWhiteSpace(ProductSearchText)
                ? "Chưa nhập mã sản phẩm, mã biến thể hoặc từ khóa sản phẩm."
                : $"Không tìm thấy sản phẩm theo mã: {ProductSearchText.Trim()}";
            return;
        }

        // A bare product match, including a product-code alias, goes through AddProduct's variant
        // choice; a barcode or SKU match adds that exact variant.
        if (variant is null)
        {
            await AddProduct(product);
            ProductSearchText = string.Empty;
            return;
        }

        await AddProductVariantAsync(product, variant);
        ProductSearchText = string.Empty;
    }

    public async Task AddProductByScanCodeAsync(string scanCode)
    {
        if (CurrentOrder is null)
        {
            ErrorMessage = "Vui lòng tạo đơn hàng trước khi quét mã sản phẩm.";
            return;
        }

        var normalizedCode = NormalizeCode(scanCode);
        // A blank or prefix-only scan is ignored silently, unlike the search path, which reports
        // an error.
        if (normalizedCode is null)
        {
            return;
        }

        if (!_productByScanCode.TryGetValue(normalizedCode, out var product))
        {
            ErrorMessage = $"Không tìm thấy sản phẩm theo mã: {scanCode.Trim()}";
            return;
        }

        _variantByScanCode.TryGetValue(normalizedCode, out var variant);
        if (variant is null)
        {
            var productId = ResolveProductId(product);
            // Attribute detection here looks at all variants, not only sellable ones, so a product
            // whose attribute variants are all out of stock still prompts for selection.
            if (_allVariantsByProductId.TryGetValue(productId, out var allVariants) && allVariants.Any(HasVariantAttributes))
            {
                // Selection is offered among sellable variants. All variants are offered only when
                // the product has no sellable variant at all.
                var selectableVariants = _variantsByProductId.GetValueOrDefault(productId) is { Count: > 0 } sellable ? sellable : allVariants;
                variant = VariantSelectionRequested?.Invoke(product, selectableVariants);
                if (variant is null)
                {
                    return;
                }
            }
            else
            {
                // The fallback takes the first variant from the full list, which may be
                // unsellable; allVariants is null when the product id had no entry.
                var firstVariant = allVariants?.FirstOrDefault();
                if (firstVariant is not null)
                {
                    variant = firstVariant;
                }
                else
                {
                    _defaultVariantsByProductId.TryGetValue(productId, out variant);
                    variant ??= _productVariantDataService.EnsureDefaultVariant(productId);
                }
            }
        }

        // The search box is cleared before the add, so the product filter debounce starts while
        // the line is being written.
        ProductSearchText = string.Empty;
        await AddProductVariantAsync(product, variant);
    }

    [RelayCommand]
    private async Task RemoveLine(OrderLineViewModel line)
    {
        // This command has no CanExecute, so the line-modification permission is checked here.
        if (CurrentOrder is null || line is null || !CanModifyOrderLines)
        {
            return;
        }

        try
        {
            ErrorMessage = string.Empty;
            await _orderMutationService.RemoveLineAsync(CurrentOrder.Id, line.LineId);
            // The line is removed through the mutation service, then its variant record is
            // deleted. The local collection is edited and renumbered instead of being reloaded.
            await Task.Run(() => _retailSalesDataService.DeleteOrderLineVariant(CurrentOrder.Id, line.LineId));
            OrderLines.Remove(line);
            RenumberOrderLines();
            OnPropertyChanged(nameof(OrderTotal));
            OnPropertyChanged(nameof(OrderTotalDisplay));
            await RefreshServingSummaryAsync();
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi xóa sản phẩm khỏi đơn: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SaveLineNote(OrderLineViewModel line)
    {
        if (CurrentOrder is null || line is null)
        {
            return;
        }

        try
        {
            ErrorMessage = string.Empty;
            // Only the note is sent and the lines are not reloaded, because the view model already
            // holds the edited note.
            await _orderMutationService.UpdateLineAsync(new UpdateLineRequest(
                CurrentOrder.Id,
                line.LineId,
                Note: line.Note));
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi lưu ghi chú sản phẩm: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrintOrder))]
    private async Task PrintBill()
    {
        if (CurrentOrder is null)
        {
            return;
        }

        // Customer and note fields are saved before printing, so a blank customer name or a save
        // failure stops the print.
        if (!await SaveOrderMetadataAsync())
        {
            return;
        }

        var resolved = App.GetService<PrinterProfileStore>().ResolvePrintTarget(PrintTemplateType.Bill);
        if (resolved is null)
        {
            ErrorMessage = "Chưa cấu hình máy in bill/tạm tính.";
            return;
        }

        try
        {
            ErrorMessage = string.Empty;
            await App.GetService<IPrintService>().PrintBillAsync(
                resolved.Printer,
                resolved.Template,
                BuildPrintContext(OrderLines));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi in bill/tạm tính: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenPayment))]
    private async Task OpenPayment()
    {
        if (CurrentOrder is null)
        {
            return;
        }

        if (!await SaveOrderMetadataAsync())
        {
            return;
        }

        PaymentViewModel? paymentVm = null;
        try
        {
            ErrorMessage = string.Empty;
            // The payment view gets its own collection holding the same line view model instances,
            // so later changes to OrderLines do not change its list.
            var lines = OrderLines.ToList();
            paymentVm = new PaymentViewModel(
                CurrentOrder,
                new ObservableCollection<OrderLineViewModel>(lines),
                _paymentService,
                _retailSettlementService,
                _printServiceFacade,
                "Đơn bán lẻ",
                CustomerName.Trim(),
                CustomerAddress.Trim(),
                CustomerPhone.Trim(),
                OrderNote.Trim());

            PaymentWindowRequested?.Invoke(paymentVm);
            // A payment that was not completed leaves the order, its lines and the customer form
            // as they were.
            if (!paymentVm.WasPaid)
            {
                return;
            }

            CurrentOrder = null;
            OrderLines.Clear();
            ClearCustomerForm();
            await RefreshServingSummaryAsync();
            // After payment the order is closed locally and both inventory and order listeners are
            // notified, since settlement changes stock.
            InventoryChanged?.Invoke();
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi mở thanh toán: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SelectCategory(ProductCategory category)
    {
        SelectedCategory = category;
    }

    [RelayCommand]
    private void SelectCustomer(RetailCustomerOptionViewModel customer)
    {
        if (customer is null)
        {
            return;
        }

        CustomerName = customer.Name;
        CustomerPhone = customer.Phone;
        CustomerAddress = customer.Address;
        // The search box shows the chosen name while the flag keeps its change handler from
        // rewriting CustomerName or searching again.
        _isSelectingCustomer = true;
        CustomerSearchText = customer.Name;
        _isSelectingCustomer = false;
        CustomerSuggestions.Clear();
    }

    private void ApplyProductFilter()
    {
        // A null or Id 0 category shows every product. The keyword is trimmed, and an empty
        // keyword applies no text filter.
        var categoryId = SelectedCategory?.Id ?? 0;
        var keyword = (ProductSearchText ?? string.Empty).Trim();
        IEnumerable<Product> query = _allProducts;
        if (categoryId > 0)
        {
            query = query.Where(product => product.CategoryId == categoryId);
        }

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query = query.Where(product => ProductMatchesSearch(product, keyword));
        }

        Products.Clear();
        foreach (var product in query.OrderBy(product => product.Name, NaturalStringComparer.CurrentCultureIgnoreCase))
        {
            Products.Add(product);
        }
    }

    private bool ProductMatchesSearch(Product product, string keyword)
    {
        if (ContainsSearchText(product.Name, keyword) || ContainsSearchText(product.CategoryName, keyword))
        {
            return true;
        }

        // Besides name and category name, a product matches on the SKU or barcode of any of its
        // sellable variants.
        return _variantsByProductId.TryGetValue(ResolveProductId(product), out var variants)
            && variants.Any(variant => ContainsSearchText(variant.Sku, keyword) || ContainsSearchText(variant.Barcode, keyword));
    }

    /// <summary>
    /// Tells callers whether a raw scan, after the same normalization as the add paths, matches a
    /// known barcode, SKU or product code.
    /// </summary>
    public bool ContainsProductScanCode(string scanCode)
    {
        var normalizedCode = NormalizeCode(scanCode);
        return normalizedCode is not null && _productByScanCode.ContainsKey(normalizedCode);
    }

    private void ScheduleProductFilter()
    {
        // Each keystroke cancels the previous pending filter, so only the last change within 180
        // ms applies the filter.
        _productFilterRequest?.Cancel();
        var request = new CancellationTokenSource();
        _productFilterRequest = request;
        _ = ApplyProductFilterAfterDelayAsync(request);
    }

    private async Task ApplyProductFilterAfterDelayAsync(CancellationTokenSource request)
    {
        try
        {
            // The reference check below also drops a request that was superseded but not
            // cancelled.
            await Task.Delay(180, request.Token);
            request.Token.ThrowIfCancellationRequested();
            if (ReferenceEquals(_productFilterRequest, request))
            {
                ApplyProductFilter();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The field is cleared only if no newer request has replaced it. The token source is
            // always disposed here, as this method owns it.
            if (ReferenceEquals(_productFilterRequest, request))
            {
                _productFilterRequest = null;
            }

            request.Dispose();
        }
    }

    private void RebuildProductCodeIndex(
        IReadOnlyList<Product> products,
        IReadOnlyDictionary<string, IReadOnlyList<ProductVariantRecord>> variantsByProductId)
    {
        _productByScanCode.Clear();
        _variantByScanCode.Clear();
        foreach (var product in products)
        {
            var productId = ResolveProductId(product);
            if (!variantsByProductId.TryGetValue(productId, out var variants))
            {
                continue;
            }

            foreach (var variant in variants)
            {
                // Per variant, the barcode is registered before the SKU, and both before the
                // product-code alias. Because the first registration wins, a code shared by two
                // products resolves to the product that comes first in name order.
                AddProductScanCode(variant.Barcode, product, variant);
                AddProductScanCode(variant.Sku, product, variant);
                AddProductScanAlias(ProductVariantDataService.ResolveProductCode(variant), product);
            }
        }
    }

    private void AddProductScanAlias(string code, Product product)
    {
        var normalized = NormalizeCode(code);
        // An alias never overwrites an existing barcode or SKU entry, and adds no variant entry.
        if (normalized is null || _productByScanCode.ContainsKey(normalized))
        {
            return;
        }

        _productByScanCode[normalized] = product;
    }

    private void AddProductScanCode(string code, Product product, ProductVariantRecord variant)
    {
        var normalized = NormalizeCode(code);
        if (normalized is null || _productByScanCode.ContainsKey(normalized))
        {
            return;
        }

        _productByScanCode[normalized] = product;
        _variantByScanCode[normalized] = variant;
    }

    private static string? NormalizeCode(string? value)
    {
        var text = value?.Trim();
        // Trims the text and strips a leading three-character prefix made of ']', a letter or
        // digit, and a digit. For example "]E0ABC" becomes "ABC". "]E0" alone, at length 3, is
        // kept as it is.
        if (text is not null && text.Length > 3 && text[0] == ']' && char.IsLetterOrDigit(text[1]) && char.IsDigit(text[2]))
        {
            text = text[3..].Trim();
        }

        // Blank input, or input that is blank once the prefix is removed, yields null. Callers
        // treat null as no code.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static string BuildVariantProductName(string productName, ProductVariantRecord variant)
    {
        var parts = new[]
            {
                BuildVariantPart(variant.Attr1Name, variant.Attr1Value),
                BuildVariantPart(variant.Attr2Name, variant.Attr2Value)
            }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToList();
        // For example, product "Tee" with Attr1 "Size"/"L" and Attr2 ""/"Red" becomes "Tee - Size
        // L / Red". With no usable parts the plain product name is kept.
        return parts.Count == 0 ? productName : $"{productName} - {string.Join(" / ", parts)}";
    }

    private static string BuildVariantPart(string name, string value)
    {
        var normalizedName = name.Trim();
        var normalizedValue = value.Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            // A value with no attribute name is used on its own, while a name with no value yields
            // an empty part, which the caller drops.
            return normalizedValue;
        }

        return string.IsNullOrWhiteSpace(normalizedValue) ? string.Empty : $"{normalizedName} {normalizedValue}";
    }

    private static bool ContainsSearchText(string? source, string filter)
    {
        // A null or blank source or filter never matches.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(filter))
        {
            return false;
        }

        var normalizedSource = source.Trim();
        var normalizedFilter = filter.Trim();
        // First tries a culture-aware case-insensitive match, then a match with accents removed,
        // so "duong" finds a name written with Vietnamese diacritics.
        if (normalizedSource.Contains(normalizedFilter, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        var foldedSource = NormalizeSearchText(normalizedSource);
        var foldedFilter = NormalizeSearchText(normalizedFilter);
        return foldedSource.Contains(foldedFilter, StringComparison.Ordinal);
    }

    private static string NormalizeSearchText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Lowercases, decomposes to FormD and drops nonspacing marks, mapping 'đ' to 'd' because
        // it has no decomposition. For example "Đường" becomes "duong".
        var normalized = value.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            builder.Append(ch == 'đ' ? 'd' : ch);
        }

        return builder.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    private void RefreshCustomerSuggestions(string value)
    {
        _customerSuggestionRequest?.Cancel();
        CustomerSuggestions.Clear();
        // Suggestions need an open order and at least 2 non-space characters. Shorter input leaves
        // the list empty after cancelling any pending search.
        if (_isSelectingCustomer || CurrentOrder is null || string.IsNullOrWhiteSpace(value) || value.Trim().Length < 2)
        {
            return;
        }

        var request = new CancellationTokenSource();
        _customerSuggestionRequest = request;
        _ = LoadCustomerSuggestionsAsync(value.Trim(), request);
    }

    private async Task LoadCustomerSuggestionsAsync(string value, CancellationTokenSource request)
    {
        try
        {
            await Task.Delay(180, request.Token);
            // Waits 180 ms, then asks for at most 8 customers. The token only stops the background
            // task from starting; the check after it discards results from a cancelled request.
            var customers = await Task.Run(() => _retailSalesDataService.SearchCustomers(value, 8)
                .Select(item => new RetailCustomerOptionViewModel(item))
                .ToList(), request.Token);
            request.Token.ThrowIfCancellationRequested();
            // A newer request has replaced this one, so its results are thrown away instead of
            // overwriting the current suggestions.
            if (!ReferenceEquals(_customerSuggestionRequest, request))
            {
                return;
            }

            CustomerSuggestions.Clear();
            foreach (var customer in customers)
            {
                CustomerSuggestions.Add(customer);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi tìm khách hàng: {ex.Message}";
        }
        finally
        {
            if (ReferenceEquals(_customerSuggestionRequest, request))
            {
                _customerSuggestionRequest = null;
            }

            request.Dispose();
        }
    }

    private async Task<bool> SaveOrderMetadataAsync()
    {
        if (CurrentOrder is null)
        {
            return false;
        }

        // The same required-name rule as HasRequiredCustomerName, checked again here because print
        // and payment both call this before acting.
        if (string.IsNullOrWhiteSpace(CustomerName))
        {
            ErrorMessage = "Tên khách hàng là bắt buộc.";
            return false;
        }

        try
        {
            ErrorMessage = string.Empty;
            var name = CustomerName.Trim();
            var phone = CustomerPhone.Trim();
            var address = CustomerAddress.Trim();
            var note = OrderNote.Trim();
            // Customer fields are saved through the retail data service, then the note through the
            // mutation service. The in-memory order note is set to null when blank, so it matches
            // what was stored.
            await Task.Run(() => _retailSalesDataService.SaveOrderCustomer(CurrentOrder.Id, name, phone, address, note));
            await _orderMutationService.UpdateNoteAsync(CurrentOrder.Id, note);
            CurrentOrder.Note = string.IsNullOrWhiteSpace(note) ? null : note;
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi lưu thông tin khách hàng: {ex.Message}";
            return false;
        }
    }

    private async Task ReloadOrderLinesAsync()
    {
        if (CurrentOrder is null)
        {
            OrderLines.Clear();
            return;
        }

        // Order lines and their variant records are read together off the calling thread. Each
        // line is then matched to its variant by line id.
        var data = await Task.Run(() =>
        {
            var lines = _orderRepo.GetLines(CurrentOrder.Id);
            var variants = _retailSalesDataService.GetOrderLineVariants(CurrentOrder.Id);
            return (lines, variants);
        });
        OrderLines.Clear();
        foreach (var line in data.lines.Select(line => ToViewModel(line, data.variants)))
        {
            OrderLines.Add(line);
        }

        // Line numbers are always 1 to N in storage order after a reload.
        RenumberOrderLines();
        OnPropertyChanged(nameof(OrderTotal));
        OnPropertyChanged(nameof(OrderTotalDisplay));
        RefreshCommandStates();
    }

    private async Task RefreshServingSummaryAsync()
    {
        try
        {
            // Updates the open-sales count and total shown in the header.
            var summary = await Task.Run(_retailSalesDataService.GetOpenSalesSummary);
            ServingTableCount = summary.Count;
            ServingTotal = summary.Total;
        }
        catch
        {
            // Keep sales usable if summary refresh fails.
        }
    }

    private OrderLineViewModel ToViewModel(OrderLine line, IReadOnlyDictionary<string, RetailOrderLineVariantRecord> variants)
    {
        // Unit name, category key and decimal rule come from the product caches; a product missing
        // from them gets empty strings.
        var unitName = ResolveUnitName(line.ProductId);
        variants.TryGetValue(line.Id, out var variant);
        return new OrderLineViewModel
        {
            LineId = line.Id,
            OrderId = line.OrderId,
            ProductId = line.ProductId,
            CategoryKey = ResolveCategoryKey(line.ProductId),
            VariantId = variant?.VariantId ?? string.Empty,
            VariantSku = variant?.Sku ?? string.Empty,
            VariantBarcode = variant?.Barcode ?? string.Empty,
            ProductName = line.ProductName,
            ProductType = line.ProductType,
            UnitPrice = line.UnitPrice,
            Quantity = line.Quantity,
            Note = line.Note ?? string.Empty,
            UnitName = unitName,
            AllowDecimalQuantity = ResolveUnitAllowsDecimal(line.ProductId, unitName)
        };
    }

    private PrintContext BuildPrintContext(IEnumerable<OrderLineViewModel> lines)
    {
        var shopSettings = App.GetService<ShopSettingsStore>().Load();
        return new PrintContext
        {
            ShopName = shopSettings.ShopName,
            ShopAddress = shopSettings.ShopAddress,
            ShopPhone = shopSettings.ShopPhone,
            TaxCode = shopSettings.TaxCode,
            WifiPassword = shopSettings.WifiPassword,
            LogoPath = shopSettings.LogoPath,
            TableName = "Đơn bán lẻ",
            OrderId = CurrentOrder?.Id ?? string.Empty,
            OrderDate = CurrentOrder?.CreatedAt ?? DateTime.Now,
            Cashier = UserSession.Instance.CurrentUser?.DisplayName ?? string.Empty,
            CustomerName = CustomerName.Trim(),
            CustomerPhone = CustomerPhone.Trim(),
            CustomerAddress = CustomerAddress.Trim(),
            OrderNote = OrderNote.Trim(),
            Total = OrderTotal,
            Subtotal = OrderTotal,
            Discount = 0,
            Items = lines.Select(line => new PrintLineItem
            {
                OrderLineId = line.LineId,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                UnitName = line.UnitName,
                Qty = line.Quantity,
                UnitPrice = line.UnitPrice,
                LineTotal = line.LineTotal,
                ProductType = line.ProductType,
                Note = line.Note
            }).ToList()
        };
    }

    private void ClearCustomerForm()
    {
        // Clearing CustomerSearchText first also blanks CustomerName through its handler; the
        // explicit assignments below cover the other fields.
        CustomerSearchText = string.Empty;
        CustomerName = string.Empty;
        CustomerPhone = string.Empty;
        CustomerAddress = string.Empty;
        OrderNote = string.Empty;
        CustomerSuggestions.Clear();
    }

    private void RefreshCommandStates()
    {
        // Only commands declared with a CanExecute condition are re-queried here. RemoveLine and
        // SaveLineNote have none.
        CreateOrderCommand.NotifyCanExecuteChanged();
        AddProductCommand.NotifyCanExecuteChanged();
        PrintBillCommand.NotifyCanExecuteChanged();
        OpenPaymentCommand.NotifyCanExecuteChanged();
        CancelCurrentOrderCommand.NotifyCanExecuteChanged();
    }

    private void RenumberOrderLines()
    {
        for (var i = 0; i < OrderLines.Count; i++)
        {
            OrderLines[i].LineNumber = i + 1;
        }
    }

    private static decimal NormalizeQuantity(decimal quantity, bool allowDecimal)
    {
        return allowDecimal
            ? Math.Round(quantity, 2, MidpointRounding.AwayFromZero)
            : Math.Round(quantity, 0, MidpointRounding.AwayFromZero);
    }

    internal static string ResolveProductId(Product product)
    {
        // The key used by every product dictionary here. For example an ExternalId of " P-01 "
        // gives "P-01", and a blank ExternalId with Id 42 gives "42".
        return string.IsNullOrWhiteSpace(product.ExternalId)
            ? product.Id.ToString(CultureInfo.InvariantCulture)
            : product.ExternalId.Trim();
    }

    private static bool HasVariantAttributes(ProductVariantRecord variant)
    {
        // Attribute names are ignored; only a non-blank value counts as a real attribute.
        return !string.IsNullOrWhiteSpace(variant.Attr1Value) || !string.IsNullOrWhiteSpace(variant.Attr2Value);
    }

    private static bool IsVariantSellable(
        ProductVariantRecord variant,
        IReadOnlyDictionary<string, RetailSellableStock> sellableStocks,
        bool allowNegativeStock)
    {
        // Sellable means a stock entry exists with a positive sale price, and the stock is
        // positive unless negative-stock sales are allowed.
        return sellableStocks.TryGetValue(variant.Id, out var stock)
            && stock.HasSalePrice
            && stock.SalePrice > 0
            && (allowNegativeStock || stock.CurrentStock > 0);
    }

    private void PrimeUnitCache(IEnumerable<Product> products)
    {
        foreach (var product in products)
        {
            PrimeUnitCache(product);
        }
    }

    private void PrimeUnitCache(Product product)
    {
        var productId = ResolveProductId(product);
        // A blank id is skipped so no cache entry is written under an empty key.
        if (string.IsNullOrWhiteSpace(productId))
        {
            return;
        }

        var unitName = string.IsNullOrWhiteSpace(product.UnitName) ? string.Empty : product.UnitName.Trim();
        _unitNameCache[productId] = unitName;
        _unitDecimalCache[productId] = product.UnitAllowsDecimalQuantity;
        // The category key comes from RetailCategoryDiscountSettings.FromProduct and is copied
        // onto each order line view model.
        _categoryKeyCache[productId] = RetailCategoryDiscountSettings.FromProduct(product);
    }

    private string ResolveUnitName(string productId)
    {
        return _unitNameCache.TryGetValue(productId, out var unitName) && !string.IsNullOrWhiteSpace(unitName)
            ? unitName
            : string.Empty;
    }

    private string ResolveCategoryKey(string productId)
    {
        return _categoryKeyCache.TryGetValue(productId, out var key) ? key : string.Empty;
    }

    private bool ResolveUnitAllowsDecimal(string productId, string unitName)
    {
        // A cached product answer wins. Otherwise the first visible product with the same unit
        // name, compared case-insensitively, decides, and the default is whole-number quantities.
        if (_unitDecimalCache.TryGetValue(productId, out var allowDecimal))
        {
            return allowDecimal;
        }

        if (string.IsNullOrWhiteSpace(unitName))
        {
            return false;
        }

        var normalized = unitName.Trim();
        var product = _allProducts.FirstOrDefault(item => string.Equals(item.UnitName?.Trim(), normalized, StringComparison.CurrentCultureIgnoreCase));
        return product?.UnitAllowsDecimalQuantity == true;
    }

    private static bool HasPermission(string key)
    {
        // With no logged-in user every permission check is false.
        return UserSession.Instance.CurrentUser?.HasPermission(key) == true;
    }
}
