/*
 * Lets a single fixture file be dragged onto the view and loaded. A drag carrying exactly one .xml
 * or .xmlp file shows the copy cursor. Dropping it passes the path to the main view model's
 * fixture library.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MA2Workbench.ViewModels;

namespace MA2Workbench.Views;

/// <summary>灯具库中心视图。</summary>
public partial class FixtureLibraryCenterView : UserControl
{
    public FixtureLibraryCenterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns null for drags that are not files, for any number of files other than one, and for
    /// other extensions. The extension check ignores case, so ".XML" is accepted.
    /// </summary>
    private static string? GetSupportedFile(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length != 1) return null;
        var extension = System.IO.Path.GetExtension(files[0]);
        return extension.Equals(".xml", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xmlp", StringComparison.OrdinalIgnoreCase)
            ? files[0] : null;
    }

    private void Root_OnDragEnter(object sender, DragEventArgs e)
    {
        e.Effects = GetSupportedFile(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void Root_OnDrop(object sender, DragEventArgs e)
    {
        // A drop is ignored without notice when DataContext is not a MainViewModel.
        if (GetSupportedFile(e) is { } path && DataContext is MainViewModel viewModel)
            viewModel.FixtureLibrary.LoadFile(path);
        e.Handled = true;
    }
}
