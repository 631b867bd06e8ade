/*
 * Reads the first worksheet of an .xlsx file by opening it as a zip archive and parsing its XML
 * parts directly, maps header cells to product fields by accent-free names, and turns each data
 * row into a preview row with validation messages. BuildPreview runs first: it loads the
 * repository's categories, units and products once and marks each row ready, duplicate or invalid.
 * ImportRows then takes those rows, checks duplicates against the repository again, creates
 * missing categories and units, and adds products. Both stages compare names through one
 * normalized "category|name" key, so spelling differences of case, accents, spaces and punctuation
 * count as the same product.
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

/// <summary>
/// Holds no state between calls besides the repository, so a preview and a later import each read
/// the repository afresh.
/// </summary>
public sealed class ProductImportService
{
    private readonly IProductRepository _repo;

    public ProductImportService(IProductRepository repo)
    {
        _repo = repo;
    }

    /// <summary>
    /// Throws when the sheet has no data rows, including a sheet with only a header row. The lookup
    /// sets are built once here so that checking each row does not query the repository.
    /// </summary>
    public ProductImportPreview BuildPreview(string filePath)
    {
        var rawRows = ReadRows(filePath);
        if (rawRows.Count == 0)
            throw new InvalidOperationException("File Excel không có dữ liệu sản phẩm.");

        // Grouping by normalized name keeps the first stored entry when two names normalize to the
        // same key, so ToDictionary does not throw on duplicate keys.
        var categories = _repo.GetCategories()
            .GroupBy(item => NormalizeKey(item.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var units = _repo.GetUnits()
            .GroupBy(item => NormalizeKey(item.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Keys of every product the repository returns for category 0, built the same way as row
        // keys so the two can be compared.
        var existingProducts = _repo.GetByCategory(0)
            .Select(item => BuildProductKey(item.Name, item.CategoryName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var rows = new ObservableCollection<ProductImportRowViewModel>();
        // These sets are shared by all rows and changed by BuildPreviewRow, so row order matters:
        // the first copy of a product is ready and later copies are duplicates, and a new category
        // or unit is flagged for creation only on the first valid row that uses it.
        var seenInFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var knownCategories = new HashSet<string>(categories.Keys, StringComparer.OrdinalIgnoreCase);
        var knownUnits = new HashSet<string>(units.Keys, StringComparer.OrdinalIgnoreCase);

        foreach (var raw in rawRows)
        {
            rows.Add(BuildPreviewRow(raw, existingProducts, seenInFile, knownCategories, knownUnits));
        }

        return new ProductImportPreview(filePath, rows);
    }

    /// <summary>
    /// Each row is handled on its own inside a try block, so a failing row is marked failed and
    /// counted while the remaining rows still run; work already done for earlier rows stays in the
    /// repository.
    /// </summary>
    public ProductImportCommitResult ImportRows(IEnumerable<ProductImportRowViewModel> rows)
    {
        var importedCount = 0;
        var skippedCount = 0;
        var failedCount = 0;
        var processedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            // Rows whose CanImport is false are counted as skipped without changing their status.
            if (!row.CanImport)
            {
                skippedCount++;
                continue;
            }

            try
            {
                // Category and unit are found or created before the duplicate check, so a row
                // later skipped as a duplicate can still have created its unit.
                var category = FindOrCreateCategory(row.Category);
                var unit = FindOrCreateUnit(row.Unit);
                // The key uses the stored category name rather than the row's text, matching how
                // ProductExists keys existing products.
                var productKey = BuildProductKey(row.Name, category.Name);

                // ProductExists reads the repository again and so sees products added since the
                // preview; processedKeys catches repeats within this batch.
                if (ProductExists(productKey) || processedKeys.Contains(productKey))
                {
                    row.MarkSkipped("Trùng sản phẩm trong nhóm, đã bỏ qua.");
                    skippedCount++;
                    continue;
                }

                // CreatedByExternalId falls back to an empty string when no user is signed in.
                _repo.AddProduct(new Product
                {
                    Name = row.Name,
                    Price = row.Price,
                    ImportPrice = row.ImportPrice,
                    Price2 = row.Price2,
                    Price3 = row.Price3,
                    Price4 = row.Price4,
                    ProductType = row.ProductType,
                    CategoryId = category.Id,
                    CategoryExternalId = category.ExternalId,
                    CategoryName = category.Name,
                    UnitId = unit.Id,
                    UnitExternalId = unit.ExternalId,
                    UnitName = unit.Name,
                    CreatedByExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty
                });

                // The key is recorded only after AddProduct returns, so a failed insert does not
                // cause a later row with the same key to be skipped.
                processedKeys.Add(productKey);
                row.MarkImported();
                importedCount++;
            }
            catch (Exception ex)
            {
                row.MarkFailed(ex.Message);
                failedCount++;
            }
        }

        return new ProductImportCommitResult(importedCount, skippedCount, failedCount);
    }

    /// <summary>
    /// Matches by normalized name, so "Trà Sữa" finds a stored "tra sua". A new category is saved
    /// with trimmed text and then read back by the same key to obtain its stored Id; if it still
    /// cannot be found, an exception is thrown, which ImportRows records as a failed row. Each call
    /// loads the full category list, twice when it creates one.
    /// </summary>
    private ProductCategory FindOrCreateCategory(string name)
    {
        var normalized = NormalizeKey(name);
        var existing = _repo.GetCategories()
            .FirstOrDefault(item => NormalizeKey(item.Name) == normalized);

        if (existing != null)
            return existing;

        _repo.AddCategory(new ProductCategory
        {
            Name = name.Trim(),
            CreatedByExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty
        });

        return _repo.GetCategories()
                .FirstOrDefault(item => NormalizeKey(item.Name) == normalized)
               ?? throw new InvalidOperationException($"Không tạo được nhóm sản phẩm '{name}'.");
    }

    /// <summary>
    /// Same find, create and read-back steps as FindOrCreateCategory, applied to units.
    /// </summary>
    private ProductUnit FindOrCreateUnit(string name)
    {
        var normalized = NormalizeKey(name);
        var existing = _repo.GetUnits()
            .FirstOrDefault(item => NormalizeKey(item.Name) == normalized);

        if (existing != null)
            return existing;

        _repo.AddUnit(new ProductUnit
        {
            Name = name.Trim(),
            CreatedByExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty
        });

        return _repo.GetUnits()
                .FirstOrDefault(item => NormalizeKey(item.Name) == normalized)
               ?? throw new InvalidOperationException($"Không tạo được đơn vị tính '{name}'.");
    }

    /// <summary>
    /// Scans the whole product list on every call, comparing keys case-insensitively.
    /// </summary>
    private bool ProductExists(string productKey)
    {
        return _repo.GetByCategory(0).Any(item =>
            BuildProductKey(item.Name, item.CategoryName).Equals(productKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Collects every error instead of stopping at the first. The parsed values are stored on the
    /// row even when parsing failed, so an invalid row can show price 0 or product type 1.
    /// </summary>
    private static ProductImportRowViewModel BuildPreviewRow(
        RawProductImportRow raw,
        ISet<string> existingProducts,
        ISet<string> seenInFile,
        ISet<string> knownCategories,
        ISet<string> knownUnits)
    {
        var row = new ProductImportRowViewModel
        {
            RowNumber = raw.RowNumber,
            Name = NormalizeText(raw.Get(ProductImportColumn.Name)),
            Category = NormalizeText(raw.Get(ProductImportColumn.Category)),
            Unit = NormalizeText(raw.Get(ProductImportColumn.Unit)),
            ProductTypeText = NormalizeText(raw.Get(ProductImportColumn.ProductType)),
            RawPrice = NormalizeText(raw.Get(ProductImportColumn.Price)),
            RawImportPrice = NormalizeText(raw.Get(ProductImportColumn.ImportPrice)),
            RawPrice2 = NormalizeText(raw.Get(ProductImportColumn.Price2)),
            RawPrice3 = NormalizeText(raw.Get(ProductImportColumn.Price3)),
            RawPrice4 = NormalizeText(raw.Get(ProductImportColumn.Price4))
        };

        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(row.Name))
            errors.Add("Thiếu tên sản phẩm");
        if (string.IsNullOrWhiteSpace(row.Category))
            errors.Add("Thiếu nhóm sản phẩm");
        if (string.IsNullOrWhiteSpace(row.Unit))
            errors.Add("Thiếu đơn vị tính");
        if (string.IsNullOrWhiteSpace(row.ProductTypeText))
            errors.Add("Thiếu loại sản phẩm");
        // An empty type triggers both this message and the "missing" one above; Distinct keeps
        // both because their texts differ.
        if (!TryParseProductType(row.ProductTypeText, out var productType, out var productTypeName))
            errors.Add("Loại sản phẩm phải là Đồ ăn, Đồ uống hoặc Đồ khác");
        // The price must be above 0 after rounding: "0,4" becomes 0.4, rounds to 0 and is
        // rejected.
        if (!TryParseMoney(row.RawPrice, required: true, out var price))
            errors.Add("Giá bán không hợp lệ hoặc phải lớn hơn 0");
        if (!TryParseMoney(row.RawImportPrice, required: false, out var importPrice))
            errors.Add("Giá nhập không hợp lệ");
        if (!TryParseMoney(row.RawPrice2, required: false, out var price2))
            errors.Add("Giá 2 không hợp lệ");
        if (!TryParseMoney(row.RawPrice3, required: false, out var price3))
            errors.Add("Giá 3 không hợp lệ");
        if (!TryParseMoney(row.RawPrice4, required: false, out var price4))
            errors.Add("Giá 4 không hợp lệ");

        row.ProductType = productType;
        row.ProductTypeName = productTypeName;
        row.Price = price;
        row.ImportPrice = importPrice;
        row.Price2 = price2;
        row.Price3 = price3;
        row.Price4 = price4;

        // Computed against sets that already include categories and units from earlier ready rows
        // in the file.
        row.WillCreateCategory = !string.IsNullOrWhiteSpace(row.Category) && !knownCategories.Contains(NormalizeKey(row.Category));
        row.WillCreateUnit = !string.IsNullOrWhiteSpace(row.Unit) && !knownUnits.Contains(NormalizeKey(row.Unit));

        var productKey = BuildProductKey(row.Name, row.Category);
        // Only rows without errors take part in duplicate checks; invalid rows neither reserve a
        // key nor add to the known sets.
        if (errors.Count == 0)
        {
            if (existingProducts.Contains(productKey) || seenInFile.Contains(productKey))
            {
                row.MarkDuplicate("Trùng tên sản phẩm trong cùng nhóm, sẽ bỏ qua.");
            }
            else
            {
                seenInFile.Add(productKey);
                // Marking the new category and unit as known here keeps later rows from also
                // showing them as to be created, although creation happens only on import.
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
    /// Checks only that the path exists and ends in .xlsx. Rows with no non-blank cell are dropped
    /// and the rest are sorted by row number, so the first non-blank row, wherever it is, becomes
    /// the header.
    /// </summary>
    private static IReadOnlyList<RawProductImportRow> ReadRows(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Không tìm thấy file Excel.", filePath);
        if (!filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Chỉ hỗ trợ file Excel định dạng .xlsx.");

        using var archive = ZipFile.OpenRead(filePath);
        var sharedStrings = ReadSharedStrings(archive);
        var worksheet = ResolveFirstWorksheet(archive);
        using var sheetStream = worksheet.Open();
        var document = XDocument.Load(sheetStream);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var rows = document
            .Descendants(ns + "row")
            .Select(row => ParseWorksheetRow(row, sharedStrings, ns))
            .Where(row => row.Cells.Values.Any(value => !string.IsNullOrWhiteSpace(value)))
            .OrderBy(row => row.RowNumber)
            .ToList();

        // An empty list here makes BuildPreview throw its "no data" error.
        if (rows.Count == 0)
            return Array.Empty<RawProductImportRow>();

        var columnMap = BuildColumnMap(rows.First());
        ValidateRequiredColumns(columnMap);

        var result = new List<RawProductImportRow>();
        // Each data row is reduced to the mapped columns; a row blank in all of them is skipped
        // even if unmapped columns hold text.
        foreach (var row in rows.Skip(1))
        {
            var values = new Dictionary<ProductImportColumn, string>();
            foreach (var pair in columnMap)
            {
                values[pair.Key] = row.Cells.TryGetValue(pair.Value, out var value) ? value : string.Empty;
            }

            if (values.All(pair => string.IsNullOrWhiteSpace(pair.Value)))
                continue;

            result.Add(new RawProductImportRow(row.RowNumber, values));
        }

        return result;
    }

    /// <summary>
    /// A cell of type "s" stores an index into this list, which follows the order of the si
    /// elements. Rich-text runs are joined into one string. Without the shared-strings part the
    /// list is empty, and such cells read as empty.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry == null)
            return new List<string>();

        using var stream = entry.Open();
        var document = XDocument.Load(stream);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        return document
            .Descendants(ns + "si")
            .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value)))
            .ToList();
    }

    /// <summary>
    /// Follows the first sheet in workbook.xml through its relationship id to the target path in
    /// workbook.xml.rels. If any step is missing, it falls back to xl/worksheets/sheet1.xml and
    /// throws if that part does not exist either.
    /// </summary>
    private static ZipArchiveEntry ResolveFirstWorksheet(ZipArchive archive)
    {
        var workbookEntry = archive.GetEntry("xl/workbook.xml");
        var workbookRelsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");

        if (workbookEntry != null && workbookRelsEntry != null)
        {
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace pkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

            using var workbookStream = workbookEntry.Open();
            var workbook = XDocument.Load(workbookStream);
            // The first tab is the first sheet listed in the workbook; sheetId only tells when a
            // sheet was added, not where its tab stands.
            var firstSheet = workbook
                .Descendants(ns + "sheet")
                .FirstOrDefault();

            var relationshipId = firstSheet?.Attribute(rel + "id")?.Value;
            if (!string.IsNullOrWhiteSpace(relationshipId))
            {
                using var relsStream = workbookRelsEntry.Open();
                var rels = XDocument.Load(relsStream);
                var target = rels
                    .Descendants(pkgRel + "Relationship")
                    .FirstOrDefault(item => string.Equals(item.Attribute("Id")?.Value, relationshipId, StringComparison.OrdinalIgnoreCase))
                    ?.Attribute("Target")?.Value;

                if (!string.IsNullOrWhiteSpace(target))
                {
                    // Targets are usually relative to xl/: "worksheets/sheet2.xml" becomes
                    // "xl/worksheets/sheet2.xml". An absolute "/xl/worksheets/sheet2.xml" loses
                    // its slash, does not start with "worksheets/", and is rebuilt from its file
                    // name into the same path.
                    var normalizedTarget = target.Replace('\\', '/').TrimStart('/');
                    var sheetPath = normalizedTarget.StartsWith("worksheets/", StringComparison.OrdinalIgnoreCase)
                        ? "xl/" + normalizedTarget
                        : $"xl/worksheets/{Path.GetFileName(normalizedTarget)}";
                    var resolvedEntry = archive.GetEntry(sheetPath);
                    if (resolvedEntry != null)
                        return resolvedEntry;
                }
            }
        }

        return archive.GetEntry("xl/worksheets/sheet1.xml")
               ?? throw new InvalidOperationException("Không tìm thấy worksheet đầu tiên trong file Excel.");
    }

    private static ParsedWorksheetRow ParseWorksheetRow(XElement row, IReadOnlyList<string> sharedStrings, XNamespace ns)
    {
        // A row without an r attribute gets number 0, so it sorts first and can become the header.
        var rowNumber = (int?)row.Attribute("r") ?? 0;
        var cells = new Dictionary<int, string>();

        foreach (var cell in row.Elements(ns + "c"))
        {
            var reference = cell.Attribute("r")?.Value ?? string.Empty;
            // Cells without a letter reference give index 0 and are skipped. Keying by column
            // index keeps gaps, so an empty cell does not shift later columns.
            var columnIndex = GetColumnIndex(reference);
            if (columnIndex <= 0)
                continue;

            cells[columnIndex] = ReadCellValue(cell, sharedStrings, ns);
        }

        return new ParsedWorksheetRow(rowNumber, cells);
    }

    /// <summary>
    /// Shared and inline strings are resolved to text. Any other cell returns its raw v text, so
    /// numbers arrive in invariant form such as "25000", and formula cells give their stored
    /// result. A shared-string index that cannot be parsed or is out of range yields an empty
    /// string.
    /// </summary>
    private static string ReadCellValue(XElement cell, IReadOnlyList<string> sharedStrings, XNamespace ns)
    {
        var type = cell.Attribute("t")?.Value;
        if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase))
        {
            var valueText = cell.Element(ns + "v")?.Value;
            if (!int.TryParse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                return string.Empty;
            if (index < 0 || index >= sharedStrings.Count)
                return string.Empty;
            return sharedStrings[index];
        }

        if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase))
            return string.Concat(cell.Descendants(ns + "t").Select(t => t.Value));

        return cell.Element(ns + "v")?.Value ?? string.Empty;
    }

    /// <summary>
    /// Reads the letters as base 26 with A=1: "AB12" gives 1*26+2 = 28. A reference without letters
    /// gives 0.
    /// </summary>
    private static int GetColumnIndex(string reference)
    {
        var letters = new string(reference.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        var result = 0;
        foreach (var ch in letters)
            result = result * 26 + (ch - 'A' + 1);
        return result;
    }

    /// <summary>
    /// Headers not found in HeaderMap are ignored; when two headers map to the same field, only the
    /// one reached first keeps it.
    /// </summary>
    private static Dictionary<ProductImportColumn, int> BuildColumnMap(ParsedWorksheetRow headerRow)
    {
        var result = new Dictionary<ProductImportColumn, int>();

        foreach (var pair in headerRow.Cells)
        {
            var header = NormalizeHeader(pair.Value);
            if (HeaderMap.TryGetValue(header, out var column) && !result.ContainsKey(column))
            {
                result[column] = pair.Key;
            }
        }

        return result;
    }

    /// <summary>
    /// Only these five fields are required. A missing optional price column makes Get return empty,
    /// which parses as 0.
    /// </summary>
    private static void ValidateRequiredColumns(IReadOnlyDictionary<ProductImportColumn, int> columnMap)
    {
        var requiredColumns = new[]
        {
            ProductImportColumn.Name,
            ProductImportColumn.Category,
            ProductImportColumn.Unit,
            ProductImportColumn.ProductType,
            ProductImportColumn.Price
        };

        var missing = requiredColumns.Where(column => !columnMap.ContainsKey(column)).ToList();
        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                "File Excel thiếu cột bắt buộc: " + string.Join(", ", missing.Select(GetColumnDisplayName)));
        }
    }

    private static string GetColumnDisplayName(ProductImportColumn column)
    {
        return column switch
        {
            ProductImportColumn.Name => "Tên sản phẩm",
            ProductImportColumn.Category => "Nhóm sản phẩm",
            ProductImportColumn.Unit => "Đơn vị tính",
            ProductImportColumn.ProductType => "Loại sản phẩm",
            ProductImportColumn.Price => "Giá bán",
            ProductImportColumn.ImportPrice => "Giá nhập",
            ProductImportColumn.Price2 => "Giá 2",
            ProductImportColumn.Price3 => "Giá 3",
            ProductImportColumn.Price4 => "Giá 4",
            _ => column.ToString()
        };
    }

    /// <summary>
    /// Strips "đ", "vnd" and spaces, then decides what the separators mean. "25.000 đ" becomes
    /// "25000"; "1.234,5" has both separators, so dots are removed and the comma becomes a point,
    /// giving 1234.5, which rounds to 1235; "12,5" is not a thousands pattern and becomes 12.5,
    /// which rounds to 13. An empty value passes only when the field is optional.
    /// </summary>
    private static bool TryParseMoney(string raw, bool required, out decimal value)
    {
        // Reset so that an empty optional field reports 0.
        value = 0;
        var normalized = NormalizeText(raw);
        if (string.IsNullOrWhiteSpace(normalized))
            return !required;

        normalized = normalized.Replace("đ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("vnd", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty)
            .Trim();

        var hasComma = normalized.Contains(',');
        var hasDot = normalized.Contains('.');
        if (hasComma && hasDot)
        {
            normalized = normalized.Replace(".", string.Empty).Replace(',', '.');
        }
        else if (hasDot && LooksLikeThousands(normalized, '.'))
        {
            normalized = normalized.Replace(".", string.Empty);
        }
        else if (hasComma && LooksLikeThousands(normalized, ','))
        {
            normalized = normalized.Replace(",", string.Empty);
        }
        else if (hasComma)
        {
            normalized = normalized.Replace(',', '.');
        }

        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            return false;

        value = Math.Round(value, 0, MidpointRounding.AwayFromZero);
        return !required || value > 0;
    }

    /// <summary>
    /// True only when the first group has 1 to 3 digits and every later group has exactly 3:
    /// "1.234.567" qualifies, while "1234.567" does not and is parsed as a decimal.
    /// </summary>
    private static bool LooksLikeThousands(string value, char separator)
    {
        var parts = value.Split(separator);
        return parts.Length > 1
               && parts.Skip(1).All(part => part.Length == 3 && part.All(char.IsDigit))
               && parts[0].Length is >= 1 and <= 3
               && parts[0].All(char.IsDigit);
    }

    /// <summary>
    /// Accepts accent-free forms, so "Đồ ăn" becomes "doan" and "Đồ uống" becomes "douong". Unknown
    /// or empty text still sets type 1 and its name, but returns false, so the row is marked
    /// invalid.
    /// </summary>
    private static bool TryParseProductType(string raw, out int productType, out string productTypeName)
    {
        var normalized = NormalizeHeader(raw);
        productType = normalized switch
        {
            "doan" or "food" or "thucan" or "0" => 0,
            "douong" or "nuocuong" or "drink" or "1" => 1,
            "khac" or "dokhac" or "other" or "2" => 2,
            _ => 1
        };
        productTypeName = ProductTypes.GetName(productType);

        return normalized is "doan" or "food" or "khac" or "thucan" or "douong" or "dokhac" or "nuocuong" or "drink" or "other" or "0" or "1" or "2";
    }

    /// <summary>
    /// NormalizeKey removes every non-alphanumeric character, so "|" can never appear inside either
    /// part: category "Trà", name "Sữa" gives "tra|sua".
    /// </summary>
    private static string BuildProductKey(string name, string category)
    {
        return NormalizeKey(category) + "|" + NormalizeKey(name);
    }

    /// <summary>
    /// Collapses any run of whitespace, including tabs and line breaks, to one space and trims;
    /// null becomes an empty string.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Delegates to NormalizeHeader, so header matching and name matching follow identical rules.
    /// </summary>
    private static string NormalizeKey(string? value)
    {
        return NormalizeHeader(value);
    }

    /// <summary>
    /// Lowercases, splits accented letters into base letter plus marks, drops the marks and every
    /// non-alphanumeric character, and maps đ (which has no decomposition) to d: "Giá bán (VNĐ)"
    /// becomes "giabanvnd".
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
            if (!char.IsLetterOrDigit(ch))
                continue;
            builder.Append(ch == 'đ' ? 'd' : ch);
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Keys must already be in NormalizeHeader form (lowercase, with no accents, spaces or
    /// punctuation), or a new alias never matches.
    /// </summary>
    private static readonly Dictionary<string, ProductImportColumn> HeaderMap =
        new(StringComparer.OrdinalIgnoreCase)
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
            ["donvi"] = ProductImportColumn.Unit,

            ["loaisanpham"] = ProductImportColumn.ProductType,
            ["loai"] = ProductImportColumn.ProductType,
            ["loaimon"] = ProductImportColumn.ProductType,

            ["giaban"] = ProductImportColumn.Price,
            ["gia"] = ProductImportColumn.Price,
            ["dongia"] = ProductImportColumn.Price,
            ["giabanvnd"] = ProductImportColumn.Price,
            ["giaband"] = ProductImportColumn.Price,

            ["gianhap"] = ProductImportColumn.ImportPrice,
            ["giavon"] = ProductImportColumn.ImportPrice,
            ["importprice"] = ProductImportColumn.ImportPrice,
            ["gianhapvnd"] = ProductImportColumn.ImportPrice,
            ["gianhapd"] = ProductImportColumn.ImportPrice,

            ["gia2"] = ProductImportColumn.Price2,
            ["dongia2"] = ProductImportColumn.Price2,
            ["giaban2"] = ProductImportColumn.Price2,
            ["dongia2d"] = ProductImportColumn.Price2,

            ["gia3"] = ProductImportColumn.Price3,
            ["dongia3"] = ProductImportColumn.Price3,
            ["giaban3"] = ProductImportColumn.Price3,
            ["dongia3d"] = ProductImportColumn.Price3,

            ["gia4"] = ProductImportColumn.Price4,
            ["dongia4"] = ProductImportColumn.Price4,
            ["giaban4"] = ProductImportColumn.Price4,
            ["dongia4d"] = ProductImportColumn.Price4
        };

    /// <summary>
    /// Cells are keyed by 1-based column index taken from each cell reference.
    /// </summary>
    private sealed record ParsedWorksheetRow(int RowNumber, Dictionary<int, string> Cells);
    /// <summary>
    /// Values are keyed by product field; Get returns an empty string for a field the sheet did not
    /// map.
    /// </summary>
    private sealed record RawProductImportRow(int RowNumber, IReadOnlyDictionary<ProductImportColumn, string> Values)
    {
        public string Get(ProductImportColumn column) =>
            Values.TryGetValue(column, out var value) ? value : string.Empty;
    }
}
