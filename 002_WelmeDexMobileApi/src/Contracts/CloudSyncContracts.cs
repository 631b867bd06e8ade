namespace WelmeDex.Mobile.Api.Contracts;

public sealed record CloudSyncConfigRequest(
    bool Enabled,
    string? TenantId,
    string? StoreId,
    string? SyncKey,
    string? WorkerUrl,
    int IntervalSeconds,
    int BatchSize);

/// <summary>A date left out binds to DateTime.MinValue, which the endpoint refuses.</summary>
public sealed record CloudSyncResetResyncRequest(DateTime FromDate, DateTime ToDate, string? ResetProof);
