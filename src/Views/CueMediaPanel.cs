/*
 * Displays one picture for a cue: the cue's first prompt image if it has one, otherwise its first
 * board's preview, else an empty-state message. Changes to CueId, CueCore or DataRoot, the Loaded
 * event and the core's Changed event all lead to Refresh, which looks the cue up again and reloads
 * the file. The panel is subscribed to Changed only while loaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

/// <summary>Shows the media of one cue (its image, else its board's preview) from Cue Core and the project's data root.</summary>
public sealed class CueMediaPanel : UserControl
{
    public static readonly DependencyProperty CueIdProperty = Register(nameof(CueId), typeof(string));
    public static readonly DependencyProperty CueCoreProperty = Register(nameof(CueCore), typeof(CueCoreService));
    public static readonly DependencyProperty DataRootProperty = Register(nameof(DataRoot), typeof(string));
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly ContentControl _empty = new() { Content = AiDialogUi.EmptyState("没有画面", "此 Cue 没有图片或画板。") };
    /// <summary>
    /// The core whose Changed event is subscribed, kept so the handler is removed from that same
    /// instance when CueCore changes or the panel unloads.
    /// </summary>
    private CueCoreService? _watched;

    public string? CueId { get => (string?)GetValue(CueIdProperty); set => SetValue(CueIdProperty, value); }
    public CueCoreService? CueCore { get => (CueCoreService?)GetValue(CueCoreProperty); set => SetValue(CueCoreProperty, value); }
    public string? DataRoot { get => (string?)GetValue(DataRootProperty); set => SetValue(DataRootProperty, value); }

    public CueMediaPanel()
    {
        Background = ThemePalette.Brush("PreviewBrush");
        var grid = new Grid();
        grid.Children.Add(_image);
        grid.Children.Add(_empty);
        Content = grid;
        Unloaded += (_, _) => Watch(null);
        Loaded += (_, _) => Refresh();
    }

    /// <summary>
    /// All three properties share one callback that calls Refresh; before load it still runs, but
    /// IsLoaded is false, so no subscription is made.
    /// </summary>
    private static DependencyProperty Register(string name, Type type) =>
        DependencyProperty.Register(name, type, typeof(CueMediaPanel), new PropertyMetadata(null, (d, _) => ((CueMediaPanel)d).Refresh()));

    private void Watch(CueCoreService? core)
    {
        if (ReferenceEquals(_watched, core)) return;
        if (_watched is not null) _watched.Changed -= CoreChanged;
        _watched = core;
        if (_watched is not null) _watched.Changed += CoreChanged;
    }

    /// <summary>
    /// Refresh is queued on the panel's dispatcher, so the handler does not touch controls on
    /// whatever thread raised Changed.
    /// </summary>
    private void CoreChanged() => Dispatcher.BeginInvoke(Refresh);

    private void Refresh()
    {
        Watch(IsLoaded ? CueCore : null);
        var record = CueId is null ? null : CueCore?.Find(CueId);
        string? path = null;
        if (record is not null && !string.IsNullOrWhiteSpace(DataRoot))
        {
            try
            {
                // IOException or ArgumentException from the stores falls back to the empty state
                // instead of escaping the property callback.
                if (record.PromptImageRefs.FirstOrDefault() is { } image) path = new CueImageAssetStore(DataRoot).FullPath(image);
                else if (record.CueBoards.FirstOrDefault() is { } board) path = new CueBoardPreviewStore(DataRoot).PathFor(board.Id);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException) { path = null; }
        }
        _image.Source = path is not null && File.Exists(path) ? Load(path) : null;
        _empty.Visibility = _image.Source is null ? Visibility.Visible : Visibility.Collapsed;
    }

    internal static BitmapImage? Load(string path)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            // OnLoad reads the whole file during EndInit so no handle stays open, IgnoreImageCache
            // picks up a file rewritten at the same path, and Freeze lets the bitmap cross
            // threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException) { return null; }
    }
}
