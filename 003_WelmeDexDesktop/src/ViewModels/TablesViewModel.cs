/*
 * Keeps the table management list and opens add and edit dialogs for it. TablesViewModel loads
 * tables and resolves each zone name from a dictionary built from the zone repository. For an add
 * or edit, it builds a TableEditViewModel and hands it out through EditRequested for the view to
 * show. When that dialog raises Saved, the list reloads and DataChanged fires, and a delete does
 * the same after checking for an open order. Repository errors are caught and shown through
 * ErrorMessage instead of propagating.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>A table in the management list, with the name of its zone.</summary>
public sealed class TableItemViewModel
{
    public TableItemViewModel(Table table, string zoneName)
    {
        Table = table;
        ZoneName = zoneName;
    }

    public Table Table { get; }
    public int Id => Table.Id;
    public string Name => Table.Name;
    public int ZoneId => Table.ZoneId;
    public string ZoneName { get; }
}

/// <summary>The tables of every zone: load, add, edit and delete (a table with an open order stays).</summary>
public partial class TablesViewModel : ObservableObject
{
    private readonly ITableRepository _repo;
    private readonly IZoneRepository _zoneRepo;

    public ObservableCollection<TableItemViewModel> Items { get; } = [];

    [ObservableProperty] private string _errorMessage = string.Empty;

    public event Action<TableEditViewModel>? EditRequested;
    public event Action? DataChanged;

    public TablesViewModel(ITableRepository repo, IZoneRepository zoneRepo)
    {
        _repo = repo;
        _zoneRepo = zoneRepo;
    }

    [RelayCommand]
    private void Load()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Zone names are fetched before Items is cleared, so a failure here leaves the
            // previous list in place. Duplicate zone ids would make ToDictionary throw, which
            // lands in the catch below.
            var zoneNames = _zoneRepo.GetAll().ToDictionary(zone => zone.Id, zone => zone.Name);
            Items.Clear();
            // A table whose ZoneId matches no loaded zone is listed with an empty zone name.
            foreach (var table in _repo.GetByZone(0))
                Items.Add(new TableItemViewModel(table, zoneNames.GetValueOrDefault(table.ZoneId, string.Empty)));
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải bàn: " + ex.Message;
        }
    }

    [RelayCommand]
    private void AddNew() => RequestEdit(null);

    [RelayCommand]
    private void Edit(TableItemViewModel? item)
    {
        if (item is not null) RequestEdit(item.Table);
    }

    [RelayCommand]
    private void Delete(TableItemViewModel? item)
    {
        if (item is null) return;
        try
        {
            ErrorMessage = string.Empty;
            // When the table has an open order, nothing is deleted and only the message is set.
            if (_repo.HasOpenOrder(item.Id))
            {
                ErrorMessage = "Bàn đang có order, không thể xóa.";
                return;
            }

            _repo.DeleteTable(item.Id);
            // Load clears ErrorMessage again and may set its own, so after a successful delete a
            // reload failure is the message left showing.
            Load();
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xóa bàn: " + ex.Message;
        }
    }

    private void RequestEdit(Table? table)
    {
        // Zones are read at this moment, so the dialog offers the zones that exist when it opens.
        // A fresh dialog model is made per request, so the Saved handler below belongs only to it.
        var edit = new TableEditViewModel(table, _repo, _zoneRepo.GetAll());
        edit.Saved += () => { Load(); DataChanged?.Invoke(); };
        EditRequested?.Invoke(edit);
    }
}

/// <summary>The add/edit dialog of a table: its name and its zone.</summary>
public partial class TableEditViewModel : ObservableObject
{
    private readonly ITableRepository _repo;
    private readonly Table? _existing;

    public string Title => _existing is null ? "Thêm bàn" : "Sửa bàn";
    public IReadOnlyList<Zone> Zones { get; }
    /// <summary>
    /// Gates SaveCommand, and the attributes on Name and SelectedZone re-raise it whenever either
    /// changes.
    /// </summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(Name) && SelectedZone is not null;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSave))][NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name = string.Empty;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSave))][NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private Zone? _selectedZone;

    [ObservableProperty] private string _errorMessage = string.Empty;

    public event Action? Saved;
    public event Action? Cancelled;

    public TableEditViewModel(Table? existing, ITableRepository repo, IReadOnlyList<Zone> zones)
    {
        _repo = repo;
        _existing = existing;
        Zones = zones;
        Name = existing?.Name ?? string.Empty;
        // For a new table existing?.ZoneId is null, so no zone matches and the first zone is
        // chosen. With an empty zone list SelectedZone stays null and saving is disabled.
        SelectedZone = zones.FirstOrDefault(zone => zone.Id == existing?.ZoneId) ?? zones.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Id 0 marks a new row for AddTable, and the name is trimmed, so "  T5 " is stored as
            // "T5". CanSave requires a selected zone before the command is enabled.
            var table = new Table { Id = _existing?.Id ?? 0, Name = Name.Trim(), ZoneId = SelectedZone!.Id };
            if (_existing is null) _repo.AddTable(table); else _repo.UpdateTable(table);
            // Raised only after the repository call returns; on an exception Saved is skipped and
            // the error goes to ErrorMessage.
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu bàn: " + ex.Message;
        }
    }

    /// <summary>
    /// Only raises Cancelled; nothing is written to the repository.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
