// Stand-in for the MaterialDesignThemes package (not served by NuGet here): the PackIcon control and
// the icon kinds the two desktops name. The shapes come from the Material.Icons package, which
// carries the same icon set.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Material.Icons;

namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    BasketOutline,
    CakeLayered,
    CakeVariantOutline,
    Check,
    Close,
    GiftOpenOutline,
    GiftOutline,
    Hanger,
    Package,
    PackageVariantClosed,
    Printer,
    Store,
    StorefrontOutline,
    Tag,
    TagOutline,
    TshirtCrewOutline,
    Warning,
    WindowClose,
}

/// <summary>An icon of the given kind, filled with the foreground brush and scaled to its size.</summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), (d, _) => ((PackIcon)d).UpdateShape()));

    private readonly Path _path = new() { Stretch = Stretch.Uniform };

    public PackIcon()
    {
        Width = 24;
        Height = 24;
        _path.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        AddVisualChild(_path);
        UpdateShape();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _path;

    protected override Size MeasureOverride(Size constraint)
    {
        _path.Measure(constraint);
        return _path.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _path.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void UpdateShape() =>
        _path.Data = Geometry.Parse(MaterialIconDataProvider.GetData(Enum.Parse<MaterialIconKind>(Kind.ToString())));
}
