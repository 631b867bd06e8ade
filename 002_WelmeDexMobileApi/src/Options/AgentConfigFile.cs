namespace WelmeDex.Mobile.Api.Options;

/// <summary>agent-config.json in the config folder, written at setup: the address and port the API must use.</summary>
public sealed class AgentConfigFile
{
    public string? BindIp { get; set; }
    public int ApiPort { get; set; }
    public int Port { get; set; }
}
