/*
 * Edits a shop's discount settings: the manual discount limits, plus a category discount with a
 * date window, a bill note and a set of chosen product categories. The constructor fills the
 * observable properties from two stores. One is the shop settings store and the other is a
 * category store keyed by database path. It then builds the category list from the product
 * repository. Every edit goes through MarkChanged, which clears the saved flag and refreshes
 * EffectiveStatus. SaveAsync validates the values, writes to both stores and shows the saved flag
 * for two seconds.
 */
using System.Collections.ObjectModel;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class DiscountSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Limit in characters for the trimmed bill note, shared by validation, the counter and
    /// truncation in NormalizeNote.
    /// </summary>
    private const int MaxDiscountNoteLength = 250;

    private readonly ShopSettingsStore _store;
    private readonly RetailCategoryDiscountSettingsStore _categoryStore;
    private readonly IProductRepository _productRepository;
    private readonly string _databasePath;

    [ObservableProperty]
    private bool _allowDiscount;
    [ObservableProperty]
    private decimal _defaultDiscountPercent;
    [ObservableProperty]
    private decimal _maxDiscountPercent;
    [ObservableProperty]
    private bool _categoryDiscountEnabled;
    [ObservableProperty]
    private decimal _categoryDiscountPercent;
    [ObservableProperty]
    private bool _applyAllCategories;
    [ObservableProperty]
    private DateTime? _categoryDiscountStartDate;
    [ObservableProperty]
    private DateTime? _categoryDiscountEndDate;
    [ObservableProperty]
    private string _categoryDiscountNote = string.Empty;
    [ObservableProperty]
    private string _errorMessage = string.Empty;
    [ObservableProperty]
    private bool _isSaved;

    public bool HasCategories => Categories.Count > 0;

    /// <summary>
    /// The first check that fails picks the text, in this order: discount off, category discount
    /// off, outside the date window, no category chosen while not applying to all. Otherwise it
    /// reports either all categories or the number selected, so three ticked options give a count
    /// of 3.
    /// </summary>
    public string EffectiveStatus
    {
        get
        {
            if (!AllowDiscount)
            {
                return "Đang tắt giảm giá.";
            }

            if (!CategoryDiscountEnabled)
            {
                return "Đang dùng giảm giá thủ công.";
            }

            // ToSettings reloads the shop store, so every read of this status loads the stored
            // settings again.
            if (!RetailCategoryDiscountCalculator.IsInDateRange(ToSettings(), DateTime.Now))
            {
                return "Giảm giá theo danh mục chưa trong thời gian hiệu lực.";
            }

            if (!ApplyAllCategories && Categories.All(category => !category.IsSelected))
            {
                return "Chưa chọn danh mục được giảm giá.";
            }

            return ApplyAllCategories
                ? "Đang áp dụng cho tất cả danh mục."
                : $"Đang áp dụng cho {Categories.Count(category => category.IsSelected)} danh mục.";
        }
    }

    /// <summary>
    /// Counts the normalized note, so a 300-character note shows 250/250 even though SaveAsync
    /// rejects it.
    /// </summary>
    public string DiscountNoteCounter => $"{NormalizeNote(CategoryDiscountNote).Length}/{MaxDiscountNoteLength}";
    public ObservableCollection<DiscountCategoryOptionViewModel> Categories { get; } = [];

    public DiscountSettingsViewModel(
        ShopSettingsStore store,
        RetailCategoryDiscountSettingsStore categoryStore,
        IProductRepository productRepository,
        string databasePath)
    {
        _store = store;
        _categoryStore = categoryStore;
        _productRepository = productRepository;
        _databasePath = databasePath;

        var settings = store.Load();
        var categorySettings = categoryStore.Load(databasePath);
        AllowDiscount = settings.AllowDiscount;
        DefaultDiscountPercent = settings.DefaultDiscountPercent;
        MaxDiscountPercent = settings.MaxDiscountPercent;
        CategoryDiscountEnabled = settings.CategoryDiscountEnabled;
        CategoryDiscountPercent = settings.CategoryDiscountPercent;
        // The apply-to-all flag comes from the category store, not from the shop settings.
        ApplyAllCategories = categorySettings.ApplyAllCategories;
        CategoryDiscountStartDate = settings.CategoryDiscountStartDate;
        CategoryDiscountEndDate = settings.CategoryDiscountEndDate;
        CategoryDiscountNote = settings.CategoryDiscountNote;
        // The property setters above have already run their change hooks while the list was empty;
        // categories are built last from the stored keys.
        ReplaceCategories(categorySettings.SelectedCategoryKeys);
    }

    /// <summary>
    /// Rebuilds the list from the repository but keeps the current on-screen ticks. Categories
    /// added elsewhere appear, and keys whose category is gone are dropped.
    /// </summary>
    public void RefreshCategories()
    {
        var selectedKeys = Categories.Where(category => category.IsSelected).Select(category => category.Key).ToArray();
        ReplaceCategories(selectedKeys);
    }

    /// <summary>
    /// The toolkit generates a SaveCommand from this method for binding.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            ErrorMessage = string.Empty;

            // Checks run in order and stop at the first failure, leaving ErrorMessage set and
            // nothing written. The default percent is not checked here; ToSettings clamps it
            // instead.
            if (MaxDiscountPercent is < 0 or > 100)
            {
                ErrorMessage = "Giảm tối đa phải nằm trong khoảng 0-100%.";
                return;
            }

            if (CategoryDiscountPercent is < 0 or > 100)
            {
                ErrorMessage = "Giảm giá theo danh mục sản phẩm phải nằm trong khoảng 0-100%.";
                return;
            }

            // Applies only when both dates are set and compares calendar dates, ignoring time of
            // day.
            if (CategoryDiscountStartDate is { } startDate
                && CategoryDiscountEndDate is { } endDate
                && endDate.Date < startDate.Date)
            {
                ErrorMessage = "Ngày kết thúc không được nhỏ hơn ngày bắt đầu.";
                return;
            }

            // A selection is needed only when the category discount is on and not applied to all
            // categories.
            if (CategoryDiscountEnabled && !ApplyAllCategories && Categories.All(category => !category.IsSelected))
            {
                ErrorMessage = "Cần chọn ít nhất một danh mục sản phẩm được giảm giá.";
                return;
            }

            // Length is taken after trimming, so surrounding spaces don't count, and 251 remaining
            // characters fail.
            if ((CategoryDiscountNote ?? string.Empty).Trim().Length > MaxDiscountNoteLength)
            {
                ErrorMessage = $"Ghi chú in bill không được vượt quá {MaxDiscountNoteLength} ký tự.";
                return;
            }

            // Shop settings are written before category settings; if the second write throws, the
            // catch below reports it after the first has already been stored.
            _store.Save(ToSettings());
            _categoryStore.Save(_databasePath, BuildCategorySettings());
            IsSaved = true;
            // An edit during this delay clears IsSaved early through MarkChanged.
            await Task.Delay(2_000);
            IsSaved = false;
        }
        catch (Exception exception)
        {
            // Any exception, including store failures, is shown as the message instead of
            // propagating.
            ErrorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Generated hooks for the observable properties; each edit invalidates the saved flag and the
    /// status.
    /// </summary>
    partial void OnAllowDiscountChanged(bool value) => MarkChanged();

    partial void OnDefaultDiscountPercentChanged(decimal value) => MarkChanged();

    partial void OnMaxDiscountPercentChanged(decimal value) => MarkChanged();

    partial void OnCategoryDiscountEnabledChanged(bool value) => MarkChanged();

    partial void OnCategoryDiscountPercentChanged(decimal value) => MarkChanged();

    partial void OnApplyAllCategoriesChanged(bool value) => MarkChanged();

    partial void OnCategoryDiscountStartDateChanged(DateTime? value) => MarkChanged();

    partial void OnCategoryDiscountEndDateChanged(DateTime? value) => MarkChanged();

    partial void OnCategoryDiscountNoteChanged(string value)
    {
        MarkChanged();
        // Only the note affects the counter, so it is raised here alone.
        OnPropertyChanged(nameof(DiscountNoteCounter));
    }

    private void MarkChanged()
    {
        IsSaved = false;
        OnPropertyChanged(nameof(EffectiveStatus));
    }

    /// <summary>
    /// Checkbox toggles on category options arrive through their SelectionChanged event.
    /// </summary>
    private void OnCategorySelectionChanged(object? sender, EventArgs e) => MarkChanged();

    private void ReplaceCategories(IEnumerable<string> selectedCategoryKeys)
    {
        // Stored keys match case-insensitively.
        var selectedKeys = selectedCategoryKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Categories.Clear();

        // Options are sorted by name in the current culture, ignoring case.
        foreach (var category in _productRepository.GetCategories(false)
                     .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var key = RetailCategoryDiscountSettings.FromCategory(category);
            var option = new DiscountCategoryOptionViewModel(key, category.Name, selectedKeys.Contains(key));
            option.SelectionChanged += OnCategorySelectionChanged;
            Categories.Add(option);
        }

        OnPropertyChanged(nameof(HasCategories));
        OnPropertyChanged(nameof(EffectiveStatus));
    }

    /// <summary>
    /// Takes the keys of ticked options in display order; when ApplyAllCategories is on, the ticks
    /// are still stored as they are.
    /// </summary>
    private RetailCategoryDiscountSettings BuildCategorySettings()
    {
        return new RetailCategoryDiscountSettings
        {
            ApplyAllCategories = ApplyAllCategories,
            SelectedCategoryKeys = Categories.Where(category => category.IsSelected).Select(category => category.Key).ToList()
        };
    }

    /// <summary>
    /// Starts from freshly loaded settings so unrelated shop fields pass through unchanged, then
    /// overlays the discount fields. Percents are clamped to 0-100 (120 becomes 100), dates lose
    /// their time part and the note is normalized. The three fixed category flags are always
    /// written false.
    /// </summary>
    private ShopSettings ToSettings()
    {
        var current = _store.Load();
        return new ShopSettings
        {
            ShopName = current.ShopName,
            ShopAddress = current.ShopAddress,
            ShopPhone = current.ShopPhone,
            LogoPath = current.LogoPath,
            TaxCode = current.TaxCode,
            WifiPassword = current.WifiPassword,
            AutoPrintAfterPayment = current.AutoPrintAfterPayment,
            PhoneOrderEnabled = current.PhoneOrderEnabled,
            InventoryManagementEnabled = current.InventoryManagementEnabled,
            AllowNegativeInventorySale = current.AllowNegativeInventorySale,
            VatPercent = current.VatPercent,
            DefaultGuestName = current.DefaultGuestName,
            AllowDiscount = AllowDiscount,
            DefaultDiscountPercent = Math.Clamp(DefaultDiscountPercent, 0, 100),
            MaxDiscountPercent = Math.Clamp(MaxDiscountPercent, 0, 100),
            CategoryDiscountEnabled = CategoryDiscountEnabled,
            CategoryDiscountPercent = Math.Clamp(CategoryDiscountPercent, 0, 100),
            CategoryDiscountStartDate = CategoryDiscountStartDate?.Date,
            CategoryDiscountEndDate = CategoryDiscountEndDate?.Date,
            CategoryDiscountNote = NormalizeNote(CategoryDiscountNote),
            CategoryDiscountFood = false,
            CategoryDiscountDrink = false,
            CategoryDiscountOther = false
        };
    }

    /// <summary>
    /// Null becomes empty; the value is trimmed and then cut to its first 250 characters.
    /// </summary>
    private static string NormalizeNote(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Length <= MaxDiscountNoteLength ? normalized : normalized[..MaxDiscountNoteLength];
    }
}

public partial class DiscountCategoryOptionViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public DiscountCategoryOptionViewModel(string key, string name, bool isSelected)
    {
        Key = key;
        Name = name;
        // Assigns the field rather than the property, so construction raises neither a property
        // change nor SelectionChanged.
        _isSelected = isSelected;
    }

    public string Key { get; }
    public string Name { get; }

    public event EventHandler? SelectionChanged;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so setting the same
    /// value raises nothing.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => SelectionChanged?.Invoke(this, EventArgs.Empty);
}
