/*
 * Keeps the chosen colour theme id as JSON in the config folder; a missing or unreadable file
 * loads with the default id.
 */
namespace WelmeDex.Desktop.Services;

public sealed class ThemeSettings
{
    /// <summary>
    /// The default also stays when a saved file lacks ThemeId.
    /// </summary>
    public string ThemeId { get; set; } = AppThemeService.DefaultThemeId;
}

/// <summary>The chosen colour theme, kept in the config folder.</summary>
public sealed class ThemeSettingsStore
{
    private const string FileName = "theme-settings.json";

    public ThemeSettings Load() => JsonSettingsFile.Load<ThemeSettings>(FileName);

    public void Save(ThemeSettings settings) => JsonSettingsFile.Save(FileName, settings);
}
