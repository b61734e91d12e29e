using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Estaleiro.Settings;

/// <summary>
/// The pieces the settings pages are built from: headings, cards, buttons, rows and lists. Colours are
/// resource references, so a change of tone repaints what is already on screen.
/// </summary>
internal static class SettingsUi
{
    /// <summary>Page heading.</summary>
    public static TextBlock PageTitle(string text) =>
        Paint(new TextBlock { Text = text, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) }, "Text");

    /// <summary>Wrapped secondary text.</summary>
    public static TextBlock Muted(string text, double size = 13) =>
        Paint(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap }, "Muted");

    /// <summary>Section heading between cards.</summary>
    public static TextBlock Group(string text) =>
        Paint(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 18, 0, 8) }, "Text");

    /// <summary>A card of one row: glyph, title, optional sub line and an optional action at the right.</summary>
    public static Border Card(string glyph, string title, string? sub, UIElement? action = null) =>
        Frame(Header(glyph, title, sub, action));

    /// <summary>The same header as <see cref="Card"/> with <paramref name="content"/> below it.</summary>
    public static Border CardWith(string glyph, string title, string? sub, UIElement content, UIElement? action = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(Header(glyph, title, sub, action));
        // The content lines up with the title, past the glyph column.
        stack.Children.Add(new Border { Margin = new Thickness(36, 12, 0, 0), Child = content });
        return Frame(stack);
    }

    /// <summary>A button that runs <paramref name="click"/>; the primary one wears the accent.</summary>
    public static Button Button(string text, Action click, bool primary = false)
    {
        var b = new Button { Content = text, MinWidth = 96, Padding = new Thickness(12, 5, 12, 5) };
        if (primary) b.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Items side by side, 8 px apart.</summary>
    public static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < items.Length; i++)
        {
            if (i > 0 && items[i] is FrameworkElement f) f.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(items[i]);
        }
        return row;
    }

    /// <summary>A list of fixed height; <paramref name="displayMember"/> names the property shown for each item.</summary>
    public static ListBox List(double height = 160, string? displayMember = null)
    {
        var list = new ListBox { Height = height, BorderThickness = new Thickness(1), Background = Brushes.Transparent };
        if (displayMember is not null) list.DisplayMemberPath = displayMember;
        list.SetResourceReference(Control.BorderBrushProperty, "Hairline");
        list.SetResourceReference(Control.ForegroundProperty, "Text");
        return list;
    }

    /// <summary>
    /// The list with a muted text in its place while it is empty; <paramref name="refresh"/> swaps the two
    /// after each fill.
    /// </summary>
    public static UIElement WithEmpty(ListBox list, string emptyText, out Action refresh)
    {
        var empty = Muted(emptyText);
        empty.Margin = new Thickness(0, 4, 0, 4);
        var host = new StackPanel();
        host.Children.Add(list);
        host.Children.Add(empty);
        refresh = () =>
        {
            bool none = list.Items.Count == 0;
            empty.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
            list.Visibility = none ? Visibility.Collapsed : Visibility.Visible;
        };
        refresh();
        return host;
    }

    static Grid Header(string glyph, string title, string? sub, UIElement? action)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Paint(new TextBlock { Text = glyph, FontSize = 18, VerticalAlignment = VerticalAlignment.Center }, "Text");
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "Icons");
        grid.Children.Add(icon);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Paint(new TextBlock { Text = title, FontSize = 14, TextWrapping = TextWrapping.Wrap }, "Text"));
        if (!string.IsNullOrEmpty(sub))
        {
            var line = Muted(sub, 12);
            line.Margin = new Thickness(0, 2, 0, 0);
            text.Children.Add(line);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (action is FrameworkElement a)
        {
            a.Margin = new Thickness(12, 0, 0, 0);
            a.VerticalAlignment = VerticalAlignment.Center;
        }
        if (action is not null)
        {
            Grid.SetColumn(action, 2);
            grid.Children.Add(action);
        }
        return grid;
    }

    static Border Frame(UIElement child)
    {
        var card = new Border
        {
            Child = child, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 6),
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardFill");
        card.SetResourceReference(Border.BorderBrushProperty, "Hairline");
        return card;
    }

    static TextBlock Paint(TextBlock t, string brush)
    {
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    /// <summary>
    /// Itens da navegação com fundo arredondado no hover e na seleção, e uma barra à
    /// esquerda no item selecionado.
    /// </summary>
    internal static Style NavItemStyle()
    {
        var style = new Style(typeof(ListBoxItem));
        // Removes the dashed focus rectangle; the pill and background show the selection instead.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1)));
        var template = new ControlTemplate(typeof(ListBoxItem));
        var border = new FrameworkElementFactory(typeof(Border), "b");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(FrameworkElement.HeightProperty, 38.0);
        var grid = new FrameworkElementFactory(typeof(Grid));
        var active = new FrameworkElementFactory(typeof(System.Windows.Shapes.Rectangle), "pill");
        active.SetValue(FrameworkElement.WidthProperty, 3.0);
        active.SetValue(FrameworkElement.HeightProperty, 16.0);
        active.SetValue(System.Windows.Shapes.Rectangle.RadiusXProperty, 1.5);
        active.SetValue(System.Windows.Shapes.Rectangle.RadiusYProperty, 1.5);
        active.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        active.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        active.SetResourceReference(System.Windows.Shapes.Rectangle.FillProperty, "Text");
        // Hidden rather than Collapsed keeps its 3px space, so the label does not shift when the
        // item is selected.
        active.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(active);
        grid.AppendChild(presenter);
        border.AppendChild(grid);
        template.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // DynamicResourceExtension is used so the hover and Pill brushes follow a theme change
        // while the window is open.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush"), "b"));
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Pill"), "b"));
        selected.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "pill"));
        template.Triggers.Add(hover);
        template.Triggers.Add(selected);
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    internal static DataTemplate NavTemplate()
    {
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        stack.SetValue(FrameworkElement.MarginProperty, new Thickness(14, 0, 8, 0));
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Glyph"));
        glyph.SetResourceReference(TextBlock.FontFamilyProperty, "Icons");
        glyph.SetValue(TextBlock.FontSizeProperty, 16.0);
        glyph.SetValue(FrameworkElement.WidthProperty, 20.0);
        glyph.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 14, 0));
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text"));
        text.SetValue(TextBlock.FontSizeProperty, 14.0);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        stack.AppendChild(glyph);
        stack.AppendChild(text);
        return new DataTemplate { VisualTree = stack };
    }
}
