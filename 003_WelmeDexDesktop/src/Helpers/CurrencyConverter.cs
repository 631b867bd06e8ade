using System.Globalization;
using System.Windows.Data;
using WelmeDex.Core.Formatting;

namespace WelmeDex.Desktop.Helpers;

/// <summary>Shows a money value the way the shop formats it, for grid price columns.</summary>
public sealed class CurrencyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is decimal amount ? MoneyFormatter.FormatCurrency(amount) : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
