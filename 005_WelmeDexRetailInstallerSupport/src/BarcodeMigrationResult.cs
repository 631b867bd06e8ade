namespace WelmeDex.Retail.InstallerSupport;

/// <summary>
/// Immutable record of six counts summarizing one barcode migration; instances compare by value.
/// </summary>
public sealed record BarcodeMigrationResult(
    int ManifestCount,
    int MatchedCount,
    int UpdatedCount,
    int AlreadyCurrentCount,
    int PreservedCustomCount,
    int MissingSkuCount);
