/*
 * Shows the about dialog, filling its version label from the running assembly's three-part version
 * number.
 */
using System.Reflection;
using System.Windows;

namespace MA2Workbench.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"版本 {version?.ToString(3)} · 内测版";
    }
}
