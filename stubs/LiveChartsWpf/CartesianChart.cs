// Stand-in for the CartesianChart of the LiveChartsCore.SkiaSharpView.WPF package (not served by NuGet
// here). It takes the series and x axes as the package's control does and draws them with the in-memory
// chart of LiveChartsCore.SkiaSharpView, as one still image the size of the control: no animation,
// tooltips or zoom.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = Register<IEnumerable<ISeries>>(nameof(Series));
    public static readonly DependencyProperty XAxesProperty = Register<IEnumerable<ICartesianAxis>>(nameof(XAxes));

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width <= 0 || height <= 0 || Series is null) return;

        var chart = new SKCartesianChart { Series = Series, Width = width, Height = height, Background = SKColors.Transparent };
        if (XAxes is not null) chart.XAxes = XAxes;
        using var image = chart.GetImage();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = png.AsStream();
        bitmap.EndInit();
        drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
    }

    private static DependencyProperty Register<T>(string name) =>
        DependencyProperty.Register(name, typeof(T), typeof(CartesianChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
}
