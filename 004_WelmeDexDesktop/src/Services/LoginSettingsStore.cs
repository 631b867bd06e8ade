using System.Security.Cryptography;
using System.Text;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// What the login screen remembers for one database. The password is kept only as Windows protects
/// it for the current user (DPAPI); elsewhere it is not kept at all.
/// </summary>
public sealed class LoginEntry
{
    public string Username { get; set; } = string.Empty;
    public bool RememberUsername { get; set; }
    public bool AutoLogin { get; set; }
    public string ProtectedPassword { get; set; } = string.Empty;

    public string GetPlainPassword()
    {
        if (string.IsNullOrEmpty(ProtectedPassword) || !OperatingSystem.IsWindows()) return string.Empty;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Saved by another Windows user or machine: the password has to be typed again.
            return string.Empty;
        }
    }

    public void SetPlainPassword(string password)
    {
        ProtectedPassword = OperatingSystem.IsWindows() && !string.IsNullOrEmpty(password)
            ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser))
            : string.Empty;
    }
}

/// <summary>Login entries by database path (full path, ignoring case), in the config folder.</summary>
public sealed class LoginSettingsStore
{
    private const string FileName = "login-settings.json";
    private readonly object _sync = new();

    public LoginEntry? Get(string databasePath)
    {
        lock (_sync)
        {
            return JsonSettingsFile.Load<Dictionary<string, LoginEntry>>(FileName).GetValueOrDefault(Key(databasePath));
        }
    }

    public void Save(string databasePath, LoginEntry entry)
    {
        lock (_sync)
        {
            var entries = JsonSettingsFile.Load<Dictionary<string, LoginEntry>>(FileName);
            entries[Key(databasePath)] = entry;
            JsonSettingsFile.Save(FileName, entries);
        }
    }

    private static string Key(string databasePath) => Path.GetFullPath(databasePath).ToUpperInvariant();
}
