using System.Text.Json;
using WelmeDex.Licensing;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// The vendor's list of revoked licences and machines, fetched from the licence server (the
/// WELMEDEX_LICENSE_SERVER_URL setting) and kept in the config folder. A refused or failed fetch
/// keeps the last list: it neither clears it nor counts as revoked.
/// </summary>
public sealed class RevocationService : ILicenseRevocationChecker
{
    private const string FileName = "revocations.json";
    /// <summary>How old a list may be before the 30-minute licence check fetches it again.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(1);

    private readonly LicenseServerClient _client;
    private readonly object _sync = new();
    private RevocationList _list;

    public RevocationService() : this(new LicenseServerClient())
    {
    }

    public RevocationService(LicenseServerClient client)
    {
        _client = client;
        _list = JsonSettingsFile.Load<RevocationList>(FileName);
    }

    public Task RefreshOnlineAsync() => FetchAsync();

    public Task RefreshInBackgroundAsync() => FetchAsync();

    public Task RefreshIfStaleAsync()
    {
        lock (_sync)
        {
            if (DateTimeOffset.Now - _list.FetchedAt < StaleAfter) return Task.CompletedTask;
        }

        return FetchAsync();
    }

    public bool IsRevoked(string? licenseId, string hardwareId)
    {
        lock (_sync)
        {
            return (!string.IsNullOrWhiteSpace(licenseId) && _list.LicenseIds.Contains(licenseId.Trim(), StringComparer.OrdinalIgnoreCase))
                || _list.HardwareIds.Contains(hardwareId.Trim(), StringComparer.OrdinalIgnoreCase);
        }
    }

    private async Task FetchAsync()
    {
        var reply = await _client.SendAsync("revocations").ConfigureAwait(false);
        if (!reply.Ok) return;

        var list = new RevocationList
        {
            LicenseIds = ReadList(reply.Body, "licenseIds"),
            HardwareIds = ReadList(reply.Body, "hardwareIds"),
            FetchedAt = DateTimeOffset.Now,
        };
        lock (_sync)
        {
            _list = list;
            JsonSettingsFile.Save(FileName, list);
        }
    }

    private static List<string> ReadList(JsonElement body, string name) =>
        body.TryGetProperty(name, out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString()!.Trim()).ToList()
            : [];

    private sealed class RevocationList
    {
        public List<string> LicenseIds { get; set; } = [];
        public List<string> HardwareIds { get; set; } = [];
        public DateTimeOffset FetchedAt { get; set; }
    }
}
