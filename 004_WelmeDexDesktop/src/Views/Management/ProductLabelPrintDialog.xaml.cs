/*
 * Prints product labels one at a time. The view model builds the items, and the label route comes
 * from the printer profile store. Each item then goes out as its own single-line print context
 * with quantity one. Errors appear in the view model's ErrorMessage, and the dialog closes with
 * true only after every label was sent.
 */
using System.Windows;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Desktop.Views.Management;

/// <summary>
/// Product labels: the view model picks products and label counts; this dialog sends one label per
/// built item to the printer and template of the label route.
/// </summary>
public partial class ProductLabelPrintDialog : Window
{
    private readonly ProductLabelPrintViewModel _vm;

    public ProductLabelPrintDialog(ProductLabelPrintViewModel vm)
    {
        _vm = vm;
        DataContext = _vm;
        InitializeComponent();
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        // This is cleared first so a message from an earlier attempt does not linger after a run
        // that succeeds.
        _vm.ErrorMessage = string.Empty;
        var items = _vm.BuildPrintItems();
        if (items.Count == 0)
        {
            _vm.ErrorMessage = "Chưa có tem nào để in.";
            return;
        }

        _vm.RefreshPrinterRoute();
        var target = App.GetService<PrinterProfileStore>().ResolvePrintTarget(PrintTemplateType.CupLabel);
        if (target is null)
        {
            _vm.ErrorMessage = "Chưa cấu hình máy in tem trong Cài đặt > Máy in và mẫu in.";
            return;
        }

        var printService = App.GetService<IPrintService>();
        // The button is disabled while awaiting so a second click cannot start another run. The
        // finally block enables it again even when a print throws.
        PrintButton.IsEnabled = false;
        try
        {
            foreach (var item in items)
            {
                var context = new PrintContext
                {
                    Items = [new PrintLineItem
                    {
                        ProductName = item.ProductName,
                        ProductSku = item.ProductCode,
                        ProductBarcode = item.Barcode,
                        UnitName = item.UnitName,
                        Qty = 1,
                        UnitPrice = item.Price,
                        LineTotal = item.Price
                    }]
                };
                await printService.PrintCupLabelAsync(target.Printer, target.Template, context);
            }

            // This is reached only when no print threw. A failure partway leaves the earlier
            // labels printed and the dialog open with the error shown.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            _vm.ErrorMessage = "Lỗi in tem: " + ex.Message;
        }
        finally
        {
            PrintButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
