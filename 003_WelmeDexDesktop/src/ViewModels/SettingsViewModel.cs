/*
 * Creates the six settings pages once and exposes the one to show as CurrentPage. Five pages share
 * the shop store, and printers and licence also get their own services. A view binds
 * SelectedTabIndex, and each change maps the index to one of the stored page instances, so
 * returning to a tab shows the same object with whatever state it held.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Licensing;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// The settings hub, one page per tab: shop details, sale settings (with phone ordering), discounts,
/// printers (bill, kitchen and bar, cup labels) and templates, licence, about.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private object _currentPage;

    public ShopInfoViewModel ShopInfo { get; }
    public SaleSettingsViewModel SaleSettings { get; }
    public DiscountSettingsViewModel DiscountSettings { get; }
    public PrinterSettingsViewModel PrinterSettings { get; }
    public LicenseViewModel License { get; }
    public AboutViewModel About { get; }

    public SettingsViewModel(
        ShopSettingsStore shopStore,
        PrinterProfileStore printerStore,
        IPrintService printService,
        LicenseManager licenseManager,
        LicenseActivationService licenseActivationService)
    {
        ShopInfo = new ShopInfoViewModel(shopStore);
        SaleSettings = new SaleSettingsViewModel(shopStore) { HasPhoneOrder = true };
        DiscountSettings = new DiscountSettingsViewModel(shopStore);
        PrinterSettings = new PrinterSettingsViewModel(printerStore, printService, shopStore) { HasKitchenRoute = true };
        License = new LicenseViewModel(licenseManager, licenseActivationService, shopStore);
        About = new AboutViewModel();
        // Assigns the backing field rather than CurrentPage, so no change notification is raised
        // during construction, and the first page matches index 0.
        _currentPage = ShopInfo;
    }

    /// <summary>
    /// Index 0 and any value outside 1 to 5, for example -1, fall through to the shop details page.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value) => CurrentPage = value switch
    {
        1 => SaleSettings,
        2 => DiscountSettings,
        3 => PrinterSettings,
        4 => License,
        5 => About,
        _ => ShopInfo,
    };
}
