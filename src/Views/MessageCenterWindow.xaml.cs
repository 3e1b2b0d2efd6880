/*
 * Lists remote messages in a window and opens a message's action link in the default browser when
 * its button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

public partial class MessageCenterWindow : Window
{
    public MessageCenterWindow(IEnumerable<RemoteMessage> messages)
    {
        InitializeComponent();
        // Copied to a list so the sequence is enumerated once and bound as a fixed collection.
        DataContext = messages.ToList();
    }

    private void OpenAction_OnClick(object sender, RoutedEventArgs e)
    {
        // The URL comes from the button's Tag; anything other than an absolute https URI is
        // ignored silently.
        if (sender is not Button { Tag: string value }
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
            return;
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // Any launch failure is reported with an information box instead of propagating.
            ThemedMessageBox.Show(this, "暂时无法打开该链接。", "ShowNexa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
