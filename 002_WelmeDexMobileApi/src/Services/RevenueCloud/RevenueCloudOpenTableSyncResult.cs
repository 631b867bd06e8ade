/*
 * Carries the outcome of one open-table sync. From these factories Ok and Skipped are never both
 * true, and a failure counts every table sent as failed.
 */
namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

public sealed record RevenueCloudOpenTableSyncResult(
    bool Ok,
    bool Skipped,
    string? Error,
    int Sent,
    long Accepted,
    long Failed)
{
    public static RevenueCloudOpenTableSyncResult Success(int sent, long accepted, long failed)
        => new(true, false, null, sent, accepted, failed);

    /// <summary>
    /// A skip carries its reason in Error with zero counts, so callers check Skipped before they
    /// treat Error as a failure.
    /// </summary>
    public static RevenueCloudOpenTableSyncResult SkippedResult(string reason)
        => new(false, true, reason, 0, 0, 0);

    /// <summary>Every table sent counts as failed.</summary>
    public static RevenueCloudOpenTableSyncResult Failure(string error, int sent = 0)
        => new(false, false, error, sent, 0, sent);
}
