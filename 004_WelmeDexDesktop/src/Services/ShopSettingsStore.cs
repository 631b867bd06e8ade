using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.Services;

/// <summary>The shop's details and sale settings, kept in the config folder.</summary>
public sealed class ShopSettingsStore
{
    private const string FileName = "shop-settings.json";

    public ShopSettings Load() => JsonSettingsFile.Load<ShopSettings>(FileName);

    public void Save(ShopSettings settings) => JsonSettingsFile.Save(FileName, settings);
}
