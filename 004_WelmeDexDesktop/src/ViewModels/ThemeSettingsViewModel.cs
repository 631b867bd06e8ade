/*
 * Lists the theme service's presets for selection and applies the chosen one. The constructor
 * wraps each service preset in a read-only row view model. It preselects the row whose id matches
 * the service's current preset, using "retail-default" when none is current, and otherwise the
 * first row. Applying passes the selected id to the service with saving enabled, then reports the
 * preset name in StatusMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class ThemeSettingsViewModel : ObservableObject
{
    private readonly AppThemeService _themeService;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyThemeCommand))]
    private AppThemePresetViewModel? _selectedPreset;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public ObservableCollection<AppThemePresetViewModel> Presets { get; }

    public ThemeSettingsViewModel(AppThemeService themeService)
    {
        _themeService = themeService;
        Presets = new ObservableCollection<AppThemePresetViewModel>(
            _themeService.Presets.Select(preset => new AppThemePresetViewModel(preset)));

        // The id match ignores case. If nothing matches, the first preset is taken; an empty
        // preset list leaves the selection null and the command disabled.
        SelectedPreset = Presets.FirstOrDefault(item =>
                             string.Equals(item.Id, _themeService.CurrentPreset?.Id ?? "retail-default",
                                 StringComparison.OrdinalIgnoreCase))
                         ?? Presets.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(CanApplyTheme))]
    private void ApplyTheme()
    {
        if (SelectedPreset == null)
        {
            return;
        }

        _themeService.ApplyTheme(SelectedPreset.Id, save: true);
        StatusMessage = $"Đã áp dụng giao diện {SelectedPreset.Name}.";
    }

    private bool CanApplyTheme()
    {
        return SelectedPreset != null;
    }
}

/// <summary>
/// Holds a preset's display fields, read once in the constructor, so later changes to the source
/// preset are not reflected here.
/// </summary>
public sealed class AppThemePresetViewModel
{
    public AppThemePresetViewModel(AppThemePreset preset)
    {
        Id = preset.Id;
        Name = preset.Name;
        Description = preset.Description;
        SidebarColor = preset.SidebarColor;
        PrimaryColor = preset.PrimaryColor;
        AccentColor = preset.AccentColor;
        SelectedBackgroundColor = preset.SelectedBackgroundColor;
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string SidebarColor { get; }
    public string PrimaryColor { get; }
    public string AccentColor { get; }
    public string SelectedBackgroundColor { get; }
}
