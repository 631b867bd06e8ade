/*
 * Stores category discount settings in one JSON file in the config directory, with one profile per
 * database keyed by a hash of the database path. Load and Save each read the whole file under the
 * instance lock. Save replaces its own profile and writes to a temporary file, which is then moved
 * over the real one. A missing or unreadable file reads as an empty document, and Load then
 * returns default settings. Settings are normalized both when saved and when loaded.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelmeDex.Core.IO;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.Services;

public sealed class RetailCategoryDiscountSettingsStore
{
    private static readonly string FilePath = Path.Combine(WelmeDexConfigPaths.DirectoryPath, "retail-category-discounts.json");
    private readonly object _sync = new();

    public RetailCategoryDiscountSettings Load(string? databasePath)
    {
        lock (_sync)
        {
            var document = ReadDocument();
            var profileKey = BuildProfileKey(databasePath);
            return document.Profiles.TryGetValue(profileKey, out var settings)
                ? settings.Normalize()
                : new RetailCategoryDiscountSettings();
        }
    }

    public void Save(string? databasePath, RetailCategoryDiscountSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (_sync)
        {
            var document = ReadDocument();
            // Saving into the freshly read document keeps the profiles of other databases.
            document.Profiles[BuildProfileKey(databasePath)] = settings.Normalize();

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
            // Writing to a side file and then moving it in replaces the JSON file in one step
            // instead of rewriting it in place.
            var tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, json, Encoding.UTF8);
            File.Move(tempPath, FilePath, overwrite: true);
        }
    }

    private static RetailCategoryDiscountSettingsDocument ReadDocument()
    {
        if (!File.Exists(FilePath))
        {
            return new RetailCategoryDiscountSettingsDocument();
        }

        try
        {
            var json = File.ReadAllText(FilePath, Encoding.UTF8);
            return JsonSerializer.Deserialize<RetailCategoryDiscountSettingsDocument>(json)
                ?? new RetailCategoryDiscountSettingsDocument();
        }
        catch
        {
            return new RetailCategoryDiscountSettingsDocument();
        }
    }

    private static string BuildProfileKey(string? databasePath)
    {
        // Null or whitespace paths share the DEFAULT profile. Other paths are made absolute, so
        // relative paths depend on the current directory. They are also upper-cased, so paths that
        // differ only by letter case share a key.
        var safePath = string.IsNullOrWhiteSpace(databasePath)
            ? "DEFAULT"
            : Path.GetFullPath(databasePath).Trim().ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(safePath));
        // The key is the first 24 hex characters, or 12 bytes, of the SHA-256 digest.
        return Convert.ToHexString(hash)[..24];
    }
}

public sealed class RetailCategoryDiscountSettings
{
    public bool ApplyAllCategories { get; set; }

    public List<string> SelectedCategoryKeys { get; set; } = [];

    public bool AppliesTo(string? categoryKey)
    {
        if (ApplyAllCategories)
        {
            return true;
        }

        var normalized = NormalizeCategoryKey(categoryKey);
        // Keys are trimmed and matched ignoring case. An empty key never matches unless every
        // category applies.
        return normalized.Length > 0 &&
               SelectedCategoryKeys.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    public RetailCategoryDiscountSettings Normalize()
    {
        // Returns a new instance whose keys are trimmed, non-empty, deduplicated and sorted
        // ignoring case.
        return new RetailCategoryDiscountSettings
        {
            ApplyAllCategories = ApplyAllCategories,
            SelectedCategoryKeys = SelectedCategoryKeys
                .Select(NormalizeCategoryKey)
                .Where(key => key.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    public static string FromCategory(ProductCategory category)
    {
        ArgumentNullException.ThrowIfNull(category);
        // Prefers the external id. Otherwise it uses a positive numeric id as invariant text, or
        // else an empty key that only the all-categories switch matches.
        return string.IsNullOrWhiteSpace(category.ExternalId)
            ? category.Id > 0 ? category.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty
            : NormalizeCategoryKey(category.ExternalId);
    }

    public static string FromProduct(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        return string.IsNullOrWhiteSpace(product.CategoryExternalId)
            ? product.CategoryId > 0 ? product.CategoryId.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty
            : NormalizeCategoryKey(product.CategoryExternalId);
    }

    public static string NormalizeCategoryKey(string? value)
    {
        return (value ?? string.Empty).Trim();
    }
}
