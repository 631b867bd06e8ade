/*
 * Keeps values under caller-supplied keys for a fixed lifetime (24 hours unless another is given),
 * so a repeated key can return the stored value. Keys are trimmed and compared ignoring case.
 * TryGet sweeps expired entries before reading, and Store sweeps them after writing.
 */
using System.Collections.Concurrent;

namespace WelmeDex.Application.Caching;

public sealed class IdempotencyService
{
    private readonly ConcurrentDictionary<string, CacheEntry> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    public IdempotencyService() : this(TimeSpan.FromHours(24)) { }

    public IdempotencyService(TimeSpan ttl)
    {
        Ttl = ttl;
    }

    public TimeSpan Ttl { get; }

    public bool TryGet<T>(string key, out T value)
    {
        CleanupExpired();

        // A hit needs an unexpired entry whose value is a T. A key stored with one type and read
        // as another reports a miss rather than an error, and so does a stored null.
        if (_entries.TryGetValue(NormalizeKey(key), out var entry) &&
            entry.ExpiresAt > DateTimeOffset.UtcNow &&
            entry.Value is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        return false;
    }

    public void Store<T>(string key, T value)
    {
        _entries[NormalizeKey(key)] = new CacheEntry(value!, DateTimeOffset.UtcNow.Add(Ttl));
        CleanupExpired();
    }

    private void CleanupExpired()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var item in _entries)
        {
            if (item.Value.ExpiresAt <= now)
                _entries.TryRemove(item.Key, out _);
        }
    }

    private static string NormalizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Idempotency key is required.", nameof(key));

        return key.Trim();
    }

    private sealed record CacheEntry(object Value, DateTimeOffset ExpiresAt);
}
