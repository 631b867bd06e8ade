using WelmeDex.Core.IO;

namespace WelmeDex.Licensing;

/// <summary>
/// Keeps the activated licence key in the config folder, one file per scope and hardware id, so
/// machines sharing the folder keep their own keys.
/// </summary>
public sealed class LicenseStorage
{
    private readonly HardwareIdProvider _hardware;
    private readonly string? _scope;

    public LicenseStorage(HardwareIdProvider hardware, string? scope)
    {
        _hardware = hardware;
        _scope = string.IsNullOrWhiteSpace(scope) ? null : scope.Trim();
    }

    private string FilePath => WelmeDexConfigPaths.GetFilePath(
        $"license{(_scope is null ? string.Empty : "." + _scope)}.{_hardware.GetHardwareId()}.key");

    public string? Load() => File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null;

    public void Save(string licenseKey)
    {
        Directory.CreateDirectory(WelmeDexConfigPaths.DirectoryPath);
        File.WriteAllText(FilePath, licenseKey);
    }
}
