/*
 * Edits one print template, either a receipt-style template or a cup label. It keeps a working
 * list of section view models and a set of paper and label layout values for the UI to bind to.
 * Adding, removing or moving sections, changing a section property, or changing a layout value
 * ends in RefreshPreview. That method builds a throwaway PrintTemplate through BuildTemplate,
 * renders it with fixed sample data through IPrintService, and turns the bitmap into a frozen WPF
 * image. Saving builds the same template with the original default flag, passes it to
 * PrinterProfileStore and then raises Saved. Logo image sections are tied to shop settings through
 * a path token rather than a copied file.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using WelmeDex.Core.Models;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace WelmeDex.Desktop.ViewModels;

public partial class TemplateEditorViewModel : ObservableObject
{
    /// <summary>
    /// Stored in a logo section's ImagePath instead of a real file path. IsLogoSection treats any
    /// image section whose path contains it as the shop logo, and BrowseImage for a logo writes the
    /// chosen file into shop settings while the section keeps pointing at this token.
    /// </summary>
    private const string LogoPathToken = "{{LOGO_PATH}}";
    private readonly PrinterProfileStore _store;
    private readonly IPrintService _printService;
    private readonly ShopSettingsStore _shopStore;
    /// <summary>
    /// Both are taken from the template at construction. The template type picks which section
    /// types, buttons and layout values apply.
    /// </summary>
    private readonly PrintTemplateType _templateType;
    /// <summary>
    /// Passed back to BuildTemplate on save, so editing never changes whether a template is the
    /// default. It also gates EnsureDefaultReceiptSections.
    /// </summary>
    private readonly bool _isDefaultTemplate;
    public string TemplateId { get; }
    public string Title => $"Chỉnh sửa mẫu in: {TemplateName}";
    public IReadOnlyList<TemplateSectionTypeOption> SectionTypes { get; }
    public bool IsCupLabelTemplate => _templateType == PrintTemplateType.CupLabel;
    public bool ShowShopSectionButtons => _templateType == PrintTemplateType.Bill;
    public bool ShowCupLabelSectionButtons => IsCupLabelTemplate;
    public bool ShowReceiptLayoutButtons => !IsCupLabelTemplate;
    public bool ShowCupLabelSizeOptions => IsCupLabelTemplate;
    public string LeftInsetLabel => IsCupLabelTemplate ? "Dịch phải:" : "Co trái:";
    public string RightInsetLabel => IsCupLabelTemplate ? "Dịch trái:" : "Co phải:";
    /// <summary>
    /// The Show* and code-text properties are computed from SelectedSection and its Type or
    /// ImagePath. OnSelectedSectionChanged and OnSectionPropertyChanged re-raise them, so any new
    /// property of this kind must be added to both lists.
    /// </summary>
    public bool ShowTableOptions => !IsCupLabelTemplate && SelectedSection is not null && SelectedSection.Type.Equals("lineItems", StringComparison.OrdinalIgnoreCase);
    public bool ShowSpacerLines => SelectedSection is not null && SelectedSection.Type.Equals("spacer", StringComparison.OrdinalIgnoreCase);
    public bool ShowImagePicker => SelectedSection is not null && (SelectedSection.Type.Equals("image", StringComparison.OrdinalIgnoreCase) || SelectedSection.Type.Equals("qrcode", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// For a qrcode section this and ShowCodeSizeOptions exclude each other. A QR section with an
    /// ImagePath is sized as a static image, while one with a blank path is sized as a generated
    /// code.
    /// </summary>
    public bool ShowImageSizeOptions => SelectedSection is not null && (
        SelectedSection.Type.Equals("image", StringComparison.OrdinalIgnoreCase) ||
        (SelectedSection.Type.Equals("qrcode", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(SelectedSection.ImagePath)));
    public bool ShowCodeSizeOptions => SelectedSection is not null && (
        SelectedSection.Type.Equals("barcode", StringComparison.OrdinalIgnoreCase) ||
        (SelectedSection.Type.Equals("qrcode", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(SelectedSection.ImagePath)));
    /// <summary>
    /// Every type other than these four gets a text box, so divider, lineItems and total sections
    /// show it too.
    /// </summary>
    public bool ShowTextContent => SelectedSection is not null && !SelectedSection.Type.Equals("barcode", StringComparison.OrdinalIgnoreCase) && !SelectedSection.Type.Equals("qrcode", StringComparison.OrdinalIgnoreCase) && !SelectedSection.Type.Equals("image", StringComparison.OrdinalIgnoreCase) && !SelectedSection.Type.Equals("spacer", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The comparison ignores case, so "lineitems" here still matches the "lineItems" type used
    /// elsewhere.
    /// </summary>
    public bool ShowTextFormattingOptions => SelectedSection is not null && (SelectedSection.Type.Equals("text", StringComparison.OrdinalIgnoreCase) || SelectedSection.Type.Equals("total", StringComparison.OrdinalIgnoreCase) || SelectedSection.Type.Equals("lineitems", StringComparison.OrdinalIgnoreCase));
    public string CodeStandardText => SelectedSection?.Type.Equals("barcode", StringComparison.OrdinalIgnoreCase) == true ? "Mã vạch 1D chuẩn Code 128" : "Mã QR 2D chuẩn QR Code";
    public string CodeSizeHint => SelectedSection?.Type.Equals("barcode", StringComparison.OrdinalIgnoreCase) == true ? "Chiều cao mã vạch (1-8)" : "Kích thước mã QR (1-8)";
    public bool ShowDataContent => SelectedSection is not null && (SelectedSection.Type.Equals("qrcode", StringComparison.OrdinalIgnoreCase) || SelectedSection.Type.Equals("barcode", StringComparison.OrdinalIgnoreCase));
    public string TokenHelpText => IsCupLabelTemplate
        ? "Tem: {{PRODUCT_NAME}} {{PRODUCT_CODE}} {{PRODUCT_BARCODE}} {{PRODUCT_PRICE}}"
        : "Cửa hàng: {{SHOP_NAME}} {{SHOP_ADDRESS}} {{SHOP_PHONE}} {{SHOP_TAX_CODE}} | Đơn: {{ORDER_ID}} {{ORDER_DATE}} {{CASHIER}} {{TOTAL}} {{SUBTOTAL}} {{DISCOUNT}} {{ORDER_NOTE}} | Khách: {{CUSTOMER_NAME}} {{CUSTOMER_ADDRESS}} {{CUSTOMER_PHONE}}";

    /// <summary>
    /// The generated properties each get a partial On...Changed handler below that refreshes the
    /// preview. Gaps, column count and insets are clamped in their handlers, while paper width and
    /// height are clamped only in BuildTemplate.
    /// </summary>
    [ObservableProperty] private int paperWidthMm = 80;
    [ObservableProperty] private decimal paperHeightMm;
    [ObservableProperty] private int labelColumnCount = 1;
    [ObservableProperty] private decimal labelHorizontalGapMm;
    [ObservableProperty] private decimal labelVerticalGapMm;
    [ObservableProperty] private decimal contentInsetLeftMm;
    [ObservableProperty] private decimal contentInsetRightMm;
    /// <summary>
    /// The attribute makes the Save command re-query CanSaveTemplate each time the name changes, so
    /// a blank name disables saving.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveTemplateCommand))]
    private string _templateName = string.Empty;
    [ObservableProperty] private TemplateSectionViewModel? selectedSection;
    [ObservableProperty] private System.Windows.Media.ImageSource? previewImage;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>
    /// The list order is the print order. Each item's PropertyChanged is wired to
    /// OnSectionPropertyChanged, and OnSectionsChanged keeps that wiring in step as items come and
    /// go.
    /// </summary>
    public ObservableCollection<TemplateSectionViewModel> Sections { get; } = new();
    public IReadOnlyList<string> FontFamilyOptions { get; } = new[] { string.Empty, "Arial", "Tahoma", "Courier New", "Times New Roman", "Verdana", "Consolas" };
    /// <summary>
    /// Raised only after the store saves without throwing.
    /// </summary>
    public event Action? Saved;

    /// <summary>
    /// The backing fields are assigned directly, so the generated change handlers do not run before
    /// sections exist. The collection and section handlers are attached only after default sections
    /// are inserted and logos normalized, so those edits do not each render. A single
    /// RefreshPreview at the end draws the first preview.
    /// </summary>
    public TemplateEditorViewModel(PrintTemplate template, PrinterProfileStore store, IPrintService printService, ShopSettingsStore shopStore)
    {
        _store = store;
        _printService = printService;
        _shopStore = shopStore;
        _templateType = template.Type;
        _isDefaultTemplate = template.IsDefault;
        SectionTypes = IsCupLabelTemplate
            ? new[] { new TemplateSectionTypeOption("text", "Văn bản"), new TemplateSectionTypeOption("divider", "Đường phân cách"), new TemplateSectionTypeOption("barcode", "Mã vạch 1D (Code 128)"), new TemplateSectionTypeOption("qrcode", "Mã QR 2D"), new TemplateSectionTypeOption("image", "Hình ảnh"), new TemplateSectionTypeOption("spacer", "Khoảng trống") }
            : new[] { new TemplateSectionTypeOption("text", "Văn bản"), new TemplateSectionTypeOption("divider", "Đường phân cách"), new TemplateSectionTypeOption("lineItems", "Danh sách mặt hàng"), new TemplateSectionTypeOption("total", "Tổng tiền"), new TemplateSectionTypeOption("qrcode", "Mã QR 2D"), new TemplateSectionTypeOption("barcode", "Mã vạch 1D (Code 128)"), new TemplateSectionTypeOption("image", "Hình ảnh"), new TemplateSectionTypeOption("spacer", "Khoảng trống") };
        // A width of 0 or less falls back to 50 mm for cup labels and 80 mm otherwise. Larger
        // values are kept here and clamped to 20–120 only when a template is built.
        paperWidthMm = template.PaperWidthMm > 0 ? template.PaperWidthMm : IsCupLabelTemplate ? 50 : 80;
        // Values that apply only to labels are fixed for other templates: height 0, one column, no
        // gaps.
        paperHeightMm = IsCupLabelTemplate ? ClampPaperHeight(template.PaperHeightMm) : 0;
        labelColumnCount = IsCupLabelTemplate ? ClampLabelColumnCount(template.LabelColumnCount) : 1;
        labelHorizontalGapMm = IsCupLabelTemplate ? ClampLabelGap(template.LabelHorizontalGapMm) : 0;
        labelVerticalGapMm = IsCupLabelTemplate ? ClampLabelGap(template.LabelVerticalGapMm) : 0;
        contentInsetLeftMm = ClampInset(template.ContentInsetLeftMm);
        contentInsetRightMm = ClampInset(template.ContentInsetRightMm);
        TemplateId = template.Id;
        TemplateName = template.Name;
        foreach (var section in template.Sections) Sections.Add(TemplateSectionViewModel.FromModel(section));
        EnsureDefaultReceiptSections();
        NormalizeLogoSections();
        Sections.CollectionChanged += OnSectionsChanged;
        foreach (var section in Sections) section.PropertyChanged += OnSectionPropertyChanged;
        SelectedSection = Sections.FirstOrDefault();
        RefreshPreview();
    }

    /// <summary>
    /// Runs only for the default bill template. It adds a customer-name and a customer-phone line
    /// before the first lineItems section, and an order-note line before the first total section,
    /// unless some section already contains that token.
    /// </summary>
    private void EnsureDefaultReceiptSections()
    {
        if (_templateType != PrintTemplateType.Bill || !_isDefaultTemplate) return;
        InsertDefaultSectionBefore("{{CUSTOMER_NAME}}", "lineItems", new TemplateSection { Type = "text", Text = "Khách hàng: {{CUSTOMER_NAME}}", Align = "left" });
        InsertDefaultSectionBefore("{{CUSTOMER_PHONE}}", "lineItems", new TemplateSection { Type = "text", Text = "SĐT: {{CUSTOMER_PHONE}}", Align = "left" });
        InsertDefaultSectionBefore("{{ORDER_NOTE}}", "total", new TemplateSection { Type = "text", Text = "Ghi chú: {{ORDER_NOTE}}", Align = "left" });
    }

    /// <summary>
    /// Example: with sections [header, lineItems, total] and no section mentioning
    /// {{CUSTOMER_NAME}}, the name line goes in at index 1. The phone line then goes in at index 2,
    /// still just before lineItems. If no section has the target type, the new section is appended
    /// at the end.
    /// </summary>
    private void InsertDefaultSectionBefore(string token, string targetType, TemplateSection model)
    {
        if (Sections.Any(section => (section.Text ?? string.Empty).Contains(token, StringComparison.OrdinalIgnoreCase))) return;
        var index = Sections.ToList().FindIndex(section => section.Type.Equals(targetType, StringComparison.OrdinalIgnoreCase));
        Sections.Insert(index < 0 ? Sections.Count : index, TemplateSectionViewModel.FromModel(model));
    }

    /// <summary>
    /// Ignored on non-label templates, and an unknown field key adds nothing. Each preset fills
    /// Data or Text with the product token the label renderer substitutes.
    /// </summary>
    [RelayCommand]
    private void AddCupLabelSection(string? field)
    {
        if (!IsCupLabelTemplate) return;
        TemplateSection? model = field switch
        {
            "product" => new TemplateSection { Type = "text", Text = "{{PRODUCT_NAME}}", Align = "center", Bold = true, FontSize = 2 },
            "productCode" => new TemplateSection { Type = "text", Text = "{{PRODUCT_CODE}}", Align = "center" },
            "barcode" => new TemplateSection { Type = "barcode", Data = "{{PRODUCT_BARCODE}}", Align = "center", Size = 6 },
            "qrcode" => new TemplateSection { Type = "qrcode", Data = "{{PRODUCT_CODE}}", Align = "center", Size = 6 },
            "price" => new TemplateSection { Type = "text", Text = "{{PRODUCT_PRICE}}", Align = "center", Bold = true, FontSize = 2 },
            _ => null
        };
        if (model is null) return;
        var section = TemplateSectionViewModel.FromModel(model);
        // Adding fires OnSectionsChanged, which attaches the section's change handler and
        // refreshes the preview.
        Sections.Add(section);
        SelectedSection = section;
        RefreshPreview();
    }

    /// <summary>
    /// There is no template-type check here; ShowShopSectionButtons limits these buttons to bill
    /// templates. The logo goes above the shop header lines, and every other field is appended at
    /// the end.
    /// </summary>
    [RelayCommand]
    private void AddShopInfoSection(string? field)
    {
        var model = field switch
        {
            "logo" => new TemplateSection { Type = "image", ImagePath = LogoPathToken, Align = "center" },
            "name" => new TemplateSection { Type = "text", Text = "{{SHOP_NAME}}", Align = "center", Bold = true, FontSize = 2 },
            "address" => new TemplateSection { Type = "text", Text = "{{SHOP_ADDRESS}}", Align = "center" },
            "phone" => new TemplateSection { Type = "text", Text = "{{SHOP_PHONE}}", Align = "center" },
            "taxCode" => new TemplateSection { Type = "text", Text = "MST: {{SHOP_TAX_CODE}}", Align = "center" },
            "wifi" => new TemplateSection { Type = "text", Text = "Wifi: {{SHOP_WIFI}}", Align = "center" },
            _ => null
        };
        if (model is null) return;
        var section = TemplateSectionViewModel.FromModel(model);
        if (string.Equals(field, "logo", StringComparison.OrdinalIgnoreCase))
            Sections.Insert(GetShopHeaderInsertIndex(), section);
        else
            Sections.Add(section);
        SelectedSection = section;
        RefreshPreview();
    }

    [RelayCommand]
    private void AddSection(string? sectionType)
    {
        // A blank argument becomes "text". On cup labels any type outside the six allowed ones
        // also becomes "text", so "lineItems" or "orderNote" cannot be added to a label.
        var type = string.IsNullOrWhiteSpace(sectionType) ? "text" : sectionType.Trim();
        if (IsCupLabelTemplate && type is not ("text" or "divider" or "barcode" or "qrcode" or "image" or "spacer"))
            type = "text";
        // The switch ignores case, but the default branch keeps the trimmed type exactly as
        // passed. For example, "orderNote" on a bill turns into a note text line, while "divider"
        // becomes a plain divider section.
        var model = type.ToLowerInvariant() switch
        {
            "ordernote" => new TemplateSection { Type = "text", Text = "Ghi chú: {{ORDER_NOTE}}", Align = "left" },
            "customername" => new TemplateSection { Type = "text", Text = "Khách hàng: {{CUSTOMER_NAME}}", Align = "left" },
            "customerphone" => new TemplateSection { Type = "text", Text = "SĐT: {{CUSTOMER_PHONE}}", Align = "left" },
            _ => new TemplateSection { Type = type }
        };
        var section = TemplateSectionViewModel.FromModel(model);
        Sections.Add(section);
        SelectedSection = section;
        RefreshPreview();
    }

    [RelayCommand]
    private void RemoveSection(TemplateSectionViewModel? section)
    {
        if (section == null) return;
        Sections.Remove(section);
        // If the removed section was selected, selection falls to the first remaining one, or to
        // null when the list is empty.
        if (SelectedSection == section) SelectedSection = Sections.FirstOrDefault();
        RefreshPreview();
    }

    [RelayCommand]
    private void MoveUp(TemplateSectionViewModel? section)
    {
        if (section == null) return;
        var index = Sections.IndexOf(section);
        // Covers both the top item, index 0, and a section not in the list, index -1.
        if (index <= 0) return;
        Sections.Move(index, index - 1);
        RefreshPreview();
    }

    [RelayCommand]
    private void MoveDown(TemplateSectionViewModel? section)
    {
        if (section == null) return;
        var index = Sections.IndexOf(section);
        // Stops for a section not in the list and for the last one, which cannot move further
        // down.
        if (index < 0 || index >= Sections.Count - 1) return;
        Sections.Move(index, index + 1);
        RefreshPreview();
    }

    /// <summary>
    /// Has two paths. A logo section sends the chosen file through ReceiptLogoService into shop
    /// settings and keeps the token. Any other section gets a copy inside the template images
    /// folder. A cancelled dialog or no selection changes nothing, and exceptions only set
    /// ErrorMessage.
    /// </summary>
    [RelayCommand]
    private void BrowseImage()
    {
        if (SelectedSection == null) return;
        var dialog = new OpenFileDialog { Title = "Chọn ảnh / QR tĩnh", Filter = "Ảnh|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog() != true) return;
        if (IsLogoSection(SelectedSection))
        {
            try
            {
                var settings = _shopStore.Load();
                settings.LogoPath = ReceiptLogoService.NormalizeForReceipt(dialog.FileName);
                _shopStore.Save(settings);
                SelectedSection.Type = "image";
                SelectedSection.ImagePath = LogoPathToken;
                RefreshPreview();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            return;
        }
        try
        {
            var imagePath = CopyTemplateImage(dialog.FileName);
            // Image and qrcode sections keep their type, so a QR section given a file becomes a
            // static QR image. Any other type becomes an image section.
            if (!SelectedSection.Type.Equals("image", StringComparison.OrdinalIgnoreCase) && !SelectedSection.Type.Equals("qrcode", StringComparison.OrdinalIgnoreCase))
                SelectedSection.Type = "image";
            SelectedSection.ImagePath = imagePath;
            RefreshPreview();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Scale moves in 10-percent steps within 20–300; offset moves 1 mm at a time within −30..30.
    /// Example: 295 + 10 clamps to 300. None of these call RefreshPreview themselves.
    /// </summary>
    [RelayCommand]
    private void IncreaseImageSize() => AdjustSelectedImageScale(10);

    [RelayCommand]
    private void DecreaseImageSize() => AdjustSelectedImageScale(-10);

    [RelayCommand]
    private void MoveImageLeft() => AdjustSelectedImageOffset(-1);

    [RelayCommand]
    private void MoveImageRight() => AdjustSelectedImageOffset(1);

    /// <summary>
    /// Restores 100 percent scale, no offset, and zero width and height. It does nothing unless an
    /// image or qrcode section is selected.
    /// </summary>
    [RelayCommand]
    private void ResetImageLayout()
    {
        if (SelectedSection is null || !ShowImagePicker) return;
        SelectedSection.ImageScalePercent = 100;
        SelectedSection.ImageOffsetXmm = 0;
        SelectedSection.ImageWidthMm = 0;
        SelectedSection.ImageHeightMm = 0;
        RefreshPreview();
    }

    [RelayCommand(CanExecute = nameof(CanSaveTemplate))]
    private void SaveTemplate()
    {
        try
        {
            // Cleared first, so a message left from an earlier failure disappears once a save
            // succeeds.
            ErrorMessage = string.Empty;
            _store.SaveTemplate(BuildTemplate(_isDefaultTemplate));
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Called after almost every edit. On failure the message is shown and the previous preview
    /// image stays in place.
    /// </summary>
    [RelayCommand]
    private void RefreshPreview()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Built with isDefault false because only the preview uses it. Changes made below
            // apply to this copy, never to the sections being edited or saved.
            var previewTemplate = BuildTemplate(false);
            if (IsCupLabelTemplate)
            {
                // On labels, a barcode whose data is exactly {{PRODUCT_CODE}} is drawn in the
                // preview with {{PRODUCT_BARCODE}} instead.
                foreach (var section in previewTemplate.Sections.Where(section =>
                    section.Type.Equals("barcode", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(section.Data?.Trim(), "{{PRODUCT_CODE}}", StringComparison.OrdinalIgnoreCase)))
                {
                    section.Data = "{{PRODUCT_BARCODE}}";
                }
            }
            var context = BuildPreviewContext();
            using var bitmap = _printService.RenderPreview(previewTemplate, context);
            using var memory = new MemoryStream();
            // The GDI bitmap is encoded as BMP into memory so WPF can decode it. OnLoad reads the
            // stream fully during EndInit, which lets the using statements dispose the stream and
            // bitmap when the method returns. Freeze makes the image read-only for binding.
            bitmap.Save(memory, ImageFormat.Bmp);
            memory.Position = 0;
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = memory;
            image.EndInit();
            image.Freeze();
            PreviewImage = image;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// A name made only of whitespace counts as blank.
    /// </summary>
    private bool CanSaveTemplate => !string.IsNullOrWhiteSpace(TemplateName);

    private void AdjustSelectedImageScale(decimal delta)
    {
        if (SelectedSection is null || !ShowImagePicker) return;
        SelectedSection.ImageScalePercent = Math.Clamp(SelectedSection.ImageScalePercent + delta, 20, 300);
    }

    private void AdjustSelectedImageOffset(decimal delta)
    {
        if (SelectedSection is null || !ShowImagePicker) return;
        SelectedSection.ImageOffsetXmm = Math.Clamp(SelectedSection.ImageOffsetXmm + delta, -30, 30);
    }

    /// <summary>
    /// Takes a fresh snapshot of the sections through ToModel and stamps the current local time.
    /// Every layout value is clamped on the way out; for example, width 150 becomes 120 and width
    /// 10 becomes 20.
    /// </summary>
    private PrintTemplate BuildTemplate(bool isDefault) => new()
    {
        Id = TemplateId,
        Name = TemplateName.Trim(),
        Type = _templateType,
        PaperWidthMm = ClampPaperWidth(PaperWidthMm),
        PaperHeightMm = IsCupLabelTemplate ? ClampPaperHeight(PaperHeightMm) : 0,
        LabelColumnCount = IsCupLabelTemplate ? ClampLabelColumnCount(LabelColumnCount) : 1,
        LabelHorizontalGapMm = IsCupLabelTemplate ? ClampLabelGap(LabelHorizontalGapMm) : 0,
        LabelVerticalGapMm = IsCupLabelTemplate ? ClampLabelGap(LabelVerticalGapMm) : 0,
        ContentInsetLeftMm = ClampInset(ContentInsetLeftMm),
        ContentInsetRightMm = ClampInset(ContentInsetRightMm),
        IsDefault = isDefault,
        UpdatedAt = DateTime.Now,
        Sections = [.. Sections.Select(s => s.ToModel())]
    };

    private PrintContext BuildPreviewContext()
    {
        var shop = _shopStore.Load();
        return new PrintContext
        {
            ShopName = string.IsNullOrWhiteSpace(shop.ShopName) ? "Cửa hàng bán lẻ" : shop.ShopName,
            ShopAddress = string.IsNullOrWhiteSpace(shop.ShopAddress) ? "Địa chỉ cửa hàng" : shop.ShopAddress,
            ShopPhone = string.IsNullOrWhiteSpace(shop.ShopPhone) ? "0909 000 000" : shop.ShopPhone,
            TaxCode = shop.TaxCode,
            WifiPassword = shop.WifiPassword,
            LogoPath = shop.LogoPath,
            TableName = string.Empty,
            ZoneName = string.Empty,
            OrderId = "HD-001",
            OrderDate = DateTime.Now,
            Cashier = "Nhân viên A",
            Subtotal = 427000,
            Discount = 10000,
            Total = 417000,
            DiscountNote = "Giảm giá khai trương 10%",
            OrderNote = "Giao hàng sau 18 giờ, vui lòng gọi khách trước khi giao.",
            CustomerName = "Nguyễn Văn A",
            CustomerAddress = "456 Đường Khách, Q.3",
            CustomerPhone = "0912 345 678",
            ItemIndex = 1,
            ItemCount = 5,
            Items =
            [
                new PrintLineItem { ProductName = "Áo thun basic - Size M", ProductSku = "ATB-M", ProductBarcode = "290000000001", UnitName = "Cái", Qty = 2, UnitPrice = 129000, LineTotal = 258000, Note = "Màu đen" },
                new PrintLineItem { ProductName = "Bình giữ nhiệt inox", ProductSku = "BGN-500", ProductBarcode = "290000000002", UnitName = "Cái", Qty = 1, UnitPrice = 169000, LineTotal = 169000, Note = string.Empty }
            ]
        };
    }

    /// <summary>
    /// Removed items are unhooked and added items hooked. A Move reports the same item as both old
    /// and new, so it ends with exactly one subscription. Every collection change also refreshes
    /// the preview.
    /// </summary>
    private void OnSectionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null) foreach (TemplateSectionViewModel item in e.OldItems) item.PropertyChanged -= OnSectionPropertyChanged;
        if (e.NewItems != null) foreach (TemplateSectionViewModel item in e.NewItems) item.PropertyChanged += OnSectionPropertyChanged;
        RefreshPreview();
    }

    /// <summary>
    /// Handles edits on any section, not just the selected one. DisplayName changes are ignored.
    /// Type changes re-raise every visibility and text property that depends on the type, and
    /// ImagePath changes re-raise the two that depend on the path. Any other property falls through
    /// to a preview refresh.
    /// </summary>
    private void OnSectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TemplateSectionViewModel.DisplayName)) return;
        if (e.PropertyName == nameof(TemplateSectionViewModel.Type))
        {
            OnPropertyChanged(nameof(ShowTableOptions));
            OnPropertyChanged(nameof(ShowSpacerLines));
            OnPropertyChanged(nameof(ShowImagePicker));
            OnPropertyChanged(nameof(ShowImageSizeOptions));
            OnPropertyChanged(nameof(ShowDataContent));
            OnPropertyChanged(nameof(ShowCodeSizeOptions));
            OnPropertyChanged(nameof(ShowTextContent));
            OnPropertyChanged(nameof(ShowTextFormattingOptions));
            OnPropertyChanged(nameof(CodeStandardText));
            OnPropertyChanged(nameof(CodeSizeHint));
        }
        if (e.PropertyName == nameof(TemplateSectionViewModel.ImagePath))
        {
            OnPropertyChanged(nameof(ShowImageSizeOptions));
            OnPropertyChanged(nameof(ShowCodeSizeOptions));
        }
        RefreshPreview();
    }

    /// <summary>
    /// Rewrites each section detected as a logo to an image section carrying the token, so it shows
    /// whatever logo shop settings hold at render time.
    /// </summary>
    private void NormalizeLogoSections()
    {
        var shopLogoPath = _shopStore.Load().LogoPath;
        foreach (var section in Sections)
        {
            if (!IsLogoSection(section, shopLogoPath)) continue;
            section.Type = "image";
            section.ImagePath = LogoPathToken;
        }
    }

    /// <summary>
    /// Reads shop settings from the store on each call.
    /// </summary>
    private bool IsLogoSection(TemplateSectionViewModel section) => IsLogoSection(section, _shopStore.Load().LogoPath);

    /// <summary>
    /// Only image sections qualify. It checks three things in order: the token anywhere in the
    /// path, the same full path as the shop logo, and a file name starting with "shop-logo-".
    /// Example: "C:\img\shop-logo-3.png" matches by name even if settings point elsewhere.
    /// </summary>
    private static bool IsLogoSection(TemplateSectionViewModel section, string shopLogoPath)
    {
        if (!section.Type.Equals("image", StringComparison.OrdinalIgnoreCase)) return false;
        var path = section.ImagePath;
        if (path.Contains(LogoPathToken, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(shopLogoPath))
        {
            try
            {
                // GetFullPath throws on malformed paths; the catch lets the file-name check below
                // decide instead.
                if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(shopLogoPath), StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch
            {
                // Keep the strict filename/token fallback below.
            }
        }
        return Path.GetFileNameWithoutExtension(path).StartsWith("shop-logo-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the index of the first section whose text holds any shop token, so the logo lands
    /// directly above the shop header. With no such section it returns 0, the top of the template.
    /// </summary>
    private int GetShopHeaderInsertIndex()
    {
        for (var i = 0; i < Sections.Count; i++)
        {
            var text = Sections[i].Text;
            if (text.Contains("{{SHOP_NAME}}", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("{{SHOP_ADDRESS}}", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("{{SHOP_PHONE}}", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("{{SHOP_TAX_CODE}}", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("{{SHOP_WIFI}}", StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// The clamp ranges used both by the change handlers and by BuildTemplate.
    /// </summary>
    private static decimal ClampInset(decimal value) => Math.Clamp(value, 0, 10);
    private static int ClampPaperWidth(int value) => Math.Clamp(value, 20, 120);
    /// <summary>
    /// A count of 0 or less becomes 2 and is then kept within 1–3. For example, 0 gives 2 and 5
    /// gives 3.
    /// </summary>
    private static int ClampLabelColumnCount(int value) => Math.Clamp(value <= 0 ? 2 : value, 1, 3);
    private static decimal ClampLabelGap(decimal value) => Math.Clamp(value, 0, 30);
    /// <summary>
    /// A height of 0 or less stays 0 and is not raised to the minimum. Positive values are kept
    /// within 10–200, so 5 gives 10 and 250 gives 200.
    /// </summary>
    private static decimal ClampPaperHeight(decimal value) => value <= 0 ? 0 : Math.Clamp(value, 10, 200);

    partial void OnPaperWidthMmChanged(int value) => RefreshPreview();
    partial void OnPaperHeightMmChanged(decimal value) => RefreshPreview();
    /// <summary>
    /// An out-of-range value is written back clamped. That re-enters this handler with the in-range
    /// value, which then refreshes, and the early return avoids a second render. Example: setting 5
    /// stores 3, and only the 3 is rendered. The gap and inset handlers below follow the same
    /// pattern.
    /// </summary>
    partial void OnLabelColumnCountChanged(int value)
    {
        var clamped = ClampLabelColumnCount(value);
        if (clamped != value)
        {
            LabelColumnCount = clamped;
            return;
        }
        RefreshPreview();
    }
    partial void OnLabelHorizontalGapMmChanged(decimal value)
    {
        var clamped = ClampLabelGap(value);
        if (clamped != value)
        {
            LabelHorizontalGapMm = clamped;
            return;
        }
        RefreshPreview();
    }
    partial void OnLabelVerticalGapMmChanged(decimal value)
    {
        var clamped = ClampLabelGap(value);
        if (clamped != value)
        {
            LabelVerticalGapMm = clamped;
            return;
        }
        RefreshPreview();
    }
    partial void OnContentInsetLeftMmChanged(decimal value)
    {
        var clamped = ClampInset(value);
        if (clamped != value)
        {
            ContentInsetLeftMm = clamped;
            return;
        }
        RefreshPreview();
    }
    partial void OnContentInsetRightMmChanged(decimal value)
    {
        var clamped = ClampInset(value);
        if (clamped != value)
        {
            ContentInsetRightMm = clamped;
            return;
        }
        RefreshPreview();
    }
    /// <summary>
    /// Title is computed from the name, so it needs its own change notification.
    /// </summary>
    partial void OnTemplateNameChanged(string value) => OnPropertyChanged(nameof(Title));
    /// <summary>
    /// The selection changes what the editor panels show, but the printed output does not, so no
    /// refresh runs.
    /// </summary>
    partial void OnSelectedSectionChanged(TemplateSectionViewModel? value)
    {
        OnPropertyChanged(nameof(ShowTableOptions));
        OnPropertyChanged(nameof(ShowSpacerLines));
        OnPropertyChanged(nameof(ShowImagePicker));
        OnPropertyChanged(nameof(ShowImageSizeOptions));
        OnPropertyChanged(nameof(ShowDataContent));
        OnPropertyChanged(nameof(ShowCodeSizeOptions));
        OnPropertyChanged(nameof(ShowTextContent));
        OnPropertyChanged(nameof(ShowTextFormattingOptions));
        OnPropertyChanged(nameof(CodeStandardText));
        OnPropertyChanged(nameof(CodeSizeHint));
    }

    /// <summary>
    /// Returns the path the section should store. A file already inside the template Images folder
    /// is used as is. Any other file is copied with a cleaned name plus a timestamp, for example
    /// "menu-{stamp}.png", and then "menu-{stamp}-1.png" if that exists.
    /// </summary>
    private static string CopyTemplateImage(string sourcePath)
    {
        var fullSource = Path.GetFullPath(sourcePath);
        var templateRoot = Path.GetFullPath(Path.Combine(PrinterProfileStore.TemplateDirectory, "Images"));
        Directory.CreateDirectory(templateRoot);
        // Appending the separator keeps a sibling folder such as "Images2" from counting as inside
        // Images.
        if (fullSource.StartsWith(templateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return fullSource;

        var safeName = SanitizeFileName(Path.GetFileNameWithoutExtension(fullSource));
        // A name that is blank after cleaning becomes "image", and a missing extension becomes
        // ".png".
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "image";
        var extension = Path.GetExtension(fullSource);
        if (string.IsNullOrWhiteSpace(extension)) extension = ".png";
        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var destination = Path.Combine(templateRoot, $"{safeName}-{stamp}{extension}");
        var counter = 1;
        while (File.Exists(destination))
            destination = Path.Combine(templateRoot, $"{safeName}-{stamp}-{counter++}{extension}");

        File.Copy(fullSource, destination);
        return destination;
    }

    /// <summary>
    /// Each character that is not valid in a file name becomes an underscore, and the result is
    /// trimmed.
    /// </summary>
    private static string SanitizeFileName(string value) => new string(value
        .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)
        .ToArray()).Trim();
}
