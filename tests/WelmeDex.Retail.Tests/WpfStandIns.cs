// Test stand-ins for the WPF members the linked desktop classes call: the file dialogs answer with
// the path a test sets, message boxes are recorded and answered No, and App serves the test's stores.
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
