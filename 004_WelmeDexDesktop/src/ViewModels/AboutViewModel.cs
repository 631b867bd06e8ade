using System.Reflection;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>The settings page that names the program and its version.</summary>
public sealed class AboutViewModel
{
    public string ProductName => "WelmeDex Retail";

    public string Version =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? string.Empty;
}
