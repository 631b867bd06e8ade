namespace WelmeDex.Mobile.Api.Options;

/// <summary>The "WelmeDexApi" section of appsettings.json.</summary>
public sealed class WelmeDexApiOptions
{
    /// <summary>An IP literal of this machine; Kestrel listens on it only.</summary>
    public string BindIp { get; set; } = "127.0.0.1";

    public int Port { get; set; } = 5288;

    /// <summary>Blank means autoconnect.txt, then DB/DEMO.FDB beside the program.</summary>
    public string DatabasePath { get; set; } = string.Empty;

    /// <summary>IPs or CIDR ranges allowed to call the API; empty allows every address.</summary>
    public string[] AllowedIpRanges { get; set; } = [];
}
