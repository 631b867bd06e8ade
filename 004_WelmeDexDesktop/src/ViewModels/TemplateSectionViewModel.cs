/*
 * Holds one editable section of a printable template as bindable properties and converts it to and
 * from the core TemplateSection model. FromModel fills in defaults for blank or non-positive
 * values, and ToModel writes the current state back. Change callbacks keep Size within 1–8 and
 * keep the image width, height, scale and offset within their ranges, whether the value comes from
 * binding or from FromModel. Edits to Type, Text, Data or ImagePath also raise a change notice for
 * DisplayName, the section's label in lists.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels;

public partial class TemplateSectionViewModel : ObservableObject
{
    [ObservableProperty]
    private string _type = "text";

    [ObservableProperty]
    private string _text = string.Empty;

    [ObservableProperty]
    private string _align = "left";

    [ObservableProperty]
    private bool _bold;

    [ObservableProperty]
    private bool _italic;

    [ObservableProperty]
    private string _fontFamily = string.Empty;

    [ObservableProperty]
    private int _fontSize = 1;

    [ObservableProperty]
    private string _dividerChar = "-";

    /// <summary>
    /// Starts at 6. OnSizeChanged limits any value assigned through the property to 1–8.
    /// </summary>
    [ObservableProperty]
    private int _size = 6;

    [ObservableProperty]
    private int _spacerLines = 1;

    [ObservableProperty]
    private bool _showPrice = true;

    [ObservableProperty]
    private bool _showQty = true;

    [ObservableProperty]
    private bool _showUnit;

    [ObservableProperty]
    private bool _showNote = true;

    [ObservableProperty]
    private bool _showTableHeader = true;

    [ObservableProperty]
    private bool _showTableGrid;

    [ObservableProperty]
    private string _data = string.Empty;

    [ObservableProperty]
    private string _imagePath = string.Empty;

    [ObservableProperty]
    private decimal _imageWidthMm;

    [ObservableProperty]
    private decimal _imageHeightMm;

    [ObservableProperty]
    private decimal _imageScalePercent = 100m;

    [ObservableProperty]
    private decimal _imageOffsetXmm;

    /// <summary>
    /// Computed and never stored. The partial change callbacks at the end of the class raise its
    /// notification because nothing else would.
    /// </summary>
    public string DisplayName => $"{BuildTypeDisplay()} - {BuildSummary()}";

    /// <summary>
    /// Each fallback here matches the field's initial value. For example, a model FontSize of 0
    /// becomes 1 and a blank Align becomes "left", so a sparse model looks the same as a new
    /// section.
    /// </summary>
    public static TemplateSectionViewModel FromModel(WelmeDex.Core.Models.TemplateSection section)
    {
        return new TemplateSectionViewModel
        {
            Type = string.IsNullOrWhiteSpace(section.Type) ? "text" : section.Type,
            Text = section.Text ?? string.Empty,
            Align = string.IsNullOrWhiteSpace(section.Align) ? "left" : section.Align,
            Bold = section.Bold,
            Italic = section.Italic,
            FontFamily = section.FontFamily ?? string.Empty,
            FontSize = section.FontSize <= 0 ? 1 : section.FontSize,
            DividerChar = string.IsNullOrWhiteSpace(section.DividerChar) ? "-" : section.DividerChar!,
            Size = section.Size <= 0 ? 6 : section.Size,
            SpacerLines = section.SpacerLines <= 0 ? 1 : section.SpacerLines,
            ShowPrice = section.ShowPrice,
            ShowQty = section.ShowQty,
            ShowUnit = section.ShowUnit,
            ShowNote = section.ShowNote,
            ShowTableHeader = section.ShowTableHeader,
            ShowTableGrid = section.ShowTableGrid,
            Data = section.Data ?? string.Empty,
            ImagePath = section.ImagePath ?? string.Empty,
            ImageWidthMm = NormalizeImageSize(section.ImageWidthMm),
            ImageHeightMm = NormalizeImageSize(section.ImageHeightMm),
            ImageScalePercent = NormalizeImageScale(section.ImageScalePercent),
            ImageOffsetXmm = NormalizeImageOffset(section.ImageOffsetXmm)
        };
    }

    /// <summary>
    /// Blank Text, DividerChar, Data and ImagePath are written as null, but a blank FontFamily is
    /// written as an empty string. Type and Align are trimmed without any fallback.
    /// </summary>
    public WelmeDex.Core.Models.TemplateSection ToModel()
    {
        return new WelmeDex.Core.Models.TemplateSection
        {
            Type = Type.Trim(),
            Text = string.IsNullOrWhiteSpace(Text) ? null : Text,
            Align = Align.Trim(),
            Bold = Bold,
            Italic = Italic,
            FontFamily = string.IsNullOrWhiteSpace(FontFamily) ? string.Empty : FontFamily.Trim(),
            FontSize = FontSize,
            DividerChar = string.IsNullOrWhiteSpace(DividerChar) ? null : DividerChar,
            Size = Size,
            SpacerLines = SpacerLines,
            ShowPrice = ShowPrice,
            ShowQty = ShowQty,
            ShowUnit = ShowUnit,
            ShowNote = ShowNote,
            ShowTableHeader = ShowTableHeader,
            ShowTableGrid = ShowTableGrid,
            Data = string.IsNullOrWhiteSpace(Data) ? null : Data,
            ImagePath = string.IsNullOrWhiteSpace(ImagePath) ? null : ImagePath,
            ImageWidthMm = NormalizeImageSize(ImageWidthMm),
            ImageHeightMm = NormalizeImageSize(ImageHeightMm),
            ImageScalePercent = NormalizeImageScale(ImageScalePercent),
            ImageOffsetXmm = NormalizeImageOffset(ImageOffsetXmm)
        };
    }

    /// <summary>
    /// Builds the text after the dash in DisplayName. Types are matched without regard to case, and
    /// an unknown type just repeats its own name.
    /// </summary>
    private string BuildSummary()
    {
        if (Type.Equals("text", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(Text) ? "(trống)" : Text.Trim();
        }

        if (Type.Equals("lineitems", StringComparison.OrdinalIgnoreCase))
        {
            return "Danh sách mặt hàng";
        }

        if (Type.Equals("qrcode", StringComparison.OrdinalIgnoreCase))
        {
            // A QR section with an image file is summarized by that file's name, not its data.
            // Data or the fixed label is used only when no path is set.
            if (!string.IsNullOrWhiteSpace(ImagePath))
            {
                return $"QR ảnh: {Path.GetFileName(ImagePath)}";
            }

            return string.IsNullOrWhiteSpace(Data) ? "QR động" : Data.Trim();
        }

        if (Type.Equals("barcode", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(Data) ? "Mã vạch động" : Data.Trim();
        }

        if (Type.Equals("image", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(ImagePath) ? "Chưa chọn ảnh" : Path.GetFileName(ImagePath);
        }

        return Type;
    }

    /// <summary>
    /// Gives a fixed label for each of the eight known types, matched in lower case. Any other type
    /// is shown in upper case, so "logo" becomes "LOGO".
    /// </summary>
    private string BuildTypeDisplay()
    {
        return Type.ToLowerInvariant() switch
        {
            "text" => "VĂN BẢN",
            "divider" => "ĐƯỜNG PHÂN CÁCH",
            "barcode" => "MÃ VẠCH 1D - CODE 128",
            "qrcode" => "MÃ QR 2D",
            "image" => "HÌNH ẢNH",
            "spacer" => "KHOẢNG TRỐNG",
            "lineitems" => "DANH SÁCH MẶT HÀNG",
            "total" => "TỔNG TIỀN",
            _ => Type.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Width and height are limited to 0–80 mm, so a negative value becomes 0.
    /// </summary>
    private static decimal NormalizeImageSize(decimal value)
    {
        return Math.Clamp(value, 0m, 80m);
    }

    private static decimal NormalizeImageScale(decimal value)
    {
        // A zero or negative scale counts as 100%, not as the 20% minimum. So 0 gives 100, 10
        // gives 20 and 500 gives 300.
        var normalized = value <= 0 ? 100m : value;
        return Math.Clamp(normalized, 20m, 300m);
    }

    private static decimal NormalizeImageOffset(decimal value)
    {
        // The horizontal offset may shift the image at most 30 mm to either side.
        return Math.Clamp(value, -30m, 30m);
    }

    /// <summary>
    /// This and the three methods below it write back only when clamping changed the value. The
    /// second pass through the setter sees a value that is already in range and stops, so a width
    /// of 100 becomes 80 and then settles.
    /// </summary>
    private void ClampImageWidth(decimal value)
    {
        var normalized = NormalizeImageSize(value);
        if (normalized != value)
        {
            ImageWidthMm = normalized;
        }
    }

    private void ClampImageHeight(decimal value)
    {
        var normalized = NormalizeImageSize(value);
        if (normalized != value)
        {
            ImageHeightMm = normalized;
        }
    }

    private void ClampImageScale(decimal value)
    {
        var normalized = NormalizeImageScale(value);
        if (normalized != value)
        {
            ImageScalePercent = normalized;
        }
    }

    private void ClampImageOffset(decimal value)
    {
        var normalized = NormalizeImageOffset(value);
        if (normalized != value)
        {
            ImageOffsetXmm = normalized;
        }
    }

    partial void OnTypeChanged(string value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnTextChanged(string value) => OnPropertyChanged(nameof(DisplayName));
    /// <summary>
    /// The field initializers set fields directly and never run this callback. It runs only on
    /// assignment through the property.
    /// </summary>
    partial void OnSizeChanged(int value)
    {
        // Zero or less becomes 1 and anything over 8 becomes 8, so 0 becomes 1 and 12 becomes 8.
        // Assigning Size inside its own callback runs this once more with the clamped value, which
        // then matches and ends the loop.
        var normalized = Math.Clamp(value <= 0 ? 1 : value, 1, 8);
        if (normalized != value)
        {
            Size = normalized;
        }
    }
    partial void OnDataChanged(string value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnImagePathChanged(string value) => OnPropertyChanged(nameof(DisplayName));
    /// <summary>
    /// These four route each image value through its clamp helper, so the UI cannot hold an
    /// out-of-range image setting.
    /// </summary>
    partial void OnImageWidthMmChanged(decimal value) => ClampImageWidth(value);
    partial void OnImageHeightMmChanged(decimal value) => ClampImageHeight(value);
    partial void OnImageScalePercentChanged(decimal value) => ClampImageScale(value);
    partial void OnImageOffsetXmmChanged(decimal value) => ClampImageOffset(value);
}
