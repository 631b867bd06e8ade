/*
 * Holds one product variant for editing: two attribute name/value pairs, SKU, barcode, a variant
 * code and a default flag, all observable for binding. FromRecord builds it from a stored
 * ProductVariantRecord. Every change to VariantCode is written into Sku, so the two stay in step.
 */
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels;

public partial class ProductVariantEditViewModel : ObservableObject
{
    public string Id { get; set; } = string.Empty;

    [ObservableProperty]
    private string _attr1Name = string.Empty;

    [ObservableProperty]
    private string _attr1Value = string.Empty;

    [ObservableProperty]
    private string _attr2Name = string.Empty;

    [ObservableProperty]
    private string _attr2Value = string.Empty;

    [ObservableProperty]
    private string _sku = string.Empty;

    [ObservableProperty]
    private string _barcode = string.Empty;

    [ObservableProperty]
    private string _variantCode = string.Empty;

    [ObservableProperty]
    private bool _isDefault;

    public static ProductVariantEditViewModel FromRecord(ProductVariantRecord record)
    {
        // Sku is assigned before VariantCode, and setting VariantCode then overwrites Sku through
        // OnVariantCodeChanged. For example, a record with a blank Sku and barcode 8931234 ends
        // with both VariantCode and Sku equal to 8931234.
        return new ProductVariantEditViewModel
        {
            Id = record.Id,
            Attr1Name = record.Attr1Name,
            Attr1Value = record.Attr1Value,
            Attr2Name = record.Attr2Name,
            Attr2Value = record.Attr2Value,
            Sku = record.Sku,
            Barcode = record.Barcode,
            VariantCode = !string.IsNullOrWhiteSpace(record.Sku) ? record.Sku : record.Barcode,
            IsDefault = record.IsDefault
        };
    }

    partial void OnVariantCodeChanged(string value)
    {
        // The toolkit calls this hook only when the value actually changes. The null guard keeps
        // Sku a non-null string.
        Sku = value ?? string.Empty;
    }
}
