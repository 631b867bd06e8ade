using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using WelmeDex.Core.IO;
using WelmeDex.Licensing.Models;

namespace WelmeDex.Licensing;

/// <summary>
/// The id licence keys are bound to: a hash of the machine's identifiers and the licence scope, so
/// the café (null scope) and retail ("WelmeDex.Retail") editions have different ids on one machine.
/// The parts read are cached in the config folder (one file per machine, as the folder may be a
/// share), and a part that cannot be read later is taken
/// from there, so the id stays the same (UsedCachedIdentity). On Windows the parts come from WMI
/// and the registry; elsewhere from the machine id and the DMI values the OS exposes.
/// </summary>
public sealed class HardwareIdProvider
{
    private readonly string? _scope;
    private readonly Lazy<HardwareInfo> _info;

    public HardwareIdProvider(string? scope)
    {
        _scope = string.IsNullOrWhiteSpace(scope) ? null : scope.Trim();
        _info = new Lazy<HardwareInfo>(Load);
    }

    public string GetHardwareId() => _info.Value.HardwareId;

    public HardwareInfo GetHardwareInfo() => _info.Value;

    private HardwareInfo Load()
    {
        var live = OperatingSystem.IsWindows() ? ReadWindowsParts() : ReadOtherParts();
        var cachePath = WelmeDexConfigPaths.GetFilePath($"hardware-components.{Environment.MachineName}.txt");
        string[] cached;
        try
        {
            cached = File.ReadAllLines(cachePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            cached = [];
        }

        var parts = live.Select((value, i) => value.Length == 0 && i < cached.Length ? cached[i] : value).ToArray();
        if (!parts.SequenceEqual(cached))
        {
            // A cache that cannot be written only loses the stand-in for unreadable parts.
            Read(() =>
            {
                Directory.CreateDirectory(WelmeDexConfigPaths.DirectoryPath);
                File.WriteAllLines(cachePath, parts);
                return null;
            });
        }

        var hardwareId = ScopedId(parts);
        var liveId = ScopedId(live);
        return new HardwareInfo
        {
            HardwareId = hardwareId,
            LegacyHardwareId = HashId(Components(parts)),
            HardwareIdAliases = liveId == hardwareId ? [] : [liveId],
            UsedCachedIdentity = !parts.SequenceEqual(live),
            CpuId = parts[0],
            MainboardSerial = parts[1],
            BiosSerial = parts[2],
            SystemUuid = parts[3],
            DiskSerial = parts[4],
            MachineGuid = parts[5]
        };
    }

    private string ScopedId(string[] parts) => HashId(_scope + "#" + Components(parts));

    /// <summary>With no readable part at all, the machine name is all there is to go by.</summary>
    private static string Components(string[] parts) =>
        parts.All(part => part.Length == 0) ? Environment.MachineName : string.Join("|", parts);

    /// <summary>Five groups of four hex digits from SHA-256.</summary>
    private static string HashId(string value)
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)), 0, 10);
        return string.Join("-", hex.Chunk(4).Select(group => new string(group)));
    }

    [SupportedOSPlatform("windows")]
    private static string[] ReadWindowsParts() =>
    [
        ReadWmi("Win32_Processor", "ProcessorId"),
        ReadWmi("Win32_BaseBoard", "SerialNumber"),
        ReadWmi("Win32_BIOS", "SerialNumber"),
        ReadWmi("Win32_ComputerSystemProduct", "UUID"),
        ReadWmi("Win32_DiskDrive WHERE Index = 0", "SerialNumber"),
        Read(() => Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString())
    ];

    private static string[] ReadOtherParts() =>
    [
        string.Empty,
        Read(() => File.ReadAllText("/sys/class/dmi/id/board_serial")),
        Read(() => File.ReadAllText("/sys/class/dmi/id/product_serial")),
        Read(() => File.ReadAllText("/sys/class/dmi/id/product_uuid")),
        string.Empty,
        Read(() => File.ReadAllText("/etc/machine-id"))
    ];

    [SupportedOSPlatform("windows")]
    private static string ReadWmi(string source, string property) => Read(() =>
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {source}");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().Select(item => item[property]?.ToString()).FirstOrDefault();
    });

    /// <summary>A part that cannot be read counts as absent.</summary>
    private static string Read(Func<string?> reader)
    {
        try
        {
            return reader()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
