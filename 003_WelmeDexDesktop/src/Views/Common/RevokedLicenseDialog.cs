/*
 * Builds a borderless WPF window that lets the user activate a license key. It is shown either
 * because the license was revoked or because a trial ended, and it also lets the user copy this
 * machine's hardware ID. The constructor records the reason, and every text property reads it, so
 * one layout serves both cases. BuildContent assembles the header and body. The builders store the
 * key box, status text and activate button in fields so that the click handler can read and update
 * them later. Activation trims and normalizes the key and awaits LicenseManager.ActivateAsync;
 * success closes with DialogResult true, while the close and footer buttons close with
 * DialogResult false.
 */
using WelmeDex.Licensing;
using WelmeDex.Licensing.Models;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace WelmeDex.Desktop.Views.Common;

/// <summary>
/// Modal-style window whose result tells the caller whether activation succeeded (true) or the user
/// closed it (false).
/// </summary>
public sealed class RevokedLicenseDialog : Window
{
    private readonly LicenseManager _licenseManager;
    private readonly string _hardwareId;
    private readonly LicenseRecoveryReason _reason;
    /// <summary>
    /// These four controls are created by the builder methods during BuildContent, which the
    /// constructor calls, so they are set before the window loads; they are declared nullable only
    /// because no field initializer fills them.
    /// </summary>
    private TextBlock? _copyStatusText;
    private TextBlock? _activationStatusText;
    private TextBox? _licenseKeyBox;
    private Button? _activateButton;

    /// <summary>
    /// Convenience overload that always uses the revoked wording.
    /// </summary>
    public RevokedLicenseDialog(LicenseManager licenseManager, string hardwareId)
        : this(licenseManager, hardwareId, LicenseRecoveryReason.Revoked)
    {
    }

    public RevokedLicenseDialog(LicenseManager licenseManager, string hardwareId, LicenseRecoveryReason reason)
    {
        _licenseManager = licenseManager;
        _hardwareId = hardwareId;
        _reason = reason;
        // DialogTitle reads _reason, so the reason must already be stored here; BuildContent below
        // depends on it the same way.
        Title = $"WelmeDex - {DialogTitle}";
        Width = 540;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = true;
        ShowInTaskbar = true;
        // WPF only allows AllowsTransparency with WindowStyle.None. Together with the transparent
        // background, this lets the rounded root border and its drop shadow show instead of a
        // rectangular frame. Since there is no system title bar, the header supplies dragging and
        // the close button.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Content = BuildContent();
        // Focus and bring-to-front work is deferred to Loaded because the window must exist on
        // screen before Activate and Topmost have any effect.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Only Revoked gets the revoked wording; every other reason value falls through to the
    /// activation (trial ended) wording in the properties below.
    /// </summary>
    private bool IsRevokedReason => _reason == LicenseRecoveryReason.Revoked;

    private string DialogTitle => IsRevokedReason
        ? Vi("Bản quyền bị thu hồi")
        : Vi("Cần kích hoạt bản quyền");

    private string HeaderTitle => IsRevokedReason
        ? Vi("BẢN QUYỀN ĐÃ BỊ THU HỒI")
        : Vi("CẦN KÍCH HOẠT BẢN QUYỀN");

    private string HeaderSubtitle => IsRevokedReason
        ? Vi("Có thể kích hoạt lại bằng License Key mới.")
        : Vi("Thời gian dùng thử đã hết. Có thể kích hoạt để tiếp tục sử dụng.");

    private string BodyTitle => IsRevokedReason
        ? $"License {Vi("trên máy này không còn hợp lệ.")}"
        : Vi("Thời gian dùng thử đã hết.");

    private string BodyDescription => IsRevokedReason
        ? Vi("Vui lòng liên hệ Hưng Thịnh Tech để kiểm tra hoặc kích hoạt lại bản quyền.")
        : Vi("Vui lòng liên hệ Hưng Thịnh Tech để cấp License Key theo Hardware ID bên dưới.");

    private string ActivationTitle => IsRevokedReason
        ? Vi("Kích hoạt lại")
        : Vi("Kích hoạt");

    private string ActivationDescription => IsRevokedReason
        ? Vi("Dán License Key mới do nhà cung cấp cấp lại cho Hardware ID ở trên.")
        : Vi("Dán License Key được cấp cho Hardware ID ở trên để mở phần mềm.");

    private string ActivateButtonText => IsRevokedReason
        ? Vi("KÍCH HOẠT LẠI")
        : Vi("KÍCH HOẠT");

    private string ActivationSuccessText => IsRevokedReason
        ? Vi("Đã kích hoạt lại bản quyền. Ứng dụng sẽ tiếp tục mở.")
        : Vi("Đã kích hoạt bản quyền. Ứng dụng sẽ tiếp tục mở.");

    private UIElement BuildContent()
    {
        // Outer card that gives the window its rounded corners, border and shadow on the
        // transparent background.
        var root = new Border
        {
            Background = new SolidColorBrush(ColorFrom("#F4F8FC")),
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(ColorFrom("#D8E1EC")),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 8,
                Direction = 270,
                Opacity = 0.18,
                Color = Colors.Black
            }
        };

        // Two auto-sized rows, header then body; with SizeToContent.Height the window height
        // follows them, while the width stays fixed at 540.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        var body = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(18),
            Padding = new Thickness(20),
            Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.10,
                Color = Colors.Black
            }
        };
        Grid.SetRow(body, 1);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = BodyTitle,
            Foreground = new SolidColorBrush(ColorFrom("#0F172A")),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });

        stack.Children.Add(new TextBlock
        {
            Text = BodyDescription,
            Foreground = new SolidColorBrush(ColorFrom("#475569")),
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 16)
        });

        // Cards stack top to bottom: hardware ID, key entry, support contact, then the
        // close-application button.
        stack.Children.Add(BuildHardwareCard());
        stack.Children.Add(BuildActivationCard());
        stack.Children.Add(BuildContactCard());
        stack.Children.Add(BuildFooterButton());

        body.Child = stack;
        grid.Children.Add(body);
        root.Child = grid;
        return root;
    }

    private UIElement BuildHeader()
    {
        // Angle 0 makes the gradient run horizontally from left to right across the header.
        var border = new Border
        {
            Background = new LinearGradientBrush(ColorFrom("#0B1F33"), ColorFrom("#173F68"), 0),
            Padding = new Thickness(18, 16, 14, 16)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconBorder = BuildIcon();
        Grid.SetColumn(iconBorder, 0);
        grid.Children.Add(iconBorder);

        var titleStack = new StackPanel
        {
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        titleStack.Children.Add(new TextBlock
        {
            Text = HeaderTitle,
            Foreground = Brushes.White,
            FontSize = 18,
            FontWeight = FontWeights.Bold
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = HeaderSubtitle,
            Foreground = new SolidColorBrush(ColorFrom("#C7D7EA")),
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 0)
        });
        Grid.SetColumn(titleStack, 1);
        grid.Children.Add(titleStack);

        // The eight-digit colors carry alpha first, so this button is a faint translucent white
        // over the dark header.
        var closeButton = new Button
        {
            Content = "X",
            Width = 34,
            Height = 34,
            Background = new SolidColorBrush(ColorFrom("#1EFFFFFF")),
            BorderBrush = new SolidColorBrush(ColorFrom("#33FFFFFF")),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Closing from the header behaves exactly like the footer button, with a false dialog
        // result.
        closeButton.Click += (_, _) => CloseWithShutdown();
        Grid.SetColumn(closeButton, 2);
        grid.Children.Add(closeButton);

        // Dragging anywhere on the header moves the borderless window; DragMove requires the left
        // button to be down, which the ButtonState check ensures.
        border.MouseLeftButtonDown += (_, args) =>
        {
            if (args.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        };

        border.Child = grid;
        return border;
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

        var hardwareGrid = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0)
        };
        hardwareGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hardwareGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Read-only so the user can select and copy the ID by hand but cannot alter what is shown.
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
        hardwareGrid.Children.Add(hardwareBox);

        var copyButton = new Button
        {
            Content = "COPY",
            Width = 76,
            Height = 38,
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(ColorFrom("#1E3A5F")),
            BorderBrush = new SolidColorBrush(ColorFrom("#1E3A5F")),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand
        };
        // The handler refers to _copyStatusText, which is assigned a few lines below; that is fine
        // because a click can only happen after the card is built.
        copyButton.Click += (_, _) =>
        {
            Clipboard.SetText(_hardwareId);
            if (_copyStatusText is not null)
            {
                _copyStatusText.Text = Vi("Đã copy Hardware ID.");
            }
        };
        Grid.SetColumn(copyButton, 1);
        hardwareGrid.Children.Add(copyButton);

        stack.Children.Add(hardwareGrid);

        // Empty until the copy button is pressed, then shows a green confirmation.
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
        card.Margin = new Thickness(0, 12, 0, 0);
        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = ActivationTitle,
            Foreground = new SolidColorBrush(ColorFrom("#1E3A5F")),
            FontSize = 13,
            FontWeight = FontWeights.Bold
        });

        stack.Children.Add(new TextBlock
        {
            Text = ActivationDescription,
            Foreground = new SolidColorBrush(ColorFrom("#475569")),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8)
        });

        // AcceptsReturn lets a key pasted across several lines fit. Trimming later only removes
        // outer whitespace, so any inner line breaks reach TryNormalizeLicenseKey as they are.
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

        // Starts empty with no color; SetActivationStatus supplies both text and foreground each
        // time.
        _activationStatusText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        stack.Children.Add(_activationStatusText);

        // The label depends on the reason and is restored from ActivateButtonText after every
        // attempt.
        _activateButton = new Button
        {
            Content = ActivateButtonText,
            Height = 38,
            MinWidth = 150,
            Padding = new Thickness(18, 0, 18, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Background = new SolidColorBrush(ColorFrom("#15803D")),
            BorderBrush = new SolidColorBrush(ColorFrom("#15803D")),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand
        };
        _activateButton.Click += ActivateButton_Click;
        stack.Children.Add(_activateButton);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Warning badge: a rounded square holding a large "!" glyph, placed in the header's first
    /// column.
    /// </summary>
    private static Border BuildIcon()
    {
        var circle = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(ColorFrom("#FFF7ED")),
            BorderBrush = new SolidColorBrush(ColorFrom("#FDBA74")),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };

        circle.Child = new TextBlock
        {
            Text = "!",
            Foreground = new SolidColorBrush(ColorFrom("#D97706")),
            FontSize = 28,
            FontWeight = FontWeights.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        return circle;
    }

    /// <summary>
    /// Static because its content does not depend on the reason or on any instance field.
    /// </summary>
    private static Border BuildContactCard()
    {
        var card = BuildInfoCard();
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
            Text = $"ZALO: 0123 456 789 {Vi("hoặc")} 0987 654 321",
            Foreground = new SolidColorBrush(ColorFrom("#0F172A")),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 0)
        });

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Despite the application-closing label, the button only closes this window with a false
    /// result; what follows is left to the caller.
    /// </summary>
    private UIElement BuildFooterButton()
    {
        var button = new Button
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
            Cursor = Cursors.Hand
        };
        button.Click += (_, _) => CloseWithShutdown();
        return button;
    }

    /// <summary>
    /// Runs on the UI thread as an async void handler. Every failure is reported through the status
    /// line, so no exception leaves the method. Input "  ABC  " is trimmed to "ABC". Empty or
    /// whitespace input, or a key LicenseFormat rejects, shows a red message and returns without
    /// calling the license manager. Only the normalized key is sent for activation.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var enteredKey = _licenseKeyBox?.Text.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(enteredKey))
        {
            SetActivationStatus(Vi("Vui lòng nhập License Key mới."), "#DC2626");
            return;
        }

        if (!LicenseFormat.TryNormalizeLicenseKey(enteredKey, out var normalizedKey))
        {
            SetActivationStatus(
                Vi("License Key không đúng định dạng do WelmeDex KeyGen tạo."),
                "#DC2626");
            return;
        }

        // Disabling the button stops a second activation from starting while the first is still
        // awaited.
        if (_activateButton is not null)
        {
            _activateButton.IsEnabled = false;
            _activateButton.Content = Vi("ĐANG KIỂM TRA...");
        }

        SetActivationStatus(Vi("Đang kiểm tra và kích hoạt bản quyền mới..."), "#1E3A5F");

        try
        {
            // The await resumes on the WPF dispatcher context, so the status text and button can
            // be updated directly afterwards.
            var result = await _licenseManager.ActivateAsync(normalizedKey);
            if (result.IsValid)
            {
                SetActivationStatus(ActivationSuccessText, "#15803D");
                // A true result tells the caller that a valid key is now active.
                DialogResult = true;
                Close();
            }
            else
            {
                // The manager's own message is preferred; a generic red fallback covers a null or
                // blank message.
                SetActivationStatus(
                    string.IsNullOrWhiteSpace(result.Message)
                        ? Vi("Không thể kích hoạt License Key này.")
                        : result.Message,
                    "#DC2626");
            }
        }
        catch
        {
            // Any exception from activation, such as a network failure, is reduced to one generic
            // red message.
            SetActivationStatus(
                Vi("Không thể kích hoạt lúc này. Vui lòng kiểm tra lại License Key hoặc kết nối mạng."),
                "#DC2626");
        }
        finally
        {
            // This runs on success too, after Close, so the button is always returned to its
            // enabled, labelled state.
            if (_activateButton is not null)
            {
                _activateButton.IsEnabled = true;
                _activateButton.Content = ActivateButtonText;
            }
        }
    }

    /// <summary>
    /// Shared by all activation outcomes; the color argument is a hex string such as "#DC2626" for
    /// errors or "#15803D" for success.
    /// </summary>
    private void SetActivationStatus(string message, string color)
    {
        // Does nothing when the status text was never created.
        if (_activationStatusText is null)
        {
            return;
        }

        _activationStatusText.Text = message;
        _activationStatusText.Foreground = new SolidColorBrush(ColorFrom(color));
    }

    /// <summary>
    /// Marks the dialog as cancelled; both the header close button and the footer button route
    /// here.
    /// </summary>
    private void CloseWithShutdown()
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Common light card style shared by the hardware, activation and contact sections; callers add
    /// their own top margin.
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
    /// Parses "#RRGGBB" or "#AARRGGBB" strings through WPF's ColorConverter and unboxes the result
    /// to a Color.
    /// </summary>
    private static Color ColorFrom(string hex)
    {
        return (Color)ColorConverter.ConvertFromString(hex);
    }

    /// <summary>
    /// Returns its argument unchanged, so every text passes through as written.
    /// </summary>
    private static string Vi(string value) => value;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Raising the window to the top, activating it and focusing the key box lets the user
        // paste a key straight away.
        Topmost = true;
        Activate();
        Focus();
        _licenseKeyBox?.Focus();
        // Topmost is cleared once the dispatcher is idle, so the window comes to the front on
        // opening but does not stay above other windows.
        Dispatcher.BeginInvoke(new Func<bool>(() => Topmost = false), DispatcherPriority.ApplicationIdle);
    }
}
