/*
 * Defines an immutable pair of a stored string value and the text shown for it.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using Microsoft.Win32;
using System.Drawing.Printing;

namespace WelmeDex.Desktop.ViewModels
{
    /// <summary>
    /// Record equality compares both Value and Display, so two instances with identical strings are
    /// equal.
    /// </summary>
    public sealed record TemplateSectionTypeOption(string Value, string Display);
}
