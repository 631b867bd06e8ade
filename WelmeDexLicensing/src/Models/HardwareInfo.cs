namespace WelmeDex.Licensing.Models;

/// <summary>
/// This machine's identity for one licence scope. HardwareId is the id keys are issued for; the
/// component values are kept for the caller to check which were readable, and are never logged.
/// </summary>
public sealed class HardwareInfo
{
    public string HardwareId { get; init; } = string.Empty;
    /// <summary>The id of the same parts without a licence scope (before editions had their own ids).</summary>
    public string LegacyHardwareId { get; init; } = string.Empty;
    /// <summary>Other ids of this machine in the same scope: the id of the parts read now, when a cached part stood in for one that could not be read.</summary>
    public IReadOnlyList<string> HardwareIdAliases { get; init; } = [];
    public bool UsedCachedIdentity { get; init; }
    public string CpuId { get; init; } = string.Empty;
    public string MainboardSerial { get; init; } = string.Empty;
    public string BiosSerial { get; init; } = string.Empty;
    public string SystemUuid { get; init; } = string.Empty;
    public string DiskSerial { get; init; } = string.Empty;
    public string MachineGuid { get; init; } = string.Empty;
}
