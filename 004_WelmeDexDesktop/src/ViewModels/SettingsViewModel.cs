/*
 * Builds one child view model for each settings section from the shared stores and services. It
 * then exposes the one matching the selected tab as CurrentPage for the view to show. The same
 * ShopSettingsStore instance goes to several sections, so they all read and write one settings
 * source. Setting SelectedTabIndex runs the generated change hook, which swaps CurrentPage.
 */
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;

using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Licensing;

namespace WelmeDex.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private object _currentPage;

    public ShopInfoViewModel ShopInfo { get; }
    public SaleSettingsViewModel SaleSettings { get; }
    public DiscountSettingsViewModel DiscountSettings { get; }
    public ThemeSettingsViewModel ThemeSettings { get; }
    public PrinterSettingsViewModel PrinterSettings { get; }
    public LicenseViewModel License { get; }
    public AboutViewModel About { get; }

    public SettingsViewModel(
        ShopSettingsStore shopStore,
        PrinterProfileStore printerStore,
        IPrintService printService,
        LicenseManager licenseManager,
        LicenseActivationService licenseActivationService,
        AppThemeService themeService,
        RetailCategoryDiscountSettingsStore categoryDiscountStore,
        IProductRepository productRepository,
        string databasePath)
    {
        ShopInfo = new ShopInfoViewModel(shopStore);
        SaleSettings = new SaleSettingsViewModel(shopStore);
        DiscountSettings = new DiscountSettingsViewModel(
            shopStore,
            categoryDiscountStore,
            productRepository,
            databasePath);
        ThemeSettings = new ThemeSettingsViewModel(themeService);
        PrinterSettings = new PrinterSettingsViewModel(
            printerStore,
            printService,
            shopStore);
        License = new LicenseViewModel(
            licenseManager,
            licenseActivationService,
            shopStore);
        About = new AboutViewModel();

        // Assigns the backing field directly, so no PropertyChanged is raised during construction;
        // the first page is shop info, matching the default tab index of 0.
        _currentPage = ShopInfo;
    }

    /// <summary>
    /// Lets callers outside the settings page ask the discount section to reload its categories
    /// without reaching into the child view model themselves.
    /// </summary>
    public void RefreshDiscountCategories()
    {
        DiscountSettings.RefreshCategories();
    }

    /// <summary>
    /// Called by the toolkit-generated setter after SelectedTabIndex changes. The numbers map tab
    /// position to page, and any other value, such as -1 when no tab is selected, falls back to
    /// ShopInfo.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        CurrentPage = value switch
        {
            0 => ShopInfo,
            1 => SaleSettings,
            2 => DiscountSettings,
            3 => ThemeSettings,
            4 => PrinterSettings,
            5 => License,
            6 => About,
            _ => ShopInfo
        };
    }
}
