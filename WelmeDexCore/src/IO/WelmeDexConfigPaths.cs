namespace WelmeDex.Core.IO;

/// <summary>
/// The config folder shared by the desktop editions and the Mobile API: WELMEDEX_CONFIG_DIR when set,
/// else the user's local application data folder under WelmeDex. It may be a share that several POS
/// machines use.
/// </summary>
public static class WelmeDexConfigPaths
{
    public static string DirectoryPath
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("WELMEDEX_CONFIG_DIR");
            return !string.IsNullOrWhiteSpace(configured)
                ? Path.GetFullPath(configured.Trim())
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelmeDex");
        }
    }

    public static string GetFilePath(string fileName) => Path.Combine(DirectoryPath, fileName);

    public static string GetDirectoryPath(string name) => Path.Combine(DirectoryPath, name);
}
