/*
 * Models the stock screens bind to: catalogue items with ready-made display strings, stock
 * vouchers with their lines, list summaries the label print chooses from, and the voucher type
 * options. The display properties are computed through MoneyFormatter on every read, so they
 * always match the raw values but raise no change notifications. The one exception is the
 * observable label-print flag on the summary. Lines and vouchers each carry an amount computed
 * from the current lines and a separately settable stored amount, and nothing here keeps the two
 * equal.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Core.Formatting;

namespace WelmeDex.Desktop.Services;

/// <summary>A variant as the stock screens list it: its stock, last cost and sale price.</summary>
public sealed class RetailStockCatalogItem
{
    public string ProductId { get; init; } = string.Empty;
    public string VariantId { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;
    public string VariantCode { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string VariantName { get; init; } = string.Empty;
    public string CategoryName { get; init; } = string.Empty;
    public string UnitName { get; init; } = string.Empty;
    public decimal CurrentStock { get; init; }
    public decimal MinStock { get; init; }
    public decimal LastUnitCost { get; init; }
    public decimal SalePrice { get; init; }
    public decimal StockValue { get; init; }

    /// <summary>
    /// Recomputed on every read, so a VariantName written as "Không" always shows as empty.
    /// </summary>
    public string VariantNameDisplay => NormalizeVariantName(VariantName);
    /// <summary>
    /// For example, ProductName "Tea" with VariantName " Large " gives "Tea - Large", while a blank
    /// or "Không" variant gives just "Tea".
    /// </summary>
    public string DisplayName => VariantNameDisplay.Length == 0 ? ProductName : $"{ProductName} - {VariantNameDisplay}";
    public string CurrentStockDisplay => MoneyFormatter.FormatQuantity(CurrentStock);
    public string MinStockDisplay => MoneyFormatter.FormatQuantity(MinStock);
    public string LastUnitCostDisplay => MoneyFormatter.FormatCurrency(LastUnitCost);
    public string SalePriceDisplay => MoneyFormatter.FormatCurrency(SalePrice);
    public string StockValueDisplay => MoneyFormatter.FormatCurrency(StockValue);

    /// <summary>The name of a variant without attributes ("Không", as the stock service writes it) reads as none.</summary>
    public static string NormalizeVariantName(string? variantName)
    {
        // A null or whitespace-only name becomes empty, and surrounding spaces are removed before
        // the comparison.
        var name = variantName?.Trim() ?? string.Empty;
        // The comparison uses the current culture and ignores case, so "KHÔNG" and "không" are
        // also treated as no variant.
        return name.Equals("Không", StringComparison.CurrentCultureIgnoreCase) ? string.Empty : name;
    }
}

/// <summary>
/// One line of a RetailStockDocument. LineAmount is recomputed from Quantity and UnitCost, while
/// StoredLineAmount is a separate value set from outside.
/// </summary>
public sealed class RetailStockDocumentLine
{
    public string Id { get; set; } = string.Empty;
    public int LineNo { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string VariantId { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string VariantCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string VariantName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal SalePrice { get; set; }
    /// <summary>
    /// For example, Quantity 3 at UnitCost 12.5 gives 37.5. SalePrice plays no part in the amount.
    /// </summary>
    public decimal LineAmount => Quantity * UnitCost;
    /// <summary>
    /// A settable value that LineAmount never reads or updates, so the two can differ.
    /// </summary>
    public decimal StoredLineAmount { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>A stock voucher with its lines; import vouchers may be bought on credit.</summary>
public sealed class RetailStockDocument
{
    public string Id { get; set; } = string.Empty;
    public string DocumentNo { get; set; } = string.Empty;
    public string DocumentType { get; set; } = string.Empty;
    public int Direction { get; set; }
    public DateTime DocumentDate { get; set; } = DateTime.Today;
    public string SupplierId { get; set; } = string.Empty;
    public string SupplierCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierPhone { get; set; } = string.Empty;
    public string SupplierTaxCode { get; set; } = string.Empty;
    public string SupplierAddress { get; set; } = string.Empty;
    public string EmployeeId { get; set; } = string.Empty;
    public string EmployeeName { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// DebtDueDate, DebtNote and DebtPaymentMethod go with this flag, but the class does not check
    /// them against it.
    /// </summary>
    public bool IsDebtPurchase { get; set; }
    public DateTime? DebtDueDate { get; set; }
    public string DebtNote { get; set; } = string.Empty;
    public string DebtPaymentMethod { get; set; } = string.Empty;
    /// <summary>
    /// The list can be replaced as a whole, and TotalAmount always sums whichever list is currently
    /// set.
    /// </summary>
    public List<RetailStockDocumentLine> Lines { get; set; } = [];
    /// <summary>
    /// For example, lines of 3 × 12.5 and 2 × 10 give 57.5. An empty list sums to 0.
    /// </summary>
    public decimal TotalAmount => Lines.Sum(line => line.LineAmount);
    public decimal StoredTotalAmount { get; set; }
}

/// <summary>A voucher in the list; the label print picks vouchers by IsSelectedForLabelPrint.</summary>
public sealed partial class RetailStockDocumentSummary : ObservableObject
{
    public string Id { get; init; } = string.Empty;
    public string DocumentNo { get; init; } = string.Empty;
    public string DocumentType { get; init; } = string.Empty;
    public int Direction { get; init; }
    public DateTime DocumentDate { get; init; }
    public string SupplierName { get; init; } = string.Empty;
    public string EmployeeName { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public decimal TotalAmount { get; init; }

    /// <summary>
    /// The toolkit generates an IsSelectedForLabelPrint property that raises PropertyChanged, so a
    /// bound check box and the label print see the same value. The other properties are init-only.
    /// </summary>
    [ObservableProperty] private bool _isSelectedForLabelPrint;

    /// <summary>
    /// For example, Reason "Return" with Note "damaged" shows "Return - damaged". A blank Note
    /// shows the Reason alone.
    /// </summary>
    public string DocumentContentDisplay => string.IsNullOrWhiteSpace(Note) ? Reason : $"{Reason} - {Note}";
}

/// <summary>
/// As a record, two options with the same code, name and flags compare equal.
/// </summary>
public sealed record RetailStockDocumentTypeOption(string Code, string Name, bool RequiresSupplier, bool RequiresReason);
