/*
 * Holds one order line for editing, with price and quantity as observable values. Its line total
 * is derived from them. Formatted display strings are refreshed through the change notices that
 * each of these two properties declares.
 */
using WelmeDex.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels
{
    public partial class OrderLineViewModel : ObservableObject
    {
        [ObservableProperty] private int _lineNumber;
        [ObservableProperty] private string _note = string.Empty;
        /// <summary>
        /// A new price also refreshes the line total and the price and total displays.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotal)), NotifyPropertyChangedFor(nameof(UnitPriceDisplay)), NotifyPropertyChangedFor(nameof(LineTotalDisplay))]
        private decimal _unitPrice;
        /// <summary>
        /// A new quantity also refreshes the line total and the quantity and total displays.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotal)), NotifyPropertyChangedFor(nameof(LineTotalDisplay)), NotifyPropertyChangedFor(nameof(QuantityDisplay))]
        private decimal _quantity;

        public string LineId { get; init; } = string.Empty;
        public string OrderId { get; init; } = string.Empty;
        public string ProductId { get; init; } = string.Empty;
        public string CategoryKey { get; init; } = string.Empty;
        public string VariantId { get; init; } = string.Empty;
        public string VariantSku { get; init; } = string.Empty;
        public string VariantBarcode { get; init; } = string.Empty;
        public string ProductName { get; init; } = string.Empty;
        public int ProductType { get; init; } = 1;
        public string UnitName { get; init; } = string.Empty;
        public bool AllowDecimalQuantity { get; init; }
        /// <summary>
        /// Computed on each read, e.g. quantity 2.5 at 40000 each gives 100000.
        /// </summary>
        public decimal LineTotal => UnitPrice * Quantity;
        /// <summary>
        /// A blank or whitespace unit name shows as "-".
        /// </summary>
        public string UnitNameDisplay => string.IsNullOrWhiteSpace(UnitName) ? "-" : UnitName;
        public string QuantityDisplay => MoneyFormatter.FormatQuantity(Quantity);
        public string UnitPriceDisplay => MoneyFormatter.FormatCurrency(UnitPrice);
        public string LineTotalDisplay => MoneyFormatter.FormatCurrency(LineTotal);
    }
}
