/*
 * Turns a print template plus order data into one ESC/POS byte stream for a receipt printer.
 * BuildBytes starts the stream with an initialize and code-page command, then renders each section
 * in order. It ends the stream with a feed and a partial cut. Each section goes through
 * AppendSection, which dispatches on the section type and appends byte blocks to a shared list.
 * Text passes through ResolveTokens, which fills {{...}} placeholders from the PrintContext. Item
 * tables are drawn with BillTableHelper layouts.
 */
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models;
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;

namespace WelmeDex.Infrastructure.Printing;

public static class EscPosBuilder
{
    public static byte[] BuildBytes(PrintTemplate template, PrintContext context)
    {
        // One EPSON emitter instance produces every command block, so all blocks in the list share
        // the same command dialect.
        var printer = new EPSON();
        // The width is clamped to at least 40 mm once here and then passed to every section, so
        // all character and pixel widths come from the same value.
        var paperWidth = GetContentPaperWidthMm(template);
        // The initialize and code-page blocks must come first so the printer is reset and has its
        // code page selected before any text bytes arrive.
        var blocks = new List<byte[]>
        {
            printer.Initialize(),
            printer.CodePage(CodePage.WPC1258_VIETNAMESE),
        };

        foreach (var section in GetSectionsForRendering(template))
            AppendSection(blocks, printer, section, paperWidth, template.Type, context);

        // Three blank lines are fed so the last printed line clears the cutter before the partial
        // cut is sent.
        blocks.Add(printer.FeedLines(3));
        blocks.Add(printer.PartialCut());

        // The blocks are concatenated in list order, so the order of Add calls in the helpers is
        // the exact order of commands the printer receives.
        return ByteSplicer.Combine([.. blocks]);
    }

    /// <summary>
    /// Only the default Bill template gets extra sections; every other template is rendered exactly
    /// as stored. The list is copied with ToList, so the inserts never change template.Sections.
    /// Name is inserted before phone, and both land before the first lineItems section, so the
    /// printed order is name, phone, items. The order note goes before the total section.
    /// </summary>
    private static IReadOnlyList<TemplateSection> GetSectionsForRendering(PrintTemplate template)
    {
        if (template.Type != PrintTemplateType.Bill || !template.IsDefault)
            return template.Sections;

        var sections = template.Sections.ToList();
        InsertDefaultSectionBefore(sections, "{{CUSTOMER_NAME}}", "lineItems", new TemplateSection
        {
            Type = "text",
            Text = "Khách hàng: {{CUSTOMER_NAME}}",
            Align = "left",
        });
        InsertDefaultSectionBefore(sections, "{{CUSTOMER_PHONE}}", "lineItems", new TemplateSection
        {
            Type = "text",
            Text = "SĐT: {{CUSTOMER_PHONE}}",
            Align = "left",
        });
        InsertDefaultSectionBefore(sections, "{{ORDER_NOTE}}", "total", new TemplateSection
        {
            Type = "text",
            Text = "Ghi chú: {{ORDER_NOTE}}",
            Align = "left",
        });
        return sections;
    }

    /// <summary>
    /// The section is not added if any existing section's text already mentions the token
    /// (case-insensitive), so a template that places the token itself is left alone. If no section
    /// has targetType, FindIndex gives -1 and the section is appended at the end.
    /// </summary>
    private static void InsertDefaultSectionBefore(List<TemplateSection> sections, string token, string targetType, TemplateSection section)
    {
        if (sections.Any(item => (item.Text ?? string.Empty).Contains(token, StringComparison.OrdinalIgnoreCase)))
            return;

        var targetIndex = sections.FindIndex(item => item.Type.Equals(targetType, StringComparison.OrdinalIgnoreCase));
        sections.Insert(targetIndex < 0 ? sections.Count : targetIndex, section);
    }

    private static void AppendSection(List<byte[]> blocks, EPSON e, TemplateSection section, int paperWidthMm, PrintTemplateType templateType, PrintContext context)
    {
        // The type is lower-cased before matching, so "LineItems" and "lineItems" both reach the
        // "lineitems" case. An unknown type matches no case and prints nothing.
        switch (section.Type.ToLowerInvariant())
        {
            case "text":
                // A text section built around customer or note tokens is dropped when none of
                // those values is present, so no bare "label:" line is printed.
                if (ShouldSkipOptionalTextSection(section, context))
                    break;

                var resolved = ResolveTokens(section.Text, context);
                var rawText = section.Text ?? string.Empty;
                // Sections carrying customer name, phone or order note are wrapped word by word,
                // because those values can be arbitrarily long. All other text goes out as one
                // line.
                if (rawText.Contains("{{ORDER_NOTE}}", StringComparison.OrdinalIgnoreCase)
                    || rawText.Contains("{{CUSTOMER_NAME}}", StringComparison.OrdinalIgnoreCase)
                    || rawText.Contains("{{CUSTOMER_PHONE}}", StringComparison.OrdinalIgnoreCase))
                {
                    AppendWrappedStyledText(blocks, e, resolved, paperWidthMm, section.Align, section.Bold, section.FontSize);
                    break;
                }
                else
                    AppendStyledLine(blocks, e, resolved, section.Align, section.Bold, section.FontSize);
                break;
            case "divider":
                var dividerChar = section.DividerChar;
                // A divider fills the full paper width in characters. It uses the first character
                // of DividerChar, or '-' when that is null or empty.
                var line = new string(string.IsNullOrEmpty(dividerChar) ? '-' : dividerChar[0], GetPaperWidthChars(paperWidthMm));
                AppendStyledLine(blocks, e, line, section.Align, section.Bold, section.FontSize);
                break;
            case "lineitems":
                var tableWidth = GetPaperWidthChars(paperWidthMm);
                // Kitchen tickets that show notes but no prices put the note in its own column.
                // This turns off the unit column and the separate note rows below.
                var kitchenNoteColumn = UseKitchenNoteColumn(templateType, section);
                var showUnit = !kitchenNoteColumn && section.ShowUnit;
                var table = GetTableLayout(tableWidth, showUnit);
                // The layout may leave no room for a unit column at narrow widths, so showUnit is
                // re-checked against table.Unit. Headers and rows then agree on the column count.
                showUnit = showUnit && table.Unit > 0;
                // Kitchen layouts get their own grid separator only when the grid is on. Without
                // the grid, they fall back to the plain table separator.
                var separator = kitchenNoteColumn && section.ShowTableGrid
                    ? BuildKitchenTicketGridSeparator(table)
                    : section.ShowTableGrid ? BuildTableGridSeparator(table, showUnit) : BuildTableSeparator(table, showUnit);

                if (section.ShowTableHeader)
                {
                    // Passing null for the unit-price label when table.Price is 0 means the layout
                    // has no price column at all. An empty string would keep an empty column
                    // instead. The header is printed bold between two separators.
                    var header = kitchenNoteColumn
                        ? section.ShowTableGrid
                            ? BuildKitchenTicketGridDataRow(table, "Mặt hàng", section.ShowQty ? "SL" : string.Empty, "Ghi chú")
                            : BuildKitchenTicketDataRow(table, "Mặt hàng", section.ShowQty ? "SL" : string.Empty, "Ghi chú")
                        : section.ShowTableGrid
                            ? BuildTableGridDataRow(
                                table,
                                "Mặt hàng",
                                section.ShowQty ? "SL" : string.Empty,
                                showUnit ? "ĐVT" : string.Empty,
                                section.ShowPrice && table.Price > 0 ? "Đ.Giá" : null,
                                section.ShowPrice ? "T.Tiền" : string.Empty)
                        : showUnit
                            ? BuildTableDataRow(
                                table,
                                "Mặt hàng",
                                section.ShowQty ? "SL" : string.Empty,
                                "ĐVT",
                                section.ShowPrice && table.Price > 0 ? "Đ.Giá" : null,
                                section.ShowPrice ? "T.Tiền" : string.Empty)
                            : BuildTableDataRow(
                                table,
                                "Mặt hàng",
                                section.ShowQty ? "SL" : string.Empty,
                                section.ShowPrice && table.Price > 0 ? "Đ.Giá" : null,
                                section.ShowPrice ? "T.Tiền" : string.Empty);
                    AppendStyledLine(blocks, e, separator, "left", false, 1);
                    AppendStyledLine(blocks, e, header, "left", true, 1);
                    AppendStyledLine(blocks, e, separator, "left", false, 1);
                }

                foreach (var item in context.Items)
                {
                    // Qty, unit, price and total become empty strings when their column is off,
                    // and price is null. Each row therefore fills the same column slots as the
                    // header.
                    var qty = section.ShowQty ? MoneyFormatter.FormatQuantity(item.Qty) : string.Empty;
                    var unit = showUnit ? item.UnitName.Trim() : string.Empty;
                    var price = section.ShowPrice ? FormatPrice(item.UnitPrice) : null;
                    var total = section.ShowPrice ? FormatMoney(item.LineTotal) : string.Empty;
                    // Table-style rows are used whenever a header or grid is shown. Otherwise each
                    // item becomes a simple name-left, amounts-right line, as built in the else
                    // branch.
                    if (section.ShowTableHeader || section.ShowTableGrid)
                    {
                        var row = kitchenNoteColumn
                            ? section.ShowTableGrid
                                ? BuildKitchenTicketGridDataRow(table, item.ProductName, qty, item.Note.Trim())
                                : BuildKitchenTicketDataRow(table, item.ProductName, qty, item.Note.Trim())
                            : section.ShowTableGrid
                                ? showUnit
                                    ? BuildTableGridDataRow(table, item.ProductName, qty, unit, table.Price > 0 ? price : null, total)
                                    : BuildTableGridDataRow(table, item.ProductName, qty, table.Price > 0 ? price : null, total)
                                : showUnit
                                    ? BuildTableDataRow(table, item.ProductName, qty, unit, table.Price > 0 ? price : null, total)
                                    : BuildTableDataRow(table, item.ProductName, qty, table.Price > 0 ? price : null, total);
                        AppendStyledLine(blocks, e, row, "left", false, 1);
                        if (!kitchenNoteColumn && section.ShowNote && !string.IsNullOrWhiteSpace(item.Note))
                        {
                            // Notes print on their own row under the item, indented and marked
                            // with "*". Kitchen-column layouts already show the note inside the
                            // row, so they skip this.
                            var noteText = "  *" + item.Note.Trim();
                            var noteRow = section.ShowTableGrid ? BuildTableGridNoteRow(noteText, tableWidth) : BuildTableNoteRow(noteText, tableWidth);
                            AppendStyledLine(blocks, e, noteRow, "left", false, 1);
                        }
                        if (section.ShowTableHeader || section.ShowTableGrid)
                            AppendStyledLine(blocks, e, separator, "left", false, 1);
                    }
                    else
                    {
                        // In the plain layout the right side is, for example, "x2 45.000" for
                        // quantity 2 and a formatted line total. Either part is left out when its
                        // flag is off.
                        var suffix = new List<string>();
                        if (section.ShowQty)
                            suffix.Add("x" + MoneyFormatter.FormatQuantity(item.Qty));
                        if (section.ShowPrice)
                            suffix.Add(FormatMoney(item.LineTotal));
                        var itemLine = kitchenNoteColumn
                            ? BuildKitchenTicketDataRow(table, item.ProductName, qty, item.Note.Trim())
                            : BuildLineItem(tableWidth, item.ProductName, string.Join(" ", suffix));
                        AppendStyledLine(blocks, e, itemLine, "left", false, 1);
                        if (!kitchenNoteColumn && section.ShowNote && !string.IsNullOrWhiteSpace(item.Note))
                            AppendStyledLine(blocks, e, "  *" + item.Note.Trim(), "left", false, 1);
                    }
                }
                break;
            case "total":
                // When a discount exists, subtotal and discount lines print above the total one
                // size smaller. The size is clamped to 1, so a size-1 section keeps size 1.
                if (context.Discount > 0)
                {
                    AppendStyledLine(blocks, e, "Tạm tính: " + FormatMoney(context.Subtotal), section.Align, false, Math.Max(1, section.FontSize - 1));
                    AppendStyledLine(blocks, e, "Giảm giá: -" + FormatMoney(context.Discount), section.Align, false, Math.Max(1, section.FontSize - 1));
                }

                // A section with blank Text still prints the total, using the built-in label with
                // the {{TOTAL}} token.
                var totalText = string.IsNullOrWhiteSpace(section.Text) ? "TỔNG CỘNG: {{TOTAL}}" : section.Text;
                AppendStyledLine(blocks, e, ResolveTokens(totalText, context), section.Align, section.Bold, section.FontSize);
                if (context.Discount > 0 && !string.IsNullOrWhiteSpace(context.DiscountNote))
                    AppendStyledLine(blocks, e, context.DiscountNote.Trim(), section.Align, false, Math.Max(1, section.FontSize - 1));
                break;
            case "qrcode":
                // An existing image file takes precedence over QR data. If the path resolves to a
                // readable file, that image is printed and the data is never encoded.
                var qrImagePath = ResolveTokens(section.ImagePath, context);
                if (!string.IsNullOrWhiteSpace(qrImagePath) && File.Exists(qrImagePath))
                {
                    try
                    {
                        var imageBytes = File.ReadAllBytes(qrImagePath);
                        blocks.Add(SetAlignment(e, section.Align));
                        blocks.Add(e.PrintImage(imageBytes, false, true, GetPaperWidthPixels(paperWidthMm), 0));
                        blocks.Add(e.PrintLine(string.Empty));
                    }
                    catch
                    {
                        AppendStyledLine(blocks, e, "[Không thể tải ảnh]", "left", false, 1);
                    }
                    break;
                }

                // Data wins over Text as the QR payload. An empty result after token resolution
                // prints nothing, not an empty code.
                var qrData = ResolveTokens(section.Data ?? section.Text, context);
                if (string.IsNullOrWhiteSpace(qrData))
                    break;

                blocks.Add(SetAlignment(e, section.Align));
                // Model 2 QR with 15% error correction. The size comes from the section's numeric
                // Size through ToQrSize.
                blocks.Add(e.PrintQRCode(qrData, TwoDimensionCodeType.QRCODE_MODEL2, ToQrSize(section.Size), CorrectionLevel2DCode.PERCENT_15));
                blocks.Add(e.PrintLine(string.Empty));
                break;
            case "barcode":
                var barcodeData = ResolveTokens(section.Data ?? section.Text, context);
                if (string.IsNullOrWhiteSpace(barcodeData))
                    break;

                blocks.Add(SetAlignment(e, section.Align));
                // Encoded as CODE128 using code set B. The trailing empty PrintLine moves the
                // paper past the barcode before the next section.
                blocks.Add(e.PrintBarcode(BarcodeType.CODE128, barcodeData, BarcodeCode.CODE_B));
                blocks.Add(e.PrintLine(string.Empty));
                break;
            case "image":
                var imagePath = ResolveTokens(section.ImagePath, context);
                // A missing or blank image path is skipped silently, unlike a load failure below,
                // which prints a placeholder line.
                if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                    break;
                try
                {
                    var imageBytes = File.ReadAllBytes(imagePath);
                    blocks.Add(SetAlignment(e, section.Align));
                    // The image is scaled to the pixel width that GetPaperWidthPixels picks for
                    // the clamped paper width.
                    blocks.Add(e.PrintImage(imageBytes, false, true, GetPaperWidthPixels(paperWidthMm), 0));
                    blocks.Add(e.PrintLine(string.Empty));
                }
                catch
                {
                    AppendStyledLine(blocks, e, "[Không thể tải ảnh]", "left", false, 1);
                }
                break;
            case "spacer":
                // A spacer always feeds at least one line, even when SpacerLines is 0 or negative.
                var lines = Math.Max(1, section.SpacerLines);
                blocks.Add(e.FeedLines(lines));
                break;
        }
    }

    /// <summary>
    /// Alignment and style are re-sent before every line, so a line never inherits state from the
    /// previous block. After bold or double-size text the style is reset to None. A plain line
    /// already sent None through SetStyle.
    /// </summary>
    private static void AppendStyledLine(List<byte[]> blocks, EPSON e, string text, string align, bool bold, int fontSize)
    {
        blocks.Add(SetAlignment(e, align));
        blocks.Add(SetStyle(e, bold, fontSize));
        blocks.Add(e.PrintLine(text));
        if (bold || fontSize >= 2)
            blocks.Add(e.SetStyles(PrintStyle.None));
    }

    private static void AppendWrappedStyledText(List<byte[]> blocks, EPSON e, string text, int paperWidthMm, string align, bool bold, int fontSize)
    {
        // Double-size glyphs take twice the width, so the wrap width is halved for fontSize 2 and
        // above. It is never allowed below 8. Example: 32 characters at double size wraps at 16;
        // 10 characters at double size gives 5, which is raised to 8.
        var wrapWidth = Math.Max(8, GetPaperWidthChars(paperWidthMm) / (fontSize >= 2 ? 2 : 1));
        foreach (var line in WrapText(text, wrapWidth))
            AppendStyledLine(blocks, e, line, align, bold, fontSize);
    }

    /// <summary>
    /// Splits on line breaks first and then on spaces, packing words greedily into rows of at most
    /// width characters. Example with width 5 and "abcdefghijk xy": the long word is cut into
    /// "abcde" and "fghij", then "k" and "xy" join as "k xy". Blank paragraphs add no rows.
    /// </summary>
    private static IReadOnlyList<string> WrapText(string text, int width)
    {
        var rows = new List<string>();
        var source = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        foreach (var paragraph in source)
        {
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var current = string.Empty;
            foreach (var rawWord in words)
            {
                var word = rawWord;
                // A word longer than the width first flushes the pending row, then is cut into
                // width-sized chunks. The remainder, which is at most width long, continues as a
                // normal word.
                while (word.Length > width)
                {
                    if (current.Length > 0)
                    {
                        rows.Add(current);
                        current = string.Empty;
                    }
                    rows.Add(word[..width]);
                    word = word[width..];
                }

                if (word.Length == 0)
                    continue;

                var next = current.Length == 0 ? word : current + " " + word;
                if (next.Length <= width)
                    current = next;
                else
                {
                    rows.Add(current);
                    current = word;
                }
            }

            if (current.Length > 0)
                rows.Add(current);
        }

        // Text with no words still yields one empty row, so the caller prints one blank line
        // instead of nothing.
        return rows.Count == 0 ? [string.Empty] : rows;
    }

    /// <summary>
    /// Returns true only when the text holds at least one optional token and none of them has a
    /// non-blank value. If any one is filled, the line prints and the empty tokens resolve to
    /// nothing. {{NOTE}} is judged by the first item's note, matching how ResolveTokens fills it.
    /// </summary>
    private static bool ShouldSkipOptionalTextSection(TemplateSection section, PrintContext context)
    {
        if (!section.Type.Equals("text", StringComparison.OrdinalIgnoreCase))
            return false;

        var raw = section.Text ?? string.Empty;
        var hasToken = false;
        var hasValue = false;

        if (raw.Contains("{{ORDER_NOTE}}", StringComparison.OrdinalIgnoreCase))
        {
            hasToken = true;
            hasValue |= !string.IsNullOrWhiteSpace(context.OrderNote);
        }

        if (raw.Contains("{{CUSTOMER_NAME}}", StringComparison.OrdinalIgnoreCase))
        {
            hasToken = true;
            hasValue |= !string.IsNullOrWhiteSpace(context.CustomerName);
        }

        if (raw.Contains("{{CUSTOMER_PHONE}}", StringComparison.OrdinalIgnoreCase))
        {
            hasToken = true;
            hasValue |= !string.IsNullOrWhiteSpace(context.CustomerPhone);
        }

        if (raw.Contains("{{NOTE}}", StringComparison.OrdinalIgnoreCase))
        {
            hasToken = true;
            hasValue |= !string.IsNullOrWhiteSpace(context.Items.FirstOrDefault()?.Note);
        }

        return hasToken && !hasValue;
    }

    /// <summary>
    /// Matching is case-insensitive. Null or any unrecognised value falls back to left alignment.
    /// </summary>
    private static byte[] SetAlignment(EPSON e, string align) => align?.ToLowerInvariant() switch
    {
        "center" => e.CenterAlign(),
        "right" => e.RightAlign(),
        _ => e.LeftAlign(),
    };

    private static byte[] SetStyle(EPSON e, bool bold, int fontSize)
    {
        var style = PrintStyle.None;
        if (bold)
            style |= PrintStyle.Bold;
        // Any font size of 2 or more sets both double height and double width. Larger values give
        // no bigger text than 2.
        if (fontSize >= 2)
            style |= PrintStyle.DoubleHeight | PrintStyle.DoubleWidth;

        return e.SetStyles(style);
    }
    /// <summary>
    /// Maps the template's numeric size to the library's size steps: up to 2 is TINY, 3–4 SMALL, 5
    /// NORMAL, 6–7 LARGE, and 8 or more EXTRA. Zero and negative values land on TINY.
    /// </summary>
    private static Size2DCode ToQrSize(int size) =>
        size switch
        {
            <= 2 => Size2DCode.TINY,
            <= 4 => Size2DCode.SMALL,
            <= 5 => Size2DCode.NORMAL,
            <= 7 => Size2DCode.LARGE,
            _ => Size2DCode.EXTRA,
        };

    /// <summary>
    /// These wrappers forward unchanged to BillTableHelper. Column widths, padding and separator
    /// characters are computed there, not here.
    /// </summary>
    private static BillTableHelper.TableLayout GetTableLayout(int w) => BillTableHelper.GetTableLayout(w);
    private static BillTableHelper.TableLayout GetTableLayout(int w, bool showUnit) => BillTableHelper.GetTableLayout(w, showUnit);
    private static string BuildTableSeparator(BillTableHelper.TableLayout t) => BillTableHelper.BuildTableSeparator(t);
    private static string BuildTableSeparator(BillTableHelper.TableLayout t, bool showUnit) => BillTableHelper.BuildTableSeparator(t, showUnit);
    private static string BuildTableGridSeparator(BillTableHelper.TableLayout t) => BillTableHelper.BuildTableGridSeparator(t);
    private static string BuildTableGridSeparator(BillTableHelper.TableLayout t, bool showUnit) => BillTableHelper.BuildTableGridSeparator(t, showUnit);
    private static string BuildTableDataRow(BillTableHelper.TableLayout t, string n, string q, string? p, string total) => BillTableHelper.BuildTableDataRow(t, n, q, p, total);
    private static string BuildTableDataRow(BillTableHelper.TableLayout t, string n, string q, string u, string? p, string total) => BillTableHelper.BuildTableDataRow(t, n, q, u, p, total);
    private static string BuildTableGridDataRow(BillTableHelper.TableLayout t, string n, string q, string? p, string total) => BillTableHelper.BuildTableGridDataRow(t, n, q, p, total);
    private static string BuildTableGridDataRow(BillTableHelper.TableLayout t, string n, string q, string u, string? p, string total) => BillTableHelper.BuildTableGridDataRow(t, n, q, u, p, total);
    private static string BuildKitchenTicketDataRow(BillTableHelper.TableLayout t, string n, string q, string note) => BillTableHelper.BuildKitchenTicketDataRow(t, n, q, note);
    private static string BuildKitchenTicketGridSeparator(BillTableHelper.TableLayout t) => BillTableHelper.BuildKitchenTicketGridSeparator(t);
    private static string BuildKitchenTicketGridDataRow(BillTableHelper.TableLayout t, string n, string q, string note) => BillTableHelper.BuildKitchenTicketGridDataRow(t, n, q, note);
    private static string BuildTableNoteRow(string note, int w) => BillTableHelper.BuildTableNoteRow(note, w);
    private static string BuildTableGridNoteRow(string note, int w) => BillTableHelper.BuildTableGridNoteRow(note, w);
    /// <summary>
    /// True only for kitchen tickets whose section shows notes and hides prices. It decides whether
    /// notes take a table column instead of separate rows.
    /// </summary>
    private static bool UseKitchenNoteColumn(PrintTemplateType templateType, TemplateSection section) =>
        templateType == PrintTemplateType.KitchenTicket
        && section.ShowNote
        && !section.ShowPrice;
    private static string FixedLeft(string text, int width) => BillTableHelper.FixedLeft(text, width);
    private static string FixedRight(string text, int width) => BillTableHelper.FixedRight(text, width);

    /// <summary>
    /// Places the name on the left and rightText flush right on a line of the given width. A blank
    /// name prints as "Món". Example: width 32 and right "x2 45.000" (9 characters) gives a left
    /// width of 22; the name is trimmed to 22, padded to 23, and the right text follows.
    /// </summary>
    private static string BuildLineItem(int width, string name, string rightText)
    {
        var displayName = string.IsNullOrWhiteSpace(name) ? "Món" : name.Trim();
        if (string.IsNullOrWhiteSpace(rightText))
            return TrimToWidth(displayName, width);

        var right = rightText.Trim();
        // One column is reserved as a gap between name and amounts. The name keeps at least 8
        // characters, however long the right side is.
        var leftWidth = Math.Max(8, width - right.Length - 1);
        return TrimToWidth(displayName, leftWidth).PadRight(width - right.Length) + right;
    }

    private static int GetPaperWidthChars(int paperWidthMm) => BillTableHelper.GetPaperWidthChars(paperWidthMm);

    /// <summary>
    /// Paper width is raised to 40 mm when the template stores anything smaller, including 0.
    /// </summary>
    private static int GetContentPaperWidthMm(PrintTemplate template) =>
        Math.Max(40, template.PaperWidthMm);

    /// <summary>
    /// Chooses the pixel width handed to PrintImage from the clamped paper width. For example, 58
    /// mm gives 384 and 80 mm gives 576. Because of the 40 mm clamp upstream, the first branch is
    /// reached only at exactly 40.
    /// </summary>
    private static int GetPaperWidthPixels(int paperWidthMm) =>
        paperWidthMm switch
        {
            <= 40 => 280,
            <= 58 => 384,
            <= 70 => 512,
            _ => 576,
        };

    /// <summary>
    /// Text that is too long is cut to width - 3 characters plus "...", so "Bánh mì thịt" at width
    /// 8 becomes "Bánh ...". With width 3 or less there is no room for the ellipsis, so the text is
    /// cut bare.
    /// </summary>
    private static string TrimToWidth(string text, int width)
    {
        var value = text.Trim();
        if (value.Length <= width)
            return value;
        if (width <= 3)
            return value[..width];
        return value[..(width - 3)] + "...";
    }

    private static string FormatPrice(decimal value) => BillTableHelper.FormatPrice(value);
    private static string FormatMoney(decimal value) => BillTableHelper.FormatMoney(value);

    /// <summary>
    /// Each token is replaced by ordinal, case-sensitive string.Replace, in the order listed.
    /// Per-item tokens read only the first item in ctx.Items. Null or empty input returns an empty
    /// string.
    /// </summary>
    private static string ResolveTokens(string? template, PrintContext ctx)
    {
        if (string.IsNullOrEmpty(template))
            return string.Empty;

        var firstItem = ctx.Items.FirstOrDefault();
        return template
            .Replace("{{SHOP_NAME}}", ctx.ShopName)
            .Replace("{{SHOP_ADDRESS}}", ctx.ShopAddress)
            .Replace("{{SHOP_PHONE}}", ctx.ShopPhone)
            .Replace("{{TABLE_NAME}}", ctx.TableName)
            .Replace("{{ZONE_NAME}}", ctx.ZoneName)
            .Replace("{{ORDER_ID}}", ctx.OrderId)
            .Replace("{{ORDER_DATE}}", ctx.OrderDate.ToString("dd/MM/yyyy HH:mm"))
            .Replace("{{PRINT_DATETIME}}", ctx.PrintedAt.ToString("dd/MM/yyyy HH:mm"))
            .Replace("{{PRINT_DATE}}", ctx.PrintedAt.ToString("dd/MM/yyyy HH:mm"))
            .Replace("{{CASHIER}}", ctx.Cashier)
            .Replace("{{TOTAL}}", FormatMoney(ctx.Total))
            .Replace("{{SUBTOTAL}}", FormatMoney(ctx.Subtotal))
            .Replace("{{DISCOUNT}}", FormatMoney(ctx.Discount))
            .Replace("{{DISCOUNT_NOTE}}", ctx.DiscountNote)
            .Replace("{{ORDER_NOTE}}", ctx.OrderNote)
            .Replace("{{LINE_ITEMS}}", string.Join(", ", ctx.Items.Select(i => i.ProductName)))
            .Replace("{{PRODUCT_NAME}}", firstItem?.ProductName ?? string.Empty)
            .Replace("{{PRODUCT_CODE}}", firstItem?.ProductSku ?? firstItem?.ProductBarcode ?? string.Empty)
            .Replace("{{PRODUCT_SKU}}", firstItem?.ProductSku ?? string.Empty)
            .Replace("{{PRODUCT_BARCODE}}", firstItem?.ProductBarcode ?? string.Empty)
            .Replace("{{UNIT_NAME}}", firstItem?.UnitName ?? string.Empty)
            .Replace("{{QTY}}", firstItem is null ? "0" : MoneyFormatter.FormatQuantity(firstItem.Qty))
            .Replace("{{PRODUCT_PRICE}}", firstItem is null ? string.Empty : FormatMoney(firstItem.UnitPrice))
            .Replace("{{UNIT_PRICE}}", FormatMoney(firstItem?.UnitPrice ?? 0))
            .Replace("{{LINE_TOTAL}}", FormatMoney(firstItem?.LineTotal ?? 0))
            .Replace("{{NOTE}}", firstItem?.Note ?? string.Empty)
            .Replace("{{LOGO_PATH}}", ctx.LogoPath)
            .Replace("{{SHOP_TAX_CODE}}", ctx.TaxCode)
            .Replace("{{SHOP_WIFI}}", ctx.WifiPassword)
            .Replace("{{CUSTOMER_NAME}}", ctx.CustomerName)
            .Replace("{{CUSTOMER_ADDRESS}}", ctx.CustomerAddress)
            .Replace("{{CUSTOMER_PHONE}}", ctx.CustomerPhone)
            .Replace("{{ITEM_INDEX}}", ctx.ItemIndex > 0 ? ctx.ItemIndex.ToString() : string.Empty)
            .Replace("{{ITEM_COUNT}}", ctx.ItemCount > 0 ? ctx.ItemCount.ToString() : string.Empty)
            .Replace("{{ITEM_SEQUENCE}}", ctx.ItemSequence)
            .Replace("{{LABEL_INDEX}}", ctx.ItemIndex > 0 ? ctx.ItemIndex.ToString() : string.Empty)
            .Replace("{{LABEL_COUNT}}", ctx.ItemCount > 0 ? ctx.ItemCount.ToString() : string.Empty)
            .Replace("{{LABEL_SEQUENCE}}", ctx.ItemSequence);
    }
}
