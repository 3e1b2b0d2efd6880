/*
 * Builds themed WPF pieces in code for windows made without XAML: window setup, wrapped labels and
 * headings, text boxes, buttons and a centred empty-state panel. Each takes its brushes and styles
 * by key from ThemePalette, so they follow the shared palette rather than fixed colours.
 */
using System.Windows;
using System.Windows.Controls;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

/// <summary>Shared building blocks of the code-built AI windows, in the App's theme.</summary>
public static class AiDialogUi
{
    public static void Theme(Window w, string title, double width, double height)
    {
        w.Title = title; w.Width = width; w.Height = height;
        // Owner must be set before Theme is called for the window to centre on it; otherwise it
        // centres on the screen.
        w.WindowStartupLocation = w.Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        w.Background = ThemePalette.Brush("WindowBrush");
        w.Foreground = ThemePalette.Brush("TextBrush");
    }

    public static TextBlock Label(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2), Foreground = ThemePalette.Brush("MutedTextBrush")
    };

    public static TextBlock Heading(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), Foreground = ThemePalette.Brush("TextBrush")
    };

    /// <summary>
    /// Multi-line boxes accept Enter, wrap, scroll vertically when needed and start 72 units tall;
    /// single-line boxes stay on one line with the scroll bar hidden.
    /// </summary>
    public static TextBox Box(string text = "", bool multiline = false) => new()
    {
        Text = text, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 72 : 0,
        VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden, Margin = new Thickness(0, 0, 0, 4),
        Background = ThemePalette.Brush("PanelBrush"), Foreground = ThemePalette.Brush("TextBrush"), BorderBrush = ThemePalette.Brush("SeparatorBrush")
    };

    public static Button Button(string text, RoutedEventHandler click, string styleKey = "SecondaryButton")
    {
        // The handler is attached here, so callers need no further wiring; the style defaults to
        // the secondary button look.
        var button = new Button { Content = text, Style = ThemePalette.Style(styleKey) };
        button.Click += click;
        return button;
    }

    public static Button PrimaryButton(string text, RoutedEventHandler click) => Button(text, click, "PrimaryButton");

    public static FrameworkElement EmptyState(string title, string message)
    {
        // Capping the width at 420 keeps the centred message wrapping into a narrow column even in
        // a wide host.
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24), MaxWidth = 420 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = ThemePalette.Brush("TextBrush") });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0), Foreground = ThemePalette.Brush("MutedTextBrush") });
        return panel;
    }
}
