using Microsoft.Extensions.Hosting;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Mobile.Api.Services;

/// <summary>
/// Drops PrinterProfileStore's cache when the desktop changes the printer files or templates, so the
/// running API prints with the new settings.
/// </summary>
public sealed class PrinterProfileWatcher : IHostedService, IDisposable
{
    private readonly PrinterProfileStore _store;
    private readonly List<FileSystemWatcher> _watchers = [];

    public PrinterProfileWatcher(PrinterProfileStore store)
    {
        _store = store;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var directory in new[] { PrinterProfileStore.ConfigDirectory, PrinterProfileStore.TemplateDirectory })
        {
            Directory.CreateDirectory(directory);
            var watcher = new FileSystemWatcher(directory, "*.json") { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite };
            watcher.Changed += (_, _) => _store.InvalidateCache();
            watcher.Created += (_, _) => _store.InvalidateCache();
            watcher.Deleted += (_, _) => _store.InvalidateCache();
            watcher.Renamed += (_, _) => _store.InvalidateCache();
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // app.Run's own shutdown wait stops the host again while the first stop is under way.
        lock (_watchers)
        {
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
        }
    }
}
