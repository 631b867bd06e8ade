namespace WelmeDex.Licensing;

/// <summary>
/// A licence key is two base64url parts joined by a dot: the licence JSON (see LicenseInfo) and its
/// ECDSA P-256/SHA-256 signature. A key pasted over several lines is joined back by dropping all
/// whitespace.
/// </summary>
public static class LicenseFormat
{
    public static bool TryNormalizeLicenseKey(string? input, out string normalized)
    {
        normalized = string.Concat((input ?? string.Empty).Where(c => !char.IsWhiteSpace(c)));
        var parts = normalized.Split('.');
        if (parts.Length == 2 && parts.All(IsBase64Url))
        {
            return true;
        }

        normalized = string.Empty;
        return false;
    }

    internal static byte[] DecodePart(string part)
    {
        var padded = part.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }

    // A length of 1 modulo 4 cannot come from any byte string.
    private static bool IsBase64Url(string part) =>
        part.Length > 0 && part.Length % 4 != 1 && part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
