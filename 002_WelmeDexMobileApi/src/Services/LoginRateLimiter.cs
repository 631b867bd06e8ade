/*
 * Thread-safe in-memory counter of failed logins per key. Keys are trimmed and compared ignoring
 * case, and blank keys share the entry "unknown". A key is blocked after five failures within a
 * five-minute window that opens at its first failure. A success removes the key entirely.
 */
using System.Collections.Concurrent;

namespace WelmeDex.Mobile.Api.Services;

public sealed class LoginRateLimiter
{
    private const int MaxFailures = 5;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, LoginWindow> _windows = new(StringComparer.OrdinalIgnoreCase);

    public bool IsBlocked(string key)
    {
        var now = DateTimeOffset.UtcNow;
        return _windows.TryGetValue(Normalize(key), out var window) && window.ResetAt > now && window.Failures >= MaxFailures;
    }

    public void RecordFailure(string key)
    {
        var normalized = Normalize(key);
        var now = DateTimeOffset.UtcNow;
        // An expired window restarts at one failure, so counts never carry across windows.
        // Example: a fifth failure at minute 4 blocks the key until minute 5 after the first
        // failure.
        _windows.AddOrUpdate(normalized,
            _ => new LoginWindow(1, now.Add(Window)),
            (_, current) => current.ResetAt <= now
                ? new LoginWindow(1, now.Add(Window))
                : current with { Failures = current.Failures + 1 });
    }

    public void RecordSuccess(string key)
    {
        _windows.TryRemove(Normalize(key), out _);
    }

    private static string Normalize(string key)
    {
        return string.IsNullOrWhiteSpace(key) ? "unknown" : key.Trim();
    }

    private sealed record LoginWindow(int Failures, DateTimeOffset ResetAt);
}
