using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Đóng vai trò ViewModel namespace WelmeDex.Desktop.ViewModels.ProductVariantSelectionViewModel, quản lý trạng thái cho chọn biến thể sản phẩm.
/// Mục đích sử dụng: kiểm soát state UI và dữ liệu cục bộ cho ProductVariantSelection.
/// Đầu vào phụ thuộc: sản phẩm và danh sách biến thể của sản phẩm.
/// Đầu ra / Side effect: cập nhật property binding, cung cấp biến thể đang được chọn.
/// </summary>
public partial class ProductVariantSelectionViewModel : ObservableObject
{
    /// <summary>
    /// SelectedVariant is derived from this but raises no change notification of its own, so
    /// callers read it when they need it rather than bind to it.
    /// </summary>
    [ObservableProperty] private ProductVariantSelectionItemViewModel? _selectedItem;

    public ProductVariantSelectionViewModel(
        Product product,
        IEnumerable<ProductVariantRecord> variants)
    {
        ProductName = product.Name;
        Items = new ObservableCollection<ProductVariantSelectionItemViewModel>(
            variants.Select(item => new ProductVariantSelectionItemViewModel(item)));
    }

    public string ProductName { get; }

    public ObservableCollection<ProductVariantSelectionItemViewModel> Items { get; }

    public ProductVariantRecord? SelectedVariant => SelectedItem?.Variant;
}

public sealed class ProductVariantSelectionItemViewModel
{
    public ProductVariantSelectionItemViewModel(ProductVariantRecord variant)
    {
        Variant = variant;
    }

    public ProductVariantRecord Variant { get; }

    /// <summary>
    /// Blank attributes are left out, and "Mặc định" is shown when both are blank: ("Màu","Đỏ") and
    /// ("","XL") give "Màu: Đỏ / XL".
    /// </summary>
    public string Name
    {
        get
        {
            var parts = new[]
                {
                    FormatAttribute(Variant.Attr1Name, Variant.Attr1Value),
                    FormatAttribute(Variant.Attr2Name, Variant.Attr2Value)
                }
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToList();

            return parts.Count == 0
                ? "Mặc định"
                : string.Join(" / ", parts);
        }
    }

    public string VariantCodeDisplay
    {
        get
        {
            // The barcode is preferred over the SKU, and "-" is shown when both are blank.
            if (!string.IsNullOrWhiteSpace(Variant.Barcode))
            {
                return Variant.Barcode;
            }

            return string.IsNullOrWhiteSpace(Variant.Sku)
                ? "-"
                : Variant.Sku;
        }
    }

    public string PriceDisplay
    {
        get
        {
            // A null, zero or negative override all show the product-price text, so a zero
            // override never displays as a free item.
            return Variant.PriceOverride is > 0
                ? WelmeDex.Core.Formatting.MoneyFormatter.FormatCurrency(Variant.PriceOverride.Value)
                : "Theo giá sản phẩm";
        }
    }

    /// <summary>
    /// A blank value drops the attribute even when a name is set, and a blank name shows the bare
    /// trimmed value.
    /// </summary>
    private static string FormatAttribute(string name, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(name)
            ? value.Trim()
            : $"{name.Trim()}: {value.Trim()}";
    }
}
