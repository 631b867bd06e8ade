using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Settings;

/// <summary>Licence state, activation by key and licence requests; the seller password is read here.</summary>
public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }

    private async void SubmitRequest_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseViewModel vm) return;
        var password = SellerPasswordBox.Password;
        SellerPasswordBox.Clear();
        await vm.SubmitLicenseRequestAsync(password);
    }
}
