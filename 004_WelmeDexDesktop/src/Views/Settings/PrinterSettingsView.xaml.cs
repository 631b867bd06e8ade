using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Settings;

/// <summary>
/// Printer routes and print templates. A template the view model hands out for editing opens in the
/// template editor as a dialog; after a save the page reloads its templates.
/// </summary>
public partial class PrinterSettingsView : UserControl
{
    private PrinterSettingsViewModel? _vm;

    public PrinterSettingsView()
    {
        InitializeComponent();
        // Subscribed only while shown, so a page left behind by the settings tabs opens no editor.
        Loaded += (_, _) => Attach(DataContext as PrinterSettingsViewModel);
        Unloaded += (_, _) => Attach(null);
    }

    private void Attach(PrinterSettingsViewModel? vm)
    {
        if (_vm != null) _vm.TemplateEditorRequested -= OpenTemplateEditor;
        _vm = vm;
        if (_vm != null) _vm.TemplateEditorRequested += OpenTemplateEditor;
    }

    private void OpenTemplateEditor(TemplateEditorViewModel editor)
    {
        var window = new TemplateEditorView(editor) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true) _vm?.Load();
    }
}
