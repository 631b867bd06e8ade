/*
 * Builds, entirely in code, a borderless modal WPF dialog that lists a table's cup-label items and
 * returns which ones to print. The request's AllowReprint flag picks one of two fixed modes at
 * construction: the normal mode shows a checkbox column and "selected"/"all" confirm buttons, and
 * the reprint mode shows a per-row reprint button and only a cancel button. The constructor sets
 * window chrome and sizing, then BuildContent assembles header, summary, grid, error text and
 * buttons from the other builders. Every print path ends in Confirm, which sets Result and
 * DialogResult true. Closing or cancelling sets DialogResult false and leaves Result null, so
 * callers read Result only after ShowDialog returns true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MaterialDesignThemes.Wpf;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Common;

public sealed class CupLabelPrintSelectionDialog : Window
{
    /// <summary>
    /// Supplies the items, table name, pending count and mode flag. Every builder reads it, so the
    /// layout is decided once in the constructor and does not change later.
    /// </summary>
    private readonly CupLabelPrintSelectionRequest _request;
    /// <summary>
    /// Created before BuildContent runs, because BuildContent places it in body row 2 and Confirm
    /// later writes into it. It starts empty, but its 8-pixel top margin still reserves a little
    /// space under the grid.
    /// </summary>
    private readonly TextBlock _errorBlock;

    public CupLabelPrintSelectionDialog(CupLabelPrintSelectionRequest request)
    {
        _request = request;
        Title = "Chọn tem cần in";
        // The width is 1040 in reprint mode or 980 otherwise, capped at the work area minus 80.
        // Example: on a 1024-wide work area, reprint gives min(1040, 944) = 944 and MinWidth
        // min(940, 944) = 940. Normal mode gives 944 and MinWidth 900.
        Width = Math.Min(request.AllowReprint ? 1040 : 980, SystemParameters.WorkArea.Width - 80);
        // Taking the minimum with Width keeps MinWidth from exceeding Width on narrow screens.
        // Example: a 900-wide work area gives Width 820, so MinWidth is also 820.
        MinWidth = Math.Min(request.AllowReprint ? 940 : 900, Width);
        // The height follows the content up to 620. The grid's own MaxHeight of 330 makes long
        // item lists scroll inside the grid rather than stretch the window.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // With no system chrome and a transparent window, the rounded Border shell and its drop
        // shadow become the visible window, and BuildHeader supplies the close button. WPF
        // requires WindowStyle None when AllowsTransparency is true.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        _errorBlock = new TextBlock
        {
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
            FontSize = 13,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        // Built last because the builders read _request and place the already-created _errorBlock.
        Content = BuildContent();
    }

    /// <summary>
    /// Null until Confirm succeeds. When set, it always carries at least one item.
    /// </summary>
    public CupLabelPrintSelectionResult? Result { get; private set; }

    /// <summary>
    /// Returns the rounded shell. Its grid has a fixed 52-pixel header row and an auto-sized body,
    /// and the body stacks summary, items grid, error text and buttons in rows 0 to 3.
    /// </summary>
    private UIElement BuildContent()
    {
        var shell = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = 0.22,
                BlurRadius = 28,
                ShadowDepth = 8,
                Direction = 270
            }
        };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.Child = root;

        root.Children.Add(BuildHeader());

        var body = new Grid
        {
            Margin = new Thickness(18, 16, 18, 16)
        };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        // Reprint mode says every item is already fully printed and points to the row reprint
        // buttons. Normal mode names the table and the pending label count, formatted with N0
        // group separators in the current culture.
        var summary = _request.AllowReprint
            ? "Tất cả món hiện tại đã in đủ tem. Bấm In lại ở dòng cần in lại."
            : $"Bàn {_request.TableName}: còn {_request.PendingLabelCount:N0} tem mới cần in. Các món đã in đủ sẽ bị làm mờ.";
        var summaryBlock = new TextBlock
        {
            Text = summary,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(summaryBlock, 0);
        body.Children.Add(summaryBlock);

        var grid = BuildGrid();
        Grid.SetRow(grid, 1);
        body.Children.Add(grid);

        // The error text sits between the grid and the buttons, so messages from Confirm appear
        // right above the button that caused them.
        Grid.SetRow(_errorBlock, 2);
        body.Children.Add(_errorBlock);

        var buttons = BuildButtons();
        Grid.SetRow(buttons, 3);
        body.Children.Add(buttons);

        return shell;
    }

    /// <summary>
    /// A dark band rounded only at the top two corners, matching the shell's 12-pixel radius so the
    /// band does not poke past the window's rounded edge.
    /// </summary>
    private UIElement BuildHeader()
    {
        var header = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 58, 95)),
            CornerRadius = new CornerRadius(12, 12, 0, 0)
        };
        Grid.SetRow(header, 0);

        var content = new Grid
        {
            Margin = new Thickness(18, 0, 10, 0)
        };
        // The star column lets the title take the free space and pushes the auto-sized close
        // button to the right edge.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new TextBlock
        {
            Text = "Chọn tem dán ly cần in",
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        content.Children.Add(title);

        var closeButton = new Button
        {
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            Content = new PackIcon { Kind = PackIconKind.Close, Width = 18, Height = 18 },
            Foreground = System.Windows.Media.Brushes.White,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = System.Windows.Media.Brushes.Transparent
        };
        // A resource reference looks the Material Design style up by key at runtime rather than
        // copying it now.
        closeButton.SetResourceReference(StyleProperty, "MaterialDesignIconButton");
        closeButton.Click += (_, _) =>
        {
            // Same outcome as the cancel button: a false dialog result with Result left null.
            DialogResult = false;
            Close();
        };
        Grid.SetColumn(closeButton, 1);
        content.Children.Add(closeButton);

        header.Child = content;
        return header;
    }

    /// <summary>
    /// Columns depend on mode. Normal mode shows checkbox, product, quantity, printed, pending,
    /// sequence, price and note. Reprint mode drops the checkbox and pending columns, shows the
    /// note only when some item has one, and ends with the reprint button. ItemsSource is the
    /// request's own item collection, so checkbox edits change the same objects that the confirm
    /// buttons filter.
    /// </summary>
    private DataGrid BuildGrid()
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserResizeRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            IsReadOnly = false,
            ItemsSource = _request.Items,
            MaxHeight = 330,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            ColumnHeaderStyle = BuildColumnHeaderStyle(),
            CellStyle = BuildCellStyle(),
            RowStyle = BuildRowStyle()
        };

        if (!_request.AllowReprint)
        {
            grid.Columns.Add(BuildCheckBoxColumn());
        }

        grid.Columns.Add(BuildProductColumn());
        grid.Columns.Add(BuildTextColumn("SL", nameof(CupLabelPrintSelectionItem.Quantity), 72));
        grid.Columns.Add(BuildTextColumn("Đã in", nameof(CupLabelPrintSelectionItem.PrintedDisplay), 90));
        if (!_request.AllowReprint)
        {
            grid.Columns.Add(BuildTextColumn("Cần in", nameof(CupLabelPrintSelectionItem.PendingDisplay), 90));
        }

        grid.Columns.Add(BuildTextColumn("STT", nameof(CupLabelPrintSelectionItem.SequenceDisplay), 112));
        grid.Columns.Add(BuildTextColumn("Giá", nameof(CupLabelPrintSelectionItem.PriceDisplay), 110));
        // Normal mode always shows the note column at 170 pixels. Reprint mode shows it at 150
        // pixels only if at least one item's Note is not null or whitespace.
        if (!_request.AllowReprint || _request.Items.Any(item => !string.IsNullOrWhiteSpace(item.Note)))
        {
            grid.Columns.Add(BuildTextColumn("Ghi chú", nameof(CupLabelPrintSelectionItem.Note), _request.AllowReprint ? 150 : 170));
        }

        if (_request.AllowReprint)
        {
            grid.Columns.Add(BuildReprintColumn());
        }

        return grid;
    }

    /// <summary>
    /// Product names wrap inside the cell and also appear in a tooltip. The star width gives this
    /// column whatever the fixed columns leave, but never less than 340 pixels in reprint mode or
    /// 280 otherwise.
    /// </summary>
    private DataGridTemplateColumn BuildProductColumn()
    {
        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        textFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));
        textFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(CupLabelPrintSelectionItem.ProductName)));
        textFactory.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(CupLabelPrintSelectionItem.ProductName)));

        return new DataGridTemplateColumn
        {
            CellTemplate = new DataTemplate { VisualTree = textFactory },
            Header = "Món",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = _request.AllowReprint ? 340 : 280,
            IsReadOnly = true
        };
    }

    /// <summary>
    /// A fixed width that equals MinWidth keeps these columns from being squeezed. The binding path
    /// comes from nameof, so renaming an item property breaks the build instead of silently
    /// blanking the column.
    /// </summary>
    private static DataGridTextColumn BuildTextColumn(string header, string bindingPath, double width)
    {
        return new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(bindingPath),
            Width = new DataGridLength(width),
            MinWidth = width,
            IsReadOnly = true,
            ElementStyle = BuildTextCellStyle()
        };
    }

    /// <summary>
    /// IsChecked is two-way with a PropertyChanged trigger, so IsSelected changes on each click
    /// without waiting for a cell edit to commit. IsEnabled follows IsPending, so fully printed
    /// rows cannot be toggled. The confirm filter also ignores a selected item that is not pending.
    /// </summary>
    private static DataGridTemplateColumn BuildCheckBoxColumn()
    {
        var factory = new FrameworkElementFactory(typeof(CheckBox));
        factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
        factory.SetValue(FrameworkElement.StyleProperty, BuildSelectionCheckBoxStyle());
        factory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(CupLabelPrintSelectionItem.IsSelected))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        factory.SetBinding(IsEnabledProperty, new Binding(nameof(CupLabelPrintSelectionItem.IsPending)));

        return new DataGridTemplateColumn
        {
            CellTemplate = new DataTemplate { VisualTree = factory },
            Header = "Chọn",
            Width = 72,
            MinWidth = 72
        };
    }

    /// <summary>
    /// A template column gives each row its own button whose DataContext is that row's item. The
    /// button is enabled by CanReprint, and every instance routes Click to OnReprintClicked.
    /// </summary>
    private DataGridTemplateColumn BuildReprintColumn()
    {
        var template = new FrameworkElementFactory(typeof(Button));
        template.SetValue(FrameworkElement.WidthProperty, 108d);
        template.SetValue(FrameworkElement.HeightProperty, 32d);
        template.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 2, 4, 2));
        template.SetValue(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192)));
        template.SetValue(Control.BorderBrushProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192)));
        template.SetValue(Control.ForegroundProperty, System.Windows.Media.Brushes.White);
        template.SetBinding(IsEnabledProperty, new Binding(nameof(CupLabelPrintSelectionItem.CanReprint)));
        template.SetResourceReference(StyleProperty, "MaterialDesignRaisedButton");
        template.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnReprintClicked));
        // Uses the factory variant because the template stamps out one button per row. A single
        // shared StackPanel could have only one parent, so each row needs its own content.
        template.AppendChild(BuildButtonContentFactory(PackIconKind.Printer, "In lại"));

        return new DataGridTemplateColumn
        {
            CellTemplate = new DataTemplate { VisualTree = template },
            Header = "In lại",
            Width = 128,
            MinWidth = 128
        };
    }

    private static Style BuildColumnHeaderStyle()
    {
        var style = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 13d));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105))));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 0, 8, 0)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 38d));
        return style;
    }

    /// <summary>
    /// Zero padding and border with stretched content leaves cell layout to each column's own
    /// template or element style.
    /// </summary>
    private static Style BuildCellStyle()
    {
        var style = new Style(typeof(DataGridCell));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        return style;
    }

    /// <summary>
    /// Shared by every text column: values are centred and wrapped, with the same 8-pixel side
    /// margins as the product column.
    /// </summary>
    private static Style BuildTextCellStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        return style;
    }

    private static Style BuildSelectionCheckBoxStyle()
    {
        var style = new Style(typeof(CheckBox));
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 22d));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 22d));
        style.Setters.Add(new Setter(Control.TemplateProperty, BuildSelectionCheckBoxTemplate()));
        return style;
    }

    /// <summary>
    /// Replaces the checkbox look with a named Box border and a CheckIcon that starts hidden. A
    /// checked value fills the box blue and shows the icon, and a disabled state fades both to 0.35
    /// opacity. A null IsChecked matches neither trigger, so it looks unchecked.
    /// </summary>
    private static ControlTemplate BuildSelectionCheckBoxTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Grid));

        var box = new FrameworkElementFactory(typeof(Border));
        // The names here must match the TargetName strings in the trigger setters below, or those
        // setters will not find their targets.
        box.Name = "Box";
        box.SetValue(FrameworkElement.WidthProperty, 18d);
        box.SetValue(FrameworkElement.HeightProperty, 18d);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        box.SetValue(Border.BorderBrushProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)));
        box.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.White);
        box.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(box);

        var icon = new FrameworkElementFactory(typeof(PackIcon));
        icon.Name = "CheckIcon";
        icon.SetValue(PackIcon.KindProperty, PackIconKind.Check);
        icon.SetValue(FrameworkElement.WidthProperty, 15d);
        icon.SetValue(FrameworkElement.HeightProperty, 15d);
        icon.SetValue(Control.ForegroundProperty, System.Windows.Media.Brushes.White);
        icon.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        icon.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(icon);

        var template = new ControlTemplate(typeof(CheckBox))
        {
            VisualTree = root
        };

        var checkedTrigger = new Trigger
        {
            Property = ToggleButton.IsCheckedProperty,
            Value = true
        };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192)), "Box"));
        checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192)), "Box"));
        checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "CheckIcon"));
        template.Triggers.Add(checkedTrigger);

        var disabledTrigger = new Trigger
        {
            Property = IsEnabledProperty,
            Value = false
        };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.35, "Box"));
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.35, "CheckIcon"));
        template.Triggers.Add(disabledTrigger);

        return template;
    }

    /// <summary>
    /// Marks rows whose IsPending is false. Reprint mode only tints the background and greys the
    /// text, leaving the row and its reprint button at full opacity. Normal mode dims the whole row
    /// to 0.42 along with its disabled checkbox.
    /// </summary>
    private Style BuildRowStyle()
    {
        var style = new Style(typeof(DataGridRow));
        var pendingDataTrigger = new DataTrigger
        {
            Binding = new Binding(nameof(CupLabelPrintSelectionItem.IsPending)),
            Value = false
        };
        if (_request.AllowReprint)
        {
            pendingDataTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252))));
            pendingDataTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139))));
        }
        else
        {
            pendingDataTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.42));
            pendingDataTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139))));
        }

        style.Triggers.Add(pendingDataTrigger);
        return style;
    }

    /// <summary>
    /// The cancel button is always present. Reprint mode returns after it, because printing there
    /// starts only from the row buttons.
    /// </summary>
    private UIElement BuildButtons()
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };

        var cancelButton = new Button
        {
            Content = BuildButtonContent(PackIconKind.Close, "Hủy"),
            Width = 104,
            Height = 36,
            Margin = new Thickness(0, 0, 8, 0)
        };
        cancelButton.SetResourceReference(StyleProperty, "MaterialDesignOutlinedButton");
        cancelButton.Click += (_, _) =>
        {
            DialogResult = false;
            Close();
        };

        panel.Children.Add(cancelButton);

        if (_request.AllowReprint)
        {
            return panel;
        }

        // Both confirm buttons are enabled from PendingLabelCount once, at build time. They do not
        // react to checkbox changes, so clicking with nothing checked reaches Confirm and shows
        // the error message.
        var confirmSelected = new Button
        {
            Content = BuildButtonContent(PackIconKind.Check, "In mục đã chọn"),
            Width = 162,
            Height = 36,
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = _request.PendingLabelCount > 0
        };
        confirmSelected.SetResourceReference(StyleProperty, "MaterialDesignOutlinedButton");
        // Takes a list snapshot at click time of items that are both pending and checked.
        confirmSelected.Click += (_, _) => Confirm(_request.Items.Where(item => item.IsPending && item.IsSelected).ToList());

        var confirmAll = new Button
        {
            Content = BuildButtonContent(PackIconKind.Printer, "In tất cả"),
            Width = 128,
            Height = 36,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192)),
            Foreground = System.Windows.Media.Brushes.White,
            IsEnabled = _request.PendingLabelCount > 0
        };
        confirmAll.SetResourceReference(StyleProperty, "MaterialDesignRaisedButton");
        // Ignores the checkboxes and takes every pending item. Example: A is pending and checked,
        // B is pending and unchecked, C is printed and checked. "Selected" sends [A], while "all"
        // sends [A, B].
        confirmAll.Click += (_, _) => Confirm(_request.Items.Where(item => item.IsPending).ToList());

        panel.Children.Add(confirmSelected);
        panel.Children.Add(confirmAll);
        return panel;
    }

    /// <summary>
    /// Builds live elements for a single button. BuildButtonContentFactory is the template form for
    /// per-row buttons.
    /// </summary>
    private static StackPanel BuildButtonContent(PackIconKind iconKind, string text)
    {
        var stack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        stack.Children.Add(new PackIcon
        {
            Kind = iconKind,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        });
        return stack;
    }

    private static FrameworkElementFactory BuildButtonContentFactory(PackIconKind iconKind, string text)
    {
        var stackFactory = new FrameworkElementFactory(typeof(StackPanel));
        stackFactory.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        stackFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);

        var iconFactory = new FrameworkElementFactory(typeof(PackIcon));
        iconFactory.SetValue(PackIcon.KindProperty, iconKind);
        iconFactory.SetValue(FrameworkElement.WidthProperty, 16d);
        iconFactory.SetValue(FrameworkElement.HeightProperty, 16d);
        iconFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        iconFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        stackFactory.AppendChild(iconFactory);

        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetValue(TextBlock.TextProperty, text);
        textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        stackFactory.AppendChild(textFactory);

        return stackFactory;
    }

    /// <summary>
    /// The sender is the row's template button, and its DataContext is the row item. CanReprint is
    /// checked again before sending that one item as a reprint.
    /// </summary>
    private void OnReprintClicked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: CupLabelPrintSelectionItem item } && item.CanReprint)
        {
            Confirm([item], isReprint: true);
        }
    }

    /// <summary>
    /// The single success path. An empty list leaves the dialog open with an error message.
    /// Otherwise it stores Result and sets DialogResult true, which needs the window to have been
    /// shown with ShowDialog. isReprint stays false for the normal confirm buttons.
    /// </summary>
    private void Confirm(System.Collections.Generic.IReadOnlyList<CupLabelPrintSelectionItem> selectedItems, bool isReprint = false)
    {
        // Reached when no item passes the button's filter, for example pressing "In mục đã chọn"
        // with nothing checked. Once set, the error text is not cleared, but a later success
        // closes the window.
        if (selectedItems.Count == 0)
        {
            _errorBlock.Text = "Vui lòng chọn ít nhất một món cần in.";
            return;
        }

        Result = new CupLabelPrintSelectionResult(selectedItems, isReprint);
        DialogResult = true;
        Close();
    }
}
