/*
 * Shows a title and message in a modal window; Show builds the private dialog, sets its owner and
 * blocks until the user closes it.
 */
using System.Windows;

namespace WelmeDex.Desktop.Views.Common;

/// <summary>A message with one button to close it.</summary>
public partial class AppNotificationDialog : Window
{
    private AppNotificationDialog(string title, string message)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
    }

    public static void Show(Window? owner, string title, string message)
        => new AppNotificationDialog(title, message) { Owner = owner }.ShowDialog();
}
