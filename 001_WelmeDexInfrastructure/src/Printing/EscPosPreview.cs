/*
 * Replays an ESC/POS byte stream into a white 24-bit bitmap at 203 dpi. Render reads the bytes
 * once, keeping the current alignment, print mode, barcode height, QR module size and stored QR
 * data. Each line feed, feed, raster image, QR print or barcode becomes a row with a height and a
 * deferred draw action. The actions capture the alignment and style in force when their command
 * was read, because later commands change that state. The bitmap is sized only after the pass,
 * from the sum of the row heights, and the rows are then drawn top to bottom below the margin.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using System.Text;

namespace WelmeDex.Infrastructure.Printing;

/// <summary>
/// Draws the ESC/POS bytes EscPosBuilder makes the way a 203 dpi printer lays them out: 12x24 dot
/// characters, alignment, bold and double size, feeds and raster images; QR codes and barcodes are
/// drawn as plain boxes with their data.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class EscPosPreview
{
    private const int CharWidth = 12, LineHeight = 24, Margin = 12;

    public static Bitmap Render(byte[] bytes, int paperWidthChars)
    {
        // Registering the code-pages provider is what makes GetEncoding(1258) available on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.GetEncoding(1258);
        // The paper's pixel width is the character count times 12 plus a margin each side; for
        // example, 32 characters give 32*12 + 24 = 408 pixels.
        var width = paperWidthChars * CharWidth + 2 * Margin;
        var rows = new List<(int Height, Action<Bitmap, Graphics, int> Draw)>();
        var text = new List<byte>();
        int align = 0, style = 0, barcodeHeight = 80, qrModule = 4;
        var qrData = string.Empty;

        // Gives the left edge of an item under the current alignment: 1 centres it, 2 puts it
        // against the right margin, and anything else puts it at the left margin. Raster, QR and
        // barcode rows call this while parsing, so they keep the alignment in force at that
        // moment.
        int X(int itemWidth) => align switch { 1 => (width - itemWidth) / 2, 2 => width - Margin - itemWidth, _ => Margin };

        for (var i = 0; i < bytes.Length; i++)
        {
            byte b = bytes[i], next = i + 1 < bytes.Length ? bytes[i + 1] : (byte)0;
            if (b == 0x0A)
            {
                // The bytes since the last line feed become one line, and FormC composes any base
                // letter and combining mark pairs that the decoding yields. Bytes after the last
                // line feed stay in the buffer and are never drawn.
                var line = encoding.GetString(text.ToArray()).Normalize(NormalizationForm.FormC);
                text.Clear();
                // Print-mode bits 0x30 make the line twice as tall with a 40 px font, and bit 0x08
                // makes it bold.
                var (lineAlign, big, bold) = (align, (style & 0x30) != 0, (style & 0x08) != 0);
                rows.Add((big ? 2 * LineHeight : LineHeight, (_, g, y) =>
                {
                    using var font = new Font(FontFamily.GenericMonospace, big ? 40 : 20, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                    var size = g.MeasureString(line, font, PointF.Empty, StringFormat.GenericTypographic);
                    var x = lineAlign switch { 1 => (width - size.Width) / 2, 2 => width - Margin - size.Width, _ => Margin };
                    g.DrawString(line, font, Brushes.Black, x, y, StringFormat.GenericTypographic);
                }));
            }
            else if (b == 0x1B && next is (byte)'@')
            {
                (align, style) = (0, 0);
                // ESC @ resets alignment and style and is two bytes long; the loop's own increment
                // skips the second byte.
                i++;
            }
            else if (b == 0x1B && next is (byte)'a' or (byte)'!' or (byte)'t' or (byte)'d')
            {
                // ESC a, ESC !, ESC t and ESC d each take one argument byte, so three bytes are
                // consumed. ESC t is read past without effect, and ESC d n becomes an empty row n
                // lines tall.
                var n = bytes[i + 2];
                if (next == 'a') align = n;
                if (next == '!') style = n;
                if (next == 'd') rows.Add((n * LineHeight, (_, _, _) => { }));
                i += 2;
            }
            else if (b == 0x1D && next is (byte)'h' or (byte)'w' or (byte)'H')
            {
                // GS h sets the height used by later barcodes; GS w and GS H are skipped over.
                if (next == 'h') barcodeHeight = bytes[i + 2];
                i += 2;
            }
            else if (b == 0x1D && next == 'V')
            {
                // The cut command is treated as four bytes long and draws nothing.
                i += 3;
            }
            else if (b == 0x1D && next == 'v')
            {
                // Reads the GS v 0 header: little-endian bytes per row at offsets 4-5, dot rows at
                // 6-7, and image data from offset 8. For example, 0x30,0x00 and 0x40,0x00 give 48
                // bytes (384 dots) by 64 rows.
                int bytesPerRow = bytes[i + 4] | bytes[i + 5] << 8, height = bytes[i + 6] | bytes[i + 7] << 8, start = i + 8, x0 = X(bytesPerRow * 8);
                rows.Add((height, (canvas, _, y) =>
                {
                    // Each byte holds eight dots with the most significant bit leftmost; dots past
                    // the bitmap's right edge are dropped.
                    for (var row = 0; row < height; row++)
                        for (var col = 0; col < bytesPerRow * 8; col++)
                            if ((bytes[start + row * bytesPerRow + col / 8] & (0x80 >> (col % 8))) != 0 && x0 + col < canvas.Width)
                                canvas.SetPixel(x0 + col, y + row, Color.Black);
                }));
                // Moves i to the last image byte so the loop's increment lands on the next
                // command.
                i = start + bytesPerRow * height - 1;
            }
            else if (b == 0x1D && next == '(' && bytes[i + 2] == 'k')
            {
                // The GS ( k length counts the cn and fn bytes plus the parameters. The whole
                // command is therefore 5 + length bytes, which i += 4 + length and the loop
                // increment cover.
                var length = bytes[i + 3] | bytes[i + 4] << 8;
                // Function 67 sets the module size, and 80 stores data (length minus the cn, fn
                // and m bytes). Function 81 draws the stored data as a box 25 modules a side,
                // captioned with that data.
                var function = bytes[i + 6];
                if (function == 67) qrModule = bytes[i + 7];
                if (function == 80) qrData = Encoding.UTF8.GetString(bytes, i + 8, length - 3);
                if (function == 81)
                {
                    var (side, x0, data) = (qrModule * 25, X(qrModule * 25), qrData);
                    rows.Add((side + LineHeight, (_, g, y) => DrawBox(g, x0, y, side, side, "QR: " + data)));
                }
                i += 4 + length;
            }
            else if (b == 0x1D && next == 'k')
            {
                // The barcode box spans the paper between the margins. The length byte is at
                // offset 3 and the data starts at offset 4, so the command is 4 + length bytes.
                int length = bytes[i + 3], boxWidth = width - 2 * Margin;
                var data = Encoding.ASCII.GetString(bytes, i + 4, length);
                // Data that starts with '{' begins with a two-character code-set selector, which
                // is cut from the caption.
                data = data.StartsWith('{') ? data[2..] : data;
                var (x0, height) = (X(boxWidth), barcodeHeight);
                rows.Add((height + LineHeight, (_, g, y) => DrawBox(g, x0, y, boxWidth, height, data)));
                i += 3 + length;
            }
            else
            {
                text.Add(b);
            }
        }

        // The height is the rows' sum plus a top and bottom margin, and at least one line for a
        // stream that yields no rows.
        var bitmap = new Bitmap(width, Math.Max(LineHeight, rows.Sum(row => row.Height) + 2 * Margin), PixelFormat.Format24bppRgb);
        bitmap.SetResolution(203, 203);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        var top = Margin;
        foreach (var (height, draw) in rows)
        {
            draw(bitmap, graphics, top);
            top += height;
        }
        return bitmap;
    }

    private static void DrawBox(Graphics g, int x, int y, int boxWidth, int boxHeight, string caption)
    {
        using var font = new Font(FontFamily.GenericMonospace, 20, GraphicsUnit.Pixel);
        g.DrawRectangle(Pens.Black, x, y, boxWidth, boxHeight);
        // The caption sits just below the box, in a rectangle at least 12 px wide per caption
        // character.
        g.DrawString(caption, font, Brushes.Black, new RectangleF(x, y + boxHeight + 2, Math.Max(boxWidth, CharWidth * caption.Length), LineHeight));
    }
}
