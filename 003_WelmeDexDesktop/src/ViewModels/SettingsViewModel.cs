using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Licensing;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>The settings hub: shop details, sale settings, printers, licence and about, one page per tab.</summary>
public partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private object _currentPage;

    public ShopInfoViewModel ShopInfo { get; }
    public SaleSettingsViewModel SaleSettings { get; }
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
        SaleSettings = new SaleSettingsViewModel(shopStore);
        PrinterSettings = new PrinterSettingsViewModel(printerStore, printService, shopStore);
        License = new LicenseViewModel(licenseManager, licenseActivationService, shopStore);
        About = new AboutViewModel();
        _currentPage = ShopInfo;
    }

    partial void OnSelectedTabIndexChanged(int value) => CurrentPage = value switch
    {
        1 => SaleSettings,
        2 => PrinterSettings,
        3 => License,
        4 => About,
        _ => ShopInfo,
    };
}
