/*
 * Keeps one master list of stock rows read from the repository and builds every other view from
 * it: the filtered stock list, the ingredient list, the dishes offered for recipes and today's
 * summary. Load refills all of these in one pass. Each save command writes through the repository,
 * calls Load, then selects the same product again by its external id, because a reload replaces
 * every row object. Document lines and recipe lines are edited only in memory until saved, and
 * their change events are relayed so the total displays refresh. The low-stock flag is written to
 * the settings store each time it changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models.Inventory;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// The café's stock: each product's stock and settings, today's movements, import and export
/// documents, and the recipes that take ingredients out when a dish is sold.
/// </summary>
public partial class InventoryViewModel : ObservableObject
{
    private readonly IInventoryRepository _repo;
    private readonly InventorySettingsStore _settingsStore;
    /// <summary>
    /// The unfiltered source for the screen. Items, Ingredients and RecipeProducts hold or wrap
    /// these same row objects, so a row picked in one list is the same object as in the others.
    /// </summary>
    private readonly List<InventoryStockItemViewModel> _allItems = [];
    /// <summary>
    /// Recipe lines for every dish, as last read. RecipeLines shows only the selected dish's lines,
    /// wrapped in row view models that edit these objects in place.
    /// </summary>
    private List<InventoryRecipeLine> _recipeLines = [];

    public ObservableCollection<InventoryStockItemViewModel> Items { get; } = [];
    public ObservableCollection<InventoryTodayStockSummary> TodaySummary { get; } = [];
    public IReadOnlyList<InventoryModeOption> ModeOptions => InventoryModeOption.Defaults;
    public IReadOnlyList<InventoryDirectionOption> Directions => InventoryDirectionOption.Defaults;
    public ObservableCollection<InventoryDocumentLineViewModel> DocumentLines { get; } = [];
    public ObservableCollection<InventoryDocumentSummaryViewModel> Documents { get; } = [];
    public ObservableCollection<InventoryRecipeProductViewModel> RecipeProducts { get; } = [];
    public ObservableCollection<InventoryStockItemViewModel> Ingredients { get; } = [];
    public ObservableCollection<InventoryRecipeLineViewModel> RecipeLines { get; } = [];

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _showLowStockWarnings;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    [ObservableProperty] private InventoryStockItemViewModel? _selectedItem;
    [ObservableProperty] private InventoryModeOption? _selectedMode;
    [ObservableProperty] private string _minStockText = string.Empty;

    [ObservableProperty] private InventoryDirectionOption _selectedDirection = InventoryDirectionOption.Defaults[0];
    [ObservableProperty] private string _documentNote = string.Empty;
    [ObservableProperty] private InventoryStockItemViewModel? _documentProduct;
    [ObservableProperty] private DateTime _documentsFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _documentsTo = DateTime.Today;

    [ObservableProperty] private InventoryRecipeProductViewModel? _selectedRecipeProduct;
    [ObservableProperty] private InventoryStockItemViewModel? _selectedIngredient;

    /// <summary>True once the stock has been read; the shell reloads it after sales only then.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Only managed items count toward the value. The sum is recomputed on every read, so Load
    /// raises the change notice itself after refilling the list.
    /// </summary>
    public string TotalValueDisplay => MoneyFormatter.FormatCurrency(_allItems.Where(item => item.IsManaged).Sum(item => item.EstimatedValue));
    /// <summary>
    /// Computed on each read; it is raised by hand when a line is added or removed, and when a
    /// line's LineTotal changes.
    /// </summary>
    public string DocumentTotalDisplay => MoneyFormatter.FormatCurrency(DocumentLines.Sum(line => line.LineTotal));
    public string RecipeCostDisplay => MoneyFormatter.FormatCurrency(RecipeLines.Sum(line => line.LineCost));

    public InventoryViewModel(IInventoryRepository repo, InventorySettingsStore settingsStore)
    {
        _repo = repo;
        _settingsStore = settingsStore;
        // Assigning the backing field skips OnShowLowStockWarningsChanged, so building the view
        // model does not save the settings straight back.
        _showLowStockWarnings = settingsStore.Load().ShowLowStockWarnings;
    }

    /// <summary>
    /// IsLoaded is set only when a load succeeds, so after a failure the next call tries again.
    /// </summary>
    public void EnsureLoaded()
    {
        if (!IsLoaded) Load();
    }

    [RelayCommand]
    private void Load()
    {
        ErrorMessage = string.Empty;
        try
        {
            _allItems.Clear();
            // Every row starts with 0 and the current warning flag, the same values that
            // ApplySettings passes when the flag is toggled.
            _allItems.AddRange(_repo.GetStockItems().Select(item => new InventoryStockItemViewModel(item, 0m, ShowLowStockWarnings)));
            ApplyFilter();
            Ingredients.Clear();
            // Ingredients are rebuilt from the fresh rows, so a selection made before the reload
            // refers to an object that is no longer listed.
            foreach (var item in _allItems.Where(item => item.StockMode == InventoryStockModes.Ingredient)) Ingredients.Add(item);
            TodaySummary.Clear();
            foreach (var row in _repo.GetTodayStockSummary(DateTime.Today)) TodaySummary.Add(row);
            // The recipe lines must be read before RebuildRecipeProducts, which counts and costs
            // them per dish.
            _recipeLines = _repo.GetRecipeLines().ToList();
            RebuildRecipeProducts();
            // Documents are read inside the same try, so if that read throws, the whole load is
            // reported as failed and IsLoaded stays false.
            LoadDocuments();
            OnPropertyChanged(nameof(TotalValueDisplay));
            // Set last, only after every step above has succeeded.
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải tồn kho: " + ex.Message;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnShowLowStockWarningsChanged(bool value)
    {
        // Rows are updated in place rather than reloaded. The flag is then saved by loading the
        // whole settings object, changing this one field and saving it, so any other stored
        // settings keep their values.
        foreach (var item in _allItems) item.ApplySettings(0m, value);
        var settings = _settingsStore.Load();
        settings.ShowLowStockWarnings = value;
        _settingsStore.Save(settings);
    }

    partial void OnSelectedItemChanged(InventoryStockItemViewModel? value)
    {
        // The mode picker and the minimum-stock text follow the selected row. With no selection
        // the text becomes empty.
        SelectedMode = ModeOptions.FirstOrDefault(option => option.Mode == value?.StockMode);
        MinStockText = value is null ? string.Empty : MoneyFormatter.FormatQuantity(value.MinStock);
    }

    /// <summary>Saves the chosen item's mode (for its whole category) and minimum stock, then reloads.</summary>
    [RelayCommand]
    private void SaveConfig()
    {
        // Both a row and a mode must be chosen. Otherwise the command does nothing and shows no
        // message.
        if (SelectedItem is not { } item || SelectedMode is not { } mode) return;
        try
        {
            ErrorMessage = string.Empty;
            // The minimum-stock text is parsed inside the try, so any exception from parsing shows
            // up as a save error.
            _repo.SaveStockConfig(item.ProductExternalId, mode.Mode, MoneyFormatter.ParseQuantity(MinStockText));
            Load();
            // Load replaced all row objects, so the saved product is found again by its id to keep
            // it selected.
            SelectedItem = _allItems.FirstOrDefault(row => row.ProductExternalId == item.ProductExternalId);
            StatusMessage = $"Đã lưu cấu hình kho của {item.ProductName}.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu cấu hình kho: " + ex.Message;
        }
    }

    /// <summary>
    /// Changing the direction overwrites any note the user typed with that direction's default
    /// note.
    /// </summary>
    partial void OnSelectedDirectionChanged(InventoryDirectionOption value) => DocumentNote = value.DefaultNote;

    [RelayCommand]
    private void AddDocumentLine()
    {
        if (DocumentProduct is not { } item) return;
        // A product can appear only once per document. Choosing it again does nothing, so its
        // quantity must be changed on the existing line.
        if (DocumentLines.Any(line => line.ProductExternalId == item.ProductExternalId)) return;
        // A new line starts at quantity 1, priced at the product's last import price. A negative
        // current stock is copied as 0.
        var line = new InventoryDocumentLineViewModel(new InventoryDocumentLine
        {
            ProductExternalId = item.ProductExternalId,
            ProductName = item.ProductName,
            UnitName = item.UnitName,
            Quantity = 1m,
            UnitPrice = item.LastImportPrice,
            SalePrice = item.SalePrice,
            CurrentStock = Math.Max(0m, item.CurrentStock),
            MinStock = item.MinStock,
            StockMode = item.StockMode,
        });
        // The handler keeps DocumentTotalDisplay in step with edits to the line. It is detached
        // wherever the line leaves the collection.
        line.PropertyChanged += OnDocumentLineChanged;
        DocumentLines.Add(line);
        OnPropertyChanged(nameof(DocumentTotalDisplay));
    }

    [RelayCommand]
    private void RemoveDocumentLine(InventoryDocumentLineViewModel? line)
    {
        if (line is null) return;
        line.PropertyChanged -= OnDocumentLineChanged;
        DocumentLines.Remove(line);
        OnPropertyChanged(nameof(DocumentTotalDisplay));
    }

    [RelayCommand]
    private void SaveDocument()
    {
        try
        {
            ErrorMessage = string.Empty;
            // The document is built from the underlying line models. The returned number is used
            // only in the status message.
            var number = _repo.CreateDocument(SelectedDirection.Direction, DocumentNote, DocumentLines.Select(line => line.Line).ToList());
            // Handlers are detached before Clear, because the lines are discarded here rather than
            // through RemoveDocumentLine.
            foreach (var line in DocumentLines) line.PropertyChanged -= OnDocumentLineChanged;
            DocumentLines.Clear();
            DocumentNote = SelectedDirection.DefaultNote;
            OnPropertyChanged(nameof(DocumentTotalDisplay));
            // Reloads so the stock levels and the document list include the new movement.
            Load();
            StatusMessage = $"Đã lưu phiếu {number}.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu phiếu kho: " + ex.Message;
        }
    }

    [RelayCommand]
    private void LoadDocuments()
    {
        Documents.Clear();
        // Both dates are taken at midnight and the end moves one day on, so a range of the 1st to
        // the 10th asks for everything from the 1st up to the start of the 11th.
        foreach (var document in _repo.GetDocuments(DocumentsFrom.Date, DocumentsTo.Date.AddDays(1)))
            Documents.Add(new InventoryDocumentSummaryViewModel(document));
    }

    partial void OnSelectedRecipeProductChanged(InventoryRecipeProductViewModel? value)
    {
        // The rows are rebuilt for the chosen dish. With no dish the list stays empty and the cost
        // shows zero.
        RecipeLines.Clear();
        if (value is not null)
        {
            // The loaded lines are edited in place; a save or a reload reads them again.
            foreach (var line in _recipeLines.Where(line => line.DishProductExternalId == value.ProductExternalId))
                AddRecipeLineRow(line);
        }

        OnPropertyChanged(nameof(RecipeCostDisplay));
    }

    [RelayCommand]
    private void AddRecipeLine()
    {
        if (SelectedRecipeProduct is not { } dish || SelectedIngredient is not { } ingredient) return;
        // An ingredient can appear only once per recipe, and a dish and an ingredient must both be
        // chosen.
        if (RecipeLines.Any(line => line.IngredientProductExternalId == ingredient.ProductExternalId)) return;
        // The new line is not stored until SaveRecipe runs. It starts at 1 per unit and is costed
        // at the ingredient's last import price.
        AddRecipeLineRow(new InventoryRecipeLine
        {
            DishProductExternalId = dish.ProductExternalId,
            DishProductName = dish.ProductName,
            IngredientProductExternalId = ingredient.ProductExternalId,
            IngredientProductName = ingredient.ProductName,
            IngredientUnitName = ingredient.UnitName,
            QuantityPerUnit = 1m,
            IngredientLastImportPrice = ingredient.LastImportPrice,
        });
        OnPropertyChanged(nameof(RecipeCostDisplay));
    }

    [RelayCommand]
    private void RemoveRecipeLine(InventoryRecipeLineViewModel? line)
    {
        if (line is null) return;
        // Removal changes only the rows on screen. _recipeLines still holds the line until a save
        // and reload.
        RecipeLines.Remove(line);
        OnPropertyChanged(nameof(RecipeCostDisplay));
    }

    [RelayCommand]
    private void SaveRecipe()
    {
        if (SelectedRecipeProduct is not { } dish) return;
        try
        {
            ErrorMessage = string.Empty;
            // The whole set of lines shown for the dish is sent in one call.
            _repo.SaveRecipe(dish.ProductExternalId, RecipeLines.Select(line => line.Line).ToList());
            Load();
            // Selects the dish again by id in the rebuilt list. That reruns
            // OnSelectedRecipeProductChanged, which rebuilds RecipeLines from the freshly loaded
            // lines.
            SelectedRecipeProduct = RecipeProducts.FirstOrDefault(product => product.ProductExternalId == dish.ProductExternalId);
            StatusMessage = $"Đã lưu công thức {dish.ProductName}.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu công thức: " + ex.Message;
        }
    }

    private void ApplyFilter()
    {
        Items.Clear();
        // An empty or whitespace-only search shows every row. Otherwise a row matches if its
        // product or category name contains the text, ignoring case under the current culture.
        var filter = SearchText.Trim();
        foreach (var item in _allItems.Where(item => filter.Length == 0
            || item.ProductName.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || item.CategoryName.Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
            Items.Add(item);
    }

    /// <summary>Dishes are the products that are not ingredients, each with its recipe's size and cost.</summary>
    private void RebuildRecipeProducts()
    {
        // The id is taken before Clear, because clearing and rebuilding replace every product
        // object. The dish is selected again afterwards, or nothing is selected if it is gone.
        var selectedId = SelectedRecipeProduct?.ProductExternalId;
        RecipeProducts.Clear();
        foreach (var item in _allItems.Where(item => item.StockMode != InventoryStockModes.Ingredient))
        {
            var lines = _recipeLines.Where(line => line.DishProductExternalId == item.ProductExternalId).ToList();
            // Each dish gets its line count and summed line cost. For example, lines costing 5 000
            // and 3 000 give a count of 2 and a cost of 8 000.
            RecipeProducts.Add(new InventoryRecipeProductViewModel(item, lines.Count, lines.Sum(line => line.LineCost)));
        }

        SelectedRecipeProduct = RecipeProducts.FirstOrDefault(product => product.ProductExternalId == selectedId);
    }

    private void AddRecipeLineRow(InventoryRecipeLine line)
    {
        var row = new InventoryRecipeLineViewModel(line);
        // Only LineCost changes refresh the recipe total; other property changes are ignored.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(InventoryRecipeLineViewModel.LineCost)) OnPropertyChanged(nameof(RecipeCostDisplay));
        };
        RecipeLines.Add(row);
    }

    private void OnDocumentLineChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only LineTotal changes refresh the document total.
        if (e.PropertyName == nameof(InventoryDocumentLineViewModel.LineTotal)) OnPropertyChanged(nameof(DocumentTotalDisplay));
    }
}
