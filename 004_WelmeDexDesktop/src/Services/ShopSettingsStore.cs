using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.Services;

/// <summary>The shop's details and sale settings, kept in the config folder as shop.json, where the Mobile API reads them.</summary>
public sealed class ShopSettingsStore
{
    private const string FileName = "shop.json";

    public ShopSettings Load() => JsonSettingsFile.Load<ShopSettings>(FileName);

    public void Save(ShopSettings settings) => JsonSettingsFile.Save(FileName, settings);
}
