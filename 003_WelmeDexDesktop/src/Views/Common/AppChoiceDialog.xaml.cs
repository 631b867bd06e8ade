/*
 * Shows a modal two-button question and reports which button ended it. The private constructor
 * fills the texts and icons. For each button given a brush, it sets that background with white
 * text. Callers go through ShowChoice, which blocks in ShowDialog and then reads the result the
 * click handlers stored, or through Show, which reduces that result to a bool.
 */
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace WelmeDex.Desktop.Views.Common;

/// <summary>How a two-button choice ended: either button, or closed without one.</summary>
public enum AppChoiceDialogResult
{
    /// <summary>
    /// Also the default value of _result, so closing the window without pressing either button
    /// yields None.
    /// </summary>
    None,
    Primary,
    Secondary,
}

/// <summary>A question with two labelled buttons, each with an icon and an optional colour.</summary>
public partial class AppChoiceDialog : Window
{
    private AppChoiceDialogResult _result;

    private AppChoiceDialog(string title, string message, string primaryText, string secondaryText, Brush? primaryBrush, Brush? secondaryBrush, PackIconKind primaryIcon, PackIconKind secondaryIcon)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        PrimaryText.Text = primaryText;
        SecondaryText.Text = secondaryText;
        PrimaryIcon.Kind = primaryIcon;
        SecondaryIcon.Kind = secondaryIcon;
        if (primaryBrush is not null)
        {
            PrimaryButton.Background = primaryBrush;
            PrimaryButton.Foreground = Brushes.White;
        }

        if (secondaryBrush is not null)
        {
            SecondaryButton.Background = secondaryBrush;
            SecondaryButton.Foreground = Brushes.White;
        }
    }

    /// <summary>True only when the primary button was pressed.</summary>
    public static bool Show(Window? owner, string title, string message, string primaryText, string secondaryText, Brush? primaryBrush, Brush? secondaryBrush, PackIconKind primaryIcon, PackIconKind secondaryIcon)
        => ShowChoice(owner, title, message, primaryText, secondaryText, primaryBrush, secondaryBrush, primaryIcon, secondaryIcon) == AppChoiceDialogResult.Primary;

    public static AppChoiceDialogResult ShowChoice(Window? owner, string title, string message, string primaryText, string secondaryText, Brush? primaryBrush, Brush? secondaryBrush, PackIconKind primaryIcon, PackIconKind secondaryIcon)
    {
        var dialog = new AppChoiceDialog(title, message, primaryText, secondaryText, primaryBrush, secondaryBrush, primaryIcon, secondaryIcon) { Owner = owner };
        // Blocks until the window closes; a click handler records _result and then sets
        // DialogResult, which closes the modal window.
        dialog.ShowDialog();
        return dialog._result;
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // The result is recorded before DialogResult is set, because setting it ends ShowDialog
        // and ShowChoice reads _result right after.
        _result = AppChoiceDialogResult.Primary;
        DialogResult = true;
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        _result = AppChoiceDialogResult.Secondary;
        // False still closes the window; callers of ShowChoice see Secondary, while Show turns
        // both Secondary and None into false.
        DialogResult = false;
    }
}
