/*
 * Shows a borderless, rounded dialog telling the user that the license on this machine was
 * revoked. The user can copy the hardware ID, paste a new license key and try to reactivate. The
 * constructor builds the whole visual tree once through the Build* helpers, which also store the
 * controls that the click handlers use later. A successful activation closes the dialog with
 * DialogResult true. Either close button closes it with false, so the caller decides from that
 * value whether the app goes on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelmeDex.Licensing;

namespace WelmeDex.Desktop.Views.Common;

public sealed class RevokedLicenseDialog : Window
{
    /// <summary>
    /// Used only by ActivateButton_Click, to activate the key the user pasted.
    /// </summary>
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Shown read-only in the hardware card and written to the clipboard by its COPY button.
    /// </summary>
    private readonly string _hardwareId;
    /// <summary>
    /// These control fields are nullable because the builder methods assign them, not the
    /// constructor body. Once construction finishes they are set, and the handlers still check them
    /// for null before use.
    /// </summary>
    private TextBlock? _copyStatusText;
    private TextBlock? _activationStatusText;
    private TextBox? _licenseKeyBox;
    private Button? _activateButton;

    public RevokedLicenseDialog(LicenseManager licenseManager, string hardwareId)
    {
        _licenseManager = licenseManager;
        _hardwareId = hardwareId;

        // The window has no title bar, but ShowInTaskbar is true, so this title still shows on the
        // taskbar button.
        Title = "WelmeDex - " + Vi("Bản quyền bị thu hồi");
        Width = 540;
        // The width stays fixed and only the height follows the content, so the window grows as
        // the cards stack up.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = true;
        ShowInTaskbar = true;
        // WPF requires WindowStyle.None when AllowsTransparency is true. Together with the
        // transparent background, only the rounded shell Border is drawn, with no system frame.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        // The content is built before Loaded is hooked, so _licenseKeyBox already exists when
        // OnLoaded focuses it.
        Content = BuildContent();
        Loaded += OnLoaded;
    }

    private UIElement BuildContent()
    {
        var shell = new Border
        {
            Background = new SolidColorBrush(ColorFrom("#F4F8FC")),
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(ColorFrom("#D8E1EC")),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 8,
                Direction = 270,
                Opacity = 0.18,
                Color = System.Windows.Media.Colors.Black
            }
        };

        // Two auto-height rows: the header is in row 0 and the white card in row 1.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(18),
            Padding = new Thickness(20),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.10,
                Color = System.Windows.Media.Colors.Black
            }
        };
        Grid.SetRow(card, 1);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "License " + Vi("trên máy này không còn hợp lệ."),
            Foreground = new SolidColorBrush(ColorFrom("#0F172A")),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });

        stack.Children.Add(new TextBlock
        {
            Text = Vi("Vui lòng liên hệ Contoso Tech để kiểm tra hoặc kích hoạt lại bản quyền."),
            Foreground = new SolidColorBrush(ColorFrom("#475569")),
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 16)
        });

        // The cards appear top to bottom in this order, with the footer close button last.
        stack.Children.Add(BuildHardwareCard());
        stack.Children.Add(BuildActivationCard());
        stack.Children.Add(BuildContactCard());
        stack.Children.Add(BuildFooterButton());

        card.Child = stack;
        root.Children.Add(card);
        shell.Child = root;
        return shell;
    }

    private UIElement BuildHeader()
    {
        // An angle of 0 makes the gradient run horizontally from the first color to the second.
        var header = new Border
        {
            Background = new LinearGradientBrush(ColorFrom("#0B1F33"), ColorFrom("#173F68"), 0),
            Padding = new Thickness(18, 16, 14, 16)
        };

        var grid = new Grid();
        // The icon and the close button take only their own width, and the star column gives the
        // rest to the text. This keeps the close button pinned to the right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = BuildIcon();
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var textPanel = new StackPanel
        {
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        textPanel.Children.Add(new TextBlock
        {
            Text = Vi("BẢN QUYỀN ĐÃ BỊ THU HỒI"),
            Foreground = Brushes.White,
            FontSize = 18,
            FontWeight = FontWeights.Bold
        });

        textPanel.Children.Add(new TextBlock
        {
            Text = Vi("Có thể kích hoạt lại bằng License Key mới."),
            Foreground = new SolidColorBrush(ColorFrom("#C7D7EA")),
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 0)
        });

        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var close = new Button
        {
            Content = "X",
            Width = 34,
            Height = 34,
            Background = new SolidColorBrush(ColorFrom("#1EFFFFFF")),
            BorderBrush = new SolidColorBrush(ColorFrom("#33FFFFFF")),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Both this header button and the footer button go through CloseWithShutdown, so they
        // behave the same way.
        close.Click += (_, _) => CloseWithShutdown();
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);

        // There is no system title bar, so the header acts as the drag handle. DragMove throws
        // unless the left button is down, which is why ButtonState is checked first.
        header.MouseLeftButtonDown += (_, args) =>
        {
            if (args.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        };

        header.Child = grid;
        return header;
    }

    private Border BuildHardwareCard()
    {
        var card = BuildInfoCard();
        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = Vi("Thông tin máy"),
            Foreground = new SolidColorBrush(ColorFrom("#1E3A5F")),
            FontSize = 13,
            FontWeight = FontWeights.Bold
        });

        // The ID box fills the star column, and the COPY button takes its fixed 76-pixel width at
        // the right.
        var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Read-only, so the user can select and copy the ID by hand but cannot change the value
        // shown.
        var hardwareBox = new TextBox
        {
            Text = _hardwareId,
            IsReadOnly = true,
            Height = 38,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ColorFrom("#0F172A")),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(ColorFrom("#CBD5E1")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(hardwareBox, 0);
        row.Children.Add(hardwareBox);

        var copy = new Button
        {
            Content = "COPY",
            Width = 76,
            Height = 38,
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(ColorFrom("#1E3A5F")),
            BorderBrush = new SolidColorBrush(ColorFrom("#1E3A5F")),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The lambda reads _copyStatusText when it is clicked. The field is assigned a few lines
        // below, before any click can happen. The status text is never cleared after a copy.
        copy.Click += (_, _) =>
        {
            System.Windows.Clipboard.SetText(_hardwareId);
            if (_copyStatusText is not null)
            {
                _copyStatusText.Text = Vi("Đã copy Hardware ID.");
            }
        };
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);

        stack.Children.Add(row);
        _copyStatusText = new TextBlock
        {
            Foreground = new SolidColorBrush(ColorFrom("#15803D")),
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0)
        };
        stack.Children.Add(_copyStatusText);

        card.Child = stack;
        return card;
    }

    private Border BuildActivationCard()
    {
        var card = BuildInfoCard();
        // The top margin separates this card from the hardware card; BuildInfoCard itself sets no
        // margin.
        card.Margin = new Thickness(0, 12, 0, 0);
        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = Vi("Kích hoạt lại"),
            Foreground = new SolidColorBrush(ColorFrom("#1E3A5F")),
            FontSize = 13,
            FontWeight = FontWeights.Bold
        });

        stack.Children.Add(new TextBlock
        {
            Text = Vi("Dán License Key mới do nhà cung cấp cấp lại cho Hardware ID ở trên."),
            Foreground = new SolidColorBrush(ColorFrom("#475569")),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8)
        });

        // AcceptsReturn lets a pasted key keep its line breaks. Trimming and LicenseFormat
        // normalization handle the text before activation.
        _licenseKeyBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 86,
            FontSize = 13,
            Foreground = new SolidColorBrush(ColorFrom("#0F172A")),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(ColorFrom("#CBD5E1")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 8, 10, 8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ToolTip = Vi("Dán License Key mới vào đây")
        };
        stack.Children.Add(_licenseKeyBox);

        // Starts empty. SetActivationStatus sets both its text and its color for each state.
        _activationStatusText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        stack.Children.Add(_activationStatusText);

        // Kept in a field so ActivateButton_Click can disable it and change its caption while
        // activation is running.
        _activateButton = new Button
        {
            Content = Vi("KÍCH HOẠT LẠI"),
            Height = 38,
            MinWidth = 150,
            Padding = new Thickness(18, 0, 18, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Background = new SolidColorBrush(ColorFrom("#15803D")),
            BorderBrush = new SolidColorBrush(ColorFrom("#15803D")),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        _activateButton.Click += ActivateButton_Click;
        stack.Children.Add(_activateButton);

        card.Child = stack;
        return card;
    }

    private static Border BuildIcon()
    {
        var icon = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(ColorFrom("#FFF7ED")),
            BorderBrush = new SolidColorBrush(ColorFrom("#FDBA74")),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };

        icon.Child = new TextBlock
        {
            Text = "!",
            Foreground = new SolidColorBrush(ColorFrom("#D97706")),
            FontSize = 28,
            FontWeight = FontWeights.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        return icon;
    }

    private static Border BuildContactCard()
    {
        var card = BuildInfoCard();
        // Same spacing as the activation card, so all three info cards sit 12 pixels apart.
        card.Margin = new Thickness(0, 12, 0, 0);
        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = Vi("Thông tin hỗ trợ"),
            Foreground = new SolidColorBrush(ColorFrom("#1E3A5F")),
            FontSize = 13,
            FontWeight = FontWeights.Bold
        });

        stack.Children.Add(new TextBlock
        {
            Text = "ZALO: 0123 456 789 " + Vi("hoặc") + " 0987 654 321",
            Foreground = new SolidColorBrush(ColorFrom("#0F172A")),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 0)
        });

        card.Child = stack;
        return card;
    }

    private UIElement BuildFooterButton()
    {
        var close = new Button
        {
            Content = Vi("ĐÓNG ỨNG DỤNG"),
            Height = 42,
            MinWidth = 160,
            Padding = new Thickness(18, 0, 18, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
            Background = new SolidColorBrush(ColorFrom("#D97706")),
            BorderBrush = new SolidColorBrush(ColorFrom("#D97706")),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        close.Click += (_, _) => CloseWithShutdown();
        return close;
    }

    /// <summary>
    /// The steps run in this order: an empty check, a format check, the button disabled, an awaited
    /// activation, then a success close or an error message. Any failed check returns early with a
    /// red message and leaves the button untouched.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // The text is trimmed first, so input of only spaces or newlines becomes empty. For
        // example, "   " becomes "" and hits the empty-key message below.
        var normalizedKey = _licenseKeyBox?.Text.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            SetActivationStatus(Vi("Vui lòng nhập License Key mới."), "#DC2626");
            return;
        }

        // On success the out argument overwrites normalizedKey, so ActivateAsync receives the
        // normalized form rather than the trimmed user text.
        if (!LicenseFormat.TryNormalizeLicenseKey(normalizedKey, out normalizedKey))
        {
            SetActivationStatus(Vi("License Key không đúng định dạng do WelmeDex KeyGen tạo."), "#DC2626");
            return;
        }

        // The button is disabled before the await, so a second click cannot start another
        // activation while the first one is pending.
        if (_activateButton is not null)
        {
            _activateButton.IsEnabled = false;
            _activateButton.Content = Vi("ĐANG KIỂM TRA...");
        }
        SetActivationStatus(Vi("Đang kiểm tra và kích hoạt bản quyền mới..."), "#1E3A5F");

        try
        {
            // In a WPF click handler, the await resumes on the UI thread, so the status text and
            // the button can be changed directly afterwards.
            var result = await _licenseManager.ActivateAsync(normalizedKey);
            if (result.IsValid)
            {
                SetActivationStatus(
                    Vi("Đã kích hoạt lại bản quyền. Ứng dụng sẽ tiếp tục mở."),
                    "#15803D");

                // Setting DialogResult requires the window to have been opened with ShowDialog;
                // WPF throws otherwise. The caller reads true as "reactivated".
                DialogResult = true;
                Close();
            }
            else
            {
                // Shows the manager's own message when it supplies one, and a generic text when it
                // is null, empty or whitespace.
                SetActivationStatus(
                    string.IsNullOrWhiteSpace(result.Message)
                        ? Vi("Không thể kích hoạt License Key này.")
                        : result.Message,
                    "#DC2626");
            }
        }
        catch
        {
            // Any exception from activation ends here as a single generic message, and the dialog
            // stays open so the user can retry.
            SetActivationStatus(
                Vi("Không thể kích hoạt lúc này. Vui lòng kiểm tra lại License Key hoặc kết nối mạng."),
                "#DC2626");
        }
        finally
        {
            // This runs on every path, including after a successful Close. It restores the caption
            // and enables the button again after a failure.
            if (_activateButton is not null)
            {
                _activateButton.IsEnabled = true;
                _activateButton.Content = Vi("KÍCH HOẠT LẠI");
            }
        }
    }

    /// <summary>
    /// Does nothing if the status TextBlock has not been created. A new brush is made for each call
    /// from the given color string.
    /// </summary>
    private void SetActivationStatus(string message, string color)
    {
        if (_activationStatusText is null)
        {
            return;
        }

        _activationStatusText.Text = message;
        _activationStatusText.Foreground = new SolidColorBrush(ColorFrom(color));
    }

    /// <summary>
    /// Only sets DialogResult to false and closes. Whatever happens next to the application is up
    /// to the code that opened the dialog.
    /// </summary>
    private void CloseWithShutdown()
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Returns a fresh Border on each call, because one WPF element cannot be the child of two
    /// parents. Callers set Margin and Child themselves.
    /// </summary>
    private static Border BuildInfoCard()
    {
        return new Border
        {
            Background = new SolidColorBrush(ColorFrom("#F8FAFC")),
            BorderBrush = new SolidColorBrush(ColorFrom("#E2E8F0")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14)
        };
    }

    /// <summary>
    /// Parses the color string with WPF's ColorConverter. A string it cannot parse throws rather
    /// than falling back to a default color.
    /// </summary>
    private static Color ColorFrom(string hex)
    {
        return (Color)ColorConverter.ConvertFromString(hex);
    }

    /// <summary>
    /// Returns its argument unchanged, so every text passes through as written.
    /// </summary>
    private static string Vi(string value)
    {
        return value;
    }

    /// <summary>
    /// Sets Topmost and activates the window so that it appears in front when shown. Focus then
    /// goes to the key box so the user can paste right away.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Topmost = true;
        Activate();
        Focus();
        _licenseKeyBox?.Focus();
        // At ApplicationIdle priority, after the window has been shown and laid out, Topmost is
        // reset. The window is brought to the front once but does not stay above other windows.
        // Func<bool> is used because the assignment expression yields a bool.
        Dispatcher.BeginInvoke(new Func<bool>(() => Topmost = false), DispatcherPriority.ApplicationIdle);
    }
}
