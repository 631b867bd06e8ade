namespace WelmeDex.Desktop.Services;

public sealed class InventorySettings
{
    public bool ShowLowStockWarnings { get; set; } = true;
}

/// <summary>The stock screen's own settings, kept in the config folder.</summary>
public sealed class InventorySettingsStore
{
    private const string FileName = "inventory-settings.json";

    public InventorySettings Load() => JsonSettingsFile.Load<InventorySettings>(FileName);

    public void Save(InventorySettings settings) => JsonSettingsFile.Save(FileName, settings);
}
