/*
 * Runs an inventory screen with three sections: a filtered stock list, a draft stock slip being
 * entered, and a list of saved slips. Catalog items and slip summaries are loaded from
 * RetailStockDataService into private source lists. Each search box rebuilds its bound collection
 * from those lists, matching through NormalizeSearch, which lowercases text and strips diacritics.
 * Draft lines live in DraftLines, whose change events keep the total, the paid amount and the
 * remaining debt in step. Saving, editing or deleting a slip goes through the service, reloads
 * catalog and slips, and raises InventoryChanged. Label printing and supplier editing are handed
 * to subscribers through events.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using WelmeDex.Core.Formatting;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class InventoryViewModel : ObservableObject
{
    /// <summary>
    /// Section keys compared by the IsStockSection, IsMovementSection and IsDocumentSection flags;
    /// SelectedSection starts at the stock section.
    /// </summary>
    private const string StockSection = "stock";
    private const string MovementSection = "movement";
    private const string DocumentSection = "documents";
    /// <summary>
    /// Services passed in by the constructor; the settings store is read once at construction and
    /// written only by SaveSettings.
    /// </summary>
    private readonly RetailStockDataService _service;
    private readonly SupplierDataService _supplierService;
    private readonly InventorySettingsStore _settingsStore;
    /// <summary>
    /// Set while the code itself assigns SelectedDirection, so OnSelectedDirectionChanged returns
    /// early instead of clearing lines and taking a new document number.
    /// </summary>
    private bool _isChangingDirection;
    /// <summary>
    /// Re-entrancy guard between PaidAmount and PaidAmountText: each change handler writes the
    /// other while this is true, and the other handler sees the flag and does not write back.
    /// </summary>
    private bool _syncPaidAmountText;
    /// <summary>
    /// Guards the two-way sync between SelectedSupplier and SupplierSearchText, so setting one from
    /// the other's handler neither clears the selection nor refills the text.
    /// </summary>
    private bool _syncSupplierSearchText;
    /// <summary>
    /// Unfiltered catalog as last returned by the service; StockItems, ProductCatalog, label
    /// printing and slip editing all read from it instead of calling the service again.
    /// </summary>
    private readonly List<RetailStockCatalogItem> _catalogSource = [];
    /// <summary>
    /// Unfiltered slip summaries. Documents is only the filtered view, and label printing reads
    /// ticks from this list, so ticked slips hidden by the current search still count.
    /// </summary>
    private readonly List<RetailStockDocumentSummary> _documentSource = [];

    public InventoryViewModel(
        RetailStockDataService service,
        SupplierDataService supplierService,
        InventorySettingsStore settingsStore)
    {
        _service = service;
        _supplierService = supplierService;
        _settingsStore = settingsStore;
        // Only the low-stock warning flag is taken from the stored settings.
        var settings = settingsStore.Load();
        ShowLowStockWarnings = settings.ShowLowStockWarnings;
        // _isChangingDirection is false here, so OnSelectedDirectionChanged runs in full,
        // including a GetNextDocumentNo call on the service before Load has run EnsureSchema.
        SelectedDirection = DirectionOptions[0];
        RefreshDocumentTypes();
        // Adding, removing or clearing lines refreshes the summary; edits inside a single line
        // reach it through OnDraftLinePropertyChanged, which is attached to each line separately.
        DraftLines.CollectionChanged += (_, _) => RefreshDraftSummary();
    }

    /// <summary>
    /// Holds one of the three section constants; its change handler raises the section flags and
    /// SectionChanged.
    /// </summary>
    [ObservableProperty]
    private string _selectedSection = StockSection;

    /// <summary>
    /// Each search text has a change handler that rebuilds its filtered collection on every edit.
    /// </summary>
    [ObservableProperty]
    private string _stockSearchText = string.Empty;

    [ObservableProperty]
    private string _productSearchText = string.Empty;

    [ObservableProperty]
    private string _documentSearchText = string.Empty;

    /// <summary>
    /// Also drops a selected supplier once the typed text no longer matches it (see
    /// OnSupplierSearchTextChanged).
    /// </summary>
    [ObservableProperty]
    private string _supplierSearchText = string.Empty;

    [ObservableProperty]
    private RetailStockCatalogItem? _selectedCatalogItem;

    [ObservableProperty]
    private RetailStockDocumentSummary? _selectedDocument;

    [ObservableProperty]
    private RetailInventoryDirectionOption? _selectedDirection;

    [ObservableProperty]
    private RetailStockDocumentTypeOption? _selectedDocumentType;

    [ObservableProperty]
    private SupplierRecord? _selectedSupplier;

    /// <summary>
    /// Opened only while a debt purchase is possible and at least one suggestion exists.
    /// </summary>
    [ObservableProperty]
    private bool _isSupplierSuggestionsOpen;

    /// <summary>
    /// Toggling this resets the paid amount, due date and debt note in OnIsDebtPurchaseChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isDebtPurchase;

    /// <summary>
    /// Follows the draft total while the slip is not a debt purchase; in debt mode it holds what
    /// was typed into PaidAmountText.
    /// </summary>
    [ObservableProperty]
    private decimal _paidAmount;

    [ObservableProperty]
    private DateTime? _debtDueDate;

    [ObservableProperty]
    private bool _isEditingDocument;

    [ObservableProperty]
    private DateTime _documentDate = DateTime.Now;

    [ObservableProperty]
    private string _documentNo = string.Empty;

    /// <summary>
    /// Chosen from DocumentContents; SaveDocumentCore writes this value, not the Reason property
    /// below, into the saved slip's Reason field.
    /// </summary>
    [ObservableProperty]
    private string _documentContent = string.Empty;

    [ObservableProperty]
    private string _note = string.Empty;

    [ObservableProperty]
    private string _reason = string.Empty;

    /// <summary>
    /// Text form of PaidAmount, empty for zero or less; the two are kept in step by their change
    /// handlers.
    /// </summary>
    [ObservableProperty]
    private string _paidAmountText = string.Empty;

    [ObservableProperty]
    private string _debtNote = string.Empty;

    [ObservableProperty]
    private Core.Enums.PaymentMethod _selectedDebtPaymentMethod = Core.Enums.PaymentMethod.Cash;

    [ObservableProperty]
    private bool _showLowStockWarnings = true;

    /// <summary>
    /// Empty for a new slip and the stored Id while a slip is being edited; SaveDocumentCore passes
    /// it as the document Id.
    /// </summary>
    [ObservableProperty]
    private string _editingDocumentId = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Set only after a Load that finished without an exception, so EnsureLoaded tries again after
    /// a failed load.
    /// </summary>
    public bool IsLoaded { get; private set; }
    public bool IsStockSection => SelectedSection == StockSection;
    public bool IsMovementSection => SelectedSection == MovementSection;
    public bool IsDocumentSection => SelectedSection == DocumentSection;
    /// <summary>
    /// Any direction other than 20, including no selection at all, counts as import.
    /// </summary>
    public bool IsImportDocument => SelectedDirection?.Direction != 20;
    public bool IsExportDocument => !IsImportDocument;
    public bool RequiresSupplier => SelectedDocumentType?.RequiresSupplier ?? false;
    public bool RequiresReason => SelectedDocumentType?.RequiresReason ?? false;
    /// <summary>
    /// A debt purchase needs an import slip whose type code is PURCHASE.
    /// </summary>
    public bool CanUseDebtPurchase => IsImportDocument && SelectedDocumentType?.Code == "PURCHASE";
    /// <summary>
    /// The setter acts only on true and then turns debt mode off; assigning false does nothing, so
    /// debt mode is switched on only through IsDebtPurchase.
    /// </summary>
    public bool IsPaidPurchase
    {
        get => !IsDebtPurchase;
        set
        {
            if (value)
            {
                IsDebtPurchase = false;
            }
        }
    }

    /// <summary>
    /// Draft total minus the paid amount, floored at zero, and zero outside debt mode. With lines
    /// of 300,000 and 200,000, a payment of 150,000 leaves 350,000, while 600,000 paid leaves 0.
    /// </summary>
    public decimal DebtRemaining =>
        IsDebtPurchase
            ? Math.Max(0, DraftLines.Sum(line => line.LineAmount) - PaidAmount)
            : 0;

    public string DebtRemainingDisplay => MoneyFormatter.FormatCurrency(DebtRemaining);
    /// <summary>
    /// Switches between the save-changes and save-slip captions; IsEditingDocument does not raise
    /// it automatically, so callers raise it by hand.
    /// </summary>
    public string SaveDocumentButtonText => IsEditingDocument ? "Lưu thay đổi" : "Lưu phiếu";
    public string DraftTotalDisplay => MoneyFormatter.FormatCurrency(DraftLines.Sum(line => line.LineAmount));
    public string TotalStockValueDisplay =>
        MoneyFormatter.FormatCurrency(StockItems.Sum(item => item.StockValue));
    public string TotalStockQuantityDisplay =>
        MoneyFormatter.FormatQuantity(StockItems.Sum(item => item.CurrentStock));
    public int LowStockCount => StockItems.Count(item => item.IsLowStock);
    /// <summary>
    /// Counts lines and sums quantities: two lines with quantities 3 and 2 read as 2 items and 5
    /// units.
    /// </summary>
    public string DraftSummary => $"{DraftLines.Count:N0} mặt hàng, {MoneyFormatter.FormatQuantity(DraftLines.Sum(line => line.Quantity))} sản phẩm";

    /// <summary>
    /// Only cash and transfer are offered; EditDocument maps a stored code back to one of these and
    /// falls back to cash.
    /// </summary>
    public IReadOnlyList<RetailPaymentMethodOption> PaymentMethods { get; } =
    [
        new(Core.Enums.PaymentMethod.Cash, "Tiền mặt"),
        new(Core.Enums.PaymentMethod.Transfer, "Chuyển khoản")
    ];

    /// <summary>
    /// The first entry, 30, is the default direction, and label printing after a save runs only for
    /// it; IsImportDocument treats anything but 20 as import.
    /// </summary>
    public IReadOnlyList<RetailInventoryDirectionOption> DirectionOptions { get; } =
    [
        new(30, "Nhập kho"),
        new(20, "Xuất kho")
    ];

    /// <summary>
    /// These collections are bound to the view and have no setters, so every refresh clears and
    /// refills them in place.
    /// </summary>
    public ObservableCollection<RetailStockItemViewModel> StockItems { get; } = [];
    public ObservableCollection<RetailStockCatalogItem> ProductCatalog { get; } = [];
    public ObservableCollection<RetailStockDraftLineViewModel> DraftLines { get; } = [];
    public ObservableCollection<RetailStockDocumentSummary> Documents { get; } = [];
    public ObservableCollection<SupplierRecord> Suppliers { get; } = [];
    public ObservableCollection<SupplierRecord> SupplierSuggestions { get; } = [];
    public ObservableCollection<RetailStockDocumentTypeOption> DocumentTypes { get; } = [];
    public ObservableCollection<string> DocumentContents { get; } = [];

    /// <summary>
    /// Dialogs, printing and other view reactions are left to the subscribers of these events.
    /// </summary>
    public event Action? SectionChanged;
    public event Action? InventoryChanged;
    /// <summary>
    /// Carries a SupplierEditViewModel whose Saved handler already reloads the suppliers and
    /// selects the new one.
    /// </summary>
    public event Action<SupplierEditViewModel>? SupplierEditRequested;
    /// <summary>
    /// Receives draft-line objects: clones taken before a save, or lines built from ticked slips.
    /// </summary>
    public event Action<IReadOnlyList<RetailStockDraftLineViewModel>>? PrintLabelsRequested;
    public event Action<IReadOnlyList<RetailStockItemViewModel>>? StockLabelPrintRequested;

    /// <summary>
    /// Loads once; because a failed Load leaves IsLoaded false, the next call tries again.
    /// </summary>
    public void EnsureLoaded()
    {
        if (!IsLoaded)
        {
            Load();
        }
    }

    [RelayCommand]
    public void Load()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Schemas are ensured before any read. An exception at any step skips the rest, sets
            // only ErrorMessage and leaves IsLoaded false.
            _service.EnsureSchema();
            _supplierService.EnsureSchema();
            ReloadCatalogAndStock();
            ReloadSuppliers();
            ReloadDocuments();
            // A slip open for editing survives a reload: its lines and fields stay, and only the
            // catalog, suppliers and slip list refresh.
            if (!IsEditingDocument)
            {
                PrepareNewDocument(resetDirection: false);
            }

            IsLoaded = true;
            StatusMessage = "Đã tải dữ liệu kho.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi tải dữ liệu kho: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ShowStock()
    {
        SelectedSection = StockSection;
        // Stock is read again from the service each time the section is shown, so the list
        // reflects the stored quantities at that moment.
        ReloadCatalogAndStockSafe();
    }

    [RelayCommand]
    private void PrintStockLabels()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // Only rows visible under the current stock search that have stock above zero are sent for
        // printing.
        var inStockItems = StockItems
            .Where(item => item.CurrentStock > 0)
            .ToList();
        if (inStockItems.Count == 0)
        {
            ErrorMessage = "Không có sản phẩm còn hàng phù hợp để in tem.";
            return;
        }

        StockLabelPrintRequested?.Invoke(inStockItems);
        StatusMessage = $"Đã mở danh sách in tem cho {inStockItems.Count:N0} sản phẩm/biến thể.";
    }

    [RelayCommand]
    private void ShowMovement()
    {
        SelectedSection = MovementSection;
        // A draft in progress is kept; a fresh slip, with a new document number, is prepared only
        // when not editing and no lines exist.
        if (!IsEditingDocument && DraftLines.Count == 0)
        {
            PrepareNewDocument(resetDirection: false);
        }
    }

    [RelayCommand]
    private void ShowDocuments()
    {
        SelectedSection = DocumentSection;
        ReloadDocumentsSafe();
    }

    [RelayCommand]
    private void NewDocument()
    {
        // Discards any current draft or edit without asking.
        PrepareNewDocument(resetDirection: false);
        SelectedSection = MovementSection;
        StatusMessage = "Đã tạo phiếu mới.";
    }

    [RelayCommand]
    private void AddSelectedProduct()
    {
        if (SelectedCatalogItem != null)
        {
            AddCatalogProduct(SelectedCatalogItem);
        }
    }

    [RelayCommand]
    private void AddCatalogProduct(RetailStockCatalogItem? item)
    {
        if (item == null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        // An export slip cannot take an item that has no stock.
        if (IsExportDocument && item.CurrentStock <= 0)
        {
            ErrorMessage = $"{item.DisplayName} không còn tồn kho để xuất.";
            return;
        }

        // Lines are matched by VariantId ignoring case, so adding the same variant again raises
        // its quantity by one instead of adding a second line. On export, with stock 3 and
        // quantity 3 already drafted, the fourth unit is refused.
        var existing = DraftLines.FirstOrDefault(line => string.Equals(line.VariantId, item.VariantId, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            if (IsExportDocument && existing.Quantity + 1 > item.CurrentStock)
            {
                ErrorMessage = $"Số lượng xuất của {item.DisplayName} không được vượt quá tồn kho.";
                return;
            }

            existing.Quantity += 1;
            return;
        }

        // The line's import flag is fixed when it is created, which is why a user change of
        // direction clears all lines.
        var line = new RetailStockDraftLineViewModel(item, IsImportDocument) { Quantity = 1 };
        // Subscribed so edits of quantity or cost refresh the totals; each removal path in this
        // class unsubscribes again.
        line.PropertyChanged += OnDraftLinePropertyChanged;
        DraftLines.Add(line);
    }

    [RelayCommand]
    private void RemoveDraftLine(RetailStockDraftLineViewModel? line)
    {
        if (line == null)
        {
            return;
        }

        // Unsubscribed before removal so the removed line no longer drives the totals.
        line.PropertyChanged -= OnDraftLinePropertyChanged;
        DraftLines.Remove(line);
    }

    [RelayCommand]
    private void AddSupplier()
    {
        var vm = new SupplierEditViewModel(_supplierService);
        // After a save, suppliers are reloaded with the new supplier's Id so it becomes the
        // selection; a null SavedSupplier keeps the current selection through ReloadSuppliers'
        // fallback.
        vm.Saved += () =>
        {
            ReloadSuppliers(vm.SavedSupplier?.Id);
            StatusMessage = "Đã thêm và chọn nhà cung cấp mới.";
        };
        SupplierEditRequested?.Invoke(vm);
    }

    public void OpenSupplierSuggestions()
    {
        // Suggestions are offered only on purchase slips that can be bought on debt; on any other
        // slip the list is closed.
        if (!CanUseDebtPurchase)
        {
            IsSupplierSuggestionsOpen = false;
            return;
        }

        RefreshSupplierSuggestions();
        IsSupplierSuggestionsOpen = SupplierSuggestions.Count > 0;
    }

    public void SelectSupplierSuggestion(SupplierRecord? supplier)
    {
        if (supplier == null)
        {
            return;
        }

        // Setting SelectedSupplier also fills the search text with the supplier's name and phone
        // via OnSelectedSupplierChanged.
        SelectedSupplier = supplier;
        IsSupplierSuggestionsOpen = false;
    }

    [RelayCommand]
    private void SaveDocument()
    {
        // Shares all validation and saving with SaveAndPrintLabels; only the label event differs.
        SaveDocumentCore(printLabels: false);
    }

    [RelayCommand]
    private void SaveAndPrintLabels()
    {
        SaveDocumentCore(printLabels: true);
    }

    [RelayCommand]
    private void PrintSelectedDocumentLabels()
    {
        try
        {
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;

            // Ticks are read from the unfiltered source and ordered from the oldest slip to the
            // newest.
            var selectedDocuments = _documentSource
                .Where(document => document.IsSelectedForLabelPrint)
                .OrderBy(document => document.DocumentDate)
                .ToList();
            if (selectedDocuments.Count == 0)
            {
                ErrorMessage = "Vui lòng tick chọn ít nhất một phiếu kho cần in tem.";
                return;
            }

            // Each ticked slip is fetched in full; one missing slip throws, aborts the whole
            // print, and is reported by the catch.
            var resolvedDocuments = selectedDocuments
                .Select(document => new
                {
                    Summary = document,
                    Document = _service.GetDocument(document.Id)
                        ?? throw new InvalidOperationException($"Không tìm thấy phiếu {document.DocumentNo}.")
                })
                .ToList();
            // Flattens all lines and tags each with its slip's date, so the newest line for an
            // item can be picked below.
            var lineRecords = resolvedDocuments
                .SelectMany(item => item.Document.Lines.Select(line => new
                {
                    DocumentDate = item.Summary.DocumentDate,
                    Line = line
                }))
                .ToList();
            if (lineRecords.Count == 0)
            {
                ErrorMessage = "Các phiếu đã chọn không có sản phẩm để in tem.";
                return;
            }

            // Lines are grouped by ResolveDocumentLabelKey ignoring case. Each group yields one
            // label line whose quantity is the sum over all ticked slips, while codes, names and
            // prices come from the newest slip. Five units on an older slip and three on a newer
            // one give quantity 8 at the newer slip's unit cost.
            var grouped = lineRecords
                .GroupBy(item => ResolveDocumentLabelKey(item.Line), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    // OrderByDescending is stable, so among slips with the same date the one
                    // listed first keeps priority.
                    var latest = group
                        .OrderByDescending(item => item.DocumentDate)
                        .First()
                        .Line;
                    // The barcode, and the sale price when the line has none, come from the
                    // current catalog entry; a variant missing from the catalog gets an empty
                    // barcode and a sale price of 0.
                    var catalogItem = _catalogSource.FirstOrDefault(item =>
                        string.Equals(item.VariantId, latest.VariantId, StringComparison.OrdinalIgnoreCase));
                    // A blank variant code falls back to the product code.
                    var variantCode = string.IsNullOrWhiteSpace(latest.VariantCode)
                        ? latest.ProductCode
                        : latest.VariantCode;
                    var catalog = new RetailStockCatalogItem
                    {
                        ProductId = latest.ProductId,
                        VariantId = latest.VariantId,
                        ProductCode = latest.ProductCode,
                        VariantCode = variantCode,
                        Barcode = catalogItem?.Barcode ?? string.Empty,
                        ProductName = latest.ProductName,
                        VariantName = RetailStockCatalogItem.NormalizeVariantName(latest.VariantName),
                        UnitName = latest.UnitName,
                        LastUnitCost = latest.UnitCost,
                        SalePrice = latest.SalePrice > 0 ? latest.SalePrice : catalogItem?.SalePrice ?? 0
                    };
                    // Built with isImport true whatever the direction of the source slips.
                    return new RetailStockDraftLineViewModel(catalog, isImport: true)
                    {
                        Quantity = group.Sum(item => item.Line.Quantity),
                        UnitCost = catalog.LastUnitCost,
                        SalePrice = catalog.SalePrice
                    };
                })
                .OrderBy(line => line.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            PrintLabelsRequested?.Invoke(grouped);
            StatusMessage = $"Đã mở danh sách in tem từ {selectedDocuments.Count:N0} phiếu kho.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Không thể chuẩn bị dữ liệu in tem: {ex.Message}";
        }
    }

    [RelayCommand]
    private void EditDocument(RetailStockDocumentSummary? summary)
    {
        // Without a parameter, the selected grid row is used.
        summary ??= SelectedDocument;
        if (summary == null)
        {
            ErrorMessage = "Vui lòng chọn phiếu cần sửa.";
            return;
        }

        try
        {
            ErrorMessage = string.Empty;
            var document = _service.GetDocument(summary.Id)
                ?? throw new InvalidOperationException("Không tìm thấy phiếu kho.");
            // Current lines are unsubscribed and cleared before the stored slip's lines are added.
            ClearDraftLines();
            // The direction handler is suppressed here because it would clear lines and overwrite
            // DocumentNo with a fresh number; the slip's own type, number and lines are applied
            // right after.
            // First throws when the stored direction is neither 30 nor 20, before the flag is set;
            // the catch below shows it as an error.
            var direction = DirectionOptions.First(option => option.Direction == document.Direction);
            _isChangingDirection = true;
            SelectedDirection = direction;
            // Passing the stored type code keeps the slip's own type; if that code is not offered
            // for the direction, the default and then the first type are used.
            RefreshDocumentTypes(document.DocumentType);
            _isChangingDirection = false;

            // Edit mode is set here, so a later Load keeps these fields instead of preparing a new
            // slip.
            EditingDocumentId = document.Id;
            IsEditingDocument = true;
            DocumentNo = document.DocumentNo;
            DocumentDate = document.DocumentDate;
            // A supplier no longer in the list leaves nothing selected, and
            // OnSelectedSupplierChanged then clears the search text.
            SelectedSupplier = Suppliers.FirstOrDefault(item =>
                string.Equals(item.Id, document.SupplierId, StringComparison.OrdinalIgnoreCase));
            Note = document.Note;
            Reason = document.Reason;
            // The stored reason becomes the selected content, or the type's display name when the
            // reason is blank; the value need not appear in DocumentContents.
            RefreshDocumentContents(string.IsNullOrWhiteSpace(document.Reason)
                ? RetailStockDataService.GetDocumentTypeName(document.DocumentType)
                : document.Reason);
            // IsDebtPurchase is set before the amounts because its change handler resets paid
            // amount, due date and note; the assignments after it restore the stored values. For a
            // slip that is not on debt, the paid amount is recomputed from the line total as each
            // line is added below.
            IsDebtPurchase = document.IsDebtPurchase;
            PaidAmount = document.PaidAmount;
            DebtDueDate = document.DebtDueDate;
            DebtNote = document.DebtNote;
            // Each offered method is converted with ToPaymentMethodCode and compared with the
            // stored code ignoring case; an unknown code selects cash.
            SelectedDebtPaymentMethod = PaymentMethods
                .FirstOrDefault(option => string.Equals(
                    RetailDebtDataService.ToPaymentMethodCode(option.Value),
                    document.DebtPaymentMethod,
                    StringComparison.OrdinalIgnoreCase))?.Value ?? Core.Enums.PaymentMethod.Cash;

            foreach (var sourceLine in document.Lines)
            {
                // The current catalog entry is used when found; otherwise an entry is rebuilt from
                // the stored line's own fields.
                var catalog = _catalogSource.FirstOrDefault(item =>
                    string.Equals(item.VariantId, sourceLine.VariantId, StringComparison.OrdinalIgnoreCase));
                if (catalog == null)
                {
                    catalog = new RetailStockCatalogItem
                    {
                        ProductId = sourceLine.ProductId,
                        VariantId = sourceLine.VariantId,
                        ProductCode = sourceLine.ProductCode,
                        VariantCode = sourceLine.VariantCode,
                        ProductName = sourceLine.ProductName,
                        VariantName = sourceLine.VariantName,
                        UnitName = sourceLine.UnitName,
                        LastUnitCost = sourceLine.UnitCost,
                        SalePrice = sourceLine.SalePrice
                    };
                }

                // The draft line keeps the stored line's Id, and its quantity and prices come from
                // the slip rather than the catalog.
                var line = new RetailStockDraftLineViewModel(catalog, IsImportDocument)
                {
                    LineId = sourceLine.Id,
                    Quantity = sourceLine.Quantity,
                    UnitCost = sourceLine.UnitCost,
                    SalePrice = sourceLine.SalePrice
                };
                line.PropertyChanged += OnDraftLinePropertyChanged;
                DraftLines.Add(line);
            }

            SelectedSection = MovementSection;
            // Raised by hand because it depends on IsEditingDocument, which is set earlier in this
            // method.
            OnPropertyChanged(nameof(SaveDocumentButtonText));
            StatusMessage = $"Đang sửa phiếu {DocumentNo}.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Không thể mở phiếu kho: {ex.Message}";
        }
    }

    [RelayCommand]
    private void DeleteDocument(RetailStockDocumentSummary? summary)
    {
        summary ??= SelectedDocument;
        if (summary == null)
        {
            ErrorMessage = "Vui lòng chọn phiếu cần xóa.";
            return;
        }

        // Asks with a Yes/No warning box; any answer other than Yes cancels.
        var answer = System.Windows.MessageBox.Show(
            $"Xóa phiếu {summary.DocumentNo}?\nTồn kho và FIFO sẽ được hoàn tác tương ứng.",
            "WelmeDex - Xác nhận xóa phiếu",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (answer != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // After the delete both lists reload; if the deleted slip was open for editing, the
            // draft is reset to a new slip.
            _service.DeleteDocument(summary.Id);
            ReloadCatalogAndStock();
            ReloadDocuments();
            if (string.Equals(EditingDocumentId, summary.Id, StringComparison.OrdinalIgnoreCase))
            {
                PrepareNewDocument(resetDirection: false);
            }

            InventoryChanged?.Invoke();
            StatusMessage = $"Đã xóa phiếu {summary.DocumentNo} và cập nhật lại tồn kho.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Không thể xóa phiếu: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CancelEditDocument()
    {
        PrepareNewDocument(resetDirection: false);
        StatusMessage = "Đã hủy chỉnh sửa phiếu.";
    }

    [RelayCommand]
    private void SaveMinStock(RetailStockItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        try
        {
            // Saves the minimum now held on the row, then reloads so that low-stock flags and
            // counts reflect it.
            _service.SaveMinStock(item.ProductId, item.VariantId, item.MinStock);
            StatusMessage = $"Đã lưu tồn tối thiểu cho {item.DisplayName}.";
            ReloadCatalogAndStock();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Không thể lưu tồn tối thiểu: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SaveSettings()
    {
        // Only the warning flag is stored; the rebuild makes the rows with the current flag.
        _settingsStore.Save(new InventorySettings { ShowLowStockWarnings = ShowLowStockWarnings });
        RefreshStockFilter();
        StatusMessage = "Đã lưu cấu hình cảnh báo tồn kho.";
    }

    private void SaveDocumentCore(bool printLabels)
    {
        try
        {
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;
            // Both choices are required; the throw is turned into ErrorMessage by the catch below.
            if (SelectedDirection == null || SelectedDocumentType == null)
            {
                throw new InvalidOperationException("Vui lòng chọn loại phiếu kho.");
            }

            ValidateDraftLines();

            // Supplier fields are copied into the slip, as empty strings when none is selected,
            // and the employee comes from the session user. A paid slip records the full line
            // total as paid; a debt slip records the amount entered.
            var document = new RetailStockDocument
            {
                Id = EditingDocumentId,
                DocumentNo = DocumentNo,
                Direction = SelectedDirection.Direction,
                DocumentType = SelectedDocumentType.Code,
                DocumentDate = DocumentDate,
                SupplierId = SelectedSupplier?.Id ?? string.Empty,
                SupplierCode = SelectedSupplier?.Code ?? string.Empty,
                SupplierName = SelectedSupplier?.Name ?? string.Empty,
                SupplierPhone = SelectedSupplier?.Phone ?? string.Empty,
                SupplierTaxCode = SelectedSupplier?.TaxCode ?? string.Empty,
                SupplierAddress = SelectedSupplier?.Address ?? string.Empty,
                EmployeeId = UserSession.Instance.CurrentUser?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                EmployeeName = UserSession.Instance.CurrentUser?.DisplayName ?? string.Empty,
                Note = Note,
                Reason = DocumentContent,
                IsDebtPurchase = IsDebtPurchase,
                PaidAmount = IsDebtPurchase ? PaidAmount : DraftLines.Sum(line => line.LineAmount),
                DebtDueDate = DebtDueDate,
                DebtNote = DebtNote,
                DebtPaymentMethod = RetailDebtDataService.ToPaymentMethodCode(SelectedDebtPaymentMethod)
            };
            foreach (var line in DraftLines)
            {
                document.Lines.Add(line.ToRecord());
            }

            // Clones are taken before saving because PrepareNewDocument below clears DraftLines;
            // the label event receives these clones.
            var printLines = DraftLines.Select(line => line.Clone()).ToList();
            // If the service throws, nothing after this runs and the draft stays for another
            // attempt; the returned slip supplies the number and direction used below.
            var saved = _service.SaveDocument(document);
            ReloadCatalogAndStock();
            ReloadDocuments();
            InventoryChanged?.Invoke();
            PrepareNewDocument(resetDirection: false);
            StatusMessage = $"Đã lưu phiếu {saved.DocumentNo}. Tồn kho và giá đã được cập nhật.";
            // Labels after saving are offered only for direction 30.
            if (printLabels && saved.Direction == 30)
            {
                PrintLabelsRequested?.Invoke(printLines);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Không thể lưu phiếu kho: {ex.Message}";
        }
    }

    /// <summary>
    /// Rejects an empty slip, any quantity of zero or less, and on export a quantity above the
    /// line's current stock; the first failing line throws and SaveDocumentCore shows its message.
    /// </summary>
    private void ValidateDraftLines()
    {
        if (DraftLines.Count == 0)
        {
            throw new InvalidOperationException("Phiếu kho chưa có sản phẩm.");
        }

        foreach (var line in DraftLines)
        {
            if (line.Quantity <= 0)
            {
                throw new InvalidOperationException($"Số lượng của {line.DisplayName} phải lớn hơn 0.");
            }

            if (IsExportDocument && line.Quantity > line.CurrentStock)
            {
                throw new InvalidOperationException(
                    $"Số lượng xuất của {line.DisplayName} không được vượt quá tồn kho {line.CurrentStockDisplay}.");
            }
        }
    }

    /// <summary>
    /// Resets the draft to a blank slip. Each caller in this class passes false for resetDirection,
    /// so the direction is kept unless none is selected.
    /// </summary>
    private void PrepareNewDocument(bool resetDirection)
    {
        ClearDraftLines();
        EditingDocumentId = string.Empty;
        IsEditingDocument = false;
        if (resetDirection || SelectedDirection == null)
        {
            // The flag suppresses the direction handler, whose clearing and numbering the steps
            // below already do.
            _isChangingDirection = true;
            SelectedDirection = DirectionOptions[0];
            _isChangingDirection = false;
        }

        RefreshDocumentTypes();
        RefreshDocumentContents();
        DocumentDate = DateTime.Now;
        // SelectedDirection is non-null here: it was either already set or just assigned above.
        DocumentNo = _service.GetNextDocumentNo(SelectedDirection.Direction);
        SelectedSupplier = null;
        SupplierSearchText = string.Empty;
        Note = string.Empty;
        Reason = string.Empty;
        // Turning debt mode off can run its handler; the paid amount and its text are then zeroed
        // explicitly, since no lines exist yet.
        IsDebtPurchase = false;
        PaidAmount = 0;
        PaidAmountText = string.Empty;
        DebtDueDate = null;
        DebtNote = string.Empty;
        SelectedDebtPaymentMethod = Core.Enums.PaymentMethod.Cash;
        // These computed values depend on fields changed above and are not raised automatically.
        OnPropertyChanged(nameof(SaveDocumentButtonText));
        OnPropertyChanged(nameof(IsImportDocument));
        OnPropertyChanged(nameof(IsExportDocument));
        OnPropertyChanged(nameof(CanUseDebtPurchase));
        RefreshProductFilter();
    }

    private void RefreshDocumentTypes(string? selectedCode = null)
    {
        // With no direction selected, 30 is assumed.
        var direction = SelectedDirection?.Direction ?? 30;
        DocumentTypes.Clear();
        foreach (var option in RetailStockDataService.GetDocumentTypes(direction))
        {
            DocumentTypes.Add(option);
        }

        // An explicit code takes priority over the default for the direction; if neither is
        // offered, the first type is chosen, or null when the list is empty.
        var defaultCode = direction == 30 ? "PURCHASE" : "OTHER_EXPORT";
        SelectedDocumentType = DocumentTypes.FirstOrDefault(option => string.Equals(option.Code, selectedCode ?? defaultCode, StringComparison.OrdinalIgnoreCase))
            ?? DocumentTypes.FirstOrDefault();
    }

    private void RefreshDocumentContents(string? selectedContent = null)
    {
        var direction = SelectedDirection?.Direction ?? 30;
        DocumentContents.Clear();
        foreach (var content in _service.GetDocumentContents(direction))
        {
            DocumentContents.Add(content);
        }

        // A blank selectedContent selects the first content, or empty text; otherwise the trimmed
        // value is used even when it is not in the list.
        DocumentContent = string.IsNullOrWhiteSpace(selectedContent)
            ? DocumentContents.FirstOrDefault() ?? string.Empty
            : selectedContent.Trim();
    }

    private void ReloadCatalogAndStock()
    {
        // If the service call throws, _catalogSource stays cleared while StockItems and
        // ProductCatalog keep their old rows until the next reload succeeds.
        _catalogSource.Clear();
        _catalogSource.AddRange(_service.GetCatalogItems());
        RefreshStockFilter();
        RefreshProductFilter();
    }

    /// <summary>
    /// Used when switching sections: failures become ErrorMessage instead of propagating.
    /// </summary>
    private void ReloadCatalogAndStockSafe()
    {
        try
        {
            ReloadCatalogAndStock();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Không thể làm mới tồn kho: {ex.Message}";
        }
    }

    private void ReloadSuppliers(string? selectedId = null)
    {
        // Keeps the current selection by Id unless a new Id is given; an Id missing after the
        // reload leaves nothing selected.
        selectedId ??= SelectedSupplier?.Id;
        Suppliers.Clear();
        foreach (var supplier in _supplierService.GetSuppliers())
        {
            Suppliers.Add(supplier);
        }

        SelectedSupplier = Suppliers.FirstOrDefault(item => string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase));
        RefreshSupplierSuggestions();
    }

    private void RefreshSupplierSuggestions()
    {
        // An empty filter lists the first 12 suppliers; otherwise suppliers whose normalized name
        // or phone contains the filter are listed, again at most 12.
        var filter = NormalizeSearch(SupplierSearchText);
        SupplierSuggestions.Clear();
        foreach (var item in Suppliers
                     .Where(item => filter.Length == 0
                                    || NormalizeSearch(item.Name).Contains(filter, StringComparison.Ordinal)
                                    || NormalizeSearch(item.Phone).Contains(filter, StringComparison.Ordinal))
                     .Take(12))
        {
            SupplierSuggestions.Add(item);
        }
    }

    private void ReloadDocuments()
    {
        // Same clear-then-fill order as the catalog: a throw leaves the source empty and Documents
        // unchanged.
        _documentSource.Clear();
        _documentSource.AddRange(_service.GetDocuments());
        RefreshDocumentFilter();
    }

    private void ReloadDocumentsSafe()
    {
        try
        {
            ReloadDocuments();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Không thể làm mới danh sách phiếu: {ex.Message}";
        }
    }

    private void RefreshStockFilter()
    {
        // Rows are rebuilt with the current warning flag and sorted by product name, then variant
        // name; the totals are raised afterwards because they are computed from StockItems.
        var filter = NormalizeSearch(StockSearchText);
        StockItems.Clear();
        foreach (var item in _catalogSource
                     .Where(item => filter.Length == 0 || MatchesCatalog(item, filter))
                     .OrderBy(item => item.ProductName, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(item => item.VariantName, StringComparer.CurrentCultureIgnoreCase))
        {
            StockItems.Add(new RetailStockItemViewModel(item, ShowLowStockWarnings));
        }

        OnPropertyChanged(nameof(TotalStockValueDisplay));
        OnPropertyChanged(nameof(TotalStockQuantityDisplay));
        OnPropertyChanged(nameof(LowStockCount));
    }

    private void RefreshProductFilter()
    {
        // Export slips list only items with stock above zero, while import slips list everything;
        // a direction change reruns this filter.
        var filter = NormalizeSearch(ProductSearchText);
        ProductCatalog.Clear();
        foreach (var item in _catalogSource
                     .Where(item => IsImportDocument || item.CurrentStock > 0)
                     .Where(item => filter.Length == 0 || MatchesCatalog(item, filter))
                     .OrderBy(item => item.ProductName, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(item => item.VariantName, StringComparer.CurrentCultureIgnoreCase))
        {
            ProductCatalog.Add(item);
        }
    }

    private void RefreshDocumentFilter()
    {
        // Matches slip number, supplier name or content display; the service's order is kept.
        var filter = NormalizeSearch(DocumentSearchText);
        Documents.Clear();
        foreach (var item in _documentSource
                     .Where(item => filter.Length == 0
                                    || NormalizeSearch(item.DocumentNo).Contains(filter, StringComparison.Ordinal)
                                    || NormalizeSearch(item.SupplierName).Contains(filter, StringComparison.Ordinal)
                                    || NormalizeSearch(item.DocumentContentDisplay).Contains(filter, StringComparison.Ordinal)))
        {
            Documents.Add(item);
        }
    }

    /// <summary>
    /// The filter must already be normalized by the caller; six catalog fields are checked for a
    /// substring match.
    /// </summary>
    private static bool MatchesCatalog(RetailStockCatalogItem item, string filter)
    {
        return NormalizeSearch(item.ProductCode).Contains(filter, StringComparison.Ordinal)
               || NormalizeSearch(item.VariantCode).Contains(filter, StringComparison.Ordinal)
               || NormalizeSearch(item.Barcode).Contains(filter, StringComparison.Ordinal)
               || NormalizeSearch(item.ProductName).Contains(filter, StringComparison.Ordinal)
               || NormalizeSearch(item.VariantName).Contains(filter, StringComparison.Ordinal)
               || NormalizeSearch(item.CategoryName).Contains(filter, StringComparison.Ordinal);
    }

    /// <summary>
    /// The grouping key is VariantId, then VariantCode, then ProductCode, whichever comes first
    /// non-blank, trimmed; a line with a blank VariantId and code "A1 " groups under "A1".
    /// </summary>
    private static string ResolveDocumentLabelKey(RetailStockDocumentLine line)
    {
        if (!string.IsNullOrWhiteSpace(line.VariantId))
        {
            return line.VariantId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(line.VariantCode))
        {
            return line.VariantCode.Trim();
        }

        return line.ProductCode.Trim();
    }

    /// <summary>
    /// Null becomes empty. "Đồng Hồ" is lowercased to "đồng hồ", FormD splits the accents into
    /// marks that are dropped, and 'đ', which does not decompose, is mapped to 'd', giving "dong
    /// ho".
    /// </summary>
    private static string NormalizeSearch(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch == 'đ' ? 'd' : ch);
            }
        }

        // Recomposed to FormC so that matching compares composed text on both sides.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Each line is unsubscribed before the clear so that old lines stop refreshing totals; the
    /// clear itself raises CollectionChanged, which refreshes the summary.
    /// </summary>
    private void ClearDraftLines()
    {
        foreach (var line in DraftLines)
        {
            line.PropertyChanged -= OnDraftLinePropertyChanged;
        }

        DraftLines.Clear();
    }

    private void OnDraftLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes that affect quantity or money trigger a refresh.
        if (e.PropertyName is nameof(RetailStockDraftLineViewModel.Quantity)
            or nameof(RetailStockDraftLineViewModel.UnitCost)
            or nameof(RetailStockDraftLineViewModel.LineAmount))
        {
            RefreshDraftSummary();
        }
    }

    private void RefreshDraftSummary()
    {
        // Outside debt mode the paid amount follows the total; in debt mode the entered amount is
        // kept.
        if (!IsDebtPurchase)
        {
            PaidAmount = DraftLines.Sum(line => line.LineAmount);
        }

        OnPropertyChanged(nameof(DraftTotalDisplay));
        OnPropertyChanged(nameof(DraftSummary));
        OnPropertyChanged(nameof(DebtRemaining));
        OnPropertyChanged(nameof(DebtRemainingDisplay));
    }

    /// <summary>
    /// Raises the three section flags, then notifies SectionChanged subscribers.
    /// </summary>
    partial void OnSelectedSectionChanged(string value)
    {
        OnPropertyChanged(nameof(IsStockSection));
        OnPropertyChanged(nameof(IsMovementSection));
        OnPropertyChanged(nameof(IsDocumentSection));
        SectionChanged?.Invoke();
    }

    /// <summary>
    /// Each keystroke rebuilds the matching collection from its source list.
    /// </summary>
    partial void OnStockSearchTextChanged(string value) => RefreshStockFilter();
    partial void OnProductSearchTextChanged(string value) => RefreshProductFilter();
    partial void OnDocumentSearchTextChanged(string value) => RefreshDocumentFilter();

    /// <summary>
    /// Ignored when the code sets the direction itself or when it is cleared. A user change
    /// rebuilds types and contents, takes a new document number and drops all draft lines.
    /// </summary>
    partial void OnSelectedDirectionChanged(RetailInventoryDirectionOption? value)
    {
        if (_isChangingDirection || value == null)
        {
            return;
        }

        RefreshDocumentTypes();
        RefreshDocumentContents();
        DocumentNo = _service.GetNextDocumentNo(value.Direction);
        ClearDraftLines();
        OnPropertyChanged(nameof(IsImportDocument));
        OnPropertyChanged(nameof(IsExportDocument));
        OnPropertyChanged(nameof(CanUseDebtPurchase));
        // When debt purchase is no longer possible, debt mode is switched off and the supplier is
        // cleared.
        if (!CanUseDebtPurchase)
        {
            IsDebtPurchase = false;
            SelectedSupplier = null;
        }

        RefreshProductFilter();
    }

    /// <summary>
    /// A type that cannot be bought on debt switches debt mode off but keeps the supplier.
    /// </summary>
    partial void OnSelectedDocumentTypeChanged(RetailStockDocumentTypeOption? value)
    {
        OnPropertyChanged(nameof(RequiresSupplier));
        OnPropertyChanged(nameof(RequiresReason));
        OnPropertyChanged(nameof(CanUseDebtPurchase));
        if (!CanUseDebtPurchase)
        {
            IsDebtPurchase = false;
        }
    }

    /// <summary>
    /// Skipped when the change came from the search handler. Otherwise the supplier's name and
    /// phone go into the search text under the guard, so that text is not treated as typing, and
    /// suggestions close.
    /// </summary>
    partial void OnSelectedSupplierChanged(SupplierRecord? value)
    {
        if (_syncSupplierSearchText)
        {
            return;
        }

        _syncSupplierSearchText = true;
        SupplierSearchText = value?.NamePhoneDisplay ?? string.Empty;
        _syncSupplierSearchText = false;
        IsSupplierSuggestionsOpen = false;
    }

    partial void OnSupplierSearchTextChanged(string value)
    {
        if (_syncSupplierSearchText)
        {
            return;
        }

        // Typed text that no longer equals the selected supplier's display drops the selection
        // under the guard, so the typed text is not overwritten.
        if (SelectedSupplier != null
            && !string.Equals(value.Trim(), SelectedSupplier.NamePhoneDisplay, StringComparison.CurrentCultureIgnoreCase))
        {
            _syncSupplierSearchText = true;
            SelectedSupplier = null;
            _syncSupplierSearchText = false;
        }

        RefreshSupplierSuggestions();
        // The list opens only when debt purchase is possible, the text is not blank and matches
        // exist.
        IsSupplierSuggestionsOpen = CanUseDebtPurchase && value.Trim().Length > 0 && SupplierSuggestions.Count > 0;
    }

    partial void OnIsDebtPurchaseChanged(bool value)
    {
        // Entering debt mode sets paid to 0; leaving it sets paid back to the line total.
        PaidAmount = value ? 0 : DraftLines.Sum(line => line.LineAmount);
        PaidAmountText = string.Empty;
        DebtDueDate = null;
        DebtNote = string.Empty;
        OnPropertyChanged(nameof(IsPaidPurchase));
        OnPropertyChanged(nameof(DebtRemaining));
        OnPropertyChanged(nameof(DebtRemainingDisplay));
    }

    /// <summary>
    /// The amount is written to text under the guard so the text handler does not parse it again;
    /// zero or less shows as empty.
    /// </summary>
    partial void OnPaidAmountChanged(decimal value)
    {
        if (!_syncPaidAmountText)
        {
            _syncPaidAmountText = true;
            PaidAmountText = value <= 0 ? string.Empty : MoneyFormatter.FormatNumber(value);
            _syncPaidAmountText = false;
        }

        OnPropertyChanged(nameof(DebtRemaining));
        OnPropertyChanged(nameof(DebtRemainingDisplay));
    }

    /// <summary>
    /// Parses typed text, updates PaidAmount when it differs, then rewrites the text in formatted
    /// form when the typed form differs, under the guard. The rewrite covers input that parses to
    /// the unchanged amount but was typed differently.
    /// </summary>
    partial void OnPaidAmountTextChanged(string value)
    {
        if (_syncPaidAmountText)
        {
            return;
        }

        var amount = MoneyFormatter.Parse(value);
        if (amount != PaidAmount)
        {
            PaidAmount = amount;
        }

        var formatted = amount <= 0 ? string.Empty : MoneyFormatter.FormatNumber(amount);
        if (!string.Equals(value, formatted, StringComparison.Ordinal))
        {
            _syncPaidAmountText = true;
            PaidAmountText = formatted;
            _syncPaidAmountText = false;
        }
    }

    /// <summary>
    /// Toggling the warning rebuilds the rows at once; the setting is stored only by SaveSettings.
    /// </summary>
    partial void OnShowLowStockWarningsChanged(bool value) => RefreshStockFilter();
}
