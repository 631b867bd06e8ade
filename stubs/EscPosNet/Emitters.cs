// Stand-in for the ESCPOS_NET package (not served by NuGet here): the ESC/POS commands that
// WelmeDex.Infrastructure's EscPosBuilder calls, each returning the bytes a thermal printer reads.
using System.Text;
using SkiaSharp;

namespace ESCPOS_NET.Emitters;

public enum CodePage
{
    WPC1258_VIETNAMESE = 52,
}

[Flags]
public enum PrintStyle
{
    None = 0,
    Bold = 8,
    DoubleHeight = 16,
    DoubleWidth = 32,
}

public enum Size2DCode
{
    TINY = 2,
    SMALL = 3,
    NORMAL = 4,
    LARGE = 5,
    EXTRA = 6,
}

public enum TwoDimensionCodeType
{
    QRCODE_MODEL2 = 50,
}

public enum CorrectionLevel2DCode
{
    PERCENT_15 = 49,
}

public enum BarcodeType
{
    CODE128 = 0x49,
}

public enum BarcodeCode
{
    CODE_B = 0x42,
}

public class EPSON
{
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;
    private const byte Lf = 0x0A;

    private Encoding _encoding = Encoding.ASCII;

    static EPSON()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public byte[] Initialize() => [Esc, (byte)'@'];

    /// <summary>ESC t n; later text is encoded in that code page.</summary>
    public byte[] CodePage(CodePage codePage)
    {
        _encoding = Encoding.GetEncoding(1258);
        return [Esc, (byte)'t', (byte)codePage];
    }

    public byte[] FeedLines(int lines) => [Esc, (byte)'d', (byte)Math.Clamp(lines, 0, 255)];

    public byte[] PartialCut() => [Gs, (byte)'V', 66, 0];

    public byte[] PrintLine(string line) => [.. Encode(line ?? string.Empty), Lf];

    public byte[] SetStyles(PrintStyle style) => [Esc, (byte)'!', (byte)style];

    public byte[] LeftAlign() => [Esc, (byte)'a', 0];

    public byte[] CenterAlign() => [Esc, (byte)'a', 1];

    public byte[] RightAlign() => [Esc, (byte)'a', 2];

    /// <summary>
    /// GS v 0: the image scaled down to at most maxWidth dots, one bit a dot, dark where the pixel's
    /// luminance is under half.
    /// </summary>
    public byte[] PrintImage(byte[] image, bool isHiDPI, bool isLegacy, int maxWidth = -1, int color = 0)
    {
        using var decoded = SKBitmap.Decode(image) ?? throw new ArgumentException("Ảnh không đọc được.", nameof(image));
        var width = maxWidth > 0 && decoded.Width > maxWidth ? maxWidth : decoded.Width;
        var height = Math.Max(1, (int)Math.Round(decoded.Height * (double)width / decoded.Width));
        using var bitmap = width == decoded.Width ? decoded.Copy() : decoded.Resize(new SKImageInfo(width, height), SKFilterQuality.Medium);
        var bytesPerRow = (width + 7) / 8;
        var data = new byte[bytesPerRow * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                var luminance = (0.299 * pixel.Red + 0.587 * pixel.Green + 0.114 * pixel.Blue) * pixel.Alpha / 255 + (255 - pixel.Alpha);
                if (luminance < 128)
                {
                    data[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
        }

        byte[] header = [Gs, (byte)'v', (byte)'0', 0, (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8), (byte)(height & 0xFF), (byte)(height >> 8)];
        return [.. header, .. data];
    }

    /// <summary>GS ( k: model, module size, error correction, store the data, print it.</summary>
    public byte[] PrintQRCode(string data, TwoDimensionCodeType type = TwoDimensionCodeType.QRCODE_MODEL2, Size2DCode size = Size2DCode.NORMAL, CorrectionLevel2DCode correction = CorrectionLevel2DCode.PERCENT_15)
    {
        var payload = Encoding.UTF8.GetBytes(data ?? string.Empty);
        var storeLength = payload.Length + 3;
        return
        [
            Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, (byte)type, 0,
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)size,
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, (byte)correction,
            Gs, (byte)'(', (byte)'k', (byte)(storeLength & 0xFF), (byte)(storeLength >> 8), 49, 80, 48, .. payload,
            Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48,
        ];
    }

    /// <summary>GS k m n: the bars with the readable text under them; CODE128 data starts with its code set.</summary>
    public byte[] PrintBarcode(BarcodeType type, string barcode, BarcodeCode code = BarcodeCode.CODE_B)
    {
        var text = Encoding.ASCII.GetBytes(barcode ?? string.Empty);
        byte[] data = type == BarcodeType.CODE128 ? [(byte)'{', (byte)code, .. text] : text;
        return [Gs, (byte)'h', 80, Gs, (byte)'w', 2, Gs, (byte)'H', 2, Gs, (byte)'k', (byte)type, (byte)data.Length, .. data];
    }

    /// <summary>
    /// Code page 1258 holds the Vietnamese letters with their vowel marks (ă, â, ê, ô, ơ, ư, đ) and the
    /// five tones as combining marks, so a tone is split off its letter before encoding.
    /// </summary>
    private byte[] Encode(string text)
    {
        if (_encoding.CodePage != 1258)
        {
            return _encoding.GetBytes(text);
        }

        var decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var tones = new StringBuilder();
        foreach (var ch in decomposed)
        {
            if (ch is '\u0302' or '\u0306' or '\u031B' && builder.Length > 0)
            {
                var composed = string.Concat(builder[^1], ch).Normalize(NormalizationForm.FormC);
                builder[^1] = composed.Length == 1 ? composed[0] : builder[^1];
                continue;
            }

            if (ch is '\u0300' or '\u0301' or '\u0303' or '\u0309' or '\u0323')
            {
                tones.Append(ch);
                continue;
            }

            builder.Append(tones).Append(ch);
            tones.Clear();
        }

        builder.Append(tones);
        return _encoding.GetBytes(builder.ToString());
    }
}
