/*
 * Shows a floating formatting toolbar for a RichTextBox selection. The control itself takes no
 * layout space, and its buttons live in a Popup placed above the selection start, or below the
 * selection end when there is no room above. Show records the editor and range, and Reposition
 * measures the selection and reopens the popup. Every button and menu item routes to Apply, which
 * either raises FormatRequested or formats the range directly, then refocuses the editor and
 * repositions. Owner-window events and Suspend tokens close the toolbar whenever it should not be
 * on screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using MA2Workbench.Services;
namespace MA2Workbench.Views;

public sealed class FloatingTextTools : UserControl
{
    public Popup Popup { get; }
    public ContextMenu FontMenu { get; }
    public ContextMenu SizeMenu { get; }
    public Popup PalettePopup { get; }
    public WrapPanel FontColors { get; }
    public WrapPanel BackgroundColors { get; }
    /// <summary>
    /// Holds the font, size and alignment menus so Hide can close them all and IsInteracting can
    /// report any that is open.
    /// </summary>
    private readonly List<ContextMenu> _menus;
    private readonly Button _cue;
    private readonly Border _cueDivider;
    private RichTextBox? _editor;
    private TextRange? _range;
    /// <summary>
    /// Selection start and end rectangles in editor coordinates, read by the placement callback
    /// whenever the popup lays itself out.
    /// </summary>
    private Rect _start;
    private Rect _end;
    /// <summary>
    /// True only while Apply runs, so Show calls raised by selection changes during formatting are
    /// ignored.
    /// </summary>
    private bool _applying;
    private Window? _owner;
    /// <summary>
    /// Counts undisposed Suspend tokens; with nested suspensions the toolbar stays hidden until
    /// every token is disposed.
    /// </summary>
    private int _suspendDepth;
    public Button PaletteButton { get; }
    /// <summary>
    /// True while the toolbar holds keyboard focus, the palette is open, or any tracked menu is
    /// open.
    /// </summary>
    public bool IsInteracting => Popup.IsKeyboardFocusWithin || PalettePopup.IsOpen || _menus.Any(x => x.IsOpen);
    public event Action? CreateCue;
    /// <summary>
    /// When handled, the handler does the formatting instead of ApplyPropertyValue; a decoration
    /// toggled off arrives as null despite the non-nullable signature.
    /// </summary>
    public event Action<DependencyProperty, object>? FormatRequested;
    public event Action? FormattingApplied;

    public bool AllowCreateCue
    {
        get => _cue.Visibility == Visibility.Visible;
        // The setter shows or collapses the cue button and its divider together; the getter reads
        // only the button.
        set => _cue.Visibility = _cueDivider.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public FloatingTextTools()
    {
        // Zero size keeps this control out of layout; everything visible is in the popups.
        Width = Height = 0;
        // StaysOpen true means outside clicks do not close the toolbar, so it closes only through
        // Hide or Clear; the palette uses false and closes on an outside click.
        Popup = new Popup { Placement = PlacementMode.Custom, AllowsTransparency = true, StaysOpen = true };
        FontMenu = new ContextMenu(); SizeMenu = new ContextMenu();
        PalettePopup = new Popup { Placement = PlacementMode.Bottom, AllowsTransparency = true, StaysOpen = false };
        FontColors = new WrapPanel(); BackgroundColors = new WrapPanel();
        _menus = new List<ContextMenu>();
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var surface = new Border
        {
            Background = ThemePalette.Brush("PanelRaisedBrush"),
            BorderBrush = ThemePalette.Brush("SeparatorBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Child = panel
        };
        Popup.Child = surface;
        // Returns two candidates in order: 8 px above the start, then 8 px below the end. X is
        // clamped to the editor width; with width 400, bar 300 and start.Left 350, X becomes 100.
        // Math.Max keeps the upper bound at 0 or more when the bar is wider than the editor, so
        // Clamp never gets min greater than max.
        Popup.CustomPopupPlacementCallback = (size, target, _) => new[]
        {
            new CustomPopupPlacement(new Point(Math.Clamp(_start.Left, 0, Math.Max(0, target.Width - size.Width)), _start.Top - size.Height - 8), PopupPrimaryAxis.Vertical),
            new CustomPopupPlacement(new Point(Math.Clamp(_start.Left, 0, Math.Max(0, target.Width - size.Width)), _end.Bottom + 8), PopupPrimaryAxis.Vertical)
        };
        _menus.Add(FontMenu); _menus.Add(SizeMenu);
        // Clears the range and hides before raising CreateCue.
        _cue = Button("＋ Cue", "将选中文字建立 Cue", () => { Clear(); CreateCue?.Invoke(); });
        panel.Children.Add(_cue);
        _cueDivider = Divider();
        panel.Children.Add(_cueDivider);
        // Hidden until a host sets AllowCreateCue.
        AllowCreateCue = false;
        var fontButton = Button("字体⌄", "字体", () => OpenMenu(FontMenu));
        // OpenMenu finds the anchor button by this ContextMenu link, and right-clicking the button
        // also opens the menu.
        fontButton.ContextMenu = FontMenu;
        panel.Children.Add(fontButton);
        foreach (var (name, family) in new[] { ("微软雅黑", "Microsoft YaHei UI"), ("Arial", "Arial"), ("宋体", "SimSun"), ("黑体", "SimHei"), ("楷体", "KaiTi") })
            AddMenu(FontMenu, name, () => Apply(TextElement.FontFamilyProperty, new FontFamily(family)));
        var sizeButton = Button("字号⌄", "数字字号", () => OpenMenu(SizeMenu));
        sizeButton.ContextMenu = SizeMenu; panel.Children.Add(sizeButton);
        // 12.0 makes the array double, as FontSize needs; invariant formatting keeps labels
        // independent of culture.
        foreach (var size in new[] { 12.0, 14, 16, 18, 19, 20, 23, 24, 28, 32, 36, 48, 64, 72 })
            AddMenu(SizeMenu, size.ToString(CultureInfo.InvariantCulture), () => Apply(TextElement.FontSizeProperty, size));
        var alignment = new ContextMenu(); _menus.Add(alignment);
        var alignmentButton = Button("☰⌄", "段落对齐", () => OpenMenu(alignment));
        alignmentButton.ContextMenu = alignment; panel.Children.Add(alignmentButton);
        foreach (var (name, value) in new[] { ("左对齐", TextAlignment.Left), ("居中", TextAlignment.Center), ("右对齐", TextAlignment.Right) })
            AddMenu(alignment, name, () => Apply(Block.TextAlignmentProperty, value));
        panel.Children.Add(Divider());
        // Toggle turns a style off only when the whole range already has it; a mixed selection has
        // no single value, so it turns the style on.
        panel.Children.Add(Button("B", "粗体", () => Toggle(TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal)));
        // Strikethrough and underline share TextDecorationsProperty, so applying one replaces the
        // other, and null clears both.
        panel.Children.Add(Button("S", "删除线", () => Toggle(Inline.TextDecorationsProperty, TextDecorations.Strikethrough, null)));
        panel.Children.Add(Button("I", "斜体", () => Toggle(TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal)));
        panel.Children.Add(Button("U", "下划线", () => Toggle(Inline.TextDecorationsProperty, TextDecorations.Underline, null)));
        panel.Children.Add(Divider());
        PaletteButton = Button("A ▣⌄", "字体颜色与背景颜色", () =>
        {
            // The palette opens only when the owner window can show it; a second click closes it.
            if (!CanDisplay)
                return;
            PalettePopup.PlacementTarget = PaletteButton;
            PalettePopup.IsOpen = !PalettePopup.IsOpen;
        });
        panel.Children.Add(PaletteButton);
        var paletteContent = new StackPanel { Orientation = Orientation.Horizontal };
        paletteContent.Children.Add(new TextBlock { Text = "A", VerticalAlignment = VerticalAlignment.Center });
        paletteContent.Children.Add(new Border { Width = 12, Height = 12, Background = Brushes.Gold, Margin = new Thickness(4, 0, 4, 0) });
        paletteContent.Children.Add(new TextBlock { Text = "⌄" });
        PaletteButton.Content = paletteContent;
        var paletteStack = new StackPanel();
        paletteStack.Children.Add(new TextBlock { Text = "字体颜色", Foreground = ThemePalette.Brush("MutedTextBrush"), Margin = new Thickness(0, 0, 0, 6) });
        paletteStack.Children.Add(FontColors);
        paletteStack.Children.Add(new TextBlock { Text = "背景颜色", Foreground = ThemePalette.Brush("MutedTextBrush"), Margin = new Thickness(0, 10, 0, 6) });
        paletteStack.Children.Add(BackgroundColors);
        PalettePopup.Child = new Border
        {
            Background = ThemePalette.Brush("PanelRaisedBrush"),
            BorderBrush = ThemePalette.Brush("SeparatorBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Child = paletteStack
        };
        foreach (var (name, color) in new[]
        {
            ("灰白", "#F2F2F7"), ("黑色", "#000000"), ("黄色", "#FFD60A"), ("红色", "#FF453A"),
            ("蓝色", "#0A84FF"), ("绿色", "#30D158"), ("紫色", "#D8A8FF")
        })
        {
            // One brush serves both the text-color and background swatch of the same color.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            AddSwatch(FontColors, name, brush, TextElement.ForegroundProperty);
            AddSwatch(BackgroundColors, name, brush, TextElement.BackgroundProperty);
        }
        // The transparent swatch goes only in the background panel; AddSwatch marks it with a
        // slash by matching this name.
        AddSwatch(BackgroundColors, "无背景色", Brushes.Transparent, TextElement.BackgroundProperty);
        // Loaded attaches to the hosting window; Unloaded detaches so that window's events stop
        // referencing this control.
        Loaded += (_, _) => AttachOwner(Window.GetWindow(this));
        Unloaded += (_, _) => { Clear(); AttachOwner(null); };
        // The popups are separate windows, so they are closed explicitly when this control becomes
        // invisible.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Hide(); };
    }

    /// <summary>
    /// False when any suspension is active, or when the owner is missing, inactive, disabled,
    /// hidden or minimized.
    /// </summary>
    private bool CanDisplay => _suspendDepth == 0 && _owner is { IsActive: true, IsEnabled: true, IsVisible: true } window && window.WindowState != WindowState.Minimized;
    private void AttachOwner(Window? owner)
    {
        // Reattaching the same window is a no-op, so handlers are never subscribed twice.
        if (ReferenceEquals(_owner, owner)) return;
        if (_owner is not null)
        {
            _owner.Deactivated -= OwnerUnavailable;
            _owner.StateChanged -= OwnerUnavailable;
            _owner.IsEnabledChanged -= OwnerEnabledChanged;
            _owner.Closed -= OwnerClosed;
        }
        _owner = owner;
        if (_owner is not null)
        {
            _owner.Deactivated += OwnerUnavailable;
            // Any window state change, including maximize or restore, clears the toolbar.
            _owner.StateChanged += OwnerUnavailable;
            _owner.IsEnabledChanged += OwnerEnabledChanged;
            _owner.Closed += OwnerClosed;
        }
    }
    private void OwnerUnavailable(object? sender, EventArgs e) => Clear();
    /// <summary>
    /// Fires on both enable and disable; only the disabled case clears.
    /// </summary>
    private void OwnerEnabledChanged(object? sender, DependencyPropertyChangedEventArgs e) { if (_owner?.IsEnabled != true) Clear(); }
    private void OwnerClosed(object? sender, EventArgs e) { Clear(); AttachOwner(null); }

    public IDisposable Suspend()
    {
        // Incremented before Hide so any Show raised during hiding is already rejected.
        _suspendDepth++;
        Hide();
        return new Suspension(this);
    }
    private sealed class Suspension : IDisposable
    {
        private FloatingTextTools? _owner;
        public Suspension(FloatingTextTools owner) => _owner = owner;
        public void Dispose()
        {
            // Nulling the reference makes Dispose run once, so each token lowers the depth exactly
            // once.
            var owner = _owner;
            if (owner is null) return;
            _owner = null;
            owner._suspendDepth--;
            // The range is dropped, so after resuming the toolbar stays hidden until the next
            // Show.
            owner.Clear();
        }
    }

    private void AddSwatch(WrapPanel panel, string name, Brush brush, DependencyProperty property)
    {
        // A swatch applies its brush and then closes the palette.
        var button = Button("", name, () => { Apply(property, brush); PalettePopup.IsOpen = false; });
        button.Tag = name;
        button.Padding = new Thickness(3);
        button.Margin = new Thickness(1);
        button.Content = new Border { Width = 20, Height = 20, Background = brush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Child = name == "无背景色" ? new TextBlock { Text = "╱", Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center } : null };
        panel.Children.Add(button);
    }
    private static Border Divider() => new() { Width = 1, Background = ThemePalette.Brush("SeparatorBrush"), Margin = new Thickness(3) };
    private static Button Button(string text, string tip, Action action)
    {
        // Focusable false keeps keyboard focus and the selection in the editor when a toolbar
        // button is clicked.
        var button = new Button
        {
            Content = text,
            ToolTip = tip,
            Focusable = false,
            MinHeight = 28,
            Padding = new Thickness(8, 2, 8, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        button.Click += (_, _) => action();
        return button;
    }

    private static void AddMenu(ItemsControl menu, string name, Action action)
    {
        var item = new MenuItem { Header = name };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    private void OpenMenu(ContextMenu menu)
    {
        if (!CanDisplay)
            return;
        // Follows the Border, StackPanel and Button tree built in the constructor to anchor the
        // menu under its own button.
        menu.PlacementTarget = ((StackPanel)((Border)Popup.Child!).Child!).Children.OfType<Button>()
            .First(x => x.ContextMenu == menu);
        menu.IsOpen = true;
    }
    public void Show(RichTextBox editor, TextRange range)
    {
        // Ignored during Apply and while suspended.
        if (_applying || _suspendDepth > 0)
            return;
        AttachOwner(Window.GetWindow(editor));
        _editor = editor; _range = range;
        // Clear rather than Hide, so a later Reposition cannot reshow the toolbar for this range.
        if (!CanDisplay) { Clear(); return; }
        Reposition();
    }
    public void Reposition()
    {
        // A rectangle counts as visible when it is non-empty and overlaps the editor vertically.
        bool Visible(Rect rect) => !rect.IsEmpty && rect.Bottom > 0 && rect.Top < _editor!.ActualHeight;
        if (!CanDisplay) { Clear(); return; }
        if (_editor is null || _range is null || _range.IsEmpty || !_editor.IsVisible || !_editor.IsEnabled) { Hide(); return; }
        _start = _range.Start.GetCharacterRect(LogicalDirection.Forward);
        _end = _range.End.GetCharacterRect(LogicalDirection.Backward);
        // When the selection begins above the viewport but ends inside it, the toolbar anchors on
        // the end.
        if (!Visible(_start) && Visible(_end)) _start = _end;
        if (!Visible(_start)) { Hide(); return; }
        // An empty end rectangle falls back to the start, so the below-selection placement still
        // has a position.
        if (_end.IsEmpty) _end = _start;
        // For an editor nested inside other RichTextBoxes, hides when the start lies outside any
        // ancestor's visible height.
        for (DependencyObject? parent = VisualTreeHelper.GetParent(_editor); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is RichTextBox host)
            {
                var point = _editor.TranslatePoint(_start.TopLeft, host);
                if (point.Y + _start.Height < 0 || point.Y >= host.ActualHeight) { Hide(); return; }
            }
        Popup.PlacementTarget = _editor; Popup.IsOpen = true;
        // Alternating the offset between 0 and 0.01 makes the popup rerun the placement callback
        // with the new rectangles; the shift is imperceptible.
        Popup.HorizontalOffset = Popup.HorizontalOffset == 0 ? 0.01 : 0;
    }
    /// <summary>
    /// Clear forgets the range so nothing can reshow it; Hide only closes the popups and keeps the
    /// editor and range.
    /// </summary>
    public void Clear() { _range = null; Hide(); }
    public void Hide() { PalettePopup.IsOpen = false; Popup.IsOpen = false; foreach (var menu in _menus) menu.IsOpen = false; }
    private void Toggle(DependencyProperty property, object? enabled, object? disabled)
    {
        if (_range is not null) Apply(property, Equals(_range.GetPropertyValue(property), enabled) ? disabled : enabled);
    }
    /// <summary>
    /// Does nothing without a non-empty range and an editor.
    /// </summary>
    private void Apply(DependencyProperty property, object? value)
    {
        if (_range is null || _range.IsEmpty || _editor is null)
            return;
        _applying = true;
        try
        {
            if (FormatRequested is not null)
                FormatRequested(property, value!);
            else
                _range.ApplyPropertyValue(property, value);
            FormattingApplied?.Invoke();
            // Returns focus to the editor after a toolbar click.
            _editor.Focus();
        }
        finally
        {
            _applying = false;
        }
        // Runs after _applying is reset, since formatting such as a new font size moves the
        // selection rectangles.
        Reposition();
    }
}
