using WelmeDex.Licensing.Models;

namespace WelmeDex.Licensing;

/// <summary>
/// The revocation list LicenseManager consults (the desktop's RevocationService). It answers from the
/// last list fetched, without network, since Refresh runs on the UI thread.
/// </summary>
public interface ILicenseRevocationChecker
{
    /// <summary>True when the licence or this device is on the list.</summary>
    bool IsRevoked(string licenseId, string hardwareId);
}

/// <summary>Reports an activation to the licence server (the desktop's LicenseActivationService).</summary>
public interface ILicenseActivationReporter
{
    Task<LicenseServerReply> ReportActivationAsync(LicenseInfo license, string hardwareId, CancellationToken cancellationToken = default);
}
