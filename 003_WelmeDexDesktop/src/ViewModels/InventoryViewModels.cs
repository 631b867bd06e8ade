/*
 * View-model wrappers that adapt inventory model objects for UI binding. They cover document
 * summaries, stock-mode choices, recipe lines, per-product recipe summaries and stock items. Most
 * properties read straight through to the wrapped model, and numbers are turned into text by
 * MoneyFormatter. The recipe-line and stock-item wrappers write edits into the model object they
 * hold, then raise change notifications for every dependent property.
 * InventoryRecipeProductViewModel wraps a stock-item view model together with an ingredient count
 * and cost supplied at construction.
 */
using System.Collections.Generic;
using System.Linq;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models.Inventory;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels;

public sealed class InventoryDocumentSummaryViewModel
{
    private readonly InventoryDocumentSummary _summary;

    public InventoryDocumentSummaryViewModel(InventoryDocumentSummary summary)
    {
        _summary = summary;
    }

    public string ExternalId => _summary.ExternalId;
    public string DirectionName => _summary.DirectionName;
    public string DocumentNo => _summary.DocumentNo;
    public System.DateTime DocumentDate => _summary.DocumentDate;
    /// <summary>
    /// An unset date (DateTime.MinValue) shows as an empty string instead of a 0001 date. The "/"
    /// in the format is replaced by the current culture's date separator.
    /// </summary>
    public string DateDisplay => _summary.DocumentDate == System.DateTime.MinValue
        ? string.Empty
        : _summary.DocumentDate.ToString("dd/MM/yyyy HH:mm");
    public string Note => _summary.Note;
    public string TotalAmountDisplay => MoneyFormatter.FormatCurrency(_summary.TotalAmount);
}

public sealed class InventoryModeOption
{
    public int Mode { get; init; }
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Mode 0 matches the unmanaged state: ApplyConfig sets IsManaged to false when the normalized
    /// mode is 0.
    /// </summary>
    public static IReadOnlyList<InventoryModeOption> Defaults { get; } =
    [
        new() { Mode = 0, Name = "Không quản lý kho" },
        new() { Mode = 1, Name = "Hàng bán nguyên chiếc" },
        new() { Mode = 2, Name = "Nguyên liệu chế biến" },
    ];
}

/// <summary>
/// Holds the model line by reference, so edits made through QuantityPerUnit change that same
/// InventoryRecipeLine object.
/// </summary>
public class InventoryRecipeLineViewModel : ObservableObject
{
    public InventoryRecipeLineViewModel(InventoryRecipeLine line)
    {
        Line = line;
    }

    public InventoryRecipeLine Line { get; }
    public string RecipeId => Line.RecipeId;
    public string DishProductExternalId => Line.DishProductExternalId;
    public string DishProductName => Line.DishProductName;
    public string IngredientProductExternalId => Line.IngredientProductExternalId;
    public string IngredientProductName => Line.IngredientProductName;
    public string IngredientUnitName => Line.IngredientUnitName;

    public decimal QuantityPerUnit
    {
        get => Line.QuantityPerUnit;
        set
        {
            // Negative input is clamped, so setting -2 stores 0. The equality check then skips
            // writing and notifying when the value is unchanged.
            decimal normalized = System.Math.Max(0m, value);
            if (Line.QuantityPerUnit == normalized)
            {
                return;
            }

            Line.QuantityPerUnit = normalized;
            // LineCost is read from Line, so raising it and its display makes bound views re-read
            // the cost after the quantity changes.
            OnPropertyChanged();
            OnPropertyChanged(nameof(QuantityPerUnitText));
            OnPropertyChanged(nameof(LineCost));
            OnPropertyChanged(nameof(LineCostDisplay));
        }
    }

    public string QuantityPerUnitText
    {
        get => MoneyFormatter.FormatQuantity(QuantityPerUnit);
        // Parsed text goes through the QuantityPerUnit setter, so typed values get the same clamp
        // and no-change check.
        set => QuantityPerUnit = MoneyFormatter.ParseQuantity(value);
    }

    public decimal IngredientLastImportPrice => Line.IngredientLastImportPrice;
    public decimal LineCost => Line.LineCost;
    public string IngredientLastImportPriceDisplay => MoneyFormatter.FormatCurrency(IngredientLastImportPrice);
    public string LineCostDisplay => MoneyFormatter.FormatCurrency(LineCost);
}

/// <summary>
/// A fixed snapshot: IngredientCount and EstimatedCost are set once and are not recomputed when the
/// wrapped product changes.
/// </summary>
public sealed class InventoryRecipeProductViewModel
{
    public InventoryRecipeProductViewModel(
        InventoryStockItemViewModel product,
        int ingredientCount,
        decimal estimatedCost)
    {
        Product = product;
        IngredientCount = ingredientCount;
        EstimatedCost = estimatedCost;
    }

    public InventoryStockItemViewModel Product { get; }
    public string ProductExternalId => Product.ProductExternalId;
    public string ProductName => Product.ProductName;
    public string CategoryName => Product.CategoryName;
    public string UnitName => Product.UnitName;
    public int IngredientCount { get; }
    public decimal EstimatedCost { get; }
    /// <summary>
    /// A count of zero or less counts as not configured, and the count and cost displays then show
    /// "-".
    /// </summary>
    public bool IsConfigured => IngredientCount > 0;
    public string RecipeStatus => IsConfigured ? "Đã set" : "Chưa set";
    public string IngredientCountDisplay => IsConfigured ? $"{IngredientCount:N0} nguyên liệu" : "-";
    public string EstimatedCostDisplay => IsConfigured ? MoneyFormatter.FormatCurrency(EstimatedCost) : "-";
}

public class InventoryStockItemViewModel : ObservableObject
{
    /// <summary>
    /// Shared with whoever passed it in. ApplyConfig changes its StockMode, MinStock and IsManaged
    /// in place.
    /// </summary>
    private readonly InventoryStockItem _item;
    private bool _showLowStockWarnings;

    public InventoryStockItemViewModel(
        InventoryStockItem item,
        decimal lowStockThreshold,
        bool showLowStockWarnings)
    {
        _item = item;
        _showLowStockWarnings = showLowStockWarnings;
    }

    public string ProductExternalId => _item.ProductExternalId;
    public string ProductName => _item.ProductName;
    public string CategoryName => _item.CategoryName;
    public string UnitName => _item.UnitName;
    public decimal CurrentStock => _item.CurrentStock;
    public decimal LastImportPrice => _item.LastImportPrice;
    public decimal SalePrice => _item.SalePrice;
    public bool IsManaged => _item.IsManaged;
    public bool HasImportMovement => _item.HasImportMovement;
    public bool IsInventoryCategory => _item.IsInventoryCategory;
    public bool IsOrderVisible => _item.IsOrderVisible;
    public int CategoryDefaultStockMode => _item.CategoryDefaultStockMode;
    public int StockMode => _item.StockMode;
    public string StockModeName => _item.StockModeName;
    public decimal MinStock => _item.MinStock;
    public decimal EstimatedValue => _item.EstimatedValue;
    public string CurrentStockDisplay => MoneyFormatter.FormatQuantity(_item.CurrentStock);
    public string LastImportPriceDisplay => MoneyFormatter.FormatCurrency(_item.LastImportPrice);
    public string SalePriceDisplay => MoneyFormatter.FormatCurrency(_item.SalePrice);
    public string EstimatedValueDisplay => MoneyFormatter.FormatCurrency(_item.EstimatedValue);
    public string MinStockDisplay => MoneyFormatter.FormatQuantity(_item.MinStock);
    /// <summary>
    /// Unmanaged items never report out of stock, whatever the model flag says.
    /// </summary>
    public bool IsOutOfStock => IsManaged && _item.IsOutOfStock;
    /// <summary>
    /// Low stock needs all three: a managed item, warnings turned on, and the model's own low-stock
    /// flag.
    /// </summary>
    public bool IsLowStock => IsManaged && _showLowStockWarnings && _item.IsLowStock;

    public string StockStatus
    {
        get
        {
            // Checks run in priority order. An unmanaged item is labelled before any stock check,
            // and out of stock wins over low stock when both are true.
            if (!IsManaged)
            {
                // An unmanaged item that has import movement gets a different label from one that
                // has none.
                return HasImportMovement ? "Chưa cấu hình" : "Không quản lý";
            }

            if (IsOutOfStock)
            {
                return "Hết hàng";
            }

            if (IsLowStock)
            {
                return "Tồn thấp";
            }

            return "Đủ hàng";
        }
    }

    /// <summary>
    /// Only the warning flag is stored. IsLowStock and StockStatus are re-raised because both
    /// depend on it.
    /// </summary>
    public void ApplySettings(decimal lowStockThreshold, bool showLowStockWarnings)
    {
        _showLowStockWarnings = showLowStockWarnings;
        OnPropertyChanged(nameof(IsLowStock));
        OnPropertyChanged(nameof(StockStatus));
    }

    public void ApplyConfig(int stockMode, decimal minStock)
    {
        _item.StockMode = InventoryStockModes.Normalize(stockMode);
        // A negative minimum is clamped, so -5 becomes 0.
        _item.MinStock = System.Math.Max(0m, minStock);
        // Must follow the StockMode assignment because it reads the normalized mode. Mode 0 makes
        // the item unmanaged, which forces IsOutOfStock and IsLowStock to false.
        _item.IsManaged = _item.StockMode != 0;
        OnPropertyChanged(nameof(StockMode));
        OnPropertyChanged(nameof(StockModeName));
        OnPropertyChanged(nameof(MinStock));
        OnPropertyChanged(nameof(MinStockDisplay));
        OnPropertyChanged(nameof(IsManaged));
        OnPropertyChanged(nameof(IsLowStock));
        OnPropertyChanged(nameof(IsOutOfStock));
        OnPropertyChanged(nameof(StockStatus));
    }
}
