using System.Drawing;
using System.Linq;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Describes how labels sit side by side across one paper roll: every width, height and gap is in
/// millimetres, and LabelWidthMm is the width of a single label, not of the whole row.
/// </summary>
public readonly record struct RetailLabelLayout(
    int ColumnCount,
    decimal PaperWidthMm,
    decimal LabelWidthMm,
    decimal LabelHeightMm,
    decimal HorizontalGapMm,
    decimal VerticalGapMm)
{
    /// <summary>
    /// Each physical page holds one row of labels, so the page count is the label count divided by
    /// the columns, rounded up. For example, 5 labels in 2 columns gives ceil(2.5) = 3 pages, and
    /// zero or negative counts give 0.
    /// </summary>
    public int GetPhysicalPageCount(int labelCount)
        => labelCount <= 0 ? 0 : (int)Math.Ceiling(labelCount / (double)ColumnCount);

    /// <summary>
    /// Builds a layout from a template, replacing non-positive or out-of-range settings with
    /// defaults so the returned layout always has 1 to 3 columns and non-negative gaps.
    /// </summary>
    public static RetailLabelLayout FromTemplate(PrintTemplate template)
    {
        // A non-positive column count falls back to 2, and the result is then clamped, so a
        // template asking for 5 columns gets 3.
        var columns = Math.Clamp(template.LabelColumnCount <= 0 ? 2 : template.LabelColumnCount, 1, 3);
        var paperWidth = template.PaperWidthMm <= 0 ? 50m : template.PaperWidthMm;
        var labelHeight = template.PaperHeightMm <= 0 ? 30m : template.PaperHeightMm;
        // Negative gaps become 0 and anything above 30 mm becomes 30.
        var gap = Math.Clamp(template.LabelHorizontalGapMm, 0m, 30m);
        var verticalGap = Math.Clamp(template.LabelVerticalGapMm, 0m, 30m);
        // Gaps only sit between neighbouring columns, so 3 columns with a 2 mm gap lose 4 mm in
        // total.
        var totalGap = gap * Math.Max(0, columns - 1);
        var labelWidth = paperWidth - totalGap;

        // When the gaps use up the whole paper width, no label width can be derived. For example,
        // 3 columns with a 30 mm gap on 50 mm paper needs 60 mm of gaps.
        if (labelWidth <= 0)
        {
            throw new InvalidOperationException(
                $"Gap ngang {gap:0.##} mm quá lớn so với khổ ngang {paperWidth:0.##} mm và {columns} cột.");
        }

        // Each label gets an equal share of what the gaps leave: 50 mm paper, 2 columns and a 2 mm
        // gap give (50 - 2) / 2 = 24 mm per label.
        return new RetailLabelLayout(
            columns,
            paperWidth,
            labelWidth / columns,
            labelHeight,
            gap,
            verticalGap);
    }
}

/// <summary>
/// Hands every call to the inner PrintService, except previews of product-label templates, which it
/// renders itself.
/// </summary>
public sealed class RetailPrintService : IPrintService
{
    /// <summary>
    /// Used when the rendered bitmap reports a resolution that is NaN, infinite or not positive.
    /// </summary>
    private const float FallbackDpi = 203f;
    private readonly PrintService _inner = new();

    public Task PrintBillAsync(PrinterProfile printer, PrintTemplate template, PrintContext context)
        => _inner.PrintBillAsync(printer, template, context);

    public Task PrintKitchenTicketAsync(PrinterProfile printer, PrintTemplate template, PrintContext context)
        => _inner.PrintKitchenTicketAsync(printer, template, context);

    public Task PrintCupLabelAsync(
        PrinterProfile printer,
        PrintTemplate template,
        PrintContext context,
        int quantity = 1)
        => _inner.PrintCupLabelAsync(printer, template, context, quantity);

    public Task<bool> TestPrintAsync(PrinterProfile printer)
        => _inner.TestPrintAsync(printer);

    /// <summary>
    /// Product labels are rendered as one single-column label by the inner service, then placed on
    /// a canvas the size of one physical label.
    /// </summary>
    public Bitmap RenderPreview(PrintTemplate template, PrintContext context)
    {
        if (template.Type != PrintTemplateType.ProductLabel)
        {
            return _inner.RenderPreview(template, context);
        }

        var layout = RetailLabelLayout.FromTemplate(template);
        // Changes are made on a copy so the caller's template and its sections stay unchanged.
        var labelTemplate = CloneTemplate(template);
        // The label width is rounded up to whole millimetres with a floor of 1, so a 24.3 mm label
        // renders 25 mm wide.
        labelTemplate.PaperWidthMm = Math.Max(1, (int)Math.Ceiling(layout.LabelWidthMm));
        // Height is not passed to the inner render; FitInsideLabel applies the label height
        // afterwards.
        labelTemplate.PaperHeightMm = 0;
        labelTemplate.LabelColumnCount = 1;
        labelTemplate.LabelHorizontalGapMm = 0;
        // Preview content occupies the same printable width as the physical label.
        labelTemplate.ContentInsetLeftMm = 0;
        labelTemplate.ContentInsetRightMm = 0;

        using var source = _inner.RenderPreview(labelTemplate, context);
        // The insets removed from the copy come back here as a net shift: left 3 mm and right 1 mm
        // moves the content 2 mm to the right.
        var horizontalOffsetMm = template.ContentInsetLeftMm - template.ContentInsetRightMm;
        return FitInsideLabel(source, layout.LabelWidthMm, layout.LabelHeightMm, horizontalOffsetMm);
    }

    /// <summary>
    /// Draws the source centred on a label-sized canvas, shrinking it if needed but never enlarging
    /// it, then turns every pixel pure black or white.
    /// </summary>
    private static Bitmap FitInsideLabel(
        Bitmap source,
        decimal labelWidthMm,
        decimal labelHeightMm,
        decimal horizontalOffsetMm)
    {
        var sourceDpiX = IsValidDpi(source.HorizontalResolution)
            ? source.HorizontalResolution
            : FallbackDpi;
        var sourceDpiY = IsValidDpi(source.VerticalResolution)
            ? source.VerticalResolution
            : FallbackDpi;
        // Converts millimetres to pixels at the source resolution with a 60-pixel minimum: 24 mm
        // at 203 dpi is 24 / 25.4 * 203 ≈ 191.8, which rounds to 192.
        var width = Math.Max(60, (int)Math.Round(decimal.ToDouble(labelWidthMm) / 25.4 * sourceDpiX));
        var height = Math.Max(60, (int)Math.Round(decimal.ToDouble(labelHeightMm) / 25.4 * sourceDpiY));
        var canvas = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        canvas.SetResolution(sourceDpiX, sourceDpiY);

        // The scale is capped at 1 and keeps the aspect ratio: a 300-pixel-wide source on a
        // 192-pixel canvas is drawn at 0.64.
        var scale = Math.Min(1, Math.Min(
            width / (double)Math.Max(1, source.Width),
            height / (double)Math.Max(1, source.Height)));
        var drawWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
        var drawHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
        var horizontalOffsetPx = (int)Math.Round(decimal.ToDouble(horizontalOffsetMm) / 25.4 * sourceDpiX);
        // x is not clamped, so a large offset pushes content past a canvas edge, where drawing is
        // clipped; y is clamped to 0.
        var x = (width - drawWidth) / 2 + horizontalOffsetPx;
        var y = Math.Max(0, (height - drawHeight) / 2);

        using var graphics = Graphics.FromImage(canvas);
        // The canvas starts white, so any area the source does not cover prints blank.
        graphics.Clear(Color.White);
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
        // Nearest-neighbour sampling with no smoothing keeps hard edges and adds no grey blends
        // ahead of the threshold.
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        graphics.DrawImage(source, new Rectangle(x, y, drawWidth, drawHeight),
            new Rectangle(0, 0, source.Width, source.Height), GraphicsUnit.Pixel);

        ApplyBinaryThreshold(canvas);
        return canvas;
    }

    /// <summary>
    /// Copies the locked pixels into a managed array, rewrites them, and copies them back;
    /// UnlockBits runs in finally even if the copy fails.
    /// </summary>
    private static void ApplyBinaryThreshold(Bitmap bitmap)
    {
        var rectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(
            rectangle,
            System.Drawing.Imaging.ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);

        try
        {
            var stride = data.Stride;
            // Rows can be padded, so rows are indexed by stride rather than width * 3, and a
            // negative stride marks bottom-up storage.
            var bytesPerRow = Math.Abs(stride);
            var pixels = new byte[bytesPerRow * bitmap.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

            for (var row = 0; row < bitmap.Height; row++)
            {
                // With a negative stride, rows are counted from the opposite end of the buffer.
                var rowOffset = stride >= 0 ? row * bytesPerRow : (bitmap.Height - 1 - row) * bytesPerRow;
                for (var column = 0; column < bitmap.Width; column++)
                {
                    // Format24bppRgb stores 3 bytes per pixel in blue, green, red order.
                    var offset = rowOffset + column * 3;
                    var blue = pixels[offset];
                    var green = pixels[offset + 1];
                    var red = pixels[offset + 2];
                    // The weights sum to 256, so shifting right by 8 keeps the result in 0..255:
                    // pure red gives 77 * 255 >> 8 = 76.
                    var luminance = (blue * 29 + green * 150 + red * 77) >> 8;
                    // Anything darker than 200 prints black, so a grey of 190 turns black while
                    // 210 turns white.
                    var output = luminance < 200 ? (byte)0 : (byte)255;
                    pixels[offset] = output;
                    pixels[offset + 1] = output;
                    pixels[offset + 2] = output;
                }
            }

            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static bool IsValidDpi(float dpi)
        => !float.IsNaN(dpi) && !float.IsInfinity(dpi) && dpi > 0;

    /// <summary>
    /// Sections go into a new list of cloned sections, so editing the copy's sections leaves the
    /// original's untouched.
    /// </summary>
    private static PrintTemplate CloneTemplate(PrintTemplate template)
        => new()
        {
            Id = template.Id,
            Name = template.Name,
            Type = template.Type,
            PaperWidthMm = template.PaperWidthMm,
            PaperHeightMm = template.PaperHeightMm,
            LabelColumnCount = template.LabelColumnCount,
            LabelHorizontalGapMm = template.LabelHorizontalGapMm,
            LabelVerticalGapMm = template.LabelVerticalGapMm,
            ContentInsetLeftMm = template.ContentInsetLeftMm,
            ContentInsetRightMm = template.ContentInsetRightMm,
            Sections = template.Sections.Select(CloneSection).ToList(),
            IsDefault = template.IsDefault,
            UpdatedAt = template.UpdatedAt
        };

    private static TemplateSection CloneSection(TemplateSection section)
        => new()
        {
            Type = section.Type,
            Text = section.Text,
            Align = section.Align,
            Bold = section.Bold,
            Italic = section.Italic,
            FontFamily = section.FontFamily,
            FontSize = section.FontSize,
            DividerChar = section.DividerChar,
            ShowPrice = section.ShowPrice,
            ShowQty = section.ShowQty,
            ShowUnit = section.ShowUnit,
            ShowNote = section.ShowNote,
            ShowTableHeader = section.ShowTableHeader,
            ShowTableGrid = section.ShowTableGrid,
            Data = section.Data,
            Size = section.Size,
            ImagePath = section.ImagePath,
            ImageWidthMm = section.ImageWidthMm,
            ImageHeightMm = section.ImageHeightMm,
            ImageScalePercent = section.ImageScalePercent,
            ImageOffsetXmm = section.ImageOffsetXmm,
            SpacerLines = section.SpacerLines
        };
}
