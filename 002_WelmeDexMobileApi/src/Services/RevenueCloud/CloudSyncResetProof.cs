using System.Security.Cryptography;
using System.Text;
using WelmeDex.Mobile.Api.Options;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

/// <summary>
/// A reset of the cloud's data is allowed only with a proof made from the sync key: lower-case hex
/// HMAC-SHA256 of "reset:{tenant}:{store}:{from yyyy-MM-dd}:{to yyyy-MM-dd}".
/// </summary>
public static class CloudSyncResetProof
{
    public static bool IsValid(string? proof, CloudSyncOptions options, DateTime fromDate, DateTime toDate)
    {
        if (string.IsNullOrWhiteSpace(proof) || !options.HasRequiredCloudSettings) return false;

        var message = $"reset:{options.TenantId}:{options.StoreId}:{fromDate:yyyy-MM-dd}:{toDate:yyyy-MM-dd}";
        var expected = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(options.SyncKey), Encoding.UTF8.GetBytes(message)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(proof.Trim().ToLowerInvariant()));
    }
}
