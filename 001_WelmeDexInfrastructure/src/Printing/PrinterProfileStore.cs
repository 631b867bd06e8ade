/*
 * Stores printer profiles, print routing and print templates as JSON files in the configuration
 * directory, and keeps an in-memory copy of each. Every public read returns a deep copy, so
 * callers can edit results freely; every write goes to disk first and then refreshes the cache
 * from the saved list. Templates are loaded from the user template folder after migrating legacy
 * and app-shipped files, with fallbacks to shipped defaults and then built-in seeds, and they are
 * normalized on load. Routing entries are normalized against the current printers and templates,
 * so saving or deleting either one rewrites an existing routing file to point at entries that
 * still exist.
 */
using System.IO;
using System.Text.Json;
using WelmeDex.Core.IO;
using WelmeDex.Core.Models;

namespace WelmeDex.Infrastructure.Printing;

public sealed class PrinterProfileStore
{
    /// <summary>
    /// All paths are resolved once, when the type is first used; changes to the configuration
    /// location after that are not picked up.
    /// </summary>
    private static readonly string BaseDir = WelmeDexConfigPaths.DirectoryPath;
    private static readonly string PrintersFilePath = WelmeDexConfigPaths.GetFilePath("printers.json");
    private static readonly string RoutingFilePath = WelmeDexConfigPaths.GetFilePath("print-routing.json");
    /// <summary>
    /// Read-only template folders shipped beside the executable: DefaultTemplates is the last
    /// on-disk fallback when loading, and Templates is copied into the user folder when that folder
    /// has no JSON files.
    /// </summary>
    private static readonly string DefaultTemplatesDir = Path.Combine(AppContext.BaseDirectory, "Data", "DefaultTemplates");
    private static readonly string AppTemplatesDir = Path.Combine(AppContext.BaseDirectory, "Data", "Templates");
    private static readonly string TemplatesDir = WelmeDexConfigPaths.GetDirectoryPath("Templates");
    /// <summary>
    /// The lowercase folder is the legacy template location; its files are copied once into
    /// TemplatesDir, and the marker file records that the copy succeeded.
    /// </summary>
    private static readonly string LegacyTemplatesDir = WelmeDexConfigPaths.GetDirectoryPath("templates");
    private static readonly string LegacyTemplatesMigrationMarker = Path.Combine(TemplatesDir, ".legacy-migrated");

    /// <summary>
    /// Enums are written as their names rather than numbers, and output is indented so the files
    /// stay readable when edited by hand.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    // Cache for UI performance
    private List<PrinterProfile>? _printersCache;
    /// <summary>
    /// Null means "load from disk on next access"; the cached lists are never handed out directly,
    /// only through Clone.
    /// </summary>
    private List<PrintTemplate>? _templatesCache;
    private PrintRoutingSettings? _routingCache;

    /// <summary>
    /// Exposed so other code can show or open the same folders this store reads and writes.
    /// </summary>
    public static string ConfigDirectory => BaseDir;
    public static string TemplateDirectory => TemplatesDir;

    /// <summary>Xóa cache template/máy in để Printer Studio và POS nhận file mới.</summary>
    public void InvalidateCache()
    {
        // Clearing all three caches forces the next read to go back to disk, which also re-runs
        // template migration and normalization.
        _printersCache = null;
        _templatesCache = null;
        _routingCache = null;
    }

    // ==================== Printer Profiles ====================

    public List<PrinterProfile> GetAll()
    {
        // A clone is returned so that a caller that edits a profile cannot change the cache
        // without going through Save.
        if (_printersCache != null)
            return Clone(_printersCache);

        _printersCache = LoadPrinters();
        return Clone(_printersCache);
    }

    public void Save(PrinterProfile profile)
    {
        // Works on a cloned list, so the cache stays unchanged until WritePrinters succeeds and
        // recaches the written list.
        var printers = GetAll();
        // Profiles are matched by exact, case-sensitive Id: an existing entry is replaced in place
        // and keeps its position, while an unknown Id is appended.
        var idx = printers.FindIndex(p => p.Id == profile.Id);
        if (idx >= 0)
            printers[idx] = profile;
        else
            printers.Add(profile);

        // Merge: nếu profile đang save là default thì clear default cũ
        if (profile.IsDefault)
        {
            // Only one profile may be the default: saving a default clears the flag on every other
            // profile, but saving a non-default never promotes another one.
            foreach (var p in printers.Where(p => p.Id != profile.Id))
                p.IsDefault = false;
        }

        WritePrinters(printers);
    }

    public void Delete(string id)
    {
        // Removing an unknown id leaves the list unchanged, but the file is still rewritten and
        // routing is still normalized.
        var printers = GetAll();
        printers.RemoveAll(p => p.Id == id);

        // Nếu xóa default → gán default cho máy đầu tiên còn lại
        if (printers.Count > 0 && printers.All(p => !p.IsDefault))
            printers[0].IsDefault = true;

        WritePrinters(printers);
        // Routing may still name the deleted printer, so an existing routing file is rewritten so
        // that its routes fall back to the default or first printer.
        NormalizeRoutingFileIfNeeded();
    }

    public PrinterProfile? GetDefault()
    {
        var printers = GetAll();
        // When no profile is flagged, the first one stands in; null only when no printers exist.
        return printers.FirstOrDefault(p => p.IsDefault) ?? printers.FirstOrDefault();
    }

    public PrintRoutingSettings GetRoutingSettings()
    {
        // The cache holds the normalized form, and normalizing calls GetAll and GetTemplates, so
        // the first routing read also loads printers and templates.
        _routingCache ??= NormalizeRoutingSettings(LoadRoutingSettings());
        return Clone(_routingCache);
    }

    public void SaveRoutingSettings(PrintRoutingSettings settings)
    {
        // Normalizing before writing makes the stored printer and template ids match existing
        // entries, or fall back to defaults, so the file never keeps an id that resolves to
        // nothing.
        var normalized = NormalizeRoutingSettings(settings);
        Directory.CreateDirectory(BaseDir);
        var json = JsonSerializer.Serialize(normalized, _jsonOptions);
        File.WriteAllText(RoutingFilePath, json);
        // The cache takes its own copy, so later changes to the returned normalized object have no
        // effect on it.
        _routingCache = Clone(normalized);
    }

    public ResolvedPrintTarget? ResolvePrintTarget(PrintTemplateType type)
    {
        var routing = GetRoutingSettings();
        var route = routing.GetRoute(type);
        // A disabled route means this document type is not printed, and callers receive null
        // rather than a target.
        if (!route.IsEnabled)
            return null;

        var printers = GetAll();
        // Printer ids are compared case-insensitively; if the routed id is missing, the default
        // printer and then the first printer are tried, matching NormalizeRoute.
        var printer = printers.FirstOrDefault(p => string.Equals(p.Id, route.PrinterId, StringComparison.OrdinalIgnoreCase))
                      ?? printers.FirstOrDefault(p => p.IsDefault)
                      ?? printers.FirstOrDefault();
        if (printer is null)
            return null;

        // Template fallback order: the route's template, then the printer's own per-type template,
        // then the default template of this type, then any template of this type. An empty id
        // yields null from GetTemplate, so the chain moves on.
        var template = GetTemplate(route.TemplateId ?? string.Empty)
                       ?? GetTemplate(GetLegacyTemplateId(printer, type) ?? string.Empty)
                       ?? GetTemplates(type).FirstOrDefault(t => t.IsDefault)
                       ?? GetTemplates(type).FirstOrDefault();
        if (template is null)
            return null;

        // The result holds cloned objects, so a print job can adjust them without touching the
        // store.
        return new ResolvedPrintTarget
        {
            Printer = printer,
            Template = template
        };
    }

    // ==================== Print Templates ====================

    public List<PrintTemplate> GetTemplates(PrintTemplateType? type = null)
    {
        // On first access an empty load result is replaced by the built-in seeds; those live only
        // in the cache until some template save writes the whole list to disk.
        if (_templatesCache == null)
        {
            _templatesCache = LoadTemplates();
            if (_templatesCache.Count == 0)
                _templatesCache = SeedDefaults();
        }

        var list = _templatesCache;
        if (type.HasValue)
            list = list.Where(t => t.Type == type.Value).ToList();

        return Clone(list);
    }

    public PrintTemplate? GetTemplate(string id)
    {
        // Blank ids short-circuit to null; ResolvePrintTarget and NormalizeRoute rely on this when
        // they pass string.Empty for a missing id.
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // Template ids are matched case-sensitively here, unlike printer ids in routing.
        return GetTemplates().FirstOrDefault(t => t.Id == id);
    }

    public void SaveTemplate(PrintTemplate template)
    {
        var templates = GetTemplates();
        var idx = templates.FindIndex(t => t.Id == template.Id);
        // The timestamp uses local time and is set on the caller's object before it is stored.
        template.UpdatedAt = DateTime.Now;

        if (idx >= 0)
            templates[idx] = template;
        else
            templates.Add(template);

        // A default flag is unique per template type, so saving a default bill template leaves the
        // default cup label and kitchen templates untouched.
        if (template.IsDefault)
        {
            foreach (var t in templates.Where(t => t.Id != template.Id && t.Type == template.Type))
                t.IsDefault = false;
        }

        WriteTemplates(templates);
        // After a template change, routing is rewritten so that any route naming a template that
        // no longer matches falls back to a valid one.
        NormalizeRoutingFileIfNeeded();
    }

    public void DeleteTemplate(string id)
    {
        var templates = GetTemplates();
        var removed = templates.FirstOrDefault(t => t.Id == id);
        // An unknown id returns before anything is written, unlike Delete for printers.
        if (removed is null)
            return;

        templates.Remove(removed);
        // Example: deleting the default bill template while two other bill templates remain makes
        // the first remaining bill template the default; templates of other types are unaffected.
        var sameType = templates.Where(t => t.Type == removed.Type).ToList();
        if (sameType.Count > 0 && sameType.All(t => !t.IsDefault))
            sameType[0].IsDefault = true;

        WriteTemplates(templates);
        NormalizeRoutingFileIfNeeded();
    }

    // ==================== Private ====================

    private List<PrinterProfile> LoadPrinters()
    {
        // A missing file counts as no printers; GetDefault and ResolvePrintTarget then return
        // null.
        if (!File.Exists(PrintersFilePath))
            return [];

        try
        {
            var json = File.ReadAllText(PrintersFilePath);
            // JSON that does not parse yields an empty list, while I/O and access errors are
            // excluded by the filter and reach the caller.
            return JsonSerializer.Deserialize<List<PrinterProfile>>(json, _jsonOptions) ?? [];
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void WritePrinters(List<PrinterProfile> printers)
    {
        Directory.CreateDirectory(BaseDir);
        var json = JsonSerializer.Serialize(printers, _jsonOptions);
        // The file holds the whole list, and it is replaced on every save and delete.
        File.WriteAllText(PrintersFilePath, json);
        // The cache is refreshed only after the write succeeds; if the write throws, the previous
        // cache stays.
        _printersCache = Clone(printers);
    }

    private List<PrintTemplate> LoadTemplates()
    {
        // Migration runs before every load so that legacy or shipped templates are already in the
        // user folder when it is read.
        MigrateTemplatesIfNeeded();

        if (Directory.Exists(TemplatesDir))
        {
            var loaded = LoadTemplatesFromDirectory(TemplatesDir);
            // User templates win as a set: when at least one file parses, the shipped
            // DefaultTemplates folder is not consulted at all.
            if (loaded.Count > 0)
                return NormalizeLoadedTemplates(loaded);
        }

        // Templates from this folder are not written back to the user folder here; they reach it
        // only when a template is saved.
        return NormalizeLoadedTemplates(LoadTemplatesFromDirectory(DefaultTemplatesDir));
    }

    private static void MigrateTemplatesIfNeeded()
    {
        MigrateLegacyTemplatesIfNeeded();
        MigrateAppTemplatesIfNeeded();
    }

    private List<PrintTemplate> LoadTemplatesFromDirectory(string directory)
    {
        // A missing folder gives an empty list, and the caller treats that as "try the next
        // source".
        if (!Directory.Exists(directory))
            return [];

        var result = new List<PrintTemplate>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                // Files that fail to parse are skipped one by one, so a single bad file does not
                // hide the others; I/O errors still propagate.
                var template = JsonSerializer.Deserialize<PrintTemplate>(json, _jsonOptions);
                if (template is not null)
                    result.Add(template);
            }
            catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException) { }
        }

        return result;
    }

    private static List<PrintTemplate> NormalizeLoadedTemplates(List<PrintTemplate> templates)
    {
        foreach (var template in templates)
        {
            // A missing or zero scale means 100 percent, and any value is kept between 50 and 100.
            // Example: 0 becomes 100, 30 becomes 50, 120 becomes 100.
            template.ContentScalePercent = Math.Clamp(template.ContentScalePercent <= 0 ? 100m : template.ContentScalePercent, 50m, 100m);
        }

        // Print settings are normalized on every cup label first, so the legacy layout step below
        // starts from clamped sizes.
        foreach (var cupTemplate in templates.Where(template => template.Type == PrintTemplateType.CupLabel))
        {
            ApplyCupLabelPrintSettingsDefaults(cupTemplate);
        }

        // Templates judged legacy have their sections fully replaced with the standard product
        // label.
        foreach (var cupTemplate in templates.Where(IsLegacyCupLabelTemplate))
        {
            ApplyStandardCupLabelLayout(cupTemplate);
        }

        foreach (var billTemplate in templates.Where(template => template.Type == PrintTemplateType.Bill))
        {
            // Every load forces note display off on bill line items, whatever value the file
            // holds.
            DisableBillLineItemNotes(billTemplate);
        }

        return templates;
    }

    private static void DisableBillLineItemNotes(PrintTemplate template)
    {
        foreach (var section in template.Sections.Where(section =>
                     section.Type.Equals("lineItems", StringComparison.OrdinalIgnoreCase)))
        {
            section.ShowNote = false;
        }
    }

    private static bool IsLegacyCupLabelTemplate(PrintTemplate template)
    {
        if (template.Type != PrintTemplateType.CupLabel)
            return false;

        // Any section that mentions a table, zone, note or sequence placeholder in its text,
        // barcode data or image path marks the whole cup label as legacy.
        if (template.Sections.Any(section =>
                ContainsAnyRetailRemovedLabelToken(section.Text) ||
                ContainsAnyRetailRemovedLabelToken(section.Data) ||
                ContainsAnyRetailRemovedLabelToken(section.ImagePath)))
        {
            return true;
        }

        // The remaining check reads only section Text: it requires both name and note placeholders
        // and then returns true when the price placeholder or both sequence placeholders are
        // absent.
        var texts = template.Sections.Select(section => section.Text ?? string.Empty).ToList();
        var hasName = texts.Any(text => text.Contains("{{PRODUCT_NAME}}", StringComparison.OrdinalIgnoreCase));
        var hasNote = texts.Any(text => text.Contains("{{NOTE}}", StringComparison.OrdinalIgnoreCase));
        var hasPrice = texts.Any(text => text.Contains("{{PRODUCT_PRICE}}", StringComparison.OrdinalIgnoreCase));
        var hasSequence = texts.Any(text =>
            text.Contains("{{ITEM_SEQUENCE}}", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("{{LABEL_SEQUENCE}}", StringComparison.OrdinalIgnoreCase));
        return hasName && hasNote && (!hasPrice || !hasSequence);
    }

    private static bool ContainsAnyRetailRemovedLabelToken(string? value)
    {
        // Blank values never match; the placeholder checks ignore letter case.
        return !string.IsNullOrWhiteSpace(value) &&
               (value.Contains("{{TABLE_NAME}}", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("{{ZONE_NAME}}", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("{{NOTE}}", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("{{ITEM_SEQUENCE}}", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("{{LABEL_SEQUENCE}}", StringComparison.OrdinalIgnoreCase));
    }

    private static void ApplyCupLabelPrintSettingsDefaults(PrintTemplate template)
    {
        // Giữ cấu trúc section khi sửa ref/note/tên từ giao diện in.
        template.LabelColumnCount = Math.Clamp(template.LabelColumnCount <= 0 ? 2 : template.LabelColumnCount, 1, 3);
        template.LabelHorizontalGapMm = Math.Clamp(template.LabelHorizontalGapMm, 0m, 30m);
        template.LabelVerticalGapMm = Math.Clamp(template.LabelVerticalGapMm, 0m, 30m);
        // Width and height keep a positive value within range, and fall back to a 50 by 30 mm
        // label when not set. Example: width 10 becomes 20, and height 0 becomes 30.
        template.PaperWidthMm = template.PaperWidthMm > 0 ? Math.Clamp(template.PaperWidthMm, 20, 120) : 50;
        template.PaperHeightMm = template.PaperHeightMm > 0
            ? Math.Clamp(template.PaperHeightMm, 10m, 200m)
            : 30m;
    }

    private static void ApplyStandardCupLabelLayout(PrintTemplate template)
    {
        // Only a blank name is replaced; a user-given name survives the layout reset.
        template.Name = string.IsNullOrWhiteSpace(template.Name) ? "Tem mã sản phẩm 50x30mm" : template.Name;
        template.PaperWidthMm = template.PaperWidthMm > 0 ? template.PaperWidthMm : 50;
        template.PaperHeightMm = template.PaperHeightMm > 0 ? template.PaperHeightMm : 30m;
        template.LabelColumnCount = Math.Clamp(template.LabelColumnCount <= 0 ? 2 : template.LabelColumnCount, 1, 3);
        template.LabelHorizontalGapMm = Math.Clamp(template.LabelHorizontalGapMm, 0m, 30m);
        template.LabelVerticalGapMm = Math.Clamp(template.LabelVerticalGapMm, 0m, 30m);
        // The replacement section list matches the seeded cup label: product name, barcode of the
        // product code, the code as text, and the price.
        template.Sections =
        [
            new TemplateSection { Type = "text", Text = "{{PRODUCT_NAME}}", Align = "center", Bold = true, FontSize = 2 },
            new TemplateSection { Type = "barcode", Data = "{{PRODUCT_CODE}}", Align = "center", Size = 6 },
            new TemplateSection { Type = "text", Text = "{{PRODUCT_CODE}}", Align = "center", FontSize = 1 },
            new TemplateSection { Type = "text", Text = "{{PRODUCT_PRICE}}", Align = "center", Bold = true, FontSize = 2 }
        ];
        // The timestamp changes in memory only; the layout reaches disk the next time templates
        // are saved.
        template.UpdatedAt = DateTime.Now;
    }

    private static void MigrateLegacyTemplatesIfNeeded()
    {
        // Runs at most once per successful copy: the marker file stops repeats, and a missing
        // legacy folder means there is nothing to copy.
        if (!Directory.Exists(LegacyTemplatesDir) || File.Exists(LegacyTemplatesMigrationMarker))
            return;

        try
        {
            Directory.CreateDirectory(TemplatesDir);
            foreach (var source in Directory.EnumerateFiles(LegacyTemplatesDir, "*.json"))
            {
                var destination = Path.Combine(TemplatesDir, Path.GetFileName(source));
                // Files already in the new folder are kept, so a legacy file never overwrites a
                // newer template with the same name.
                if (!File.Exists(destination))
                    File.Copy(source, destination);
            }

            // The marker is written only after every copy succeeded; if anything throws, there is
            // no marker and migration is retried on the next load.
            File.WriteAllText(LegacyTemplatesMigrationMarker, DateTime.Now.ToString("O"));
        }
        catch
        {
            // Templates có thể đang bị máy POS khác giữ trên SMB. Không chặn khởi động app.
        }
    }

    private static void MigrateAppTemplatesIfNeeded()
    {
        // Shipped templates are copied only into a user folder that has no JSON templates, so they
        // never mix with the user's own set.
        if (!Directory.Exists(AppTemplatesDir) || DirectoryHasJsonTemplates(TemplatesDir))
            return;

        try
        {
            Directory.CreateDirectory(TemplatesDir);
            foreach (var source in Directory.EnumerateFiles(AppTemplatesDir, "*.json"))
            {
                var destination = Path.Combine(TemplatesDir, Path.GetFileName(source));
                // Even if one copy throws, files copied before it stay in place and are kept.
                File.Copy(source, destination, overwrite: false);
            }
        }
        catch
        {
            // Không chặn startup nếu ổ cấu hình tạm thời không khả dụng.
        }
    }

    private static bool DirectoryHasJsonTemplates(string directory)
    {
        // Any file ending in .json counts, whether or not it parses as a template.
        return Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.json").Any();
    }

    private PrintRoutingSettings? LoadRoutingSettings()
    {
        // Null here means "no routing file", and normalization then builds routes from the current
        // defaults.
        if (!File.Exists(RoutingFilePath))
            return null;

        try
        {
            var json = File.ReadAllText(RoutingFilePath);
            // The deserializer can also return null, for instance for a file containing only the
            // JSON null literal; callers handle that like a missing file.
            return JsonSerializer.Deserialize<PrintRoutingSettings>(json, _jsonOptions);
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteTemplates(List<PrintTemplate> templates)
    {
        Directory.CreateDirectory(TemplatesDir);

        // The folder is cleared before writing, so a template removed from the list also
        // disappears from disk, and files named other than by template Id are removed too.
        foreach (var existing in Directory.EnumerateFiles(TemplatesDir, "*.json"))
            File.Delete(existing);

        foreach (var template in templates)
        {
            // File names come from template Ids, so two templates sharing an Id end up as one
            // file, and the last one written wins.
            var filePath = Path.Combine(TemplatesDir, $"{template.Id}.json");
            var json = JsonSerializer.Serialize(template, _jsonOptions);
            File.WriteAllText(filePath, json);
        }
        // The cache reflects the full list just written, without going through load-time
        // normalization.
        _templatesCache = Clone(templates);
    }

    private void NormalizeRoutingFileIfNeeded()
    {
        // Invalidate cache so next access reloads from disk
        _routingCache = null;
        // When no routing file exists, nothing is created here; routes stay derived from defaults
        // until SaveRoutingSettings is called.
        if (File.Exists(RoutingFilePath))
        {
            // A routing file that doesn't parse is replaced by normalized defaults rather than
            // left as is; one that can't be read right now throws instead.
            var routing = LoadRoutingSettings() ?? new PrintRoutingSettings();
            SaveRoutingSettings(routing);
        }
    }

    // ==================== Cache helpers ====================

    private static List<PrinterProfile> Clone(IEnumerable<PrinterProfile> profiles)
    {
        // Copies are made field by field, so any property added to PrinterProfile must also be
        // added here or it is lost from every value the store returns.
        return profiles.Select(p => new PrinterProfile
        {
            Id = p.Id,
            Name = p.Name,
            ConnectionType = p.ConnectionType,
            PrinterName = p.PrinterName,
            IpAddress = p.IpAddress,
            Port = p.Port,
            SerialPort = p.SerialPort,
            BaudRate = p.BaudRate,
            PaperWidthMm = p.PaperWidthMm,
            DefaultBillTemplateId = p.DefaultBillTemplateId,
            DefaultCupTemplateId = p.DefaultCupTemplateId,
            DefaultKitchenTemplateId = p.DefaultKitchenTemplateId,
            IsDefault = p.IsDefault
        }).ToList();
    }

    private static PrintRoutingSettings Clone(PrintRoutingSettings settings)
    {
        // Each route is copied separately, so editing a returned route never reaches the cached
        // settings.
        return new PrintRoutingSettings
        {
            Bill = Clone(settings.Bill),
            CupLabel = Clone(settings.CupLabel),
            KitchenTicket = Clone(settings.KitchenTicket)
        };
    }

    private static PrintRouteTarget Clone(PrintRouteTarget route)
    {
        return new PrintRouteTarget
        {
            IsEnabled = route.IsEnabled,
            PrinterId = route.PrinterId,
            TemplateId = route.TemplateId,
            PrintFood = route.PrintFood,
            PrintDrink = route.PrintDrink,
            PrintOther = route.PrintOther
        };
    }

    /// <summary>
    /// This is a deep copy down to the sections; a new property on PrintTemplate or TemplateSection
    /// must be listed here or cached copies drop it.
    /// </summary>
    private static List<PrintTemplate> Clone(IEnumerable<PrintTemplate> templates)
    {
        return templates.Select(t => new PrintTemplate
        {
            Id = t.Id, Name = t.Name, Type = t.Type, PaperWidthMm = t.PaperWidthMm,
            PaperHeightMm = t.PaperHeightMm,
            LabelColumnCount = t.LabelColumnCount,
            LabelHorizontalGapMm = t.LabelHorizontalGapMm,
            LabelVerticalGapMm = t.LabelVerticalGapMm,
            ContentInsetLeftMm = t.ContentInsetLeftMm,
            ContentInsetRightMm = t.ContentInsetRightMm,
            ContentScalePercent = t.ContentScalePercent,
            IsDefault = t.IsDefault, UpdatedAt = t.UpdatedAt,
            Sections = t.Sections.Select(s => new TemplateSection
            {
                Type = s.Type, Text = s.Text, Align = s.Align, Bold = s.Bold,
                Italic = s.Italic, FontFamily = s.FontFamily, FontSize = s.FontSize, DividerChar = s.DividerChar,
                ShowPrice = s.ShowPrice, ShowQty = s.ShowQty, ShowUnit = s.ShowUnit, ShowNote = s.ShowNote, ShowTableHeader = s.ShowTableHeader, ShowTableGrid = s.ShowTableGrid, Data = s.Data, Size = s.Size,
                ImagePath = s.ImagePath,
                ImageWidthMm = s.ImageWidthMm,
                ImageHeightMm = s.ImageHeightMm,
                ImageScalePercent = s.ImageScalePercent,
                ImageOffsetXmm = s.ImageOffsetXmm,
                SpacerLines = s.SpacerLines
            }).ToList()
        }).ToList();
    }

    private PrintRoutingSettings NormalizeRoutingSettings(PrintRoutingSettings? settings)
    {
        // A null or partly missing settings object still yields all three routes, each built from
        // defaults.
        return new PrintRoutingSettings
        {
            Bill = NormalizeRoute(settings?.Bill, PrintTemplateType.Bill),
            CupLabel = NormalizeRoute(settings?.CupLabel, PrintTemplateType.CupLabel),
            KitchenTicket = NormalizeRoute(settings?.KitchenTicket, PrintTemplateType.KitchenTicket)
        };
    }

    private PrintRouteTarget NormalizeRoute(PrintRouteTarget? source, PrintTemplateType type)
    {
        // A missing route starts from a new target, so its enabled and category flags take
        // whatever the model sets by default.
        var route = source ?? new PrintRouteTarget();
        var printers = GetAll();
        // This uses the same printer fallback as ResolvePrintTarget, so the stored PrinterId is
        // what resolution would pick. It is null only when no printers exist.
        var printer = printers.FirstOrDefault(p => string.Equals(p.Id, route.PrinterId, StringComparison.OrdinalIgnoreCase))
                      ?? printers.FirstOrDefault(p => p.IsDefault)
                      ?? printers.FirstOrDefault();

        var template = GetTemplate(route.TemplateId ?? string.Empty)
                       ?? (printer is not null ? GetTemplate(GetLegacyTemplateId(printer, type) ?? string.Empty) : null)
                       ?? GetTemplates(type).FirstOrDefault(t => t.IsDefault)
                       ?? GetTemplates(type).FirstOrDefault();

        return new PrintRouteTarget
        {
            IsEnabled = route.IsEnabled,
            PrinterId = printer?.Id,
            TemplateId = template?.Id,
            PrintFood = route.PrintFood,
            PrintDrink = route.PrintDrink,
            PrintOther = route.PrintOther
        };
    }

    private static string? GetLegacyTemplateId(PrinterProfile printer, PrintTemplateType type)
    {
        // Each printer profile holds one template id per document type; any other type has none.
        return type switch
        {
            PrintTemplateType.Bill => printer.DefaultBillTemplateId,
            PrintTemplateType.CupLabel => printer.DefaultCupTemplateId,
            PrintTemplateType.KitchenTicket => printer.DefaultKitchenTemplateId,
            _ => null
        };
    }

    /// <summary>
    /// Built-in templates, one per type and each marked default, used only when no template files
    /// load from either folder.
    /// </summary>
    private static List<PrintTemplate> SeedDefaults() =>
    [
        // Phiếu thanh toán 80mm mặc định
        new()
        {
            // These fixed ids are what routing and printer profiles refer to once the seeds are
            // saved; renaming them would orphan those references.
            Id = "BILL-80-DEFAULT", Name = "Bill 80mm mặc định",
            Type = PrintTemplateType.Bill, PaperWidthMm = 80,
            ContentInsetLeftMm = 7m,
            ContentInsetRightMm = 4m,
            IsDefault = true,
            Sections =
            [
                new TemplateSection { Type = "image", ImagePath = "{{LOGO_PATH}}", Align = "center" },
                new TemplateSection { Type = "text", Text = "{{SHOP_NAME}}", Align = "center", Bold = true, FontSize = 2 },
                new TemplateSection { Type = "text", Text = "{{SHOP_ADDRESS}}", Align = "center" },
                new TemplateSection { Type = "text", Text = "ĐT: {{SHOP_PHONE}}", Align = "center" },
                new TemplateSection { Type = "text", Text = "PHIẾU THANH TOÁN", Align = "center", Bold = true, FontSize = 2 },
                new TemplateSection { Type = "divider", DividerChar = "-" },
                new TemplateSection { Type = "text", Text = "Bàn: {{TABLE_NAME}}   Ngày: {{ORDER_DATE}}" },
                new TemplateSection { Type = "text", Text = "Thu ngân: {{CASHIER}}" },
                new TemplateSection { Type = "lineItems", ShowPrice = true, ShowQty = true, ShowUnit = false, ShowNote = false, ShowTableHeader = true, ShowTableGrid = true },
                new TemplateSection { Type = "total", Text = "TỔNG CỘNG: {{TOTAL}}", Align = "right", Bold = true, FontSize = 2 },
                new TemplateSection { Type = "text", Text = "Cảm ơn quý khách!", Align = "center" },
                new TemplateSection { Type = "spacer", SpacerLines = 1 }
            ]
        },

        // Tem ly 40mm mặc định
        new()
        {
            Id = "CUP-LABEL-40MM", Name = "Tem mã sản phẩm 40mm",
            Type = PrintTemplateType.CupLabel, PaperWidthMm = 40, PaperHeightMm = 30,
            LabelColumnCount = 2,
            LabelHorizontalGapMm = 2,
            LabelVerticalGapMm = 2,
            IsDefault = true,
            Sections =
            [
                new TemplateSection { Type = "text", Text = "{{PRODUCT_NAME}}", Align = "center", Bold = true, FontSize = 2 },
                new TemplateSection { Type = "barcode", Data = "{{PRODUCT_CODE}}", Align = "center", Size = 6 },
                new TemplateSection { Type = "text", Text = "{{PRODUCT_CODE}}", Align = "center", FontSize = 1 },
                new TemplateSection { Type = "text", Text = "{{PRODUCT_PRICE}}", Align = "center", Bold = true, FontSize = 2 }
            ]
        },

        // Tem bếp mặc định
        new()
        {
            Id = "KITCHEN-80-DEFAULT", Name = "Bar/Bếp ticket 80mm",
            Type = PrintTemplateType.KitchenTicket, PaperWidthMm = 80,
            ContentInsetLeftMm = 1m,
            ContentInsetRightMm = 1m,
            IsDefault = true,
            Sections =
            [
                new TemplateSection { Type = "text", Text = "IN CHẾ BIẾN", Align = "center", Bold = true, FontSize = 2 },
                new TemplateSection { Type = "text", Text = "Bàn: {{TABLE_NAME}}  {{ORDER_DATE}}", Bold = true },
                new TemplateSection { Type = "divider", DividerChar = "=" },
                new TemplateSection { Type = "lineItems", ShowPrice = false, ShowQty = true, ShowNote = true },
                new TemplateSection { Type = "spacer", SpacerLines = 3 }
            ]
        }
    ];
}
