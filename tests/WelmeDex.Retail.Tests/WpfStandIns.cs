// Test stand-ins for the WPF members the linked desktop classes call: the file dialogs answer with
// the path a test sets, message boxes are recorded and answered No, the clipboard keeps its text, App
// serves the test's stores, the application resources are a dictionary the theme writes its brushes
// to, the preview image types are shells (System.Drawing's preview bitmap can't be drawn here), and
// the receipt logo keeps the path it is given (the program shrinks the image with WPF imaging).
using System.Globalization;
using Microsoft.Win32;

namespace Microsoft.Win32
{
    public abstract class FileDialogStandIn
    {
        public static string? NextFileName { get; set; }

        public string Title { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public string InitialDirectory { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            if (NextFileName is null) return false;
            FileName = NextFileName;
            NextFileName = null;
            return true;
        }
    }

    public sealed class SaveFileDialog : FileDialogStandIn;

    public sealed class OpenFileDialog : FileDialogStandIn
    {
        public bool Multiselect { get; set; }
        public bool CheckFileExists { get; set; }
    }
}

namespace System.Windows
{
    public enum MessageBoxButton { OK, YesNo }
    public enum MessageBoxImage { None, Error, Information, Question, Warning }
    public enum MessageBoxResult { None, OK, Yes, No }

    public sealed class Application
    {
        public static Application Current { get; } = new();

        public Dictionary<object, object?> Resources { get; } = [];
    }

    public static class Clipboard
    {
        public static string Text { get; private set; } = string.Empty;

        public static void SetText(string text) => Text = text;
    }

    public static class MessageBox
    {
        public static List<string> Shown { get; } = [];

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            Shown.Add(text);
            return MessageBoxResult.No;
        }
    }
}

namespace WelmeDex.Desktop
{
    public static class App
    {
        public static Dictionary<Type, object> Services { get; } = [];

        public static T GetService<T>() where T : class => (T)Services[typeof(T)];
    }
}

// Named by a using in TemplateSectionTypeOption, which takes nothing from it.
namespace System.Windows.Controls
{
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte A, byte R, byte G, byte B);

    public abstract record Brush;

    public sealed record SolidColorBrush(Color Color) : Brush;

    // The café tests' licence page: the status colours it names.
    public static class Brushes
    {
        public static Brush DarkOrange { get; } = new SolidColorBrush(new Color(0xFF, 0xFF, 0x8C, 0x00));
        public static Brush Firebrick { get; } = new SolidColorBrush(new Color(0xFF, 0xB2, 0x22, 0x22));
        public static Brush ForestGreen { get; } = new SolidColorBrush(new Color(0xFF, 0x22, 0x8B, 0x22));
    }

    public static class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            var hex = value.Trim().TrimStart('#');
            var argb = uint.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }

    public abstract class ImageSource;
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { OnLoad }

    public sealed class BitmapImage : System.Windows.Media.ImageSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public Stream? StreamSource { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
        public void Freeze() { }
    }
}

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind { Package, Store, Tag }
}

namespace WelmeDex.Desktop.Services
{
    public static class ReceiptLogoService
    {
        public static string NormalizeForReceipt(string sourcePath) => sourcePath.Trim().Trim('"');
    }
}
