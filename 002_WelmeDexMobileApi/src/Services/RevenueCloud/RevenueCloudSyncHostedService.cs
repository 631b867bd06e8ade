/*
 * Runs the periodic revenue-cloud sync in the background. Each pass first waits the configured
 * interval, read again on every pass so a changed setting applies to the next wait. It then does
 * nothing more if sync is disabled or unconfigured. A working pass sends the heartbeat, pending
 * invoices, open tables and today's stock in that order. It records one status: success, or the
 * first error that is not a skip. Exceptions thrown before shutdown are logged and stored as the
 * error, and the loop goes on.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelmeDex.Mobile.Api.Options;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

/// <summary>
/// Every NormalizedIntervalSeconds, while cloud sync is enabled and configured: heartbeat, pending
/// invoices, open tables and today's stock, with the outcome kept in CloudSyncStatusService.
/// </summary>
public sealed class RevenueCloudSyncHostedService : BackgroundService
{
    private readonly IOptionsMonitor<CloudSyncOptions> _options;
    private readonly CloudSyncStatusService _status;
    private readonly CloudSyncHeartbeatService _heartbeat;
    private readonly RevenueCloudInvoiceSyncService _invoices;
    private readonly RevenueCloudOpenTableSyncService _openTables;
    private readonly RevenueCloudInventorySyncService _inventory;
    private readonly ILogger<RevenueCloudSyncHostedService> _logger;

    public RevenueCloudSyncHostedService(
        IOptionsMonitor<CloudSyncOptions> options,
        CloudSyncStatusService status,
        CloudSyncHeartbeatService heartbeat,
        RevenueCloudInvoiceSyncService invoices,
        RevenueCloudOpenTableSyncService openTables,
        RevenueCloudInventorySyncService inventory,
        ILogger<RevenueCloudSyncHostedService> logger)
    {
        _options = options;
        _status = status;
        _heartbeat = heartbeat;
        _invoices = invoices;
        _openTables = openTables;
        _inventory = inventory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Because the wait comes before the work, the first sync runs one interval after
                // the service starts.
                await Task.Delay(TimeSpan.FromSeconds(_options.CurrentValue.NormalizedIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Stopping during the wait ends the service without marking any status.
                return;
            }

            var options = _options.CurrentValue;
            // A disabled or unconfigured pass leaves the status as it was and never calls
            // MarkRunning.
            if (!options.Enabled || !options.HasRequiredCloudSettings) continue;

            _status.MarkRunning();
            try
            {
                var heartbeat = await _heartbeat.SendAsync(stoppingToken);
                var invoices = await _invoices.SyncPendingAsync(stoppingToken);
                var tables = await _openTables.SyncAsync(stoppingToken);
                var inventory = await _inventory.SyncTodayAsync(stoppingToken);
                // Skipped steps count as fine. A failing step does not stop the later ones, and
                // only the first error message in step order is kept.
                var error = new[]
                {
                    heartbeat.Ok || heartbeat.Skipped ? null : heartbeat.Error,
                    invoices.Ok || invoices.Skipped ? null : invoices.Error,
                    tables.Ok || tables.Skipped ? null : tables.Error,
                    inventory.Ok || inventory.Skipped ? null : inventory.Error
                }.FirstOrDefault(item => item != null);
                if (error == null) _status.MarkSuccess();
                else _status.MarkError(error);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // Exceptions thrown once stoppingToken is cancelled do not match the filter, so
                // they leave ExecuteAsync instead of being recorded.
                _logger.LogWarning(ex, "Revenue cloud sync failed");
                _status.MarkError(ex.Message);
            }
        }
    }
}
