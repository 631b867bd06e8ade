/*
 * Holds a fixed list of shop-style color and icon presets and applies one by writing brushes and
 * icon kinds under fixed keys into Application.Current.Resources. ApplySavedTheme reads the stored
 * theme id through ThemeSettingsStore and applies it without saving it back. ApplyTheme resolves
 * an id to a preset, updates CurrentPreset, rewrites the resources, saves the id if asked, then
 * raises ThemeChanged. Both paths touch Application.Current, so they need a running WPF
 * application. Bad input falls back at each level: unknown ids to the default preset, unparsable
 * colors to a fixed color, and unknown icon names to a default per icon slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace WelmeDex.Desktop.Services
{
    public sealed class AppThemeService
    {
        /// <summary>
        /// Id of the preset ApplyTheme falls back to; it must stay equal to one preset's Id, or the
        /// fallback lookup with First throws InvalidOperationException.
        /// </summary>
        public const string DefaultThemeId = "retail-default";

        private readonly ThemeSettingsStore _store;

        public AppThemeService(ThemeSettingsStore store)
        {
            _store = store;
        }

        /// <summary>
        /// ApplyTheme matches ids case-insensitively, so of two ids differing only in case, the
        /// later one could never be selected.
        /// </summary>
        public IReadOnlyList<AppThemePreset> Presets { get; } =
        [
            new("retail-default", "Bán lẻ tổng hợp", "Giao diện xanh cam cân bằng cho tạp hóa, mini mart và cửa hàng bán lẻ phổ thông.", "#0D1B2A", "#132B44", "#2563EB", "#D97706", "#F4F7FB", "#FFFFFF", "#EAF1FF", "StorefrontOutline", "PackageVariantClosed", "TagOutline"),
            new("fashion", "Thời trang", "Tông than, hồng đậm và xanh ngọc cho shop quần áo, túi xách, phụ kiện.", "#111827", "#1F2937", "#BE185D", "#0F766E", "#F7F3F6", "#FFFFFF", "#FCE7F3", "Hanger", "TshirtCrewOutline", "TagOutline"),
            new("bakery", "Bánh sinh nhật", "Tông đỏ mận và vàng mật ong, nhẹ hơn cho cửa hàng bánh và quà ngọt.", "#3B1725", "#5C2336", "#B45309", "#DB2777", "#FFF7ED", "#FFFFFF", "#FEF3C7", "CakeVariantOutline", "CakeLayered", "TagOutline"),
            new("gift-shop", "Quà tặng", "Tông xanh than, xanh lá và vàng nhạt cho shop quà tặng, đồ lưu niệm.", "#102A43", "#1B3A57", "#0F766E", "#CA8A04", "#F3F7F4", "#FFFFFF", "#DCFCE7", "GiftOutline", "GiftOpenOutline", "TagOutline"),
            new("grocery", "Tạp hóa", "Tông xanh lá và xanh dương rõ ràng cho hàng tiêu dùng nhanh, siêu thị mini.", "#103B2A", "#174A38", "#15803D", "#2563EB", "#F3F8F4", "#FFFFFF", "#DCFCE7", "BasketOutline", "PackageVariantClosed", "TagOutline")
        ];

        /// <summary>
        /// Holds null until the first ApplyTheme or ApplySavedTheme call.
        /// </summary>
        public AppThemePreset CurrentPreset { get; private set; } = default!;

        public event Action<AppThemePreset>? ThemeChanged;

        public void ApplySavedTheme()
        {
            var settings = _store.Load();
            // save: false avoids writing back the value just read; an unknown or null saved id
            // still yields the default preset.
            ApplyTheme(settings.ThemeId, save: false);
        }

        public void ApplyTheme(string themeId, bool save = true)
        {
            // Example: "FASHION" matches the "fashion" preset; "xyz" matches none, so
            // "retail-default" is used and, when save is true, that default id is what gets
            // stored.
            var preset = Presets.FirstOrDefault(item =>
                             string.Equals(item.Id, themeId, StringComparison.OrdinalIgnoreCase))
                         ?? Presets.First(item => item.Id == DefaultThemeId);

            // CurrentPreset and the resources are updated before saving and before ThemeChanged,
            // so handlers see the new preset in both.
            CurrentPreset = preset;
            ApplyResources(preset);

            if (save)
            {
                _store.Save(new ThemeSettings
                {
                    ThemeId = preset.Id
                });
            }

            // Raised on every call, including when the same preset is applied again.
            ThemeChanged?.Invoke(preset);
        }

        private static void ApplyResources(AppThemePreset preset)
        {
            void SetBrush(string key, string color)
            {
                // A new brush replaces the resource each time; elements using DynamicResource for
                // these keys pick up the change, StaticResource lookups keep the old brush.
                System.Windows.Application.Current.Resources[key] = new SolidColorBrush(ParseColor(color));
            }

            SetBrush("RetailThemeSidebarBrush", preset.SidebarColor);
            SetBrush("RetailThemeSidebarAltBrush", preset.SidebarAltColor);
            SetBrush("RetailThemePrimaryBrush", preset.PrimaryColor);
            SetBrush("RetailThemeAccentBrush", preset.AccentColor);
            SetBrush("RetailThemePageBackgroundBrush", preset.PageBackgroundColor);
            SetBrush("RetailThemeSurfaceBrush", preset.SurfaceColor);
            SetBrush("RetailThemeSelectedBrush", preset.SelectedBackgroundColor);
            // Soft variants reuse a base color with a low alpha: alpha 34 (0x22) on primary
            // "#2563EB" gives "#222563EB", about 13% opacity.
            SetBrush("RetailThemePrimarySoftBrush", WithAlpha(preset.PrimaryColor, 34));
            SetBrush("RetailThemeAccentSoftBrush", WithAlpha(preset.AccentColor, 36));
            SetBrush("RetailThemeProductHoverBrush", WithAlpha(preset.PrimaryColor, 16));
            SetBrush("RetailThemeHeaderBrush", preset.PrimaryColor);

            // An unknown icon name falls back to Store, Package or Tag for the respective slot.
            System.Windows.Application.Current.Resources["RetailThemeAppIconKind"] = ParseIcon(preset.AppIconName, PackIconKind.Store);
            System.Windows.Application.Current.Resources["RetailThemeProductIconKind"] = ParseIcon(preset.ProductIconName, PackIconKind.Package);
            System.Windows.Application.Current.Resources["RetailThemeCategoryIconKind"] = ParseIcon(preset.CategoryIconName, PackIconKind.Tag);
        }

        private static Color ParseColor(string value)
        {
            try
            {
                // A null, empty or malformed value makes ConvertFromString throw, and the catch
                // substitutes the fallback color.
                return (Color)ColorConverter.ConvertFromString(value);
            }
            catch
            {
                return (Color)ColorConverter.ConvertFromString("#2563EB");
            }
        }

        private static string WithAlpha(string rgb, byte alpha)
        {
            var color = ParseColor(rgb);
            // Builds "#AARRGGBB" with two uppercase hex digits per channel; any alpha in the input
            // is discarded, so "#80FF0000" with alpha 16 becomes "#10FF0000".
            return $"#{alpha:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private static PackIconKind ParseIcon(string value, PackIconKind fallback)
        {
            // ignoreCase is true, so "storefrontoutline" resolves as well.
            return Enum.TryParse<PackIconKind>(value, true, out var icon)
                ? icon
                : fallback;
        }
    }
}
