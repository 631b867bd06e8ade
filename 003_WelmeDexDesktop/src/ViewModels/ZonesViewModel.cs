/*
 * Keeps the zone management list and its add and rename dialog. ZonesViewModel loads zones
 * straight from the repository and refuses to delete a zone that still has tables. For an add or
 * rename, it builds a ZoneEditViewModel and passes it out through EditRequested. A successful save
 * raises Saved, which reloads the list and fires DataChanged. Repository errors are caught and
 * shown in ErrorMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>A zone in the management list, with the number of tables it holds.</summary>
public sealed class ZoneNodeViewModel
{
    /// <summary>
    /// Pairs a zone with a table count supplied by the caller; the count is fixed at construction
    /// and is not recomputed here.
    /// </summary>
    public ZoneNodeViewModel(Zone zone, int tableCount)
    {
        Zone = zone;
        TableCount = tableCount;
    }

    public Zone Zone { get; }
    public int TableCount { get; }
    public string Name => Zone.Name;
}

/// <summary>The zones of the floor: load, add, rename and delete (a zone that still has tables stays).</summary>
public partial class ZonesViewModel : ObservableObject
{
    private readonly IZoneRepository _repo;

    public ObservableCollection<Zone> Items { get; } = [];

    [ObservableProperty] private string _errorMessage = string.Empty;

    public event Action<ZoneEditViewModel>? EditRequested;
    public event Action? DataChanged;

    public ZonesViewModel(IZoneRepository repo)
    {
        _repo = repo;
    }

    [RelayCommand]
    private void Load()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Items is cleared before the repository is read, so a load failure leaves the list
            // empty or partly filled.
            Items.Clear();
            foreach (var zone in _repo.GetAll()) Items.Add(zone);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải khu vực: " + ex.Message;
        }
    }

    [RelayCommand]
    private void AddNew() => RequestEdit(null);

    [RelayCommand]
    private void Edit(Zone? zone)
    {
        if (zone is not null) RequestEdit(zone);
    }

    [RelayCommand]
    private void Delete(Zone? zone)
    {
        if (zone is null) return;
        try
        {
            ErrorMessage = string.Empty;
            // When HasTables reports tables, nothing is deleted and only the message is set.
            if (_repo.HasTables(zone.Id))
            {
                ErrorMessage = "Khu vực còn bàn, không thể xóa.";
                return;
            }

            _repo.DeleteZone(zone.Id);
            Load();
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xóa khu vực: " + ex.Message;
        }
    }

    private void RequestEdit(Zone? zone)
    {
        // Each request builds a new dialog model, so the Saved handler attached here fires only
        // for that dialog.
        var edit = new ZoneEditViewModel(zone, _repo);
        edit.Saved += () => { Load(); DataChanged?.Invoke(); };
        EditRequested?.Invoke(edit);
    }
}

/// <summary>The add/rename dialog of a zone.</summary>
public partial class ZoneEditViewModel : ObservableObject
{
    private readonly IZoneRepository _repo;
    private readonly Zone? _existing;

    public string Title => _existing is null ? "Thêm khu vực" : "Sửa khu vực";
    public bool CanSave => !string.IsNullOrWhiteSpace(Name);

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSave))][NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name = string.Empty;

    [ObservableProperty] private string _errorMessage = string.Empty;

    public event Action? Saved;
    public event Action? Cancelled;

    public ZoneEditViewModel(Zone? existing, IZoneRepository repo)
    {
        _repo = repo;
        _existing = existing;
        Name = existing?.Name ?? string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            ErrorMessage = string.Empty;
            // ExternalId is carried over from the existing zone so a rename keeps it. A new zone
            // gets Id 0 and an empty ExternalId, and in both cases the trimmed name is stored.
            var zone = new Zone { Id = _existing?.Id ?? 0, ExternalId = _existing?.ExternalId ?? string.Empty, Name = Name.Trim() };
            if (_existing is null) _repo.AddZone(zone); else _repo.UpdateZone(zone);
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu khu vực: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
