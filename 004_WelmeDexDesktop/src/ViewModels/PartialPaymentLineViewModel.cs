/*
 * One order line offered for partial payment: identity, price and quantity are set once through
 * init, and IsSelected is the only value the user changes. LineTotal is UnitPrice times Quantity,
 * for example 12500 × 2 = 25000, and every display string is formatted from these fixed values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Core.Formatting;

namespace WelmeDex.Desktop.ViewModels;

public partial class PartialPaymentLineViewModel : ObservableObject
{
    public string  LineId      { get; init; } = string.Empty;
    public string  ProductId   { get; init; } = string.Empty;
    public string  ProductName { get; init; } = string.Empty;
    public string  UnitName    { get; init; } = string.Empty;
    public int     ProductType { get; init; } = 1;
    public decimal UnitPrice   { get; init; }
    public decimal Quantity    { get; init; }
    public string  Note        { get; init; } = string.Empty;
    /// <summary>
    /// The only observable member; the computed values never change after construction, so they
    /// raise no notifications.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public decimal LineTotal       => UnitPrice * Quantity;
    public string  QuantityDisplay => MoneyFormatter.FormatQuantity(Quantity);
    /// <summary>
    /// A blank unit is shown as "-".
    /// </summary>
    public string  UnitNameDisplay => string.IsNullOrWhiteSpace(UnitName) ? "-" : UnitName;
    public string  UnitPriceDisplay => MoneyFormatter.FormatCurrency(UnitPrice);
    public string  LineTotalDisplay => MoneyFormatter.FormatCurrency(LineTotal);
}
