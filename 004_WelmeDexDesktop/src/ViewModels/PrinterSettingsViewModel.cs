/*
 * Backs the printer settings screen. It lists the Windows printers and the stored print templates.
 * For the bill, cup label and optional kitchen route, it lets the user choose whether the route
 * prints, on which Windows printer and with which template. Load reads printers first, then
 * templates, then the saved routing, because routing falls back to the first printer and to a
 * default or first template from those lists. Saving checks each enabled route, turns each chosen
 * printer name into a stored Windows printer profile, writes routing that points at profile and
 * template ids, and reads it back.
 */
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels
{
    public partial class PrinterSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Profiles, templates and routing settings are all read from and written to this store.
        /// </summary>
        private readonly PrinterProfileStore _store;
        /// <summary>
        /// Used here only for test prints, and handed on to each template editor.
        /// </summary>
        private readonly IPrintService _printService;
        /// <summary>
        /// Not read here; it is only passed on to each template editor.
        /// </summary>
        private readonly ShopSettingsStore _shopStore;

        /// <summary>
        /// Set around a test print so the screen can show work in progress, and reset in a finally
        /// block even when printing throws.
        /// </summary>
        [ObservableProperty] private bool _isBusy;
        /// <summary>
        /// Most commands clear this and StatusMessage at their start, so only the latest outcome is
        /// shown.
        /// </summary>
        [ObservableProperty] private string? _errorMessage = string.Empty;
        [ObservableProperty] private string _statusMessage = string.Empty;
        /// <summary>
        /// Each route keeps an enabled flag, a Windows printer name as shown in InstalledPrinters,
        /// and a template id; names become stored profile ids only when routing is saved.
        /// </summary>
        [ObservableProperty] private bool _billRouteEnabled = true;
        [ObservableProperty] private string? _billRoutePrinterName;
        [ObservableProperty] private string? _billRouteTemplateId;
        [ObservableProperty] private bool _cupRouteEnabled = true;
        [ObservableProperty] private string? _cupRoutePrinterName;
        [ObservableProperty] private string? _cupRouteTemplateId;
        [ObservableProperty] private bool _kitchenRouteEnabled;
        [ObservableProperty] private string? _kitchenRoutePrinterName;
        [ObservableProperty] private string? _kitchenRouteTemplateId;
        /// <summary>
        /// Item-type filters that are written to the kitchen ticket target only while
        /// HasKitchenRoute is set.
        /// </summary>
        [ObservableProperty] private bool _kitchenPrintFood;
        [ObservableProperty] private bool _kitchenPrintDrink;
        [ObservableProperty] private bool _kitchenPrintOther;

        /// <summary>The café edition prints kitchen and bar tickets and edits their route; retail writes it off.</summary>
        public bool HasKitchenRoute { get; init; }
        /// <summary>
        /// Filled from the store's kitchen ticket templates even when HasKitchenRoute is false, and
        /// used by delete checks for kitchen templates.
        /// </summary>
        public ObservableCollection<PrintTemplate> KitchenTemplates { get; } = new();

        /// <summary>
        /// Read live from the current session user, and a missing user counts as not admin. Nothing
        /// tracks session changes, so Load raises the change notice by hand.
        /// </summary>
        public bool IsAdmin => WelmeDex.Desktop.Services.UserSession.Instance.CurrentUser?.IsAdmin ?? false;
        /// <summary>
        /// Distinct, non-blank Windows printer names sorted ignoring case; rebuilt by
        /// RefreshInstalledPrintersCore.
        /// </summary>
        public ObservableCollection<string> InstalledPrinters { get; } = new();
        public ObservableCollection<PrintTemplate> BillTemplates { get; } = new();
        public ObservableCollection<PrintTemplate> CupTemplates { get; } = new();
        /// <summary>
        /// Non-empty only when the route is enabled and its chosen printer is missing from
        /// InstalledPrinters; the change hooks below and the printer refresh re-announce it.
        /// </summary>
        public string BillPrinterWarning => BuildPrinterWarning(BillRouteEnabled, BillRoutePrinterName);
        public string CupPrinterWarning => BuildPrinterWarning(CupRouteEnabled, CupRoutePrinterName);
        /// <summary>
        /// Raised with a ready editor for a new or existing template; a subscriber opens it, and
        /// nothing happens if there is none.
        /// </summary>
        public event Action<TemplateEditorViewModel>? TemplateEditorRequested;

        /// <summary>
        /// Loads everything during construction, so the store must already be readable; a failure
        /// lands in ErrorMessage instead of throwing.
        /// </summary>
        public PrinterSettingsViewModel(PrinterProfileStore store, IPrintService printService, ShopSettingsStore shopStore)
        {
            _store = store;
            _printService = printService;
            _shopStore = shopStore;
            Load();
        }

        /// <summary>
        /// The warning properties are computed, so every change to a route's enabled flag or
        /// printer name must announce them again; the kitchen route has no warning.
        /// </summary>
        partial void OnBillRouteEnabledChanged(bool value) => OnPropertyChanged(nameof(BillPrinterWarning));
        partial void OnBillRoutePrinterNameChanged(string? value) => OnPropertyChanged(nameof(BillPrinterWarning));
        partial void OnCupRouteEnabledChanged(bool value) => OnPropertyChanged(nameof(CupPrinterWarning));
        partial void OnCupRoutePrinterNameChanged(string? value) => OnPropertyChanged(nameof(CupPrinterWarning));

        [RelayCommand]
        public void Load()
        {
            ErrorMessage = string.Empty;
            try
            {
                // Order matters: ApplyRoutingSettings falls back to the first installed printer
                // and to a default or first template, so both lists must be filled before it runs.
                RefreshInstalledPrintersCore();
                ReloadTemplates();
                ApplyRoutingSettings(_store.GetRoutingSettings());
                // IsAdmin is computed from the session, so its binding is refreshed on each load.
                OnPropertyChanged(nameof(IsAdmin));
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Không thể tải cài đặt in: {ex.Message}";
            }
        }

        [RelayCommand]
        private void RefreshInstalledPrinters()
        {
            try
            {
                ErrorMessage = string.Empty;
                StatusMessage = string.Empty;
                RefreshInstalledPrintersCore();
                // The N0 format groups the digits of the count by the current culture.
                StatusMessage = $"Đã tìm thấy {InstalledPrinters.Count:N0} máy in Windows.";
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Không thể đọc danh sách máy in Windows: {ex.Message}";
            }
        }

        [RelayCommand]
        private void SaveRouting()
        {
            // Non-admins cannot save, and the command returns without any message.
            if (!IsAdmin) return;
            try
            {
                ErrorMessage = string.Empty;
                StatusMessage = string.Empty;
                // Each ValidateRoute call throws InvalidOperationException on its first problem,
                // which the catch below shows, so nothing is written unless every checked route
                // passes; the kitchen route is checked only in the café edition.
                ValidateRoute("In bill", BillRouteEnabled, BillRoutePrinterName, BillRouteTemplateId, BillTemplates);
                ValidateRoute("In tem", CupRouteEnabled, CupRoutePrinterName, CupRouteTemplateId, CupTemplates);
                if (HasKitchenRoute)
                    ValidateRoute("In bếp/bar", KitchenRouteEnabled, KitchenRoutePrinterName, KitchenRouteTemplateId, KitchenTemplates);

                // Validation has ensured an enabled route has a non-blank printer name, so the
                // null-forgiving operator holds. Each enabled route gets a stored profile, reused
                // or created, so routing keeps profile ids rather than names; a disabled route
                // keeps no printer.
                PrinterProfile? billPrinter = BillRouteEnabled
                    ? EnsureWindowsPrinterProfile(BillRoutePrinterName!)
                    : null;
                PrinterProfile? cupPrinter = CupRouteEnabled
                    ? EnsureWindowsPrinterProfile(CupRoutePrinterName!)
                    : null;
                PrinterProfile? kitchenPrinter = HasKitchenRoute && KitchenRouteEnabled
                    ? EnsureWindowsPrinterProfile(KitchenRoutePrinterName!)
                    : null;
                // Without the café's kitchen route, it is written disabled, with no printer,
                // template or item types, whatever was stored before.
                _store.SaveRoutingSettings(new PrintRoutingSettings
                {
                    Bill = new PrintRouteTarget
                    {
                        IsEnabled = BillRouteEnabled,
                        PrinterId = billPrinter?.Id,
                        TemplateId = BillRouteTemplateId
                    },
                    CupLabel = new PrintRouteTarget
                    {
                        IsEnabled = CupRouteEnabled,
                        PrinterId = cupPrinter?.Id,
                        TemplateId = CupRouteTemplateId
                    },
                    KitchenTicket = HasKitchenRoute
                        ? new PrintRouteTarget
                        {
                            IsEnabled = KitchenRouteEnabled,
                            PrinterId = kitchenPrinter?.Id,
                            TemplateId = KitchenRouteTemplateId,
                            PrintFood = KitchenPrintFood,
                            PrintDrink = KitchenPrintDrink,
                            PrintOther = KitchenPrintOther
                        }
                        : new PrintRouteTarget
                        {
                            IsEnabled = false,
                            PrinterId = null,
                            TemplateId = null,
                            PrintFood = false,
                            PrintDrink = false,
                            PrintOther = false
                        }
                });
                // Reading back what the store now holds re-resolves names and template ids, so the
                // screen shows the saved state, fallbacks included.
                ApplyRoutingSettings(_store.GetRoutingSettings());
                StatusMessage = "Đã lưu cài đặt máy in và mẫu in.";
            }
            catch (Exception ex) { ErrorMessage = ex.Message; }
        }

        [RelayCommand]
        private async Task TestPrintAsync(string? printerName)
        {
            // The printer comes from the command parameter rather than from a route, so any listed
            // printer can be tested.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                ErrorMessage = "Vui lòng chọn máy in Windows cần in thử.";
                return;
            }
            // Checked against the cached list from the last refresh, not against Windows directly.
            if (!IsInstalledPrinter(printerName))
            {
                ErrorMessage = $"Máy in '{printerName}' không còn tồn tại trên Windows.";
                return;
            }

            IsBusy = true;
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;
            try
            {
                // A throwaway profile is built and never saved, so a test print adds no profile to
                // the store.
                PrinterProfile printer = BuildWindowsPrinterProfile(printerName);
                bool success = await _printService.TestPrintAsync(printer);
                StatusMessage = success
                    ? $"Đã gửi trang in thử tới {printerName}."
                    : string.Empty;
                // A false result without an exception still counts as a failure and leaves the
                // status empty.
                if (!success) ErrorMessage = "In thử thất bại.";
            }
            catch (Exception ex) { ErrorMessage = $"Không thể in thử: {ex.Message}"; }
            finally { IsBusy = false; }
        }

        [RelayCommand]
        private void AddTemplate(string? typeText)
        {
            // Only the bill and cup label type names are accepted, ignoring case; any other text,
            // kitchen ticket included, does nothing.
            if (!IsAdmin || !TryParseType(typeText, out PrintTemplateType type)) return;
            // The new template is not written to the store here; it goes straight to the editor.
            EditTemplate(BuildNewTemplate(type));
        }

        [RelayCommand]
        private void EditTemplate(PrintTemplate? template)
        {
            // Opens the editor for any user; a null, as from an empty selection, is ignored.
            if (template == null) return;
            // The editor receives the same store, print service and shop settings store this view
            // model holds.
            TemplateEditorRequested?.Invoke(new TemplateEditorViewModel(template, _store, _printService, _shopStore));
        }

        [RelayCommand]
        private void DuplicateTemplate(PrintTemplate? template)
        {
            if (!IsAdmin || template == null) return;
            // The sections are copied into new objects, so the copy does not share the original's
            // section list.
            PrintTemplate clone = CloneTemplate(template);
            // The copied Id is replaced with a new upper-case GUID in hyphenated D form. The copy
            // is never default, so it cannot become the default fallback chosen by
            // ResolveTemplateId.
            clone.Id = Guid.NewGuid().ToString("D").ToUpperInvariant();
            clone.Name = $"{template.Name} (Bản sao)";
            clone.IsDefault = false;
            // Unlike a new template, the copy is saved at once, and then the lists are reloaded
            // from the store.
            _store.SaveTemplate(clone);
            ReloadTemplates();
            StatusMessage = $"Đã nhân bản mẫu '{template.Name}'.";
        }

        [RelayCommand]
        private void DeleteTemplate(PrintTemplate? template)
        {
            if (!IsAdmin || template == null) return;
            // Compares against the selections currently on screen, saved or not, so a template
            // that is picked but not yet saved also blocks deletion; ids match ignoring case.
            if (string.Equals(BillRouteTemplateId, template.Id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(CupRouteTemplateId, template.Id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(KitchenRouteTemplateId, template.Id, StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = "Mẫu đang được sử dụng. Vui lòng chọn mẫu khác và lưu cài đặt trước khi xóa.";
                return;
            }
            // Picks the list of the template's own type; any type other than bill and kitchen
            // ticket is counted against the cup label list.
            ObservableCollection<PrintTemplate> sameType =
                template.Type switch
                {
                    PrintTemplateType.Bill => BillTemplates,
                    PrintTemplateType.KitchenTicket => KitchenTemplates,
                    _ => CupTemplates
                };
            // Keeps at least one template per type, so a route's template fallback still has one
            // to pick.
            if (sameType.Count <= 1)
            {
                ErrorMessage = "Mỗi loại in phải có ít nhất một mẫu.";
                return;
            }
            // Asks for confirmation in a blocking WPF message box; any answer other than Yes
            // leaves everything unchanged.
            if (System.Windows.MessageBox.Show($"Xóa mẫu '{template.Name}'?", "WelmeDex - Xác nhận xóa mẫu in", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes) return;

            _store.DeleteTemplate(template.Id);
            ReloadTemplates();
            // Clears any earlier refusal message now that the deletion has gone through.
            ErrorMessage = string.Empty;
            StatusMessage = $"Đã xóa mẫu '{template.Name}'.";
        }

        /// <summary>
        /// Selected names are captured before the list is cleared and written back afterwards. A
        /// chosen printer that no longer exists therefore stays selected and shows in its warning
        /// instead of being lost.
        /// </summary>
        private void RefreshInstalledPrintersCore()
        {
            string? billSelection = BillRoutePrinterName;
            string? cupSelection = CupRoutePrinterName;
            string? kitchenSelection = KitchenRoutePrinterName;
            InstalledPrinters.Clear();
            // Blank names are dropped, and names differing only in case are merged, keeping the
            // first one seen, before sorting with the current culture.
            foreach (string name in PrinterSettings.InstalledPrinters
                .Cast<string>()
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase))
                InstalledPrinters.Add(name);
            BillRoutePrinterName = billSelection;
            CupRoutePrinterName = cupSelection;
            KitchenRoutePrinterName = kitchenSelection;
            // Writing back an unchanged name raises no change hook, but the list under the
            // warnings has changed, so they are announced here directly.
            OnPropertyChanged(nameof(BillPrinterWarning));
            OnPropertyChanged(nameof(CupPrinterWarning));
        }

        /// <summary>
        /// Each collection is cleared and refilled from the store by type, so bindings keep the
        /// same collection objects.
        /// </summary>
        private void ReloadTemplates()
        {
            BillTemplates.Clear(); foreach (PrintTemplate t in _store.GetTemplates(PrintTemplateType.Bill)) BillTemplates.Add(t);
            CupTemplates.Clear(); foreach (PrintTemplate t in _store.GetTemplates(PrintTemplateType.CupLabel)) CupTemplates.Add(t);
            KitchenTemplates.Clear(); foreach (PrintTemplate t in _store.GetTemplates(PrintTemplateType.KitchenTicket)) KitchenTemplates.Add(t);
        }

        /// <summary>
        /// Profile ids from the routing are mapped back to Windows printer names through the stored
        /// profiles, which are fetched once for all three routes.
        /// </summary>
        private void ApplyRoutingSettings(PrintRoutingSettings settings)
        {
            List<PrinterProfile> profiles = _store.GetAll();
            BillRouteEnabled = settings.Bill.IsEnabled;
            // If the id is null or matches no profile, the first installed printer is shown, or
            // null when there is none. Example: a bill route saved with a profile whose
            // PrinterName is 'Counter' shows 'Counter' even after that printer leaves Windows, and
            // the bill warning then appears.
            BillRoutePrinterName = ResolvePrinterName(settings.Bill.PrinterId, profiles)
                ?? InstalledPrinters.FirstOrDefault();
            BillRouteTemplateId = ResolveTemplateId(settings.Bill.TemplateId, BillTemplates);
            CupRouteEnabled = settings.CupLabel.IsEnabled;
            CupRoutePrinterName = ResolvePrinterName(settings.CupLabel.PrinterId, profiles)
                ?? InstalledPrinters.FirstOrDefault();
            CupRouteTemplateId = ResolveTemplateId(settings.CupLabel.TemplateId, CupTemplates);
            // Kitchen values are applied in every edition, even where the route is not shown.
            KitchenRouteEnabled = settings.KitchenTicket.IsEnabled;
            KitchenRoutePrinterName = ResolvePrinterName(settings.KitchenTicket.PrinterId, profiles)
                ?? InstalledPrinters.FirstOrDefault();
            KitchenRouteTemplateId = ResolveTemplateId(settings.KitchenTicket.TemplateId, KitchenTemplates);
            (KitchenPrintFood, KitchenPrintDrink, KitchenPrintOther) =
                (settings.KitchenTicket.PrintFood, settings.KitchenTicket.PrintDrink, settings.KitchenTicket.PrintOther);
        }

        /// <summary>
        /// Looks for a Windows profile whose PrinterName matches ignoring case under the current
        /// culture. If one is found, its name and printer name are set to the chosen name, its IP
        /// and serial settings are cleared, and it is saved again.
        /// </summary>
        private PrinterProfile EnsureWindowsPrinterProfile(string printerName)
        {
            PrinterProfile? existing = _store.GetAll().FirstOrDefault(profile =>
                profile.ConnectionType == PrinterConnectionType.Windows
                && string.Equals(profile.PrinterName, printerName, StringComparison.CurrentCultureIgnoreCase));
            if (existing != null)
            {
                existing.Name = printerName;
                existing.PrinterName = printerName;
                existing.ConnectionType = PrinterConnectionType.Windows;
                existing.IpAddress = null;
                existing.SerialPort = null;
                _store.Save(existing);
                return existing;
            }

            // Otherwise a new profile is made, and it becomes the default only when the store held
            // no profiles at all before this save.
            PrinterProfile created = BuildWindowsPrinterProfile(printerName);
            created.IsDefault = _store.GetAll().Count == 0;
            _store.Save(created);
            return created;
        }

        /// <summary>
        /// Trims the name and assumes 80 mm paper, leaving other profile settings at their
        /// defaults; used both for stored profiles and for test prints.
        /// </summary>
        private static PrinterProfile BuildWindowsPrinterProfile(string printerName)
            => new()
            {
                Name = printerName.Trim(),
                PrinterName = printerName.Trim(),
                ConnectionType = PrinterConnectionType.Windows,
                PaperWidthMm = 80
            };

        /// <summary>
        /// Checks run in order: a printer is chosen, that printer is installed, and a template is
        /// present in the route's list. The first failure throws with a message naming the route,
        /// and a disabled route passes unchecked.
        /// </summary>
        private void ValidateRoute(
            string routeName,
            bool enabled,
            string? printerName,
            string? templateId,
            IEnumerable<PrintTemplate> templates)
        {
            if (!enabled) return;
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException($"Vui lòng chọn máy in Windows cho {routeName.ToLowerInvariant()}.");
            if (!IsInstalledPrinter(printerName))
                throw new InvalidOperationException($"Máy in '{printerName}' không còn tồn tại trên Windows.");
            // A template id that is set but matches no template in the list, ignoring case, fails
            // the same way as an empty one.
            if (string.IsNullOrWhiteSpace(templateId)
                || templates.All(template => !string.Equals(template.Id, templateId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"Vui lòng chọn mẫu in cho {routeName.ToLowerInvariant()}.");
            }
        }

        /// <summary>
        /// Uses the cached InstalledPrinters list, so it reflects the last refresh rather than the
        /// live Windows state.
        /// </summary>
        private bool IsInstalledPrinter(string printerName)
            => InstalledPrinters.Any(name => string.Equals(name, printerName, StringComparison.CurrentCultureIgnoreCase));

        private string BuildPrinterWarning(bool enabled, string? printerName)
        {
            if (!enabled || string.IsNullOrWhiteSpace(printerName) || IsInstalledPrinter(printerName))
                return string.Empty;
            return $"Máy in '{printerName}' không còn tồn tại trên Windows.";
        }

        /// <summary>
        /// Maps a profile id to its Windows printer name, matching the id ignoring case; returns
        /// null when no profile has that id.
        /// </summary>
        private static string? ResolvePrinterName(string? printerId, IEnumerable<PrinterProfile> profiles)
            => profiles.FirstOrDefault(profile => string.Equals(profile.Id, printerId, StringComparison.OrdinalIgnoreCase))
                ?.PrinterName;

        /// <summary>
        /// Falls back in steps: the stored id if it is in the list, else the default template, else
        /// the first template, else null for an empty list. Example: if the stored id is gone and
        /// the list holds X (not default) and Y (default), Y's id is returned. The returned id
        /// keeps the list's own casing.
        /// </summary>
        private static string? ResolveTemplateId(string? templateId, IEnumerable<PrintTemplate> templates)
        {
            var list = templates.ToList();
            return list.FirstOrDefault(template => string.Equals(template.Id, templateId, StringComparison.OrdinalIgnoreCase))?.Id
                ?? list.FirstOrDefault(template => template.IsDefault)?.Id
                ?? list.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Parses the type name ignoring case. The whole &amp;&amp; expression forms the condition,
        /// so a parsed type other than Bill or CupLabel also goes through Fail, which resets the
        /// type to Bill and returns false.
        /// </summary>
        private static bool TryParseType(string? typeText, out PrintTemplateType type)
            => Enum.TryParse(typeText, true, out type) && type is PrintTemplateType.Bill or PrintTemplateType.CupLabel ? true : Fail(out type);
        private static bool Fail(out PrintTemplateType type) { type = PrintTemplateType.Bill; return false; }

        /// <summary>
        /// Copies each listed template and section field into new objects; the Id is copied too,
        /// and the caller replaces it.
        /// </summary>
        private static PrintTemplate CloneTemplate(PrintTemplate template) => new()
        {
            Id = template.Id, Name = template.Name, Type = template.Type, PaperWidthMm = template.PaperWidthMm,
            PaperHeightMm = template.PaperHeightMm, LabelColumnCount = template.LabelColumnCount,
            LabelHorizontalGapMm = template.LabelHorizontalGapMm, LabelVerticalGapMm = template.LabelVerticalGapMm,
            ContentInsetLeftMm = template.ContentInsetLeftMm, ContentInsetRightMm = template.ContentInsetRightMm,
            IsDefault = template.IsDefault,
            Sections = template.Sections.Select(section => new TemplateSection
            {
                Type = section.Type, Text = section.Text, Align = section.Align, Bold = section.Bold, Italic = section.Italic,
                FontFamily = section.FontFamily, FontSize = section.FontSize,
                DividerChar = section.DividerChar, ShowPrice = section.ShowPrice,
                ShowQty = section.ShowQty, ShowUnit = section.ShowUnit, ShowNote = section.ShowNote,
                ShowTableHeader = section.ShowTableHeader, ShowTableGrid = section.ShowTableGrid,
                Data = section.Data, Size = section.Size, ImagePath = section.ImagePath,
                ImageWidthMm = section.ImageWidthMm, ImageHeightMm = section.ImageHeightMm,
                ImageScalePercent = section.ImageScalePercent, ImageOffsetXmm = section.ImageOffsetXmm,
                SpacerLines = section.SpacerLines
            }).ToList()
        };

        /// <summary>
        /// Builds an unsaved starter template, with an HHmmss time suffix that keeps apart the
        /// names of templates added in different seconds; any type other than CupLabel yields a
        /// bill.
        /// </summary>
        private static PrintTemplate BuildNewTemplate(PrintTemplateType type)
        {
            if (type == PrintTemplateType.CupLabel)
            {
                // Cup label starter: 50 by 30 mm labels in two columns with 2 mm gaps, showing the
                // name, barcode, code and price tokens.
                return new PrintTemplate
                {
                    Name = $"Mẫu tem mã vạch 50x30 {DateTime.Now:HHmmss}",
                    Type = type,
                    PaperWidthMm = 50,
                    PaperHeightMm = 30,
                    LabelColumnCount = 2,
                    LabelHorizontalGapMm = 2,
                    LabelVerticalGapMm = 2,
                    Sections = new List<TemplateSection>
                    {
                        new TemplateSection { Type = "text", Text = "{{PRODUCT_NAME}}", Align = "center", Bold = true, FontSize = 2 },
                        new TemplateSection { Type = "barcode", Data = "{{PRODUCT_BARCODE}}", Align = "center", Size = 6 },
                        new TemplateSection { Type = "text", Text = "{{PRODUCT_CODE}}", Align = "center", FontSize = 1 },
                        new TemplateSection { Type = "text", Text = "{{PRODUCT_PRICE}}", Align = "center", Bold = true, FontSize = 2 }
                    }
                };
            }
            // Bill starter on 80 mm paper with 7 mm and 4 mm side insets; the double-brace tokens
            // are stored as plain text in the sections.
            return new PrintTemplate
            {
                Name = $"Mẫu bill {DateTime.Now:HHmmss}",
                Type = PrintTemplateType.Bill,
                PaperWidthMm = 80,
                ContentInsetLeftMm = 7,
                ContentInsetRightMm = 4,
                Sections = new List<TemplateSection>
                {
                    new TemplateSection { Type = "text", Text = "{{SHOP_NAME}}", Align = "center", Bold = true, FontSize = 2 },
                    new TemplateSection { Type = "text", Text = "ĐT: {{SHOP_PHONE}}", Align = "center" },
                    new TemplateSection { Type = "text", Text = "HÓA ĐƠN BÁN HÀNG", Align = "center", Bold = true, FontSize = 2 },
                    new TemplateSection { Type = "divider", DividerChar = "-" },
                    new TemplateSection { Type = "text", Text = "Số hóa đơn: {{ORDER_ID}}" },
                    new TemplateSection { Type = "text", Text = "Ngày: {{ORDER_DATE}}" },
                    new TemplateSection { Type = "text", Text = "Khách hàng: {{CUSTOMER_NAME}}" },
                    new TemplateSection { Type = "text", Text = "SĐT: {{CUSTOMER_PHONE}}" },
                    new TemplateSection { Type = "lineItems", ShowPrice = true, ShowQty = true, ShowUnit = false, ShowNote = false },
                    new TemplateSection { Type = "text", Text = "Ghi chú: {{ORDER_NOTE}}", Align = "left" },
                    new TemplateSection { Type = "total", Text = "TỔNG CỘNG: {{TOTAL}}", Align = "right", Bold = true, FontSize = 2 },
                    new TemplateSection { Type = "text", Text = "Cảm ơn quý khách!", Align = "center" }
                }
            };
        }
    }
}
