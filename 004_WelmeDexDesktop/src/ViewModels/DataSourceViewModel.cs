/*
 * Lets the user pick, create or delete the Firebird database file the app will open, keeping a
 * list of profiles that the store persists. The constructor loads the saved profiles and adds any
 * .fdb files found in the DB folder beside the executable. It orders them most recently used first
 * and selects the first one. Creating and opening accept only paths inside that DB folder, and
 * both go through AddOrSelectPath, which reuses a matching profile or inserts and saves a new one.
 * GetChosenPath finishes the choice: it stamps the selection as last used, saves the list, and
 * stores or clears the auto-connect path according to AutoConnect.
 */
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace WelmeDex.Desktop.ViewModels;

public partial class DataSourceViewModel : ObservableObject
{
    /// <summary>
    /// Holds the profile list and the auto-connect path; list edits made by the commands here are
    /// followed by a Save through it.
    /// </summary>
    private readonly DatabaseProfileStore _store;

    public ObservableCollection<DatabaseProfile> Profiles { get; } = new();

    [ObservableProperty] private DatabaseProfile? _selectedProfile;
    [ObservableProperty] private bool _autoConnect;

    public DataSourceViewModel(DatabaseProfileStore store)
    {
        _store       = store;
        // AutoConnect starts true whenever any auto-connect path is stored, even one that doesn't
        // match the profile selected below.
        _autoConnect = _store.GetAutoConnectPath() is not null;

        var profiles = _store.Load();
        // Scanning before sorting lets newly found files, stamped DateTime.MinValue, sort below
        // every profile that was ever used.
        ScanDbFolder(profiles);

        foreach (var p in profiles.OrderByDescending(p => p.LastUsed))
            Profiles.Add(p);

        // Stays null when both the saved list and the DB folder are empty.
        SelectedProfile = Profiles.FirstOrDefault();
    }

    /// <summary>
    /// Whether DeleteDatabase can run depends on the selection, so the UI is told to re-query
    /// CanDeleteDatabase each time the selection changes.
    /// </summary>
    partial void OnSelectedProfileChanged(DatabaseProfile? value) =>
        DeleteDatabaseCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    private void CreateNewDatabase()
    {
        var dlg = new SaveFileDialog
        {
            Title      = "Tạo cơ sở dữ liệu mới",
            Filter     = "Firebird Database (*.fdb)|*.fdb",
            InitialDirectory = GetDbFolder(),
            FileName   = "WelmeDex.fdb",
        };
        if (dlg.ShowDialog() != true) return;

        var path = dlg.FileName;
        // The folder check runs before any file is touched, so a rejected path never moves or
        // overwrites anything.
        if (!IsRuntimeDbPath(path))
        {
            MessageBox.Show("WelmeDex Retail chỉ dùng cơ sở dữ liệu trong thư mục DB cạnh file chạy.", "WelmeDex Retail", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The new database replaces any file already at this path. The save dialog is where the
        // user agrees to overwrite it.
        // The old file is moved aside first and put back if creation fails.
        string? backup = null;
        try
        {
            if (File.Exists(path))
            {
                // The random suffix keeps the backup name from hitting an existing file, giving a
                // name like WelmeDex.fdb.<32 hex digits>.bak.
                backup = path + "." + Guid.NewGuid().ToString("N") + ".bak";
                File.Move(path, backup);
            }
            DatabaseCreator.CreateNew(path);
            if (backup is not null)
            {
                // Creation has already succeeded here, so a failed delete only leaves a stray .bak
                // file behind and is ignored.
                try { File.Delete(backup); } catch (Exception) { }
                backup = null;
            }
            AddOrSelectPath(path);
        }
        catch (Exception ex)
        {
            if (backup is not null && File.Exists(backup))
            {
                // Overwrites whatever partial file CreateNew may have left; a failed restore is
                // swallowed so the error message below still shows.
                try { File.Move(backup, path, true); } catch (Exception) { }
            }
            MessageBox.Show($"Không thể tạo cơ sở dữ liệu:\n{ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenFile()
    {
        var dlg = new OpenFileDialog
        {
            Title      = "Chọn file cơ sở dữ liệu",
            Filter     = "Firebird Database (*.fdb)|*.fdb",
            InitialDirectory = GetDbFolder(),
        };
        if (dlg.ShowDialog() != true) return;

        if (!IsRuntimeDbPath(dlg.FileName))
        {
            MessageBox.Show("WelmeDex Retail chỉ dùng cơ sở dữ liệu trong thư mục DB cạnh file chạy.", "WelmeDex Retail", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AddOrSelectPath(dlg.FileName);
    }

    [RelayCommand]
    private void Delete(DatabaseProfile? profile)
    {
        if (profile is null) return;
        Profiles.Remove(profile);
        _store.Save(Profiles);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteDatabase))]
    private void DeleteDatabase()
    {
        var profile = SelectedProfile;
        if (profile is null) return;

        // Normalised so that comparisons with the demo path and the auto-connect path match even
        // for relative or differently written paths.
        var fullPath = Path.GetFullPath(profile.FilePath);
        // When the file is already gone, the only offer is to drop the stale entry from the list.
        if (!File.Exists(fullPath))
        {
            var answer = MessageBox.Show($"File DB không còn tồn tại. Xóa mục này khỏi danh sách?\n\n{fullPath}",
                "Xóa khỏi danh sách", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
                RemoveProfile(profile);
            return;
        }

        // The bundled DB\DEMO.FDB beside the executable can't be deleted from here.
        if (IsPackagedDemoDatabase(fullPath))
        {
            MessageBox.Show("DB demo đi kèm file cài đặt không thể xóa.", "WelmeDex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            $"Xóa vĩnh viễn cơ sở dữ liệu này?\n\n{fullPath}\n\nThao tác này không thể hoàn tác.",
            "Xác nhận xóa DB",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Checked again because the file could vanish while the confirmation dialog was open.
            if (File.Exists(fullPath))
                File.Delete(fullPath);

            // Clears the stored auto-connect path when it points at the deleted file, so the next
            // start won't try to open it.
            var autoConnectPath = _store.GetAutoConnectPath();
            if (!string.IsNullOrWhiteSpace(autoConnectPath)
                && Path.GetFullPath(autoConnectPath).Equals(fullPath, StringComparison.OrdinalIgnoreCase))
            {
                _store.SetAutoConnectPath(null);
                AutoConnect = false;
            }

            RemoveProfile(profile);
        }
        catch (Exception ex)
        {
            // On any failure, such as a locked file, the profile stays in the list.
            MessageBox.Show($"Không thể xóa DB:\n{ex.Message}\n\nNếu DB đang được mở ở WelmeDex Retail, hãy đóng app rồi thử lại.",
                "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Enabled when a profile is selected and either its file is missing, so the stale entry can be
    /// removed, or it isn't the demo database.
    /// </summary>
    private bool CanDeleteDatabase() =>
        SelectedProfile is not null && (!File.Exists(Path.GetFullPath(SelectedProfile.FilePath)) || !IsPackagedDemoDatabase(SelectedProfile.FilePath));

    /// <summary>
    /// Returns null when nothing is selected; otherwise the timestamp, the list and the
    /// auto-connect setting are saved before the path is returned.
    /// </summary>
    public string? GetChosenPath()
    {
        if (SelectedProfile is null) return null;
        SelectedProfile.LastUsed = DateTime.Now;
        _store.Save(Profiles);
        _store.SetAutoConnectPath(AutoConnect ? SelectedProfile.FilePath : null);
        return SelectedProfile.FilePath;
    }

    private void AddOrSelectPath(string path)
    {
        // Compares case-insensitively but on the path as given, without normalising it.
        var existing = Profiles.FirstOrDefault(p => p.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            SelectedProfile = existing;
            return;
        }

        var p = new DatabaseProfile
        {
            Name     = Path.GetFileNameWithoutExtension(path),
            FilePath = path,
            LastUsed = DateTime.Now,
        };
        // Inserted at the top to match the most-recent-first order.
        Profiles.Insert(0, p);
        SelectedProfile = p;
        _store.Save(Profiles);
    }

    /// <summary>
    /// Adds to the loaded list, before it is copied into Profiles, each .fdb file directly in the
    /// DB folder that isn't already listed; subfolders aren't searched.
    /// </summary>
    private void ScanDbFolder(List<DatabaseProfile> profiles)
    {
        var root = GetDbFolder();
        if (!Directory.Exists(root)) return;
        foreach (var file in Directory.EnumerateFiles(root, "*.fdb"))
        {
            if (!profiles.Any(p => p.FilePath.Equals(file, StringComparison.OrdinalIgnoreCase)))
                profiles.Add(new DatabaseProfile
                {
                    Name     = Path.GetFileNameWithoutExtension(file),
                    FilePath = file,
                    LastUsed = DateTime.MinValue,
                });
        }
    }

    private static string GetDbFolder() => Path.Combine(AppContext.BaseDirectory, "DB");

    /// <summary>
    /// True only when the path resolves to somewhere under the DB folder. The root gets one
    /// trailing separator so that a sibling folder doesn't match: with root C:\App\DB\,
    /// C:\App\DB2\x.fdb fails the prefix test. Any exception from resolving the path gives false.
    /// </summary>
    private static bool IsRuntimeDbPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(GetDbFolder()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsPackagedDemoDatabase(string path)
    {
        var full = Path.GetFullPath(path);
        var demo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "DB", "DEMO.FDB"));
        return full.Equals(demo, StringComparison.OrdinalIgnoreCase);
    }

    private void RemoveProfile(DatabaseProfile profile)
    {
        // The index is taken before removal so the item that slides into its place gets selected;
        // for example, removing index 2 of 3 leaves 2 items and Clamp(2, 0, 1) selects index 1.
        var index = Profiles.IndexOf(profile);
        Profiles.Remove(profile);
        SelectedProfile = Profiles.Count == 0
            ? null
            : Profiles[Math.Clamp(index, 0, Profiles.Count - 1)];
        _store.Save(Profiles);
    }
}
