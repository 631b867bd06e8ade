namespace WelmeDex.Desktop.Services;

/// <summary>What a shop sends to ask the vendor for a licence key for this machine.</summary>
public sealed class LicenseRequestSubmitPayload
{
    public string HardwareId { get; set; } = string.Empty;
    public string ProductType { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>A licence request as the server reports it: Status is Pending, Approved or Rejected.</summary>
public sealed class LicenseRequestInfo
{
    public string RequestId { get; set; } = string.Empty;
    public string ProductType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? RejectionReason { get; set; }
}

public sealed class IssuedLicense
{
    public string? LicenseKey { get; set; }
}

/// <summary>The answer to a submit; Request is null and Error set when the server refused it.</summary>
public sealed class LicenseRequestSubmitResult
{
    public bool IsTransportSuccess { get; set; }
    public string? Error { get; set; }
    public LicenseRequestInfo? Request { get; set; }
    public string RequestSecret { get; set; } = string.Empty;
}

public sealed class LicenseRequestStatusResult
{
    public bool IsTransportSuccess { get; set; }
    public string? Error { get; set; }
    public LicenseRequestInfo? Request { get; set; }
    public IssuedLicense? License { get; set; }
}

/// <summary>The request this machine sent and waits on; the secret proves it is this machine asking.</summary>
public sealed class PendingLicenseRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string RequestSecret { get; set; } = string.Empty;
    public string ProductType { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>The pending licence request, kept in the config folder until a key from it is activated.</summary>
public sealed class LicenseRequestStore
{
    private const string FileName = "license-request.json";

    public PendingLicenseRequest? Load()
    {
        var pending = JsonSettingsFile.Load<PendingLicenseRequest>(FileName);
        return string.IsNullOrWhiteSpace(pending.RequestId) ? null : pending;
    }

    public void Save(PendingLicenseRequest request) => JsonSettingsFile.Save(FileName, request);

    public void Clear() => File.Delete(Core.IO.WelmeDexConfigPaths.GetFilePath(FileName));
}
