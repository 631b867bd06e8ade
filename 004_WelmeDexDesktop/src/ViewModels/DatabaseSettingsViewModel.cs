/*
 * Manages the saved database profiles shown in settings and displays the name of the database the
 * current session uses. Profiles load once, most recently used first. AddProfile opens an
 * unrestricted file picker, skips paths already listed (case-insensitive) and inserts a new
 * profile with an uppercase GUID id at the top. Both add and remove save through the store, and
 * errors from adding appear in ErrorMessage.
 */
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;

namespace WelmeDex.Desktop.ViewModels;

public partial class DatabaseSettingsViewModel : ObservableObject
{
    private readonly DatabaseProfileStore _store;

    public ObservableCollection<DatabaseProfile> Profiles { get; } = new();

    [ObservableProperty] private DatabaseProfile? _selectedProfile;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentDbName))]
    private string _currentDbPath = UserSession.Instance.DatabasePath;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>
    /// Shows just the file name, e.g. C:\Data\Shop.fdb becomes Shop.fdb, or a placeholder when the
    /// path is blank.
    /// </summary>
    public string CurrentDbName =>
        !string.IsNullOrWhiteSpace(CurrentDbPath) ? Path.GetFileName(CurrentDbPath) : "Chưa có cơ sở dữ liệu";

    public DatabaseSettingsViewModel(DatabaseProfileStore store)
    {
        _store = store;
        foreach (var p in _store.Load().OrderByDescending(p => p.LastUsed))
            Profiles.Add(p);
    }

    [RelayCommand]
    private void AddProfile()
    {
        try
        {
            // Cleared first so an earlier error doesn't linger.
            ErrorMessage = string.Empty;
            var dlg = new OpenFileDialog
            {
                Title  = "Chọn file cơ sở dữ liệu",
                Filter = "Firebird Database (*.fdb)|*.fdb",
            };
            if (dlg.ShowDialog() != true) return;

            var path = dlg.FileName;
            if (Profiles.Any(p => p.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                return;

            var profile = new DatabaseProfile
            {
                Id       = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                Name     = Path.GetFileNameWithoutExtension(path),
                FilePath = path,
                LastUsed = DateTime.Now,
            };
            Profiles.Insert(0, profile);
            SelectedProfile = profile;
            _store.Save(Profiles);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void RemoveProfile(DatabaseProfile? profile)
    {
        // Takes the entry off the list only; the file stays on disk.
        if (profile is null) return;
        Profiles.Remove(profile);
        _store.Save(Profiles);
    }
}
