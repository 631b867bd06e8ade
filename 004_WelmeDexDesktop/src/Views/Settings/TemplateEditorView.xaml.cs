/*
 * Window for editing a template through a TemplateEditorViewModel. Saving first pushes the focused
 * control's pending value into its binding and then runs the save command, and the view model's
 * Saved event closes the window at most once. The Saved handler is detached when the window
 * closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Settings;

public partial class TemplateEditorView : Window
{
    private readonly TemplateEditorViewModel _vm;
    /// <summary>
    /// Set on the first Saved event so later saves and button clicks do nothing while the close is
    /// pending.
    /// </summary>
    private bool _closeRequested;

    public TemplateEditorView(TemplateEditorViewModel vm)
    {
        _vm = vm;
        _vm.Saved += OnSaved;
        // DataContext is set before InitializeComponent so bindings resolve against the view model
        // as soon as the XAML loads.
        DataContext = _vm;
        InitializeComponent();
    }

    private void OnSaved()
    {
        if (_closeRequested)
        {
            return;
        }

        _closeRequested = true;
        // Closing is queued on the dispatcher so it runs after the save command and the Saved
        // event have returned.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsVisible)
            {
                return;
            }

            try
            {
                // DialogResult can only be set on a window opened with ShowDialog; otherwise it
                // throws and the window is simply closed.
                DialogResult = true;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }));
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_closeRequested)
        {
            return;
        }

        // A TextBox normally updates its source only on lost focus, so without this commit the
        // last edit may be missed if the save runs while the editor still holds focus.
        CommitFocusedEditor();

        if (_vm.SaveTemplateCommand.CanExecute(null))
        {
            _vm.SaveTemplateCommand.Execute(null);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private static void CommitFocusedEditor()
    {
        if (Keyboard.FocusedElement is not DependencyObject focusedElement)
        {
            return;
        }

        UpdateBinding(focusedElement, TextBox.TextProperty);
        UpdateBinding(focusedElement, Selector.SelectedItemProperty);
        UpdateBinding(focusedElement, Selector.SelectedValueProperty);
        UpdateBinding(focusedElement, ToggleButton.IsCheckedProperty);
        Keyboard.ClearFocus();
    }

    private static void UpdateBinding(DependencyObject target, DependencyProperty property)
    {
        BindingExpression? expression = BindingOperations.GetBindingExpression(target, property);
        // Properties without a binding on the focused element return null and are skipped.
        expression?.UpdateSource();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaching keeps the view model from holding a reference to, and trying to close, a
        // window that is already gone.
        _vm.Saved -= OnSaved;
        base.OnClosed(e);
    }
}
