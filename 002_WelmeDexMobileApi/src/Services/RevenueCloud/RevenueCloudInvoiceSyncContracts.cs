/*
 * Result records for sync runs, built through static factories that fix the flag combinations:
 * Success sets Ok, SkippedResult sets Skipped with the reason in Error, and the failure factories
 * keep Error plus whatever counts had been reached.
 */
namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

public sealed record RevenueCloudInvoiceSyncResult(
    bool Ok,
    bool Skipped,
    string? Error,
    int SeededVersions,
    int Queued,
    int Sent,
    long Accepted,
    long Ignored)
{
    public static RevenueCloudInvoiceSyncResult Success(
        int seededVersions,
        int queued,
        int sent,
        long accepted,
        long ignored) => new(true, false, null, seededVersions, queued, sent, accepted, ignored);

    public static RevenueCloudInvoiceSyncResult SkippedResult(string reason) =>
        new(false, true, reason, 0, 0, 0, 0, 0);

    /// <summary>
    /// Accepted and Ignored are always zero here, while seeded, queued and sent counts carry over
    /// and default to zero.
    /// </summary>
    public static RevenueCloudInvoiceSyncResult Failed(
        string error,
        int seededVersions = 0,
        int queued = 0,
        int sent = 0) => new(false, false, error, seededVersions, queued, sent, 0, 0);
}

public sealed record RevenueCloudInvoiceRangeSyncResult(
    bool Ok,
    string? Error,
    int Prepared,
    int Sent,
    long Accepted,
    long Failed)
{
    public static RevenueCloudInvoiceRangeSyncResult Success(int prepared, int sent, long accepted) =>
        new(true, null, prepared, sent, accepted, 0);

    /// <summary>
    /// Failed defaults to zero, so callers only pass it when the remote side reported rejects.
    /// </summary>
    public static RevenueCloudInvoiceRangeSyncResult Failure(
        string error,
        int prepared,
        int sent,
        long accepted,
        long failed = 0) => new(false, error, prepared, sent, accepted, failed);
}
