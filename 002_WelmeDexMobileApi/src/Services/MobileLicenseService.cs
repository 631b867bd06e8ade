using System.Text.Json;
using WelmeDex.Application.Caching;
using WelmeDex.Licensing;

namespace WelmeDex.Mobile.Api.Services;

/// <summary>What /license/* answer and LicenseMiddleware reads.</summary>
public sealed record MobileLicenseState(
    bool IsAllowed,
    string Status,
    string? LicenseId,
    string? Edition,
    DateTimeOffset? ExpiresAt,
    string HardwareId,
    string Message);

/// <summary>
/// Whether this server may take orders. The decision is per machine (the café edition's hardware id and
/// its stored key): a stored key must pass the offline validator, and the licence server must allow the
/// machine; with no stored key the machine is not activated and the server is not asked. An answer is kept for LicenseCacheService's five minutes; nothing here throws for the network.
/// </summary>
public sealed class MobileLicenseService
{
    private readonly LicenseValidator _validator;
    private readonly MobileLicenseOnlineService _online;
    private readonly LicenseCacheService _cache;
    private readonly HardwareIdProvider _hardware = new(null);
    private readonly LicenseStorage _storage;
    private MobileLicenseState? _last;

    public MobileLicenseService(LicenseValidator validator, MobileLicenseOnlineService online, LicenseCacheService cache)
    {
        _validator = validator;
        _online = online;
        _cache = cache;
        _storage = new LicenseStorage(_hardware, null);
    }

    public async Task<(bool Allowed, MobileLicenseState State)> IsBusinessAllowedAsync(CancellationToken cancellationToken)
    {
        var state = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        return (state.IsAllowed, state);
    }

    public async Task<MobileLicenseState> GetStatusAsync(CancellationToken cancellationToken)
    {
        var hardwareId = _hardware.GetHardwareId();
        if (_cache.TryGet(hardwareId, out _) && _last is { } cached) return cached;

        var key = _storage.Load();
        if (string.IsNullOrWhiteSpace(key)) return Remember(hardwareId, Refused("not_activated", "Máy này chưa kích hoạt bản quyền.", hardwareId));

        var offline = _validator.Validate(key, hardwareId, _hardware.GetHardwareInfo().HardwareIdAliases);
        if (!offline.IsValid) return Remember(hardwareId, Refused("invalid", offline.Message, hardwareId));
        var info = offline.Info;

        var reply = await _online.CheckAsync(hardwareId, info?.LicenseId, cancellationToken).ConfigureAwait(false);
        var state = reply.Ok
            ? new MobileLicenseState(
                true,
                ReadString(reply.Body, "status") ?? "active",
                ReadString(reply.Body, "licenseId") ?? info?.LicenseId,
                ReadString(reply.Body, "edition") ?? info?.Edition,
                ReadDate(reply.Body, "expiresAt") ?? info?.ExpiresAt,
                hardwareId,
                string.IsNullOrWhiteSpace(reply.Message) ? "Bản quyền hợp lệ." : reply.Message)
            : Refused(reply.Error, reply.Message, hardwareId);
        return Remember(hardwareId, state);
    }

    /// <summary>
    /// Checks the key offline for the given machine (this one when blank), has the licence server
    /// accept it, then keeps it as this machine's key.
    /// </summary>
    public async Task<MobileLicenseState> ActivateAsync(string licenseKey, string hardwareId, CancellationToken cancellationToken)
    {
        var machine = string.IsNullOrWhiteSpace(hardwareId) ? _hardware.GetHardwareId() : hardwareId.Trim();
        var result = _validator.Validate(licenseKey, machine, machine == _hardware.GetHardwareId() ? _hardware.GetHardwareInfo().HardwareIdAliases : null);
        if (!result.IsValid || result.Info is null) return Refused("invalid", result.Message, machine);

        var reply = await _online.ActivateAsync(result.Info.LicenseId, machine, cancellationToken).ConfigureAwait(false);
        if (!reply.Ok) return Refused(reply.Error, reply.Message, machine);

        LicenseFormat.TryNormalizeLicenseKey(licenseKey, out var normalized);
        _storage.Save(normalized);
        _cache.Invalidate(_hardware.GetHardwareId());
        return new MobileLicenseState(true, "active", result.Info.LicenseId, result.Info.Edition, result.Info.ExpiresAt, machine, result.Message);
    }

    /// <summary>Fetches the key the licence server holds for the machine, then activates it.</summary>
    public async Task<MobileLicenseState> ClaimAsync(string hardwareId, CancellationToken cancellationToken)
    {
        var machine = string.IsNullOrWhiteSpace(hardwareId) ? _hardware.GetHardwareId() : hardwareId.Trim();
        var reply = await _online.ClaimAsync(machine, cancellationToken).ConfigureAwait(false);
        if (!reply.Ok) return Refused(reply.Error, reply.Message, machine);

        var key = ReadString(reply.Body, "licenseKey");
        return string.IsNullOrWhiteSpace(key)
            ? Refused("license_key_missing", "Máy chủ bản quyền chưa trả License Key cho máy này.", machine)
            : await ActivateAsync(key, machine, cancellationToken).ConfigureAwait(false);
    }

    private MobileLicenseState Remember(string hardwareId, MobileLicenseState state)
    {
        _last = state;
        _cache.Store(hardwareId, state.IsAllowed, state.Status, state.Message);
        return state;
    }

    private static MobileLicenseState Refused(string status, string message, string hardwareId) =>
        new(false, string.IsNullOrWhiteSpace(status) ? "refused" : status, null, null, null, hardwareId, message);

    private static string? ReadString(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static DateTimeOffset? ReadDate(JsonElement body, string name) =>
        DateTimeOffset.TryParse(ReadString(body, name), out var value) ? value : null;
}
