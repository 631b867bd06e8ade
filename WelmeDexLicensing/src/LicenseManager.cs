using WelmeDex.Licensing.Models;

namespace WelmeDex.Licensing;

/// <summary>
/// The desktop's licence state: the key stored on this machine, checked offline by the validator and
/// against the last revocation list. An activation is valid only when the key checks out and the
/// licence server accepts it; network failures come back as an invalid result, never as an exception.
/// </summary>
public sealed class LicenseManager
{
    private readonly HardwareIdProvider _hardware;
    private readonly LicenseStorage _storage;
    private readonly LicenseValidator _validator;
    private readonly ILicenseRevocationChecker _revocation;
    private readonly ILicenseActivationReporter _activation;

    public LicenseManager(
        HardwareIdProvider hardware,
        LicenseStorage storage,
        LicenseValidator validator,
        ILicenseRevocationChecker revocation,
        ILicenseActivationReporter activation)
    {
        _hardware = hardware;
        _storage = storage;
        _validator = validator;
        _revocation = revocation;
        _activation = activation;
    }

    public event Action? StateChanged;

    public string HardwareId => _hardware.GetHardwareId();

    public bool IsActivated { get; private set; }

    /// <summary>Checks the stored key again against now and the current revocation list.</summary>
    public LicenseValidationResult Refresh()
    {
        var key = _storage.Load();
        var result = string.IsNullOrWhiteSpace(key)
            ? LicenseValidationResult.Invalid("Máy này chưa kích hoạt bản quyền.")
            : Check(key);
        IsActivated = result.IsValid;
        StateChanged?.Invoke();
        return result;
    }

    public async Task<LicenseValidationResult> ActivateAsync(string licenseKey)
    {
        if (!LicenseFormat.TryNormalizeLicenseKey(licenseKey, out var key))
        {
            return LicenseValidationResult.Invalid("License Key không đúng định dạng do WelmeDex KeyGen tạo.");
        }

        var result = Check(key);
        if (!result.IsValid)
        {
            return result;
        }

        LicenseServerReply reply;
        try
        {
            reply = await _activation.ReportActivationAsync(result.Info!, HardwareId);
        }
        catch (Exception)
        {
            reply = LicenseServerReply.Refused("activation_failed", "Không thể kích hoạt lúc này. Vui lòng kiểm tra kết nối mạng.");
        }

        if (!reply.Ok)
        {
            return LicenseValidationResult.Invalid(reply.Message);
        }

        _storage.Save(key);
        return Refresh();
    }

    private LicenseValidationResult Check(string key)
    {
        var hardware = _hardware.GetHardwareInfo();
        var result = _validator.Validate(key, hardware.HardwareId, hardware.HardwareIdAliases);
        return result.IsValid && _revocation.IsRevoked(result.Info!.LicenseId, hardware.HardwareId)
            ? LicenseValidationResult.Revoked(result.Info, "Bản quyền trên máy này đã bị thu hồi.")
            : result;
    }
}
