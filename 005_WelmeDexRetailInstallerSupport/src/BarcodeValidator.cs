/*
 * Defines build-time generated regex checks for barcode formats.
 */
using System.Text.RegularExpressions;

namespace WelmeDex.Retail.InstallerSupport;

public static partial class BarcodeValidator
{
    /// <summary>
    /// Accepts 1 to 50 uppercase letters or digits; lowercase fails.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]{1,50}$", RegexOptions.CultureInvariant)]
    private static partial Regex UpperAlphanumeric50Regex();

    /// <summary>
    /// Exactly 12 digits beginning with 29.
    /// </summary>
    [GeneratedRegex("^29[0-9]{10}$", RegexOptions.CultureInvariant)]
    private static partial Regex InternalBarcodeRegex();
}
