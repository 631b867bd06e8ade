namespace WelmeDex.Mobile.Api.Options;

/// <summary>The "CloudSync" section of appsettings.json: where and how the revenue cloud is fed.</summary>
public sealed class CloudSyncOptions
{
    public bool Enabled { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public string SyncKey { get; set; } = string.Empty;
    public string WorkerUrl { get; set; } = string.Empty;
    public int IntervalSeconds { get; set; }
    public int BatchSize { get; set; }

    public bool HasRequiredCloudSettings =>
        !string.IsNullOrWhiteSpace(TenantId) &&
        !string.IsNullOrWhiteSpace(StoreId) &&
        !string.IsNullOrWhiteSpace(SyncKey) &&
        Uri.TryCreate(WorkerUrl?.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>Unset means 300 seconds; otherwise kept within 60 to 3600.</summary>
    public int NormalizedIntervalSeconds => Math.Clamp(IntervalSeconds <= 0 ? 300 : IntervalSeconds, 60, 3600);

    /// <summary>Unset means 50 invoices; otherwise kept within 1 to 200.</summary>
    public int NormalizedBatchSize => Math.Clamp(BatchSize <= 0 ? 50 : BatchSize, 1, 200);
}
