using System.Security.Cryptography;
using System.Text.Json;
using WelmeDex.Licensing.Models;

namespace WelmeDex.Licensing;

/// <summary>
/// Checks a licence key offline: its format, the hardware id it is bound to, its expiry, then its
/// signature against the vendor's public key built in here. Keys are made by the vendor's KeyGen,
/// which holds the private key; this code base holds none and cannot make a key.
/// </summary>
public sealed class LicenseValidator
{
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExqusBQSv0WXyFJsJlWOuyGtCv5drVtlFriPzXyWIRAChO71jfXkDOee4bDuEBBRA/sLRSaAMuJ5WNsROOr/Cvg==";

    private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web);
    private readonly string _publicKey;

    public LicenseValidator() : this(VendorPublicKey)
    {
    }

    /// <summary>For the API's tests alone: trusts the given public key (base64 SubjectPublicKeyInfo) instead of the vendor's.</summary>
    internal LicenseValidator(string publicKey) => _publicKey = publicKey;

    public LicenseValidationResult Validate(string licenseKey, string hardwareId, IEnumerable<string>? hardwareIdAliases = null)
    {
        if (!LicenseFormat.TryNormalizeLicenseKey(licenseKey, out var key) || TryReadPayload(key) is not { } info)
        {
            return LicenseValidationResult.Invalid("License Key không đúng định dạng do WelmeDex KeyGen tạo.");
        }

        var machineIds = new[] { hardwareId }.Concat(hardwareIdAliases ?? []);
        if (!machineIds.Contains(info.HardwareId, StringComparer.OrdinalIgnoreCase))
        {
            return LicenseValidationResult.Invalid("License Key này được cấp cho máy khác (Hardware ID không khớp).");
        }

        if (info.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
        {
            return LicenseValidationResult.Invalid($"License Key đã hết hạn từ {expiresAt.ToLocalTime():dd/MM/yyyy HH:mm}.");
        }

        var parts = key.Split('.');
        using var vendorKey = ECDsa.Create();
        vendorKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKey), out _);
        if (!vendorKey.VerifyData(LicenseFormat.DecodePart(parts[0]), LicenseFormat.DecodePart(parts[1]), HashAlgorithmName.SHA256))
        {
            return LicenseValidationResult.Invalid("Chữ ký License Key không hợp lệ.");
        }

        return LicenseValidationResult.Valid(info);
    }

    private static LicenseInfo? TryReadPayload(string key)
    {
        try
        {
            var info = JsonSerializer.Deserialize<LicenseInfo>(LicenseFormat.DecodePart(key.Split('.')[0]), PayloadOptions);
            return string.IsNullOrWhiteSpace(info?.LicenseId) || string.IsNullOrWhiteSpace(info.HardwareId) ? null : info;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }
}
