/*
 * Holds a versioned list of SKU-to-barcode pairs.
 */
using System.Text.Json;

namespace WelmeDex.Retail.InstallerSupport;

public sealed class BarcodeManifest
{
    public int Version { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is non-null unless reassigned.
    /// </summary>
    public List<BarcodeManifestEntry> Mappings { get; set; } = new();
}

public sealed class BarcodeManifestEntry
{
    public string Sku { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
}
