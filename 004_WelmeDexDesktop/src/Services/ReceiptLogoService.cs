/*
 * Turns a chosen image file into a receipt-ready PNG under the application's Data/Assets folder
 * and returns that PNG's path. The output name comes from a hash of the source bytes, so the same
 * image reuses an earlier file instead of being rendered again. A new image is shrunk to fit
 * 512x256 without ever being enlarged, flattened onto white, and encoded as PNG. Failures to
 * create the folder or write the file surface as IOException carrying the path.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelmeDex.Desktop.Services;

public static class ReceiptLogoService
{
    private const int MaxLogoWidthPx = 512;
    private const int MaxLogoHeightPx = 256;

    public static string NormalizeForReceipt(string sourcePath)
    {
        // Surrounding quotes are stripped so a quoted pasted path still resolves; a blank path
        // returns an empty string instead of throwing.
        var normalizedPath = sourcePath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return string.Empty;
        }

        if (!File.Exists(normalizedPath))
        {
            throw new FileNotFoundException("Không tìm thấy file logo.", normalizedPath);
        }

        var sourceBytes = File.ReadAllBytes(normalizedPath);
        // The first 16 hex characters of the content's SHA-256 name the output, so identical
        // content from any source path maps to one file.
        var hash = Convert.ToHexString(SHA256.HashData(sourceBytes))[..16].ToLowerInvariant();
        var outputDir = GetLogoDirectory();
        var outputPath = Path.Combine(outputDir, $"shop-logo-{hash}.png");
        EnsureLogoDirectory(outputDir);
        // An existing file with this hash is returned without decoding or rewriting.
        if (File.Exists(outputPath))
        {
            return outputPath;
        }

        using var sourceStream = new MemoryStream(sourceBytes);
        var decoder = BitmapDecoder.Create(sourceStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames.FirstOrDefault() ?? throw new InvalidOperationException("File logo không hợp lệ.");
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0)
        {
            throw new InvalidOperationException("Kích thước logo không hợp lệ.");
        }

        // For 1024x1024 this gives min(0.5, 0.25) = 0.25, so 256x256; for 200x100 it gives 2.56,
        // capped to 1 below.
        var scale = Math.Min(
            MaxLogoWidthPx / (double)frame.PixelWidth,
            MaxLogoHeightPx / (double)frame.PixelHeight);
        scale = Math.Min(1d, scale);
        // Rounding can reach zero on very thin images, so each side is kept at least 1 pixel.
        var width = Math.Max(1, (int)Math.Round(frame.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(frame.PixelHeight * scale));

        var drawingVisual = new DrawingVisual();
        using (var drawingContext = drawingVisual.RenderOpen())
        {
            var rect = new Rect(0, 0, width, height);
            // The white rectangle is drawn first, so transparent parts of the image come out
            // white.
            drawingContext.DrawRectangle(Brushes.White, null, rect);
            drawingContext.DrawImage(frame, rect);
        }

        // At 96 DPI one drawing unit is one pixel, so the rectangle fills the bitmap exactly.
        var renderTarget = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        renderTarget.Render(drawingVisual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(renderTarget));
        try
        {
            using var output = File.Create(outputPath);
            encoder.Save(output);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException($"Không thể lưu logo vào thư mục phần mềm: {outputPath}", ex);
        }

        return outputPath;
    }

    private static string GetLogoDirectory()
    {
        var baseDirectory = AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            throw new InvalidOperationException("Không xác định được thư mục phần mềm để lưu logo.");
        }

        // Logos are written beside the executable, so this folder must be writable.
        return Path.Combine(baseDirectory, "Data", "Assets");
    }

    private static void EnsureLogoDirectory(string outputDir)
    {
        try
        {
            Directory.CreateDirectory(outputDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException($"Không thể tạo thư mục lưu logo trong thư mục phần mềm: {outputDir}", ex);
        }
    }
}
