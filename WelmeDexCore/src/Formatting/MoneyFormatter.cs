using System.Globalization;

namespace WelmeDex.Core.Formatting;

/// <summary>
/// Money and quantities as the shop reads them: vi-VN, "." between thousands, "," before decimals,
/// whole đồng for money.
/// </summary>
public static class MoneyFormatter
{
    public const string CurrencySuffix = "đ";

    public static CultureInfo DisplayCulture { get; } = CultureInfo.GetCultureInfo("vi-VN");

    public static void ApplyDefaultCulture()
    {
        CultureInfo.DefaultThreadCurrentCulture = DisplayCulture;
        CultureInfo.DefaultThreadCurrentUICulture = DisplayCulture;
        CultureInfo.CurrentCulture = DisplayCulture;
        CultureInfo.CurrentUICulture = DisplayCulture;
    }

    public static string FormatNumber(decimal value) => value.ToString("N0", DisplayCulture);

    public static string FormatCurrency(decimal value) => FormatNumber(value) + CurrencySuffix;

    /// <summary>Whole quantities print without decimals, others with up to three.</summary>
    public static string FormatQuantity(decimal value) => value.ToString("#,##0.###", DisplayCulture);

    /// <summary>
    /// Reads an amount typed in vi-VN ("25.000", "25.000đ", "1.234,5"); text that is not a number gives 0.
    /// </summary>
    public static decimal Parse(string? text)
    {
        var cleaned = Clean(text);
        return decimal.TryParse(cleaned, NumberStyles.Number, DisplayCulture, out var value) ? value : 0m;
    }

    /// <summary>
    /// Reads a quantity, where both "," and "." mark the decimals ("1,5" and "1.5" are one and a half);
    /// text that is not a number gives 0.
    /// </summary>
    public static decimal ParseQuantity(string? text)
    {
        var cleaned = Clean(text).Replace(',', '.');
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;
    }

    private static string Clean(string? text) =>
        (text ?? string.Empty).Replace(CurrencySuffix, string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("\u00A0", string.Empty).Replace(" ", string.Empty).Trim();
}
