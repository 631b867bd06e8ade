/*
 * Backs the product add/edit form. The constructor fills fields either from defaults or from an
 * existing product and its stored variants. Save validates the input, writes the product through
 * the repository and then writes the variant rows through the variant data service. Variant rows
 * follow a mode: when HasVariants is false there is one default row whose variant code is the
 * product code, and when it is true the rows come from color/size pairs with codes built from the
 * product code. Sku and Barcode mirror the default or first row, and the unit and variant-builder
 * dialogs reach the view through events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WelmeDex.Desktop.Services;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels
{
    public partial class ProductEditViewModel : ObservableObject
    {
        /// <summary>
        /// Allows ASCII letters and digits only, 1 to 50 characters. ValidateProductCode checks the
        /// length first, so an over-long code gets its own message instead of this pattern's
        /// message.
        /// </summary>
        private static readonly Regex ProductCodeRegex = new Regex("^[A-Za-z0-9]{1,50}$", RegexOptions.Compiled);
        /// <summary>
        /// Variant codes may hold up to 100 ASCII letters and digits, the same cap that
        /// BuildVariantCode enforces when it generates codes.
        /// </summary>
        private static readonly Regex VariantCodeRegex = new Regex("^[A-Za-z0-9]{1,100}$", RegexOptions.Compiled);
        /// <summary>
        /// Matches any single character that is not an ASCII letter or digit. It is used with
        /// Replace to strip such characters, never to validate.
        /// </summary>
        private static readonly Regex VariantCodePartRegex = new Regex("[^A-Za-z0-9]", RegexOptions.Compiled);

        private readonly IProductRepository _repo;
        private readonly ProductVariantDataService _variantService;
        /// <summary>
        /// Fixed at construction from whether an existing product was passed. It chooses between
        /// add and update, the id values sent to the repository, and the title.
        /// </summary>
        private readonly bool _isNew;
        /// <summary>
        /// Set only when editing. A new product keeps 0 here and an empty external id.
        /// </summary>
        private readonly int _originalId;
        private readonly string _originalExternalId = string.Empty;
        /// <summary>
        /// Holds the Product instance last written for a new product. Once set, it stays set for
        /// the lifetime of this view model.
        /// </summary>
        private Product? _addedProduct;

        /// <summary>
        /// Changes to name, category and unit re-evaluate CanSave and the enabled state of
        /// SaveCommand.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private string _name = string.Empty;

        /// <summary>
        /// Copied into the Product exactly as entered. This class does no range check, so zero or
        /// negative values pass through.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private decimal _price;

        [ObservableProperty]
        private decimal _importPrice;

        // The café's product type (0 food, 1 drink, 2 other: kitchen or bar) and extra prices; a new
        // product starts as "other" with no extra prices, as retail saves every product.
        [ObservableProperty] private int _productType = 2;
        [ObservableProperty] private decimal _price2;
        [ObservableProperty] private decimal _price3;
        [ObservableProperty] private decimal _price4;

        /// <summary>
        /// Turning this on regenerates the code in OnAutoGenerateProductCodeChanged.
        /// CanEditProductCode is its negation and locks the code field.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanEditProductCode))]
        private bool _autoGenerateProductCode;

        /// <summary>
        /// Trimmed and validated only inside Save. In single-variant mode it becomes the default
        /// row's variant code.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private string _productCode = string.Empty;

        /// <summary>
        /// Rewritten from the default (or first) row by SyncDefaultVariantLegacyFields and
        /// ApplyProductCodeToDefaultVariant.
        /// </summary>
        [ObservableProperty]
        private string _sku = string.Empty;

        /// <summary>
        /// Also seeds the barcode of a new default row, but only when no row exists yet.
        /// </summary>
        [ObservableProperty]
        private string _barcode = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        private ProductCategory? _selectedCategory;

        /// <summary>
        /// The unit selection also gates EditUnitCommand, because editing needs a chosen unit.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyPropertyChangedFor(nameof(CanEditUnit))]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        [NotifyCanExecuteChangedFor(nameof(EditUnitCommand))]
        private ProductUnit? _selectedUnit;

        /// <summary>
        /// Toggling this reshapes the Variants list in OnHasVariantsChanged and enables or disables
        /// the variant builder.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanOpenVariantBuilder))]
        [NotifyPropertyChangedFor(nameof(HasVisibleVariants))]
        [NotifyCanExecuteChangedFor(nameof(OpenVariantBuilderCommand))]
        private bool _hasVariants;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        public ObservableCollection<ProductCategory> Categories { get; }
        public ObservableCollection<ProductUnit> Units { get; }
        /// <summary>
        /// Must never be left empty. NormalizeVariantDefaultState and AddDefaultVariant re-add a
        /// row whenever it becomes empty.
        /// </summary>
        public ObservableCollection<ProductVariantEditViewModel> Variants { get; } = new();

        public string Title => _isNew ? "Thêm sản phẩm" : "Sửa sản phẩm";
        public bool CanEditProductCode => !AutoGenerateProductCode;
        /// <summary>
        /// Checks only a non-blank name and a chosen category and unit. Code and variant checks run
        /// inside Save and report messages instead of disabling the command.
        /// </summary>
        public bool CanSave =>
            !string.IsNullOrWhiteSpace(Name) &&
            SelectedCategory != null &&
            SelectedUnit != null;
        public bool CanEditUnit => SelectedUnit != null;
        public bool CanOpenVariantBuilder => HasVariants;
        /// <summary>
        /// True only in variant mode when at least one row has a color or size. It is refreshed by
        /// the CollectionChanged handler and by explicit raises after bulk changes.
        /// </summary>
        public bool HasVisibleVariants => HasVariants && Variants.Any(HasVariantAttributes);

        /// <summary>
        /// Raised only after both the product and its variants have been written.
        /// </summary>
        public event Action? Saved;
        public event Action? Cancelled;
        public event Action<UnitEditViewModel>? UnitEditRequested;
        public event Action<ProductVariantBuilderViewModel>? VariantBuilderRequested;
        /// <summary>
        /// Mirrors ErrorMessage for validation messages only. Exceptions caught in Save set
        /// ErrorMessage without raising this event.
        /// </summary>
        public event Action<string>? ValidationFailed;

        /// <summary>
        /// The generated property setters run their change callbacks while the constructor assigns
        /// values, so the order of assignments below matters.
        /// </summary>
        public ProductEditViewModel(
            Product? existing,
            IEnumerable<ProductCategory> categories,
            IEnumerable<ProductUnit> units,
            IProductRepository repo,
            ProductVariantDataService? variantService = null)
        {
            _repo = repo;
            // May still be null despite the field type (the café edition passes none). Every use
            // checks for null; without it a product has no code.
            _variantService = variantService!;
            _isNew = existing == null;
            Categories = new ObservableCollection<ProductCategory>(categories);
            Units = new ObservableCollection<ProductUnit>(units);
            // Keeps HasVisibleVariants current whenever rows are added, removed or cleared.
            Variants.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasVisibleVariants));

            // New product: the code is generated before AddDefaultVariant so the default row takes
            // it as its variant code. Without the variant service the code stays empty.
            if (_isNew)
            {
                // The first category and unit are preselected. If a collection is empty the
                // selection stays null and CanSave stays false.
                SelectedCategory = Categories.FirstOrDefault();
                SelectedUnit = Units.FirstOrDefault();
                AutoGenerateProductCode = true;
                ProductCode = GenerateProductCode();
                AddDefaultVariant();
                // HasVariants already defaults to false, so this assignment raises no change and
                // OnHasVariantsChanged does not run. The row from AddDefaultVariant therefore
                // keeps IsDefault true.
                HasVariants = false;
            }
            else
            {
                _originalId = existing!.Id;
                _originalExternalId = existing.ExternalId;
                Name = existing.Name;
                Price = existing.Price;
                ImportPrice = existing.ImportPrice;
                ProductType = existing.ProductType;
                Price2 = existing.Price2;
                Price3 = existing.Price3;
                Price4 = existing.Price4;
                // A category matches by external id, compared case-insensitively, when the product
                // has one, or else by numeric Id. The first hit in list order wins, and no match
                // leaves the selection null, which blocks saving.
                SelectedCategory = Categories.FirstOrDefault(c =>
                    (!string.IsNullOrWhiteSpace(existing.CategoryExternalId) &&
                     string.Equals(c.ExternalId, existing.CategoryExternalId, StringComparison.OrdinalIgnoreCase)) ||
                    c.Id == existing.CategoryId);
                // Units also fall back to a case-insensitive name match. For example, a unit with
                // a different Id but the name "box" still matches a stored unit name of "Box".
                SelectedUnit = Units.FirstOrDefault(u =>
                    (!string.IsNullOrWhiteSpace(existing.UnitExternalId) &&
                     string.Equals(u.ExternalId, existing.UnitExternalId, StringComparison.OrdinalIgnoreCase)) ||
                    u.Id == existing.UnitId ||
                    (!string.IsNullOrWhiteSpace(existing.UnitName) &&
                     string.Equals(u.Name, existing.UnitName, StringComparison.OrdinalIgnoreCase)));
                // Rows load before HasVariants is set. When it becomes true, its change callback
                // only normalizes flags: a single row without attributes cannot make it true, so
                // the clear branch is skipped.
                LoadVariants(existing.ExternalId);
                HasVariants = Variants.Count > 1 || Variants.Any(HasVariantAttributes);
                // Derived from the loaded default row, so LoadVariants must run first. An empty
                // result switches on auto-generation below.
                ProductCode = ResolveProductCodeFromVariants();
                AutoGenerateProductCode = string.IsNullOrWhiteSpace(ProductCode);
                if (AutoGenerateProductCode)
                {
                    ProductCode = GenerateProductCode();
                }
            }
        }

        /// <summary>
        /// Turning the option on replaces any typed code with a new one. Turning it off keeps the
        /// current code so the user can edit it.
        /// </summary>
        partial void OnAutoGenerateProductCodeChanged(bool value)
        {
            OnPropertyChanged(nameof(CanEditProductCode));
            if (value)
            {
                ProductCode = GenerateProductCode();
            }
        }

        /// <summary>
        /// Switching on drops a lone row without attributes. NormalizeVariantDefaultState then adds
        /// a fresh row with an empty Id and IsDefault false. Switching off collapses all rows into
        /// one default row that keeps the first row's Id and barcode.
        /// </summary>
        partial void OnHasVariantsChanged(bool value)
        {
            if (value)
            {
                if (Variants.Count == 1 && !HasVariantAttributes(Variants[0]))
                {
                    Variants.Clear();
                }
            }
            else
            {
                AddDefaultVariant();
            }

            NormalizeVariantDefaultState();
            OnPropertyChanged(nameof(HasVisibleVariants));
        }

        /// <summary>
        /// Seeds the builder with every row's color and size values, blanks included. The dialog
        /// reports back through Applied, which runs ApplyGeneratedVariants.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanOpenVariantBuilder))]
        private void OpenVariantBuilder()
        {
            var dialog = new ProductVariantBuilderViewModel(
                Variants.Select(row => row.Attr1Value),
                Variants.Select(row => row.Attr2Value));
            dialog.Applied += ApplyGeneratedVariants;
            VariantBuilderRequested?.Invoke(dialog);
        }

        /// <summary>
        /// Ignores null and never removes the last row, keeping the rule that Variants is never
        /// empty.
        /// </summary>
        [RelayCommand]
        private void RemoveVariant(ProductVariantEditViewModel? variant)
        {
            if (variant == null || Variants.Count <= 1) return;
            Variants.Remove(variant);
            NormalizeVariantDefaultState();
        }

        /// <summary>
        /// The steps run in this order: fill a missing auto code, check the product code, require
        /// attributes in variant mode, assign codes, check variant codes, write the product, then
        /// write the variants.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        private void Save()
        {
            try
            {
                ErrorMessage = string.Empty;
                // Only fills a blank code while auto mode is on. A code the user typed is left
                // alone.
                if (AutoGenerateProductCode && string.IsNullOrWhiteSpace(ProductCode))
                {
                    ProductCode = GenerateProductCode();
                }

                // productCode receives the trimmed value even when the variant service is absent
                // and the check passes without running.
                if (!ValidateProductCode(out string productCode))
                {
                    return;
                }

                // Variant mode needs at least one row with a color or size. This is the same
                // message the builder uses for an empty result.
                if (HasVariants && !Variants.Any(HasVariantAttributes))
                {
                    ErrorMessage = "Vui lòng nhập ít nhất một màu hoặc size cho sản phẩm nhiều biến thể.";
                    return;
                }

                // In single-variant mode the default row takes the product code. In variant mode,
                // rows with a blank code or a code equal to the product code get generated codes
                // before validation.
                ApplyProductCodeToDefaultVariant(productCode);
                EnsureConfiguredVariantCodes();
                if (HasVariants && !ValidateVariantCodes())
                {
                    return;
                }

                // Built fresh on each attempt. A new product carries Id 0 and an empty ExternalId,
                // and its stored external id is looked up afterwards. CreatedByExternalId is empty
                // when no user is signed in.
                var p = new Product
                {
                    Id = _isNew ? 0 : _originalId,
                    ExternalId = _isNew ? string.Empty : _originalExternalId,
                    Name = Name.Trim(),
                    Price = Price,
                    Price2 = Price2,
                    Price3 = Price3,
                    Price4 = Price4,
                    ImportPrice = ImportPrice,
                    ProductType = ProductType,
                    CategoryId = SelectedCategory!.Id,
                    CategoryExternalId = SelectedCategory.ExternalId,
                    UnitId = SelectedUnit!.Id,
                    UnitExternalId = SelectedUnit.ExternalId,
                    UnitName = SelectedUnit.Name,
                    CreatedByExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty
                };

                // The product is written before its variants because SaveVariants needs the
                // product's external id, which a new product only has once stored. A new product
                // that an earlier attempt added before its variants failed is updated, not added
                // again.
                if (_isNew && _addedProduct != null)
                {
                    p.ExternalId = ResolveNewProductExternalId(_addedProduct);
                    _repo.UpdateProduct(p);
                }
                else if (_isNew) _repo.AddProduct(p);
                else _repo.UpdateProduct(p);
                // Remembers the instance just written so that a later attempt takes the update
                // branch above.
                if (_isNew) _addedProduct = p;

                // If this throws, the product is already stored. The catch shows the message,
                // Saved is not raised, and the form stays open.
                SaveVariants(p);

                Saved?.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions from the repository, from GenerateProductCode or from SaveVariants
                // end up only in ErrorMessage. ValidationFailed is not raised for them.
                ErrorMessage = $"Lỗi lưu sản phẩm: {ex.Message}";
            }
        }

        [RelayCommand]
        private void AddUnit()
        {
            // Passing null opens the dialog for a new unit. Its Saved callback returns the unit
            // name, which ReloadUnits uses to select that unit.
            var dialog = new UnitEditViewModel(_repo, null);
            dialog.Saved += unitName =>
            {
                ReloadUnits(unitName);
                AddUnitCommand.NotifyCanExecuteChanged();
            };
            UnitEditRequested?.Invoke(dialog);
        }

        [RelayCommand(CanExecute = nameof(CanEditUnit))]
        private void EditUnit()
        {
            // The command's CanExecute guarantees that SelectedUnit is not null here.
            var dialog = new UnitEditViewModel(_repo, SelectedUnit!);
            dialog.Saved += unitName =>
            {
                ReloadUnits(unitName);
                EditUnitCommand.NotifyCanExecuteChanged();
            };
            UnitEditRequested?.Invoke(dialog);
        }

        [RelayCommand]
        private void Cancel() => Cancelled?.Invoke();

        /// <summary>
        /// Fills rows from the full variant list first, then from the stored default variant, and
        /// finally from a synthesized default row. NormalizeVariantDefaultState then fixes the
        /// IsDefault flags and Sku/Barcode.
        /// </summary>
        private void LoadVariants(string productExternalId)
        {
            // Also covers products without an external id, because stored variants are keyed by
            // it.
            if (_variantService == null || string.IsNullOrWhiteSpace(productExternalId))
            {
                AddDefaultVariant();
                return;
            }

            try
            {
                Variants.Clear();
                foreach (var record in _variantService.GetVariants(productExternalId))
                {
                    Variants.Add(ProductVariantEditViewModel.FromRecord(record));
                }

                if (Variants.Count == 0)
                {
                    var defaultRecord = _variantService.GetDefaultVariant(productExternalId);
                    if (defaultRecord != null)
                    {
                        Variants.Add(ProductVariantEditViewModel.FromRecord(defaultRecord));
                    }
                }

                if (Variants.Count == 0)
                {
                    AddDefaultVariant();
                }
                NormalizeVariantDefaultState();
            }
            catch (Exception ex)
            {
                Sku = string.Empty;
                Barcode = string.Empty;
                ErrorMessage = $"Lỗi tải mã biến thể: {ex.Message}";
            }
        }

        private void SaveVariants(Product product)
        {
            if (_variantService == null) return;
            // A new product's external id comes from a lookup after the write. An edited product
            // reuses the external id captured at construction.
            string? productExternalId = _isNew
                ? ResolveNewProductExternalId(product)
                : _originalExternalId;

            if (string.IsNullOrWhiteSpace(productExternalId))
            {
                // Thrown inside Save's try block, so the message ends up in ErrorMessage.
                throw new InvalidOperationException("Không lấy được mã sản phẩm sau khi lưu.");
            }

            if (!HasVariants)
            {
                // Single-variant mode collapses the list to one default row again. That row keeps
                // the first row's Id and barcode and uses ProductCode as its variant code.
                AddDefaultVariant();
            }
            else
            {
                foreach (var row in Variants)
                {
                    // A row with a value but no attribute name gets the default color or size
                    // label, the same labels ApplyGeneratedVariants assigns.
                    if (!string.IsNullOrWhiteSpace(row.Attr1Value) && string.IsNullOrWhiteSpace(row.Attr1Name))
                        row.Attr1Name = "Màu";
                    if (!string.IsNullOrWhiteSpace(row.Attr2Value) && string.IsNullOrWhiteSpace(row.Attr2Name))
                        row.Attr2Name = "Size";
                }
            }

            // Run again so that, before sending, exactly the first row is default in
            // single-variant mode and no row is default in variant mode.
            NormalizeVariantDefaultState();
            // The service receives one input per row, in list order, carrying each row's Id so it
            // can tell stored rows from new ones.
            var inputs = Variants.Select(row => new ProductVariantInput(
                row.Id,
                row.Attr1Name,
                row.Attr1Value,
                row.Attr2Name,
                row.Attr2Value,
                row.VariantCode,
                row.Barcode,
                row.IsDefault)).ToList();
            _variantService.SaveVariants(productExternalId, inputs);
        }

        private void ApplyGeneratedVariants(ProductVariantBuildResult result)
        {
            // For example, colors "Red", "red" and " " reduce to ["Red"], and sizes ["S","M"] give
            // the pairs Red|S and Red|M.
            IReadOnlyList<string> colors = NormalizeVariantValues(result.Colors);
            IReadOnlyList<string> sizes = NormalizeVariantValues(result.Sizes);

            if (colors.Count == 0 && sizes.Count == 0)
            {
                ShowValidationError("Vui lòng nhập ít nhất một màu hoặc size cho sản phẩm nhiều biến thể.");
                return;
            }

            // Existing rows are indexed by their color|size key so matching pairs keep their Id,
            // barcode and code. The grouping keeps the first row when two rows share a key. Rows
            // whose pair is no longer produced are dropped.
            var existing = Variants
                .Where(HasVariantAttributes)
                .GroupBy(row => BuildVariantKey(row.Attr1Value, row.Attr2Value), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var rows = new List<ProductVariantEditViewModel>();
            // Starts empty, so only the codes of rows kept or generated in this pass count toward
            // collisions.
            var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (color, size) in BuildVariantPairs(colors, sizes))
            {
                string key = BuildVariantKey(color, size);
                var row = existing.TryGetValue(key, out var existingRow)
                    ? existingRow
                    : new ProductVariantEditViewModel();

                // The attribute name is cleared when its value is blank, so a color-only row
                // carries no size label.
                row.Attr1Name = string.IsNullOrWhiteSpace(color) ? string.Empty : "Màu";
                row.Attr1Value = color;
                row.Attr2Name = string.IsNullOrWhiteSpace(size) ? string.Empty : "Size";
                row.Attr2Value = size;
                EnsureVariantCodes(row, color, size, usedCodes);
                rows.Add(row);
            }

            // Set before the rows are replaced. Its callback runs against the old rows, which are
            // then cleared and rebuilt anyway.
            if (!HasVariants) HasVariants = true;
            Variants.Clear();
            foreach (var row in rows) Variants.Add(row);
            NormalizeVariantDefaultState();
            OnPropertyChanged(nameof(HasVisibleVariants));
        }

        /// <summary>
        /// Replaces every row with a single row. Its variant code is taken from the trimmed
        /// ProductCode, or else the Barcode field, or else Sku. It is marked default only in
        /// single-variant mode.
        /// </summary>
        private void AddDefaultVariant()
        {
            // The Id and barcode are carried over from the current first row (the barcode else
            // from the Barcode field), so a saved default variant is updated rather than added again.
            string id = Variants.FirstOrDefault()?.Id ?? string.Empty;
            string barcode = Variants.FirstOrDefault()?.Barcode ?? Barcode;
            Variants.Clear();
            Variants.Add(new ProductVariantEditViewModel
            {
                Id = id,
                VariantCode = string.IsNullOrWhiteSpace(ProductCode)
                    ? (!string.IsNullOrWhiteSpace(Barcode) ? Barcode : Sku)
                    : ProductCode.Trim(),
                Barcode = barcode,
                IsDefault = !HasVariants
            });
        }

        /// <summary>
        /// Keeps the invariant that Variants is never empty. In single-variant mode exactly the
        /// first row is default, and in variant mode no row is.
        /// </summary>
        private void NormalizeVariantDefaultState()
        {
            if (Variants.Count == 0)
            {
                AddDefaultVariant();
                return;
            }

            if (HasVariants)
            {
                foreach (var row in Variants)
                {
                    row.IsDefault = false;
                }
            }
            else
            {
                for (int i = 0; i < Variants.Count; i++)
                {
                    Variants[i].IsDefault = i == 0;
                }
            }

            SyncDefaultVariantLegacyFields();
        }

        private void SyncDefaultVariantLegacyFields()
        {
            // In variant mode no row is default, so the first row feeds Sku and Barcode.
            var row = Variants.FirstOrDefault(v => v.IsDefault) ?? Variants.FirstOrDefault();
            if (row == null) return;
            Sku = row.VariantCode;
            Barcode = row.Barcode;
        }

        /// <summary>
        /// The checks run in a fixed order (blank, then length, then character set), and each
        /// failure shows one message and stops.
        /// </summary>
        private bool ValidateProductCode(out string productCode)
        {
            productCode = ProductCode.Trim();
            // Without the variant service (the café edition) a product has no code to check.
            if (_variantService == null) return true;
            if (string.IsNullOrWhiteSpace(productCode))
            {
                ShowValidationError("Vui lòng nhập Mã sản phẩm hoặc tick Tự tạo.");
                return false;
            }

            if (productCode.Length > 50)
            {
                ShowValidationError("Mã sản phẩm không được vượt quá 50 ký tự.");
                return false;
            }

            if (!ProductCodeRegex.IsMatch(productCode))
            {
                ShowValidationError(
                    "Mã sản phẩm chỉ được nhập chữ không dấu và số, không nhập khoảng trắng hoặc ký tự đặc biệt.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies only in single-variant mode. NormalizeVariantDefaultState guarantees a row
        /// exists, which makes the index 0 access valid.
        /// </summary>
        private void ApplyProductCodeToDefaultVariant(string productCode)
        {
            if (HasVariants) return;

            NormalizeVariantDefaultState();
            var row = Variants[0];
            row.VariantCode = productCode.Trim();
            Sku = row.VariantCode;
            Barcode = row.Barcode;
        }

        /// <summary>
        /// For example, code "SP00012REDM" with attributes "Red" and "M" gives the suffix "REDM"
        /// and returns "SP00012". Without a suffix match, a leading SP plus five digits is kept and
        /// uppercased, so "sp00012x" returns "SP00012". Otherwise the whole code is returned.
        /// </summary>
        private string ResolveProductCodeFromVariants()
        {
            var row = Variants.FirstOrDefault(v => v.IsDefault) ?? Variants.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(row?.VariantCode)) return string.Empty;

            string code = row.VariantCode.Trim();
            string suffix = NormalizeVariantCodePart(row.Attr1Value) + NormalizeVariantCodePart(row.Attr2Value);
            // The suffix must be shorter than the code, so a code made only of its suffix is never
            // stripped to an empty string.
            if (suffix.Length > 0 && code.Length > suffix.Length && code.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return code[..^suffix.Length];
            }

            Match productCodeMatch = Regex.Match(code, @"^SP[0-9]{5}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return productCodeMatch.Success ? productCodeMatch.Value.ToUpperInvariant() : code;
        }

        private void EnsureConfiguredVariantCodes()
        {
            if (!HasVariants) return;

            // Other rows' codes seed the set, so generated codes avoid them. The product code
            // itself is excluded because rows that carry it are the ones being replaced.
            string productCode = ProductCode.Trim();
            var usedCodes = Variants
                .Select(row => row.VariantCode.Trim())
                .Where(code => code.Length > 0 && !string.Equals(code, productCode, StringComparison.OrdinalIgnoreCase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var row in Variants)
            {
                if (string.IsNullOrWhiteSpace(row.VariantCode) ||
                    string.Equals(row.VariantCode.Trim(), productCode, StringComparison.OrdinalIgnoreCase))
                {
                    row.VariantCode = BuildVariantCode(productCode, row.Attr1Value, row.Attr2Value, usedCodes);
                }
            }
        }

        /// <summary>
        /// Stops at the first failing row. Rows that passed have their codes trimmed in place.
        /// Duplicates are compared case-insensitively, so "ab1" and "AB1" conflict.
        /// </summary>
        private bool ValidateVariantCodes()
        {
            var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in Variants)
            {
                string variantCode = row.VariantCode.Trim();
                if (string.IsNullOrWhiteSpace(variantCode))
                {
                    ShowValidationError("Vui lòng nhập Mã biến thể cho tất cả các biến thể.");
                    return false;
                }

                if (!VariantCodeRegex.IsMatch(variantCode))
                {
                    ShowValidationError(
                        "Mã biến thể chỉ được chứa chữ không dấu và số, không có khoảng trắng hoặc ký tự đặc biệt, tối đa 100 ký tự.");
                    return false;
                }

                if (!seenCodes.Add(variantCode))
                {
                    ShowValidationError($"Mã biến thể '{variantCode}' đang bị trùng trong danh sách.");
                    return false;
                }

                row.VariantCode = variantCode;
            }

            return true;
        }

        private void ShowValidationError(string message)
        {
            ErrorMessage = message;
            ValidationFailed?.Invoke(message);
        }

        /// <summary>
        /// A null from the service becomes an exception. During Save it is caught, but when it
        /// happens in the constructor it reaches the caller.
        /// </summary>
        private string GenerateProductCode()
        {
            // The café edition has no variant service and no product codes.
            if (_variantService == null) return string.Empty;
            string? productCode = _variantService.GenerateNextProductCode();
            if (productCode == null)
            {
                throw new InvalidOperationException(
                    "Không thể tự sinh mã sản phẩm vì dịch vụ dữ liệu biến thể chưa sẵn sàng.");
            }

            return productCode;
        }

        /// <summary>
        /// If ProductCode is blank, a new code is generated and stored first. A row that already
        /// has a code keeps it, and that code is then reserved in usedCodes.
        /// </summary>
        private void EnsureVariantCodes(
            ProductVariantEditViewModel row,
            string color,
            string size,
            ISet<string> usedCodes)
        {
            string baseCode = ProductCode.Trim();
            if (string.IsNullOrWhiteSpace(baseCode))
            {
                baseCode = GenerateProductCode();
                ProductCode = baseCode;
            }

            string generatedCode = BuildVariantCode(baseCode, color, size, usedCodes);
            if (string.IsNullOrWhiteSpace(row.VariantCode))
            {
                row.VariantCode = generatedCode;
            }

            if (!string.IsNullOrWhiteSpace(row.VariantCode))
            {
                usedCodes.Add(row.VariantCode.Trim());
            }
        }

        /// <summary>
        /// For example, base "SP00012", color "Đỏ" and size "XL" give the suffix "DOXL".
        /// availableBaseLength is min(7, 100-4-2) = 7, so the code is "SP00012DOXL". If that is
        /// taken, "SP00012DOXL2", "…3" and so on are tried, up to 9999.
        /// </summary>
        private string BuildVariantCode(
            string baseCode,
            string color,
            string size,
            ISet<string> usedCodes)
        {
            var suffixParts = new[]
            {
                NormalizeVariantCodePart(color),
                NormalizeVariantCodePart(size)
            }.Where(part => part.Length > 0).ToList();

            // "VAR" stands in as the suffix when both color and size normalize to nothing.
            string suffix = suffixParts.Count == 0 ? "VAR" : string.Concat(suffixParts);
            // Each part is capped at 18 characters, so the suffix is at most 36 and the base may
            // keep up to 62. Math.Max ensures at least one base character survives.
            int availableBaseLength = Math.Max(1, Math.Min(baseCode.Length, 100 - suffix.Length - 2));
            // The base is stripped of non-ASCII-alphanumerics and uppercased. If nothing is left,
            // a fresh service code is used, which is empty when there is no service.
            string safeBase = VariantCodePartRegex.Replace(baseCode, string.Empty).ToUpperInvariant();
            if (safeBase.Length == 0)
            {
                safeBase = GenerateProductCode();
            }

            if (safeBase.Length > availableBaseLength)
            {
                safeBase = safeBase[..availableBaseLength];
            }

            string code = safeBase + suffix;
            if (code.Length > 100)
            {
                code = code[..100];
            }

            if (!usedCodes.Contains(code))
            {
                usedCodes.Add(code);
                return code;
            }

            for (int index = 2; index < 10000; index++)
            {
                string indexText = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The code is trimmed so that appending the counter never exceeds 100 characters.
                int maxLength = Math.Min(code.Length, 100 - indexText.Length);
                string candidate = code[..maxLength] + indexText;
                if (usedCodes.Add(candidate))
                {
                    return candidate;
                }
            }

            // Used only after every counter from 2 to 9999 collided: 20 uppercase hex characters
            // from a new GUID.
            return Guid.NewGuid().ToString("N")[..20].ToUpperInvariant();
        }

        /// <summary>
        /// FormD splits accented letters into a base letter plus combining marks, and the marks are
        /// dropped. đ and Đ do not decompose, so they map to D explicitly. For example, " Xanh lá "
        /// becomes "XANHLA", capped at 18 characters.
        /// </summary>
        private static string NormalizeVariantCodePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            string normalized = value.Trim().Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                    == System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                builder.Append(ch == 'đ' || ch == 'Đ' ? 'D' : ch);
            }

            string sanitized = VariantCodePartRegex.Replace(builder.ToString(), string.Empty).ToUpperInvariant();
            return sanitized.Length <= 18 ? sanitized : sanitized[..18];
        }

        private static bool HasVariantAttributes(ProductVariantEditViewModel row)
        {
            return !string.IsNullOrWhiteSpace(row.Attr1Value) ||
                   !string.IsNullOrWhiteSpace(row.Attr2Value);
        }

        /// <summary>
        /// Trims each value, drops blanks and removes duplicates that differ only in case under the
        /// current culture, keeping the first spelling and the input order.
        /// </summary>
        private static IReadOnlyList<string> NormalizeVariantValues(IEnumerable<string> values)
        {
            var result = new List<string>();
            foreach (var value in values)
            {
                string text = value.Trim();
                if (text.Length == 0) continue;
                if (!result.Any(item => string.Equals(item, text, StringComparison.CurrentCultureIgnoreCase)))
                    result.Add(text);
            }
            return result;
        }

        /// <summary>
        /// With both lists present it yields every pair with colors in the outer loop, so 2 colors
        /// and 3 sizes give 6 pairs. With one list present, the other side is blank. With both
        /// empty it yields nothing, a case the caller has already rejected.
        /// </summary>
        private static IEnumerable<(string color, string size)> BuildVariantPairs(
            IReadOnlyList<string> colors,
            IReadOnlyList<string> sizes)
        {
            if (colors.Count > 0 && sizes.Count > 0)
            {
                foreach (var color in colors)
                    foreach (var size in sizes)
                        yield return (color, size);
            }
            else if (colors.Count > 0)
            {
                foreach (var color in colors)
                    yield return (color, string.Empty);
            }
            else
            {
                foreach (var size in sizes)
                    yield return (string.Empty, size);
            }
        }

        /// <summary>
        /// For example, ("red ", "m") gives "RED|M". The separator keeps ("AB","C") and ("A","BC")
        /// apart.
        /// </summary>
        private static string BuildVariantKey(string color, string size)
        {
            return color.Trim().ToUpperInvariant() + "|" + size.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Matches on trimmed name and category. The retail repository has its own lookup.
        /// Otherwise, among same-named products in the category, the highest Id with a non-empty
        /// external id wins. An empty result makes SaveVariants throw.
        /// </summary>
        private string ResolveNewProductExternalId(Product product)
        {
            if (_repo is RetailProductRepository retailRepo)
            {
                return retailRepo.FindProductExternalId(
                    product.Name,
                    product.CategoryExternalId,
                    product.CategoryId);
            }

            return _repo.GetByCategory(0, false)
                .Where(item => string.Equals(item.Name.Trim(), product.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                    && (item.CategoryId == product.CategoryId
                        || string.Equals(item.CategoryExternalId, product.CategoryExternalId, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(item => item.Id)
                .Select(item => item.ExternalId)
                .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id)) ?? string.Empty;
        }

        private void ReloadUnits(string? selectName = null)
        {
            // Reloads the whole unit list from the repository so the list includes a unit the
            // dialog just added or renamed.
            Units.Clear();
            foreach (var unit in _repo.GetUnits()) Units.Add(unit);
            if (!string.IsNullOrWhiteSpace(selectName))
            {
                // Selects by case-insensitive name. If no unit matches, the selection becomes
                // null, and the line below falls back to the first unit.
                SelectedUnit = Units.FirstOrDefault(item =>
                    string.Equals(item.Name, selectName.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // Only fills the selection when it is null, so a call without a name keeps the current
            // selection object.
            SelectedUnit ??= Units.FirstOrDefault();
        }
    }
}
