/*
 * Edits the shop details held in ShopSettingsStore. The constructor copies the stored values into
 * bindable properties. SaveAsync reloads the stored settings, overwrites only these fields with
 * trimmed values and a normalized logo path, saves them, and shows IsSaved for two seconds.
 * BrowseLogo lets the user pick an image and normalizes it right away, and both report failures
 * through ErrorMessage instead of throwing.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Desktop.Services;
using Microsoft.Win32;

namespace WelmeDex.Desktop.ViewModels;

public partial class ShopInfoViewModel : ObservableObject
{
    private readonly ShopSettingsStore _store;

    /// <summary>
    /// Save is enabled only when the name has visible text, so a name of "   " disables it; the
    /// attributes below re-check the command each time ShopName changes.
    /// </summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(ShopName);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _shopName = string.Empty;

    [ObservableProperty]
    private string _shopAddress = string.Empty;

    [ObservableProperty]
    private string _shopPhone = string.Empty;

    [ObservableProperty]
    private string _taxCode = string.Empty;

    [ObservableProperty]
    private string _wifiPassword = string.Empty;

    [ObservableProperty]
    private string _logoPath = string.Empty;

    [ObservableProperty]
    private bool _isSaved;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public ShopInfoViewModel(ShopSettingsStore store)
    {
        _store = store;
        var current = _store.Load();
        ShopName = current.ShopName;
        ShopAddress = current.ShopAddress;
        ShopPhone = current.ShopPhone;
        TaxCode = current.TaxCode;
        WifiPassword = current.WifiPassword;
        LogoPath = current.LogoPath;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Reloads the stored object rather than building a new one, so fields edited by other
            // sections sharing this store keep their saved values.
            var next = _store.Load();
            next.ShopName = ShopName.Trim();
            next.ShopAddress = ShopAddress.Trim();
            next.ShopPhone = ShopPhone.Trim();
            next.TaxCode = TaxCode.Trim();
            next.WifiPassword = WifiPassword.Trim();
            next.LogoPath = ReceiptLogoService.NormalizeForReceipt(
                LogoPath);
            // Writes the normalized path back so the field shows exactly what was stored.
            LogoPath = next.LogoPath;

            _store.Save(next);
            IsSaved = true;

            // The await frees the UI thread while the saved indicator stays on for about two
            // seconds.
            await Task.Delay(2000);
            IsSaved = false;
        }
        catch (Exception ex)
        {
            // Any failure in loading, normalizing or saving ends here; if normalization throws,
            // nothing is saved, and the success flag is cleared.
            IsSaved = false;
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void BrowseLogo()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Chọn logo cửa hàng",
            Filter = "Ảnh|*.png;*.jpg;*.jpeg;*.bmp"
        };

        // ShowDialog returns a nullable bool, and only true means a file was chosen; cancelling
        // leaves LogoPath unchanged.
        if (dialog.ShowDialog() == true)
        {
            try
            {
                ErrorMessage = string.Empty;
                LogoPath = ReceiptLogoService.NormalizeForReceipt(
                    dialog.FileName);
            }
            catch (Exception ex)
            {
                // On failure LogoPath keeps its previous value, so an unusable file is never
                // stored.
                ErrorMessage = ex.Message;
            }
        }
    }
}
