/*
 * Reads the first worksheet of an .xlsx file straight from its zip parts and turns it into product
 * preview rows, then saves the rows the user accepts. BuildPreview parses the sheet, uses the
 * first non-empty row as the header and maps it to the name, category and unit columns through
 * diacritic-free header aliases. It then marks each data row as ready, invalid or duplicate
 * against stored products and against earlier rows in the same file. ImportRows takes those
 * preview rows afterwards and, row by row, finds or creates the category and unit, adds the
 * product, reads it back and saves a default variant with a generated code.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Services;

// 1. Service quản lý import sản phẩm
// 1.1. Đọc file Excel định dạng .xlsx và chuẩn bị dữ liệu xem trước để người dùng review trước khi lưu
// 1.2. Khi commit sẽ tự động tạo nhóm sản phẩm (category) và đơn vị tính (unit) nếu chưa tồn tại, sau đó lưu sản phẩm vào DB sử dụng repository
//       có sẵn. Sản phẩm được import sẽ có các thông tin cơ bản: tên, nhóm, đơn vị tính, giá mặc định = 0, loại sản phẩm = product
// 1.3. Trùng lặp sẽ được kiểm tra theo tên sản phẩm trong cùng nhóm (không phân biệt hoa thường, bỏ dấu tiếng Việt)

public sealed class ProductImportService
{
    /// <summary>
    /// Source for categories, units and products; every lookup and insert during preview and import
    /// goes through it.
    /// </summary>
    private readonly IProductRepository _repo;
    /// <summary>
    /// Generates product codes and saves the default variant attached to each imported product.
    /// </summary>
    private readonly ProductVariantDataService _variantService;

    public ProductImportService(IProductRepository repo, ProductVariantDataService variantService)
    {
        _repo = repo;
        _variantService = variantService;
    }

    /// <summary>
    /// Loads categories, units and existing products once, so each row is checked against in-memory
    /// sets rather than the repository. Throws when the sheet has a header but no data rows.
    /// </summary>
    public ProductImportPreview BuildPreview(string filePath)
    {
        var rows = ReadRows(filePath);
        if (rows.Count == 0)
            throw new InvalidOperationException("File Excel không có dữ liệu sản phẩm.");

        // Grouping before ToDictionary keeps two stored categories whose names normalize alike,
        // such as "Đồ uống" and "do uong" (both "douong"), from throwing on a duplicate key; the
        // first one wins.
        var categoryLookup = _repo.GetCategories(orderVisibleOnly: false)
            .GroupBy(item => NormalizeKey(item.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var unitLookup = _repo.GetUnits()
            .GroupBy(item => NormalizeKey(item.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Keys have the form "category|name" built from each stored product's own name and
        // category name.
        var existingProducts = _repo.GetByCategory(0, orderVisibleOnly: false)
            .Select(item => BuildProductKey(item.Name, item.CategoryName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var preview = new ObservableCollection<ProductImportRowViewModel>();
        var seenInFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The category and unit sets are copies that grow while rows are checked. A new category
        // used by several rows is therefore flagged for creation only on the first ready row that
        // uses it.
        var knownCategories = new HashSet<string>(categoryLookup.Keys, StringComparer.OrdinalIgnoreCase);
        var knownUnits = new HashSet<string>(unitLookup.Keys, StringComparer.OrdinalIgnoreCase);

        foreach (var raw in rows)
        {
            preview.Add(BuildPreviewRow(raw, existingProducts, seenInFile, knownCategories, knownUnits));
        }

        return new ProductImportPreview(filePath, preview);
    }

    /// <summary>
    /// Each row runs in its own try block, so one failing row is marked failed and counted while
    /// the remaining rows still run. The three counts add up to the number of rows passed in.
    /// </summary>
    public ProductImportCommitResult ImportRows(IEnumerable<ProductImportRowViewModel> rows)
    {
        var successCount = 0;
        var skippedCount = 0;
        var failedCount = 0;
        var importedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            // Rows that cannot be imported, including invalid and duplicate preview rows, are
            // counted as skipped without touching the repository.
            if (!row.CanImport)
            {
                skippedCount++;
                continue;
            }

            try
            {
                // Category and unit are resolved before the duplicate check. The key below is
                // built from the stored category name, which normalizes to the same value as the
                // cell text.
                var category = FindOrCreateCategory(row.Category);
                var unit = FindOrCreateUnit(row.Unit);

                var productKey = BuildProductKey(row.Name, category.Name);
                // The repository is queried again here because the data may have changed since the
                // preview was built. importedKeys also catches rows repeated within this batch.
                if (ProductExists(productKey) || importedKeys.Contains(productKey))
                {
                    row.MarkSkipped("Trùng sản phẩm trong nhóm, đã bỏ qua.");
                    skippedCount++;
                    continue;
                }

                // The code is taken before the product is saved and is later passed as both code
                // arguments of the default variant.
                var productCode = _variantService.GenerateNextProductCode();

                _repo.AddProduct(new Product
                {
                    Name = row.Name,
                    Price = 0m,
                    ImportPrice = 0m,
                    Price2 = 0m,
                    Price3 = 0m,
                    Price4 = 0m,
                    ProductType = 2,
                    CategoryId = category.Id,
                    CategoryExternalId = category.ExternalId,
                    CategoryName = category.Name,
                    UnitId = unit.Id,
                    UnitExternalId = unit.ExternalId,
                    UnitName = unit.Name,
                    CreatedByExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty
                });

                // The new product is found again by trimmed name and category ExternalId, compared
                // case-insensitively, to get its ExternalId. If no match is found, the exception
                // sends the row to the catch block as failed.
                var savedProduct = _repo.GetByCategory(0, orderVisibleOnly: false)
                                       .FirstOrDefault(product =>
                                           string.Equals(product.Name.Trim(), row.Name.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                           string.Equals(product.CategoryExternalId.Trim(), category.ExternalId.Trim(), StringComparison.OrdinalIgnoreCase))
                                   ?? throw new InvalidOperationException($"Không đọc lại được sản phẩm vừa import '{row.Name}'.");

                _variantService.SaveDefaultVariant(savedProduct.ExternalId, productCode, productCode, null);

                importedKeys.Add(productKey);
                row.MarkImported();
                successCount++;
            }
            catch (Exception ex)
            {
                row.MarkFailed(ex.Message);
                failedCount++;
            }
        }

        return new ProductImportCommitResult(successCount, skippedCount, failedCount);
    }

    /// <summary>
    /// Queries the repository on every call, so a category created for an earlier row is found for
    /// later rows. After inserting, it reads the list again to return the stored entity with its Id
    /// and ExternalId.
    /// </summary>
    private ProductCategory FindOrCreateCategory(string name)
    {
        var normalized = NormalizeKey(name);
        var existing = _repo.GetCategories(orderVisibleOnly: false)
                            .FirstOrDefault(item => NormalizeKey(item.Name) == normalized);
        if (existing is not null)
            return existing;

        _repo.AddCategory(new ProductCategory
        {
            Name = name.Trim(),
            CreatedByExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty
        });

        return _repo.GetCategories(orderVisibleOnly: false)
                   .FirstOrDefault(item => NormalizeKey(item.Name) == normalized)
               ?? throw new InvalidOperationException($"Không tạo được nhóm sản phẩm '{name}'.");
    }

    /// <summary>
    /// Same find, insert and re-read sequence as for categories, applied to units.
    /// </summary>
    private ProductUnit FindOrCreateUnit(string name)
    {
        var normalized = NormalizeKey(name);
        var existing = _repo.GetUnits().FirstOrDefault(item => NormalizeKey(item.Name) == normalized);
        if (existing is not null)
            return existing;

        _repo.AddUnit(new ProductUnit
        {
            Name = name.Trim(),
            CreatedByExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty
        });

        return _repo.GetUnits().FirstOrDefault(item => NormalizeKey(item.Name) == normalized)
               ?? throw new InvalidOperationException($"Không tạo được đơn vị tính '{name}'.");
    }

    /// <summary>
    /// Scans every product returned by the repository for each row, comparing normalized
    /// "category|name" keys.
    /// </summary>
    private bool ProductExists(string productKey)
    {
        return _repo.GetByCategory(0, orderVisibleOnly: false)
            .Any(item => BuildProductKey(item.Name, item.CategoryName)
                .Equals(productKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Decides the state of one preview row. It mutates seenInFile and the known sets only for
    /// ready rows, so later rows in the file see the categories, units and keys those rows
    /// introduce.
    /// </summary>
    private static ProductImportRowViewModel BuildPreviewRow(RawProductImportRow raw, ISet<string> existingProducts,
        ISet<string> seenInFile, ISet<string> knownCategories, ISet<string> knownUnits)
    {
        // Cell text has whitespace runs collapsed and trimmed before validation, so a cell holding
        // only spaces counts as missing.
        var row = new ProductImportRowViewModel
        {
            RowNumber = raw.RowNumber,
            Name = NormalizeText(raw.Get(ProductImportColumn.Name)),
            Category = NormalizeText(raw.Get(ProductImportColumn.Category)),
            Unit = NormalizeText(raw.Get(ProductImportColumn.Unit))
        };

        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(row.Name))
            errors.Add("Thiếu tên sản phẩm");
        if (string.IsNullOrWhiteSpace(row.Category))
            errors.Add("Thiếu nhóm sản phẩm");
        if (string.IsNullOrWhiteSpace(row.Unit))
            errors.Add("Thiếu đơn vị tính");

        // These flags are set even on rows that turn out invalid, as long as the category or unit
        // cell itself is filled.
        row.WillCreateCategory = !string.IsNullOrWhiteSpace(row.Category) && !knownCategories.Contains(NormalizeKey(row.Category));
        row.WillCreateUnit = !string.IsNullOrWhiteSpace(row.Unit) && !knownUnits.Contains(NormalizeKey(row.Unit));

        // The key is built even when a part is empty but is only used when the row has no errors.
        var productKey = BuildProductKey(row.Name, row.Category);
        if (errors.Count == 0)
        {
            if (existingProducts.Contains(productKey) || seenInFile.Contains(productKey))
            {
                row.MarkDuplicate("Trùng tên sản phẩm trong cùng nhóm, sẽ bỏ qua.");
            }
            else
            {
                seenInFile.Add(productKey);
                knownCategories.Add(NormalizeKey(row.Category));
                knownUnits.Add(NormalizeKey(row.Unit));
                row.MarkReady();
            }
        }
        else
        {
            row.MarkInvalid(string.Join("; ", errors.Distinct()));
        }

        return row;
    }

    /// <summary>
    /// Validates path and extension, then opens the file as a zip. The header is the
    /// lowest-numbered row with any non-blank cell; later rows are kept only when at least one of
    /// the mapped columns is non-blank.
    /// </summary>
    private static IReadOnlyList<RawProductImportRow> ReadRows(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Không tìm thấy file Excel.", filePath);

        if (!filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Chỉ hỗ trợ file Excel định dạng .xlsx.");

        using var archive = ZipFile.OpenRead(filePath);
        var sharedStrings = ReadSharedStrings(archive);
        var worksheetEntry = ResolveFirstWorksheet(archive);
        var sheetDocument = XDocument.Load(worksheetEntry.Open());
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        // Rows without an "r" attribute get number 0 and sort first, so such a row would be taken
        // as the header.
        var parsedRows = sheetDocument.Descendants(ns + "row")
                                      .Select(row => ParseWorksheetRow(row, sharedStrings, ns))
                                      .Where(row => row.Cells.Values.Any(value => !string.IsNullOrWhiteSpace(value)))
                                      .OrderBy(row => row.RowNumber)
                                      .ToList();

        if (parsedRows.Count == 0)
            return Array.Empty<RawProductImportRow>();

        // Throws through ValidateRequiredColumns when the header lacks any of the three required
        // columns.
        var headerRow = parsedRows.First();
        var columnMap = BuildColumnMap(headerRow);
        ValidateRequiredColumns(columnMap);

        var rows = new List<RawProductImportRow>();
        foreach (var parsedRow in parsedRows.Skip(1))
        {
            var values = new Dictionary<ProductImportColumn, string>();
            foreach (var (column, index) in columnMap)
                values[column] = parsedRow.Cells.TryGetValue(index, out var cellValue) ? cellValue : string.Empty;

            // A row with text only in unmapped columns passes the earlier filter but is dropped
            // here.
            if (values.Values.All(string.IsNullOrWhiteSpace))
                continue;

            rows.Add(new RawProductImportRow(parsedRow.RowNumber, values));
        }

        return rows;
    }

    /// <summary>
    /// The list position equals the shared-string index used by "s" cells. Joining every "t" under
    /// an "si" merges rich-text runs into one string. Without a sharedStrings part, the list is
    /// empty.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
            return new List<string>();

        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var document = XDocument.Load(entry.Open());
        return document.Descendants(ns + "si")
                       .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value)))
                       .ToList();
    }

    /// <summary>
    /// Follows the first sheet element's relationship id into workbook.xml.rels to find its part. A
    /// target of "worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml"; any other form, such
    /// as "/xl/worksheets/sheet2.xml", keeps only the file name under "xl/worksheets/". Falls back
    /// to sheet1.xml when any step fails.
    /// </summary>
    private static ZipArchiveEntry ResolveFirstWorksheet(ZipArchive archive)
    {
        var workbookEntry = archive.GetEntry("xl/workbook.xml");
        var relsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");
        if (workbookEntry is not null && relsEntry is not null)
        {
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace relNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace pkgRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

            var workbook = XDocument.Load(workbookEntry.Open());
            // The first tab is the first sheet listed in the workbook; sheetId only tells when a
            // sheet was added, not where its tab stands.
            var firstSheet = workbook.Descendants(ns + "sheet").FirstOrDefault();
            var relationshipId = firstSheet?.Attribute(relNs + "id")?.Value;
            if (!string.IsNullOrWhiteSpace(relationshipId))
            {
                var rels = XDocument.Load(relsEntry.Open());
                var target = rels.Descendants(pkgRelNs + "Relationship")
                                 .FirstOrDefault(item => string.Equals(item.Attribute("Id")?.Value, relationshipId, StringComparison.OrdinalIgnoreCase))
                                 ?.Attribute("Target")?.Value;

                if (!string.IsNullOrWhiteSpace(target))
                {
                    var normalizedTarget = target.Replace('\\', '/').TrimStart('/');
                    var fullTargetPath = normalizedTarget.StartsWith("worksheets/", StringComparison.OrdinalIgnoreCase)
                        ? $"xl/{normalizedTarget}"
                        : $"xl/worksheets/{Path.GetFileName(normalizedTarget)}";
                    var targetEntry = archive.GetEntry(fullTargetPath);
                    if (targetEntry is not null)
                        return targetEntry;
                }
            }
        }

        return archive.GetEntry("xl/worksheets/sheet1.xml")
               ?? throw new InvalidOperationException("Không tìm thấy worksheet đầu tiên trong file Excel.");
    }

    private static ParsedWorksheetRow ParseWorksheetRow(XElement row, IReadOnlyList<string> sharedStrings, XNamespace ns)
    {
        // A missing row number becomes 0.
        var rowNumber = (int?)row.Attribute("r") ?? 0;
        var cells = new Dictionary<int, string>();

        foreach (var cell in row.Elements(ns + "c"))
        {
            var reference = cell.Attribute("r")?.Value ?? string.Empty;
            // Cells without a usable reference get index 0 and are left out of the row.
            var columnIndex = GetColumnIndex(reference);
            if (columnIndex <= 0)
                continue;

            cells[columnIndex] = ReadCellValue(cell, sharedStrings, ns);
        }

        return new ParsedWorksheetRow(rowNumber, cells);
    }

    /// <summary>
    /// "s" cells resolve through the shared-string list, returning empty for a bad or out-of-range
    /// index. "inlineStr" cells join their "t" text. All other cells return the raw "v" text, so
    /// numbers come back as their invariant text form.
    /// </summary>
    private static string ReadCellValue(XElement cell, IReadOnlyList<string> sharedStrings, XNamespace ns)
    {
        var cellType = cell.Attribute("t")?.Value;
        if (string.Equals(cellType, "s", StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(cell.Element(ns + "v")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ||
                index < 0 || index >= sharedStrings.Count)
            {
                return string.Empty;
            }

            return sharedStrings[index];
        }

        if (string.Equals(cellType, "inlineStr", StringComparison.OrdinalIgnoreCase))
            return string.Concat(cell.Descendants(ns + "t").Select(t => t.Value));

        return cell.Element(ns + "v")?.Value ?? string.Empty;
    }

    /// <summary>
    /// Turns the letter prefix of a cell reference into a 1-based column number in base 26: "C5"
    /// gives 3, "AB12" gives 1×26+2 = 28, and a reference with no letters gives 0.
    /// </summary>
    private static int GetColumnIndex(string reference)
    {
        var letters = new string(reference.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        var index = 0;
        foreach (var ch in letters)
            index = index * 26 + (ch - 'A' + 1);

        return index;
    }

    /// <summary>
    /// A header matching an alias maps to its column number. When two headers match the same
    /// column, the leftmost one wins, since cells are keyed and inserted in column order.
    /// </summary>
    private static Dictionary<ProductImportColumn, int> BuildColumnMap(ParsedWorksheetRow headerRow)
    {
        var map = new Dictionary<ProductImportColumn, int>();

        foreach (var (index, value) in headerRow.Cells)
        {
            var normalized = NormalizeHeader(value);
            if (HeaderMap.TryGetValue(normalized, out var column) && !map.ContainsKey(column))
                map[column] = index;
        }

        return map;
    }

    /// <summary>
    /// Reports all missing required columns in one message, using their display names.
    /// </summary>
    private static void ValidateRequiredColumns(IReadOnlyDictionary<ProductImportColumn, int> columnMap)
    {
        var missing = new[] { ProductImportColumn.Name, ProductImportColumn.Category, ProductImportColumn.Unit }
            .Where(column => !columnMap.ContainsKey(column))
            .Select(GetColumnDisplayName)
            .ToList();

        if (missing.Count > 0)
            throw new InvalidOperationException($"File Excel thiếu cột bắt buộc: {string.Join(", ", missing)}");
    }

    private static string GetColumnDisplayName(ProductImportColumn column)
    {
        return column switch
        {
            ProductImportColumn.Name => "Tên sản phẩm",
            ProductImportColumn.Category => "Danh mục sản phẩm",
            ProductImportColumn.Unit => "Đơn vị tính",
            _ => column.ToString()
        };
    }

    /// <summary>
    /// Combines normalized category and name as "category|name". For example, "Đồ Uống" with "Cà
    /// phê sữa" gives "douong|caphesua". The separator cannot appear inside either part because
    /// normalization keeps only letters and digits.
    /// </summary>
    private static string BuildProductKey(string name, string category)
    {
        return $"{NormalizeKey(category)}|{NormalizeKey(name)}";
    }

    /// <summary>
    /// Null becomes empty; any run of whitespace, including tabs and line breaks, becomes a single
    /// space.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
    }

    private static string NormalizeKey(string? value)
    {
        return NormalizeHeader(value);
    }

    /// <summary>
    /// Lowercases the text, decomposes it, drops the combining accent marks and keeps only letters
    /// and digits. "đ" is mapped to "d" by hand because it has no decomposed form. For example,
    /// "Đơn vị tính (*)" gives "donvitinh" and "ĐVT" gives "dvt".
    /// </summary>
    private static string NormalizeHeader(string? value)
    {
        var normalized = NormalizeText(value).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);

        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark)
                continue;

            if (char.IsLetterOrDigit(ch))
                builder.Append(ch == 'đ' ? 'd' : ch);
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Keys are already in NormalizeHeader form, so any spelling, casing or accenting of these
    /// headers matches.
    /// </summary>
    private static readonly Dictionary<string, ProductImportColumn> HeaderMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tensanpham"] = ProductImportColumn.Name,
        ["tenhang"] = ProductImportColumn.Name,
        ["tenmon"] = ProductImportColumn.Name,
        ["sanpham"] = ProductImportColumn.Name,
        ["mathang"] = ProductImportColumn.Name,
        ["nhomsanpham"] = ProductImportColumn.Category,
        ["nhomhang"] = ProductImportColumn.Category,
        ["nhom"] = ProductImportColumn.Category,
        ["danhmuc"] = ProductImportColumn.Category,
        ["danhmucsanpham"] = ProductImportColumn.Category,
        ["donvitinh"] = ProductImportColumn.Unit,
        ["dvt"] = ProductImportColumn.Unit,
        ["donvi"] = ProductImportColumn.Unit
    };

    /// <summary>
    /// Cells are keyed by 1-based column number; columns without a cell are absent.
    /// </summary>
    private sealed record ParsedWorksheetRow(int RowNumber, Dictionary<int, string> Cells);
    private sealed record RawProductImportRow(int RowNumber, IReadOnlyDictionary<ProductImportColumn, string> Values)
    {
        /// <summary>
        /// Returns empty for a column that was not mapped, so callers never see null.
        /// </summary>
        public string Get(ProductImportColumn column) => Values.TryGetValue(column, out var value) ? value : string.Empty;
    }
}
