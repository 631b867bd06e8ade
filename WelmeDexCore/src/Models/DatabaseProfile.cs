namespace WelmeDex.Core.Models;

/// <summary>A database the desktop can open, kept in profiles.json in the config folder.</summary>
public class DatabaseProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DateTime LastUsed { get; set; }
}
