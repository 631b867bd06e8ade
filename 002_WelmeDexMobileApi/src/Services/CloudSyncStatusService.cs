/*
 * Records a sync run's progress under one lock: MarkRunning stamps the start, then MarkSuccess or
 * MarkError records the end, and GetSnapshot reads all fields together with the current options so
 * a reader never sees a half-updated run.
 */
using WelmeDex.Mobile.Api.Options;

namespace WelmeDex.Mobile.Api.Services;

public sealed record CloudSyncStatusSnapshot(
    bool Enabled,
    bool Configured,
    string State,
    string TenantId,
    string StoreId,
    int IntervalSeconds,
    int BatchSize,
    DateTimeOffset? LastStartedAt,
    DateTimeOffset? LastSyncAt,
    string? LastError);

/// <summary>The state of the last cloud sync run, kept in memory for /cloud-sync/status.</summary>
public sealed class CloudSyncStatusService
{
    private readonly object _gate = new();
    /// <summary>
    /// Starts as "idle", which is what a snapshot shows before any run once sync is enabled and
    /// configured.
    /// </summary>
    private string _state = "idle";
    private DateTimeOffset? _lastStartedAt;
    private DateTimeOffset? _lastSyncAt;
    private string? _lastError;

    public void MarkRunning()
    {
        lock (_gate)
        {
            _state = "running";
            // Times are local with their offset (DateTimeOffset.Now), not UTC.
            _lastStartedAt = DateTimeOffset.Now;
        }
    }

    public void MarkSuccess()
    {
        lock (_gate)
        {
            _state = "ok";
            _lastSyncAt = DateTimeOffset.Now;
            _lastError = null;
        }
    }

    public void MarkError(string error)
    {
        lock (_gate)
        {
            _state = "error";
            // An error leaves _lastSyncAt at the previous success, so a snapshot can show both the
            // last good sync time and the latest error.
            _lastError = error;
        }
    }

    /// <summary>A disabled or unconfigured sync reports that as its state, whatever ran before.</summary>
    public CloudSyncStatusSnapshot GetSnapshot(CloudSyncOptions options)
    {
        lock (_gate)
        {
            var state = !options.Enabled ? "disabled" : !options.HasRequiredCloudSettings ? "not_configured" : _state;
            return new CloudSyncStatusSnapshot(
                options.Enabled,
                options.HasRequiredCloudSettings,
                state,
                options.TenantId,
                options.StoreId,
                options.NormalizedIntervalSeconds,
                options.NormalizedBatchSize,
                _lastStartedAt,
                _lastSyncAt,
                _lastError);
        }
    }
}
