/*
 * Holds a license's allowed flag, status and optional reason for a short lifetime, five minutes by
 * default. Ids are trimmed and upper-cased, so " abc " and "ABC" share one entry. Lookups and
 * stores sweep out expired entries, and Invalidate drops a single id at once.
 */
using System.Collections.Concurrent;

namespace WelmeDex.Application.Caching;

public sealed class LicenseCacheService
{
    private readonly ConcurrentDictionary<string, LicenseCacheEntry> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    public LicenseCacheService() : this(TimeSpan.FromMinutes(5)) { }

    public LicenseCacheService(TimeSpan ttl)
    {
        Ttl = ttl;
    }

    public TimeSpan Ttl { get; }

    public bool TryGet(string licenseId, out LicenseCacheEntry? entry)
    {
        CleanupExpired();

        if (_entries.TryGetValue(NormalizeLicenseId(licenseId), out var cached) &&
            cached.ExpiresAt > DateTimeOffset.UtcNow)
        {
            entry = cached;
            return true;
        }

        entry = null;
        return false;
    }

    public void Store(string licenseId, bool isAllowed, string status, string? reason = null)
    {
        var now = DateTimeOffset.UtcNow;
        // The entry records the normalized id, the trimmed status, and the reason (null when blank
        // or whitespace). It also records the store time and that time plus Ttl, which serves as
        // the expiry checked in TryGet and CleanupExpired.
        _entries[NormalizeLicenseId(licenseId)] = new LicenseCacheEntry(
            NormalizeLicenseId(licenseId),
            isAllowed,
            status.Trim(),
            string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            now,
            now.Add(Ttl));
        CleanupExpired();
    }

    public void Invalidate(string licenseId)
    {
        // Invalidating an id that is not cached does nothing, though a blank id still throws from
        // normalization.
        _entries.TryRemove(NormalizeLicenseId(licenseId), out _);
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

    private static string NormalizeLicenseId(string licenseId)
    {
        if (string.IsNullOrWhiteSpace(licenseId))
            throw new ArgumentException("License id is required.", nameof(licenseId));

        return licenseId.Trim().ToUpperInvariant();
    }
}
