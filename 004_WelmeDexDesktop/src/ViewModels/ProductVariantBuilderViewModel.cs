/*
 * Keeps two editable lists of color and size values for building product variants and hands them
 * back through events. The constructor and Apply both pass values through NormalizeValues, so the
 * lists they produce are trimmed, non-empty and free of case-insensitive duplicates. ActiveMode
 * picks which list AddValue and CanAddValue work on. Add and remove call
 * ApplyCommand.NotifyCanExecuteChanged by hand because CanApply reads the collections, which raise
 * no property change of their own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Đóng vai trò ViewModel namespace WelmeDex.Desktop.ViewModels.ProductVariantBuilderViewModel, quản lý danh sách màu/size dùng để tạo biến thể sản phẩm.
/// Mục đích sử dụng: kiểm soát state UI và dữ liệu cục bộ cho ProductVariantBuilder.
/// Đầu vào phụ thuộc: danh sách màu và size ban đầu, command từ View.
/// Đầu ra / Side effect: cập nhật property binding, phát sự kiện Applied với màu/size đã chuẩn hoá hoặc Cancelled.
/// </summary>
public sealed partial class ProductVariantBuilderViewModel : ObservableObject

{
    public enum VariantBuilderMode
    {
        Color = 0,
        Size = 1
    }

    /// <summary>
    /// Changing the mode refreshes the bound title, hint and selection flags, and re-checks
    /// AddValueCommand, since the duplicate test then runs against the other list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsColorSelected))]
    [NotifyPropertyChangedFor(nameof(IsSizeSelected))]
    [NotifyPropertyChangedFor(nameof(ActiveInputHint))]
    [NotifyPropertyChangedFor(nameof(ActiveTitle))]
    [NotifyCanExecuteChangedFor(nameof(AddValueCommand))]
    private VariantBuilderMode _activeMode;

    /// <summary>
    /// Every edit re-runs CanAddValue, so the add button follows the typed text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddValueCommand))]
    private string _newValue = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public ObservableCollection<VariantValueItemViewModel> Colors { get; } = new();

    public ObservableCollection<VariantValueItemViewModel> Sizes { get; } = new();

    public ProductVariantBuilderViewModel(
        IEnumerable<string> colors,
        IEnumerable<string> sizes)
    {
        // Initial values are normalized first, so input such as "Đỏ", " đỏ " and "" yields a
        // single "Đỏ" item.
        foreach (var color in NormalizeValues(colors))
        {
            Colors.Add(new VariantValueItemViewModel(color));
        }

        foreach (var size in NormalizeValues(sizes))
        {
            Sizes.Add(new VariantValueItemViewModel(size));
        }
    }

    public bool IsColorSelected => ActiveMode == VariantBuilderMode.Color;

    public bool IsSizeSelected => ActiveMode == VariantBuilderMode.Size;

    public string ActiveTitle => IsColorSelected ? "Màu" : "Size";

    public string ActiveInputHint => IsColorSelected
        ? "Nhập màu rồi bấm Thêm"
        : "Nhập size rồi bấm Thêm";

    [RelayCommand]
    private void SelectColor()
    {
        ActiveMode = VariantBuilderMode.Color;
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void SelectSize()
    {
        ActiveMode = VariantBuilderMode.Size;
        ErrorMessage = string.Empty;
    }

    public event Action<ProductVariantBuildResult>? Applied;

    public event Action? Cancelled;

    /// <summary>
    /// Repeats the duplicate check that CanAddValue makes, and on a match it shows an error naming
    /// the active list instead of adding.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddValue))]
    private void AddValue()
    {
        var value = NewValue.Trim();
        var target = IsColorSelected ? Colors : Sizes;
        if (target.Any(item => string.Equals(
            item.Value.Trim(),
            value,
            StringComparison.CurrentCultureIgnoreCase)))
        {
            ErrorMessage = $"{ActiveTitle} này đã có trong danh sách.";
            return;
        }

        target.Add(new VariantValueItemViewModel(value));
        // Clearing the input also re-evaluates AddValueCommand, which becomes disabled because the
        // text is empty.
        NewValue = string.Empty;
        ErrorMessage = string.Empty;
        // Adding to a collection does not re-check ApplyCommand on its own, so it is notified
        // here.
        ApplyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Enables adding only for non-blank text not already in the active list, for example "  M " is
    /// refused when Sizes holds "m".
    /// </summary>
    private bool CanAddValue()
    {
        var value = NewValue.Trim();
        if (value.Length == 0)
        {
            return false;
        }

        var target = IsColorSelected ? Colors : Sizes;
        return target.All(item => !string.Equals(
            item.Value.Trim(),
            value,
            StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// A null item is ignored, and removing an item not in the list leaves it unchanged.
    /// </summary>
    [RelayCommand]
    private void RemoveColor(VariantValueItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        Colors.Remove(item);
        ErrorMessage = string.Empty;
        ApplyCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RemoveSize(VariantValueItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        Sizes.Remove(item);
        ErrorMessage = string.Empty;
        ApplyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Normalizes again from the items' current values, because Value is an observable property and
    /// may have changed since it was added.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        var colors = NormalizeValues(Colors.Select(item => item.Value));
        var sizes = NormalizeValues(Sizes.Select(item => item.Value));
        if (colors.Count == 0 && sizes.Count == 0)
        {
            ErrorMessage = "Vui lòng nhập ít nhất một màu hoặc size.";
            ApplyCommand.NotifyCanExecuteChanged();
            return;
        }

        ErrorMessage = string.Empty;
        // The result carries both normalized lists, and either list may be empty.
        Applied?.Invoke(new ProductVariantBuildResult(colors, sizes));
    }

    /// <summary>
    /// True when either list has at least one value that is not whitespace.
    /// </summary>
    private bool CanApply()
    {
        return Colors.Any(item => !string.IsNullOrWhiteSpace(item.Value))
            || Sizes.Any(item => !string.IsNullOrWhiteSpace(item.Value));
    }

    [RelayCommand]
    private void Cancel()
    {
        Cancelled?.Invoke();
    }

    /// <summary>
    /// Trims each value, skips null or blank ones and drops later case-insensitive repeats under
    /// the current culture, keeping the first spelling and the input order.
    /// </summary>
    private static IReadOnlyList<string> NormalizeValues(IEnumerable<string> values)
    {
        var result = new List<string>();
        foreach (var raw in values)
        {
            var value = raw?.Trim() ?? string.Empty;
            if (value.Length == 0)
            {
                continue;
            }

            if (result.Any(item => string.Equals(
                item,
                value,
                StringComparison.CurrentCultureIgnoreCase)))
            {
                continue;
            }

            result.Add(value);
        }

        return result;
    }
}

public sealed partial class VariantValueItemViewModel : ObservableObject
{
    [ObservableProperty] private string _value;

    public VariantValueItemViewModel(string value)
    {
        // Setting the field directly stores the starting value without raising a change
        // notification.
        _value = value;
    }
}
