/*
 * Holds the signature values produced for one request and copies them onto it as custom headers.
 */
using System.Net.Http;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

public sealed record SignedRevenueCloudRequest(string TenantId, string StoreId, string Timestamp, string Nonce, string Signature)
{
    /// <summary>
    /// Headers are added without format validation, passing each value through unchanged.
    /// </summary>
    public void ApplyTo(HttpRequestMessage request)
    {
        request.Headers.TryAddWithoutValidation("X-WELMEDEX-Tenant", TenantId);
        request.Headers.TryAddWithoutValidation("X-WELMEDEX-Store", StoreId);
        request.Headers.TryAddWithoutValidation("X-WELMEDEX-Timestamp", Timestamp);
        request.Headers.TryAddWithoutValidation("X-WELMEDEX-Nonce", Nonce);
        request.Headers.TryAddWithoutValidation("X-WELMEDEX-Signature", Signature);
    }
}
