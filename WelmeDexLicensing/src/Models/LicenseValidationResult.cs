namespace WelmeDex.Licensing.Models;

/// <summary>
/// The outcome of a licence check. A revoked licence is never valid; Info is set only for a key that
/// passed every check (and was then found revoked, or not).
/// </summary>
public sealed record LicenseValidationResult(bool IsValid, bool IsRevoked, string Message, LicenseInfo? Info)
{
    public static LicenseValidationResult Valid(LicenseInfo info) => new(true, false, "Bản quyền hợp lệ.", info);

    public static LicenseValidationResult Invalid(string message) => new(false, false, message, null);

    public static LicenseValidationResult Revoked(LicenseInfo? info, string message) => new(false, true, message, info);
}
