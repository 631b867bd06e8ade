/*
 * Lets a view edit the shop's sale settings. The constructor copies the stored values into
 * observable properties, and any edit clears the saved flag. The save command reloads the stored
 * settings, writes the edited values over them, and shows the saved flag for two seconds. Errors
 * raised while saving are shown in ErrorMessage rather than thrown, but a failing load in the
 * constructor is not caught.
 */
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class SaleSettingsViewModel : ObservableObject
{
    private readonly ShopSettingsStore _store;

    [ObservableProperty] private bool _autoPrintAfterPayment;
    [ObservableProperty] private bool _allowNegativeInventorySale;
    [ObservableProperty] private decimal _vatPercent;
    [ObservableProperty] private string  _defaultGuestName = string.Empty;
    /// <summary>The café's phone ordering through the Mobile API; the page shows it where HasPhoneOrder is set.</summary>
    [ObservableProperty] private bool    _phoneOrderEnabled;

    /// <summary>
    /// Init-only and never loaded or saved, so it comes from whoever creates the view model and
    /// stays fixed.
    /// </summary>
    public bool HasPhoneOrder { get; init; }
    [ObservableProperty] private bool    _isSaved;
    [ObservableProperty] private string  _errorMessage = string.Empty;

    public SaleSettingsViewModel(ShopSettingsStore store)
    {
        _store = store;
        var s = store.Load();
        AutoPrintAfterPayment      = s.AutoPrintAfterPayment;
        AllowNegativeInventorySale = s.AllowNegativeInventorySale;
        VatPercent                 = s.VatPercent;
        DefaultGuestName          = s.DefaultGuestName;
        PhoneOrderEnabled          = s.PhoneOrderEnabled;
    }

    /// <summary>
    /// The constructor's assignments also run these hooks, which is harmless because IsSaved starts
    /// false.
    /// </summary>
    partial void OnAutoPrintAfterPaymentChanged(bool value) => IsSaved = false;
    partial void OnAllowNegativeInventorySaleChanged(bool value) => IsSaved = false;
    partial void OnVatPercentChanged(decimal value) => IsSaved = false;
    partial void OnDefaultGuestNameChanged(string value) => IsSaved = false;
    partial void OnPhoneOrderEnabledChanged(bool value) => IsSaved = false;

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Starts from the stored settings rather than a new object, so fields this page does
            // not edit keep their saved values.
            var s = _store.Load();
            s.AutoPrintAfterPayment      = AutoPrintAfterPayment;
            // This overwrites any stored false on every save.
            s.InventoryManagementEnabled = true; // always on
            s.AllowNegativeInventorySale = AllowNegativeInventorySale;
            s.VatPercent                 = VatPercent;
            // For example, " Guest " is saved as "Guest", but the property keeps the untrimmed
            // text until the page is reopened.
            s.DefaultGuestName          = DefaultGuestName.Trim();
            s.PhoneOrderEnabled          = PhoneOrderEnabled;
            _store.Save(s);
            IsSaved = true;
            await Task.Delay(2000);
            IsSaved = false;
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }
}
