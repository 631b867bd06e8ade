/*
 * Turns report rows into arrays of cell values and writes them to a file. The Excel path keeps
 * numbers numeric and formats them in the sheet, while the PDF path first turns every cell into
 * display text. Both layouts start with the title and period, then the header row, then one line
 * per report row. The PDF repeats the title and headers on each new page.
 */
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using WelmeDex.Core.Formatting;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Writes the revenue and best-seller reports as an Excel sheet (ClosedXML) or a PDF table
/// (PDFsharp, with the Windows fonts), a title line with the period, a header row and the rows.
/// </summary>
public static class ReportExportService
{
    private static readonly string[] RevenueHeaders = ["Ngày", "Số đơn", "Doanh thu", "Tiền mặt", "Chuyển khoản", "Ghi nợ", "Giá vốn", "Lợi nhuận gộp"];
    private static readonly string[] TopProductHeaders = ["Sản phẩm", "Danh mục", "Đơn vị", "Số lượng", "Doanh thu"];

    public static void ExportRevenueExcel(string path, IEnumerable<RetailDailyRevenueReportRow> rows, DateTime from, DateTime to) =>
        WriteExcel(path, Title("BÁO CÁO DOANH THU", from, to), RevenueHeaders, rows.Select(RevenueCells));

    public static void ExportRevenuePdf(string path, IEnumerable<RetailDailyRevenueReportRow> rows, DateTime from, DateTime to) =>
        WritePdf(path, Title("BÁO CÁO DOANH THU", from, to), RevenueHeaders, rows.Select(row => RevenueCells(row).Select(Display).ToArray()));

    public static void ExportTopProductsExcel(string path, IEnumerable<RetailProductSalesReportRow> rows, DateTime from, DateTime to) =>
        WriteExcel(path, Title("SẢN PHẨM BÁN CHẠY", from, to), TopProductHeaders, rows.Select(TopProductCells));

    public static void ExportTopProductsPdf(string path, IEnumerable<RetailProductSalesReportRow> rows, DateTime from, DateTime to) =>
        WritePdf(path, Title("SẢN PHẨM BÁN CHẠY", from, to), TopProductHeaders, rows.Select(row => TopProductCells(row).Select(Display).ToArray()));

    /// <summary>
    /// The cell order must match RevenueHeaders position by position; nothing else links the
    /// headers to these fields.
    /// </summary>
    private static object[] RevenueCells(RetailDailyRevenueReportRow row) =>
        [row.DateDisplay, row.OrderCount, row.Revenue, row.CashAmount, row.TransferAmount, row.DebtAmount, row.CostOfGoods, row.GrossProfit];

    private static object[] TopProductCells(RetailProductSalesReportRow row) =>
        [row.ProductName, row.CategoryName, row.UnitName, row.QtySold, row.GrossSales];

    /// <summary>
    /// Both dates print as dd/MM/yyyy, joined by a dash after the report name.
    /// </summary>
    private static string Title(string name, DateTime from, DateTime to) => $"{name} {from:dd/MM/yyyy} - {to:dd/MM/yyyy}";

    /// <summary>
    /// Decimals use the shared money number format, while ints and text go through the display
    /// culture.
    /// </summary>
    private static string Display(object cell) => cell switch
    {
        decimal amount => MoneyFormatter.FormatNumber(amount),
        _ => Convert.ToString(cell, MoneyFormatter.DisplayCulture) ?? string.Empty,
    };

    private static void WriteExcel(string path, string title, string[] headers, IEnumerable<object[]> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Báo cáo");
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        for (var column = 0; column < headers.Length; column++)
        {
            sheet.Cell(3, column + 1).Value = headers[column];
            sheet.Cell(3, column + 1).Style.Font.Bold = true;
        }

        // Row 1 holds the title and row 3 the headers, leaving row 2 empty; data starts at row 4.
        var rowNumber = 4;
        foreach (var row in rows)
        {
            for (var column = 0; column < row.Length; column++)
            {
                var cell = sheet.Cell(rowNumber, column + 1);
                // Ints are widened to decimal so both numeric types share one format, with
                // thousands separators and up to three decimals, so 1234.5 shows as 1,234.5.
                if (row[column] is decimal or int)
                {
                    cell.Value = Convert.ToDecimal(row[column]);
                    cell.Style.NumberFormat.Format = "#,##0.###";
                }
                else
                {
                    cell.Value = Convert.ToString(row[column]) ?? string.Empty;
                }
            }

            rowNumber++;
        }

        // Widths are fitted after all rows are written, so the widest value in each column counts.
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
    }

    private static void WritePdf(string path, string title, string[] headers, IEnumerable<string[]> rows)
    {
        // PDFsharp is told to use the installed Windows fonts so that Arial can be found; this
        // setting applies to the whole process.
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        using var document = new PdfDocument();
        var font = new XFont("Arial", 9);
        var bold = new XFont("Arial", 9, XFontStyleEx.Bold);
        const double margin = 36, lineHeight = 16;
        PdfPage page = null!;
        XGraphics graphics = null!;
        double y = 0, columnWidth = 0;

        // Disposes the previous page's graphics before starting a landscape page, then draws the
        // title and the bold header row so every page begins with them.
        void NewPage()
        {
            graphics?.Dispose();
            page = document.AddPage();
            page.Orientation = PdfSharp.PageOrientation.Landscape;
            graphics = XGraphics.FromPdfPage(page);
            // Columns share the width inside the margins equally: a page 800 points wide with 8
            // headers gives (800 - 72) / 8 = 91 points each.
            columnWidth = (page.Width.Point - 2 * margin) / headers.Length;
            y = margin;
            graphics.DrawString(title, new XFont("Arial", 13, XFontStyleEx.Bold), XBrushes.Black, margin, y);
            y += 2 * lineHeight;
            DrawRow(headers, bold);
        }

        void DrawRow(string[] cells, XFont rowFont)
        {
            for (var column = 0; column < cells.Length; column++)
                graphics.DrawString(cells[column], rowFont, XBrushes.Black, new XRect(margin + column * columnWidth, y, columnWidth - 4, lineHeight), XStringFormats.TopLeft);
            y += lineHeight;
        }

        NewPage();
        foreach (var row in rows)
        {
            // A new page starts when the next line would cross the bottom margin.
            if (y + lineHeight > page.Height.Point - margin) NewPage();
            DrawRow(row, font);
        }

        // Only the last page's graphics are still open here; NewPage disposed the earlier ones.
        graphics.Dispose();
        document.Save(path);
    }
}
