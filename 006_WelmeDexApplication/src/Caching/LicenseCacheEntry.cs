/*
 * Immutable record of one license check's outcome, with its check and expiry times.
 */
namespace WelmeDex.Application.Caching;

public sealed record LicenseCacheEntry(
    string LicenseId,
    bool IsAllowed,
    string Status,
    string? Reason,
    DateTimeOffset CheckedAt,
    DateTimeOffset ExpiresAt);
