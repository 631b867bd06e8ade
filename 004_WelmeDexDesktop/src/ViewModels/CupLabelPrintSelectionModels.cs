/*
 * Carries data to and from a cup-label selection dialog. Each item wraps one order line with its
 * printed and pending label counts and sequence numbers. The request bundles a table's items with
 * a flag for whether reprinting is allowed. The result returns the items the user ticked and
 * whether they are a reprint.
 */
using WelmeDex.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels;

public sealed partial class CupLabelPrintSelectionItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public required OrderLineViewModel Line { get; init; }
    public int PrintedQuantity { get; init; }
    public int PendingQuantity { get; init; }
    public int StartSequence { get; init; }
    public int ReprintStartSequence { get; init; }
    public int TotalSequence { get; init; }

    public string ProductName => Line.ProductName;
    public string Note => Line.Note ?? string.Empty;
    /// <summary>
    /// Fractional quantities are truncated toward zero, so 2.7 gives 2, and zero or negative
    /// quantities give 0.
    /// </summary>
    public int Quantity => Line.Quantity > 0m ? (int)decimal.Truncate(Line.Quantity) : 0;
    public decimal UnitPrice => Line.UnitPrice;
    public string PriceDisplay => MoneyFormatter.FormatCurrency(UnitPrice);
    public bool IsPending => PendingQuantity > 0;
    /// <summary>
    /// Reprint is offered only when nothing is pending, some labels were printed and the truncated
    /// quantity is positive; it then covers that whole quantity.
    /// </summary>
    public bool CanReprint => !IsPending && PrintedQuantity > 0 && Quantity > 0;
    public int ReprintQuantity => CanReprint ? Quantity : 0;
    public string PendingDisplay => IsPending ? PendingQuantity.ToString() : "-";
    public string PrintedDisplay => PrintedQuantity > 0 ? PrintedQuantity.ToString() : "-";
    public string SequenceDisplay
    {
        get
        {
            if (!IsPending)
                return "Đã in đủ";
            if (PendingQuantity == 1)
                return $"{StartSequence}/{TotalSequence}";
            // StartSequence 3, PendingQuantity 2 and TotalSequence 5 give "3-4/5"; with a single
            // pending label the same item would show "3/5".
            return $"{StartSequence}-{StartSequence + PendingQuantity - 1}/{TotalSequence}";
        }
    }
}

/// <summary>
/// Yêu cầu chọn tem trước khi in.
/// </summary>
public sealed class CupLabelPrintSelectionRequest
{
    public CupLabelPrintSelectionRequest(
        string tableName,
        IReadOnlyList<CupLabelPrintSelectionItem> items,
        bool allowReprint = false)
    {
        TableName = tableName;
        Items = items;
        AllowReprint = allowReprint;
    }

    public string TableName { get; }
    public IReadOnlyList<CupLabelPrintSelectionItem> Items { get; }
    public bool AllowReprint { get; }
    public int PendingLineCount => Items.Count(item => item.IsPending);
    /// <summary>
    /// Counts labels only on pending items, so lines with 3 and 2 pending give 5.
    /// </summary>
    public int PendingLabelCount => Items
        .Where(item => item.IsPending)
        .Sum(item => item.PendingQuantity);
}

/// <summary>
/// Kết quả sau khi nhân viên chọn tem cần in.
/// </summary>
public sealed class CupLabelPrintSelectionResult
{
    public CupLabelPrintSelectionResult(IReadOnlyList<CupLabelPrintSelectionItem> selectedItems, bool isReprint = false)
    {
        SelectedItems = selectedItems;
        IsReprint = isReprint;
    }

    public IReadOnlyList<CupLabelPrintSelectionItem> SelectedItems { get; }
    public bool IsReprint { get; }
}
