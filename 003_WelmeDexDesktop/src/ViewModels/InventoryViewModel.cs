using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models.Inventory;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>The café's stock: today's opening, imports, exports and closing stock of each tracked item.</summary>
public partial class InventoryViewModel : ObservableObject
{
    private readonly IInventoryRepository _repo;
    private readonly InventorySettingsStore _settingsStore;

    public ObservableCollection<InventoryTodayStockSummary> Items { get; } = [];

    [ObservableProperty] private bool _showLowStockWarnings;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>True once the stock has been read; the shell reloads it after sales only then.</summary>
    public bool IsLoaded { get; private set; }

    public InventoryViewModel(IInventoryRepository repo, InventorySettingsStore settingsStore)
    {
        _repo = repo;
        _settingsStore = settingsStore;
    }

    public void EnsureLoaded()
    {
        if (!IsLoaded) Load();
    }

    [RelayCommand]
    private void Load()
    {
        ErrorMessage = string.Empty;
        try
        {
            ShowLowStockWarnings = _settingsStore.Load().ShowLowStockWarnings;
            Items.Clear();
            foreach (var item in _repo.GetTodayStockSummary(DateTime.Today)) Items.Add(item);
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải tồn kho: " + ex.Message;
        }
    }
}
