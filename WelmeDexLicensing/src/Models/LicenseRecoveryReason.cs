namespace WelmeDex.Licensing.Models;

/// <summary>Why the desktop asks for a licence key at startup.</summary>
public enum LicenseRecoveryReason
{
    Revoked,
    TrialExpired
}
