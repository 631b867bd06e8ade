/*
 * View models for the retail stock draft, stock list and invoice line editing screens. The draft
 * and stock item models wrap a catalog item, expose its fields read-only, and edit a few numbers
 * through text properties. Those text setters parse with MoneyFormatter and clamp negatives to
 * zero. The generated observable properties raise change notices for the totals and displays that
 * depend on them, so bound views refresh without extra calls. The invoice line model rounds its
 * unit price and rejects bad quantity text by re-raising a notice instead of storing it.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

public sealed partial class RetailStockDraftLineViewModel : ObservableObject
{
    /// <summary>
    /// Kept so the read-only properties read straight from it and so Clone can build the copy from
    /// the same catalog item.
    /// </summary>
    private readonly RetailStockCatalogItem _item;

    /// <summary>
    /// Changing Quantity also notifies QuantityText, LineAmount and LineAmountDisplay, because
    /// those are computed and hold no state of their own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuantityText))]
    [NotifyPropertyChangedFor(nameof(LineAmount))]
    [NotifyPropertyChangedFor(nameof(LineAmountDisplay))]
    private decimal _quantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnitCostText))]
    [NotifyPropertyChangedFor(nameof(LineAmount))]
    [NotifyPropertyChangedFor(nameof(LineAmountDisplay))]
    private decimal _unitCost;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SalePriceText))]
    private decimal _salePrice;

    public string LineId { get; set; } = string.Empty;

    public RetailStockDraftLineViewModel(RetailStockCatalogItem item, bool isImport)
    {
        _item = item;
        // A negative catalog cost or price starts the line at zero; for example, -5 becomes 0.
        UnitCost = Math.Max(0m, item.LastUnitCost);
        SalePrice = Math.Max(0m, item.SalePrice);
        IsImport = isImport;
    }

    public bool IsImport { get; }
    public string ProductId => _item.ProductId;
    public string VariantId => _item.VariantId;
    public string ProductCode => _item.ProductCode;
    public string VariantCode => _item.VariantCode;
    public string Barcode => _item.Barcode;
    public string ProductName => _item.ProductName;
    public string VariantName => _item.VariantName;
    public string VariantNameDisplay => _item.VariantNameDisplay;
    public string DisplayName => _item.DisplayName;
    public string UnitName => _item.UnitName;
    public decimal CurrentStock => _item.CurrentStock;
    public string CurrentStockDisplay => _item.CurrentStockDisplay;

    public string QuantityText
    {
        get => MoneyFormatter.FormatQuantity(Quantity);
        // A parsed value below zero is stored as zero, so "-3" gives a quantity of 0.
        set => Quantity = Math.Max(0m, MoneyFormatter.ParseQuantity(value));
    }

    public string UnitCostText
    {
        get => MoneyFormatter.FormatNumber(UnitCost);
        set => UnitCost = Math.Max(0m, MoneyFormatter.Parse(value));
    }

    public string SalePriceText
    {
        get => MoneyFormatter.FormatNumber(SalePrice);
        set => SalePrice = Math.Max(0m, MoneyFormatter.Parse(value));
    }

    /// <summary>
    /// Computed on each read; for example, 3 × 12000 gives 36000.
    /// </summary>
    public decimal LineAmount => Quantity * UnitCost;
    public string LineAmountDisplay => MoneyFormatter.FormatCurrency(LineAmount);

    /// <summary>
    /// Only identity fields and the three edited numbers are copied; Barcode and CurrentStock do
    /// not go into the record.
    /// </summary>
    public RetailStockDocumentLine ToRecord() => new()
    {
        Id = LineId,
        ProductId = ProductId,
        VariantId = VariantId,
        ProductCode = ProductCode,
        VariantCode = VariantCode,
        ProductName = ProductName,
        VariantName = VariantName,
        UnitName = UnitName,
        Quantity = Quantity,
        UnitCost = UnitCost,
        SalePrice = SalePrice
    };
    /// <summary>
    /// The constructor first sets cost and price from the catalog item, then the initializer
    /// overwrites them with this line's current values and keeps its LineId and IsImport.
    /// </summary>
    public RetailStockDraftLineViewModel Clone()
    {
        return new RetailStockDraftLineViewModel(_item, IsImport)
        {
            LineId = LineId,
            Quantity = Quantity,
            UnitCost = UnitCost,
            SalePrice = SalePrice
        };
    }
}

public sealed partial class RetailStockItemViewModel : ObservableObject
{
    private readonly RetailStockCatalogItem _item;
    /// <summary>
    /// When false, IsLowStock is always false, so low-stock status never shows.
    /// </summary>
    private readonly bool _showWarning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MinStockText))]
    [NotifyPropertyChangedFor(nameof(IsLowStock))]
    [NotifyPropertyChangedFor(nameof(StatusName))]
    private decimal _minStock;

    public RetailStockItemViewModel(RetailStockCatalogItem item, bool showWarning)
    {
        _item = item;
        _showWarning = showWarning;
        MinStock = item.MinStock;
    }

    public string ProductId => _item.ProductId;
    public string VariantId => _item.VariantId;
    public string ProductCode => _item.ProductCode;
    public string VariantCode => _item.VariantCode;
    public string Barcode => _item.Barcode;
    public string ProductName => _item.ProductName;
    public string VariantName => _item.VariantName;
    public string VariantNameDisplay => _item.VariantNameDisplay;
    public string DisplayName => _item.DisplayName;
    public string CategoryName => _item.CategoryName;
    public string UnitName => _item.UnitName;
    public decimal CurrentStock => _item.CurrentStock;
    public decimal LastUnitCost => _item.LastUnitCost;
    public decimal SalePrice => _item.SalePrice;
    public decimal StockValue => _item.StockValue;
    public string CurrentStockDisplay => _item.CurrentStockDisplay;
    public string LastUnitCostDisplay => _item.LastUnitCostDisplay;
    public string SalePriceDisplay => _item.SalePriceDisplay;
    public string StockValueDisplay => _item.StockValueDisplay;

    public string MinStockText
    {
        get => MoneyFormatter.FormatQuantity(MinStock);
        set => MinStock = Math.Max(0m, MoneyFormatter.ParseQuantity(value));
    }

    /// <summary>
    /// A MinStock of 0 disables the check. With MinStock 10 and CurrentStock 10 the item counts as
    /// low, since equality is included.
    /// </summary>
    public bool IsLowStock => _showWarning && MinStock > 0 && CurrentStock <= MinStock;
    /// <summary>
    /// Stock at or below zero reports out of stock before the low-stock check, even when warnings
    /// are off.
    /// </summary>
    public string StatusName => CurrentStock <= 0 ? "Hết hàng" : IsLowStock ? "Tồn thấp" : "Còn hàng";
}

public sealed record RetailInventoryDirectionOption(int Direction, string Name);

public sealed class InvoiceDatePreset
{
    public InvoiceDatePreset(string name, DateTime? from, DateTime? to)
    {
        Name = name;
        From = from;
        To = to;
    }

    public string Name { get; }
    public DateTime? From { get; }
    public DateTime? To { get; }

    /// <summary>True khi preset là "Tất cả" (không lọc theo ngày).</summary>
    public bool IsAll => From is null && To is null;
}

/// <summary>
/// ViewModel đại diện cho một dòng HD (InvoiceLine) đang được chỉnh sửa.
/// </summary>
public partial class InvoiceEditLineViewModel : ObservableObject
{
    /// <summary>
    /// New lines start at a quantity of 1. Any change also notifies the total, display and text
    /// properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    [NotifyPropertyChangedFor(nameof(LineTotalDisplay))]
    [NotifyPropertyChangedFor(nameof(QuantityDisplay))]
    [NotifyPropertyChangedFor(nameof(QuantityText))]
    private decimal _quantity = 1m;

    [ObservableProperty]
    private string _note = string.Empty;

    /// <summary>Id của InvoiceLine đang tồn tại (rỗng nếu là dòng mới thêm).</summary>
    public string? ExistingLineId { get; init; }

    /// <summary>True nếu sản phẩm cho phép bán số lẻ.</summary>
    public bool AllowDecimalQuantity { get; init; }

    /// <summary>
    /// Written only through the UnitPrice setter, so the stored price is always a whole,
    /// non-negative amount.
    /// </summary>
    private decimal _unitPrice;
    /// <summary>Đơn giá — làm tròn đồng với clamp không âm.</summary>
    public decimal UnitPrice
    {
        get => _unitPrice;
        set
        {
            // Rounds first, then clamps. 1234.5 becomes 1235, and -2.5 rounds to -3 and then
            // becomes 0.
            decimal clamped = Math.Max(0m, Math.Round(value, 0, MidpointRounding.AwayFromZero));
            // SetProperty returns false when the value is unchanged, so the dependent notices are
            // skipped.
            if (!SetProperty(ref _unitPrice, clamped)) return;
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(UnitPriceDisplay));
            OnPropertyChanged(nameof(LineTotalDisplay));
        }
    }

    public string ProductId { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;

    public string VariantId { get; init; } = string.Empty;
    public string VariantSku { get; init; } = string.Empty;
    public string VariantBarcode { get; init; } = string.Empty;
    public string VariantAttr1Value { get; init; } = string.Empty;
    public string VariantAttr2Value { get; init; } = string.Empty;

    public string UnitName { get; init; } = string.Empty;
    public int ProductType { get; init; }

    // ── Tính toán ─────────────────────────────────────────────────────────────
    public decimal LineTotal => UnitPrice * Quantity;

    public string QuantityDisplay => MoneyFormatter.FormatQuantity(Quantity);
    public string UnitPriceDisplay => MoneyFormatter.FormatCurrency(UnitPrice);
    public string LineTotalDisplay => MoneyFormatter.FormatCurrency(LineTotal);

    public string QuantityText
    {
        get => QuantityDisplay;
        set
        {
            // Input of zero or below, such as "0" or "-1", is rejected without touching Quantity.
            decimal parsed = MoneyFormatter.ParseQuantity(value);
            if (parsed <= 0m)
            {
                // Raising the notice makes the binding read QuantityDisplay again, so the box
                // shows the old quantity instead of the rejected text.
                OnPropertyChanged(nameof(QuantityText));
                return;
            }

            // For whole-unit products, 1.5 differs from its truncation 1 and is rejected, while
            // 2.0 equals 2 and passes.
            if (!AllowDecimalQuantity && parsed != decimal.Truncate(parsed))
            {
                OnPropertyChanged(nameof(QuantityText));
                return;
            }

            // Assigning through the generated property raises the change notices for LineTotal and
            // the display strings.
            Quantity = parsed;
        }
    }
}
