using System.Windows;

namespace MA2Workbench.Services;

/// <summary>Message boxes of the workbench, owned by the given window when there is one.</summary>
public static class ThemedMessageBox
{
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None) =>
        Show(null, text, caption, button, icon, defaultResult);

    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // With no owner given, the currently active window of the app becomes the owner. If no
        // window is active, the box is shown unowned.
        owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        return owner is null
            ? MessageBox.Show(text, caption, button, icon, defaultResult)
            : MessageBox.Show(owner, text, caption, button, icon, defaultResult);
    }
}

/// <summary>The App's theme resources (App.xaml).</summary>
public static class ThemePalette
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// Brush; the same holds for Style.
    /// </summary>
    public static System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)Application.Current.FindResource(key);
    public static Style Style(string key) => (Style)Application.Current.FindResource(key);
}
