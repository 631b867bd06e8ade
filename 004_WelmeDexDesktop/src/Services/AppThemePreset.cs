/*
 * Holds one theme preset as an immutable record of strings: an identifier, name and description,
 * seven color values and three icon names.
 */
using System.Text.Json;
using System.Windows;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// As a positional record, two presets are equal only when all thirteen string values match.
/// </summary>
public sealed record AppThemePreset(
    string Id,
    string Name,
    string Description,
    string SidebarColor,
    string SidebarAltColor,
    string PrimaryColor,
    string AccentColor,
    string PageBackgroundColor,
    string SurfaceColor,
    string SelectedBackgroundColor,
    string AppIconName,
    string ProductIconName,
    string CategoryIconName);
