/*
 * Edits the discount part of the shop settings. The constructor copies the saved values from
 * ShopSettingsStore into observable properties for binding. The Save command validates them,
 * copies them into a freshly loaded settings object and saves it. Validation reports only the
 * first problem, in this order: a percent outside 0-100, an end date before the start date, then a
 * category discount turned on with no product type ticked. That message goes to ErrorMessage and
 * IsSaved stays false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// The café's discounts as DiscountCalculator reads them: manual discounts up to a maximum, or a
/// percent on the chosen product types (food, drink, other) within a date window.
/// </summary>
public partial class DiscountSettingsViewModel : ObservableObject
{
    private readonly ShopSettingsStore _store;

    [ObservableProperty] private bool _allowDiscount;
    [ObservableProperty] private decimal _defaultDiscountPercent;
    [ObservableProperty] private decimal _maxDiscountPercent;
    [ObservableProperty] private bool _categoryDiscountEnabled;
    [ObservableProperty] private decimal _categoryDiscountPercent;
    [ObservableProperty] private bool _categoryDiscountFood;
    [ObservableProperty] private bool _categoryDiscountDrink;
    [ObservableProperty] private bool _categoryDiscountOther;
    [ObservableProperty] private DateTime? _categoryDiscountStartDate;
    [ObservableProperty] private DateTime? _categoryDiscountEndDate;
    [ObservableProperty] private string _categoryDiscountNote = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    /// <summary>
    /// IsSaved is reset at the start of every Save and becomes true only after the store write
    /// succeeds.
    /// </summary>
    [ObservableProperty] private bool _isSaved;

    public DiscountSettingsViewModel(ShopSettingsStore store)
    {
        _store = store;
        var s = store.Load();
        (AllowDiscount, DefaultDiscountPercent, MaxDiscountPercent) = (s.AllowDiscount, s.DefaultDiscountPercent, s.MaxDiscountPercent);
        (CategoryDiscountEnabled, CategoryDiscountPercent) = (s.CategoryDiscountEnabled, s.CategoryDiscountPercent);
        (CategoryDiscountFood, CategoryDiscountDrink, CategoryDiscountOther) = (s.CategoryDiscountFood, s.CategoryDiscountDrink, s.CategoryDiscountOther);
        (CategoryDiscountStartDate, CategoryDiscountEndDate, CategoryDiscountNote) = (s.CategoryDiscountStartDate, s.CategoryDiscountEndDate, s.CategoryDiscountNote);
    }

    [RelayCommand]
    private void Save()
    {
        IsSaved = false;
        // Dates compare by day. When either date is null the lifted comparison is false, so an
        // open-ended window passes, for example a start date with no end date.
        ErrorMessage = DefaultDiscountPercent is < 0 or > 100 || MaxDiscountPercent is < 0 or > 100 || CategoryDiscountPercent is < 0 or > 100
            ? "Phần trăm giảm giá phải nằm trong khoảng 0-100%."
            : CategoryDiscountStartDate?.Date > CategoryDiscountEndDate?.Date
                ? "Ngày kết thúc không được nhỏ hơn ngày bắt đầu."
                : CategoryDiscountEnabled && !(CategoryDiscountFood || CategoryDiscountDrink || CategoryDiscountOther)
                    ? "Cần chọn ít nhất một loại sản phẩm được giảm giá."
                    : string.Empty;
        // An empty message means every check passed.
        if (ErrorMessage.Length > 0) return;

        try
        {
            // Reloaded so the settings other pages keep are written back unchanged.
            var s = _store.Load();
            (s.AllowDiscount, s.DefaultDiscountPercent, s.MaxDiscountPercent) = (AllowDiscount, DefaultDiscountPercent, MaxDiscountPercent);
            (s.CategoryDiscountEnabled, s.CategoryDiscountPercent) = (CategoryDiscountEnabled, CategoryDiscountPercent);
            (s.CategoryDiscountFood, s.CategoryDiscountDrink, s.CategoryDiscountOther) = (CategoryDiscountFood, CategoryDiscountDrink, CategoryDiscountOther);
            (s.CategoryDiscountStartDate, s.CategoryDiscountEndDate) = (CategoryDiscountStartDate?.Date, CategoryDiscountEndDate?.Date);
            s.CategoryDiscountNote = CategoryDiscountNote.Trim();
            // Dates are stored without their time and the note is stored trimmed, so a reload
            // shows exactly what passed the checks.
            _store.Save(s);
            IsSaved = true;
        }
        catch (Exception ex)
        {
            // A failed load or save shows its exception message and leaves IsSaved false.
            ErrorMessage = ex.Message;
        }
    }
}
