/*
 * Holds discount settings profiles in a dictionary keyed by profile name.
 */
using System;
using System.Collections.Generic;

namespace WelmeDex.Desktop.Services;

internal sealed class RetailCategoryDiscountSettingsDocument
{
    /// <summary>
    /// The default dictionary ignores letter case, so "Retail" and "RETAIL" name one profile.
    /// </summary>
    public Dictionary<string, RetailCategoryDiscountSettings> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
