namespace WelmeDex.Licensing.Models;

/// <summary>
/// The payload of a licence key. The property names are the key's JSON format (camelCase). A null
/// ExpiresAt means a permanent licence.
/// </summary>
public sealed class LicenseInfo
{
    public string LicenseId { get; init; } = string.Empty;
    public string HardwareId { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string Edition { get; init; } = string.Empty;
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}
