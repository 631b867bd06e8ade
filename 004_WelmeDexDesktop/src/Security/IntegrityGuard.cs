using System.Reflection;
using System.Security.Cryptography;

namespace WelmeDex.Desktop.Security;

/// <summary>
/// Checks the program's assembly against the SHA-256 digest the build wrote beside it
/// (WelmeDex.Retail.dll.sha256). A changed assembly, or a missing digest, fails the check.
/// </summary>
public static class IntegrityGuard
{
    public static bool VerifyExecutableIntegrity()
    {
        var assemblyPath = Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(assemblyPath) || !File.Exists(assemblyPath + ".sha256")) return false;

        var recorded = File.ReadAllText(assemblyPath + ".sha256").Trim();
        using var stream = File.OpenRead(assemblyPath);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(recorded, StringComparison.OrdinalIgnoreCase);
    }
}
