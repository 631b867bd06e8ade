using WelmeDex.Licensing;

namespace WelmeDex.Mobile.Api.Services;

/// <summary>
/// The API's calls to the licence server, at the address the licensing clients share
/// (WELMEDEX_LICENSE_SERVER_URL): whether this server may sell, activating a key for a machine, and
/// claiming the key the server holds for a machine. Unset or unreachable means refused.
/// </summary>
public sealed class MobileLicenseOnlineService
{
    private readonly LicenseServerClient _client;

    public MobileLicenseOnlineService() : this(new LicenseServerClient())
    {
    }

    public MobileLicenseOnlineService(LicenseServerClient client)
    {
        _client = client;
    }

    /// <summary>Allowed replies carry { status, licenseId, edition, expiresAt }.</summary>
    public Task<LicenseServerReply> CheckAsync(string hardwareId, string? licenseId, CancellationToken cancellationToken) =>
        _client.SendAsync("mobile/check", new { hardwareId, licenseId, product = "WelmeDex.Mobile.Api" }, cancellationToken);

    public Task<LicenseServerReply> ActivateAsync(string licenseId, string hardwareId, CancellationToken cancellationToken) =>
        _client.SendAsync("mobile/activate", new { licenseId, hardwareId, product = "WelmeDex.Mobile.Api" }, cancellationToken);

    /// <summary>Allowed replies carry the machine's { licenseKey }.</summary>
    public Task<LicenseServerReply> ClaimAsync(string hardwareId, CancellationToken cancellationToken) =>
        _client.SendAsync("mobile/claim", new { hardwareId, product = "WelmeDex.Mobile.Api" }, cancellationToken);
}
