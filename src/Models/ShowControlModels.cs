/*
 * Models a show-control surface: pages of buttons, each with ordered lists of start and stop
 * actions that are saved as JSON and edited through bound properties. ShowControlButtonModel
 * subscribes to its two action collections and to every action inside them. Any add, remove or
 * action edit therefore renumbers that list and re-raises both the collection property and its
 * text form. Text properties such as WaitText, StartCommandsText and the duration fields parse
 * user input back into numbers. On input they cannot parse, they store nothing and re-raise their
 * own change event. Properties marked JsonIgnore are derived or runtime-only.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using MA2Workbench.Core;

namespace MA2Workbench.Models;

/// <summary>
/// One command sent to a device after an optional delay; Number is a 1-based position written by
/// the owning button, not by the action itself.
/// </summary>
public sealed class ShowControlAction : ObservableObject
{
    private string _device = "当前 MA2";
    private string _protocol = "MA2";
    private string _command = "";
    /// <summary>
    /// Seconds to wait before sending, kept within 0 to 3600 by the setter; the constructor stores
    /// its argument without that clamp.
    /// </summary>
    private double _delaySeconds;
    private int _number;

    public ShowControlAction() { }

    public ShowControlAction(string device, string protocol, string command, double delaySeconds = 0)
    {
        _device = device; _protocol = protocol; _command = command; _delaySeconds = delaySeconds;
    }

    public string Device { get => _device; set => SetProperty(ref _device, value ?? ""); }
    public string Protocol { get => _protocol; set => SetProperty(ref _protocol, value ?? ""); }
    public string Command { get => _command; set => SetProperty(ref _command, value ?? ""); }
    public double DelaySeconds
    {
        get => _delaySeconds;
        set
        {
            // WaitText is derived from the delay, so it is re-raised only when SetProperty returns
            // true for the clamped value.
            if (SetProperty(ref _delaySeconds, Math.Clamp(value, 0, 3600)))
                OnPropertyChanged(nameof(WaitText));
        }
    }
    [JsonIgnore]
    public string WaitText
    {
        // Zero shows as Follow; otherwise up to three decimals in invariant culture, so 2.5 reads
        // 2.5 and 1.23456 reads 1.235.
        get => DelaySeconds <= 0 ? "Follow" :
            DelaySeconds.ToString("0.###", CultureInfo.InvariantCulture);
        set
        {
            string text = (value ?? "").Trim();
            // Blank text or Follow, in any letter case, means no delay.
            if (string.IsNullOrEmpty(text) ||
                text.Equals("Follow", StringComparison.OrdinalIgnoreCase))
            { DelaySeconds = 0; return; }
            // TrimEnd strips every trailing s, so 2.5s becomes 2.5 seconds; the number style
            // allows no sign, so -1 fails. A failed parse stores nothing and re-raises WaitText so
            // a bound field shows the old value again.
            if (double.TryParse(text.TrimEnd('s', 'S'),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double seconds))
                DelaySeconds = seconds;
            else OnPropertyChanged(nameof(WaitText));
        }
    }
    [JsonIgnore]
    public int Number { get => _number; internal set => SetProperty(ref _number, value); }
    /// <summary>
    /// The copy starts with Number 0 and is renumbered when it is added to a button's list.
    /// </summary>
    public ShowControlAction Clone() => new(Device, Protocol, Command, DelaySeconds);
}

/// <summary>
/// One button on a page: layout and font, start and stop action lists with their durations, and
/// runtime run state that is not saved.
/// </summary>
public sealed class ShowControlButtonModel : ObservableObject
{
    private string _name = "Button";
    private double _x, _y, _width = 160, _height = 70, _fontSize = 18, _cornerRadius = 7;
    private double _startDurationSeconds, _stopDurationSeconds;
    private string _fontFamily = "Microsoft YaHei UI";
    private string _textAlignment = "Center";
    private bool _isBold = true, _showStateText = true, _useStopCommand = true, _requireConfirmation;
    private ObservableCollection<ShowControlAction> _startActions = [];
    private ObservableCollection<ShowControlAction> _stopActions = [];
    private bool _isSelected;
    private bool _isBusy;
    private ShowControlButtonState _state;
    private ShowControlRunPhase _runPhase;
    private double _progressPercent;
    private double _elapsedSeconds;
    private double _remainingSeconds;

    public Guid Id { get; set; } = Guid.NewGuid();

    public ShowControlButtonModel()
    {
        // The initial empty lists are hooked here because the constructor does not go through the
        // StartActions and StopActions setters, which do the hooking otherwise.
        HookActions(_startActions, StartActionsChanged);
        HookActions(_stopActions, StopActionsChanged);
    }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public double X { get => _x; set => SetProperty(ref _x, value); }
    public double Y { get => _y; set => SetProperty(ref _y, value); }
    public double Width { get => _width; set => SetProperty(ref _width, Math.Max(80, value)); }
    public double Height
    {
        get => _height;
        set
        {
            // Both timer font sizes scale with Height, so they are re-raised only when the height,
            // after being raised to at least 48, actually changes.
            if (!SetProperty(ref _height, Math.Max(48, value))) return;
            OnPropertyChanged(nameof(TimerFontSize));
            OnPropertyChanged(nameof(TimerNameFontSize));
        }
    }
    public string FontFamily { get => _fontFamily; set => SetProperty(ref _fontFamily, value); }
    public double FontSize { get => _fontSize; set => SetProperty(ref _fontSize, Math.Clamp(value, 9, 72)); }
    public bool IsBold { get => _isBold; set => SetProperty(ref _isBold, value); }
    public string TextAlignment { get => _textAlignment; set => SetProperty(ref _textAlignment, value); }
    public double CornerRadius { get => _cornerRadius; set => SetProperty(ref _cornerRadius, Math.Clamp(value, 0, 30)); }
    public bool ShowStateText { get => _showStateText; set => SetProperty(ref _showStateText, value); }
    public bool UseStopCommand { get => _useStopCommand; set => SetProperty(ref _useStopCommand, value); }
    public bool RequireConfirmation { get => _requireConfirmation; set => SetProperty(ref _requireConfirmation, value); }
    public double StartDurationSeconds
    {
        get => _startDurationSeconds;
        set
        {
            // The upper bound 3_599_999.999 seconds equals 999:59:59.999, the most the part
            // editors can express with a three-digit hours field. The formatted text and all four
            // part fields are re-raised so every bound editor shows the new value.
            if (!SetProperty(ref _startDurationSeconds, Math.Clamp(value, 0, 3_599_999.999))) return;
            OnPropertyChanged(nameof(StartDurationText));
            OnPropertyChanged(nameof(StartHoursText));
            OnPropertyChanged(nameof(StartMinutesText));
            OnPropertyChanged(nameof(StartSecondsText));
            OnPropertyChanged(nameof(StartMillisecondsText));
        }
    }
    public double StopDurationSeconds { get => _stopDurationSeconds; set { if (SetProperty(ref _stopDurationSeconds, Math.Clamp(value, 0, 3_599_999.999))) OnPropertyChanged(nameof(StopDurationText)); } }
    public ObservableCollection<ShowControlAction> StartActions
    {
        get => _startActions;
        set
        {
            // The old collection is unhooked first so that edits to a list this button no longer
            // owns stop raising its events; null becomes an empty list.
            UnhookActions(_startActions, StartActionsChanged);
            _startActions = value ?? [];
            HookActions(_startActions, StartActionsChanged);
            // Both notifications tell bindings that the list and its text form were replaced.
            Renumber(_startActions); OnPropertyChanged(nameof(StartActions)); OnPropertyChanged(nameof(StartCommandsText));
        }
    }
    public ObservableCollection<ShowControlAction> StopActions
    {
        get => _stopActions;
        set
        {
            UnhookActions(_stopActions, StopActionsChanged);
            _stopActions = value ?? [];
            HookActions(_stopActions, StopActionsChanged);
            Renumber(_stopActions); OnPropertyChanged(nameof(StopActions)); OnPropertyChanged(nameof(StopCommandsText));
        }
    }
    public ShowControlButtonState State { get => _state; set { if (SetProperty(ref _state, value)) { OnPropertyChanged(nameof(StateText)); OnPropertyChanged(nameof(StateColor)); } } }
    [JsonIgnore] public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    [JsonIgnore] public bool IsBusy { get => _isBusy; set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(StateText)); } }
    /// <summary>
    /// Any phase other than None counts as timing, so IsTiming must be re-raised with every phase
    /// change.
    /// </summary>
    [JsonIgnore] public ShowControlRunPhase RunPhase { get => _runPhase; set { if (SetProperty(ref _runPhase, value)) OnPropertyChanged(nameof(IsTiming)); } }
    [JsonIgnore] public double ProgressPercent { get => _progressPercent; set => SetProperty(ref _progressPercent, Math.Clamp(value, 0, 100)); }
    [JsonIgnore] public double ElapsedSeconds { get => _elapsedSeconds; set { if (SetProperty(ref _elapsedSeconds, Math.Max(0, value))) OnPropertyChanged(nameof(ElapsedText)); } }
    [JsonIgnore] public double RemainingSeconds { get => _remainingSeconds; set { if (SetProperty(ref _remainingSeconds, Math.Max(0, value))) OnPropertyChanged(nameof(RemainingText)); } }
    [JsonIgnore] public bool IsTiming => RunPhase != ShowControlRunPhase.None;
    /// <summary>
    /// Example: Height 70 gives 70 × 0.22 = 15.4; the clamp keeps this size between 14 and 72 and
    /// the name size below between 12 and 54.
    /// </summary>
    [JsonIgnore] public double TimerFontSize => Math.Clamp(Height * .22, 14, 72);
    [JsonIgnore] public double TimerNameFontSize => Math.Clamp(Height * .17, 12, 54);
    [JsonIgnore] public string ElapsedText => "运行 " + FormatTime(ElapsedSeconds);
    [JsonIgnore] public string RemainingText => "剩余 " + FormatTime(RemainingSeconds);
    [JsonIgnore]
    public string StartDurationText
    {
        get => FormatDuration(StartDurationSeconds);
        // Unparseable text stores nothing and re-raises the text so the field reverts; the
        // accepted forms are handled in TryParseDuration.
        set { if (TryParseDuration(value, out double duration)) StartDurationSeconds = duration; else OnPropertyChanged(nameof(StartDurationText)); }
    }
    /// <summary>
    /// These four fields split StartDurationSeconds for separate editors; hours above 99 print with
    /// three digits, since the 00 format only sets a minimum width.
    /// </summary>
    [JsonIgnore] public string StartHoursText { get => DurationParts().Hours.ToString("00", CultureInfo.InvariantCulture); set => SetDurationPart(value, 0); }
    [JsonIgnore] public string StartMinutesText { get => DurationParts().Minutes.ToString("00", CultureInfo.InvariantCulture); set => SetDurationPart(value, 1); }
    [JsonIgnore] public string StartSecondsText { get => DurationParts().Seconds.ToString("00", CultureInfo.InvariantCulture); set => SetDurationPart(value, 2); }
    [JsonIgnore] public string StartMillisecondsText { get => DurationParts().Milliseconds.ToString("000", CultureInfo.InvariantCulture); set => SetDurationPart(value, 3); }
    [JsonIgnore]
    public string StopDurationText
    {
        get => FormatDuration(StopDurationSeconds);
        set { if (TryParseDuration(value, out double duration)) StopDurationSeconds = duration; else OnPropertyChanged(nameof(StopDurationText)); }
    }
    [JsonIgnore]
    public string StateText { get {
        // Sending takes priority over every run state in the label.
        if (IsBusy) return "SENDING…";
        return State switch { ShowControlButtonState.Running => "● RUNNING", ShowControlButtonState.AwaitingStop => "■ WAIT STOP", ShowControlButtonState.Played => "✓ PLAYED", _ => "READY" }; } }
    [JsonIgnore] public string StateColor => State switch { ShowControlButtonState.Running => "#188B5B", ShowControlButtonState.AwaitingStop => "#C39216", ShowControlButtonState.Played => "#A43E4A", _ => "#1469A8" };
    /// <summary>
    /// Setting the text rebuilds the whole list through ParseActions and assigns it through
    /// StartActions, which moves the hooks to the new list and renumbers it.
    /// </summary>
    [JsonIgnore] public string StartCommandsText { get => FormatActions(StartActions); set => StartActions = ParseActions(value, StartActions); }
    [JsonIgnore] public string StopCommandsText { get => FormatActions(StopActions); set => StopActions = ParseActions(value, StopActions); }

    /// <summary>
    /// The copy is offset by 20 on both axes, starts in Ready state, gets a new Id from the field
    /// initializer and receives cloned actions, so editing one button's actions leaves the other's
    /// unchanged. Runtime fields such as IsBusy and progress are not copied.
    /// </summary>
    public ShowControlButtonModel Clone() => new() { Name = Name, X = X + 20, Y = Y + 20, Width = Width, Height = Height, FontFamily = FontFamily, FontSize = FontSize, IsBold = IsBold, TextAlignment = TextAlignment, CornerRadius = CornerRadius, ShowStateText = ShowStateText, UseStopCommand = UseStopCommand, RequireConfirmation = RequireConfirmation, StartDurationSeconds = StartDurationSeconds, StopDurationSeconds = StopDurationSeconds, State = ShowControlButtonState.Ready, StartActions = new(StartActions.Select(a => a.Clone())), StopActions = new(StopActions.Select(a => a.Clone())) };

    /// <summary>
    /// One line per action in list order: a delayed action becomes, for example, 1.5s | Go Cue 3,
    /// while an action without delay is just its command, which ParseActions reads back with zero
    /// delay.
    /// </summary>
    private static string FormatActions(IEnumerable<ShowControlAction> actions) => string.Join(Environment.NewLine, actions.Select(action => action.DelaySeconds > 0 ? action.DelaySeconds.ToString("0.###", CultureInfo.InvariantCulture) + "s | " + action.Command : action.Command));
    // A row keeps the device and protocol of the row at its place before the edit; the text holds neither.
    private static ObservableCollection<ShowControlAction> ParseActions(string? value, ObservableCollection<ShowControlAction> previous)
    => new((value ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select((line, index) =>
        {
            // Matches a leading delay, an optional s, a pipe and the command: 2 s | Go Cue 3 gives
            // delay 2 and command Go Cue 3.
            Match match = Regex.Match(line, @"^\s*(?<delay>\d+(?:\.\d+)?)\s*s?\s*\|\s*(?<command>.+)$", RegexOptions.IgnoreCase);
            // Blank lines were removed before indexing, so the index pairs each remaining line
            // with the action at the same position in the old list.
            ShowControlAction? target = index < previous.Count ? previous[index] : null;
            // A line that does not match is kept whole as the command with no delay; a parsed
            // delay is clamped to 0 to 3600, like DelaySeconds.
            return !match.Success || !double.TryParse(match.Groups["delay"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double delay)
                ? new ShowControlAction(target?.Device ?? "当前 MA2", target?.Protocol ?? "MA2", line.Trim())
                : new ShowControlAction(target?.Device ?? "当前 MA2", target?.Protocol ?? "MA2", match.Groups["command"].Value.Trim(), Math.Clamp(delay, 0, 3600));
        }).ToList());

    private static string FormatTime(double seconds)
    {
        TimeSpan time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Hours come from TotalHours and are not padded, so 3725.5 seconds reads 1:02:05.500 and
        // durations over a day keep counting hours.
        return $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}.{time.Milliseconds:000}";
    }

    private void StartActionsChanged(object? sender, NotifyCollectionChangedEventArgs e) { ActionsChanged(_startActions, e, nameof(StartActions), nameof(StartCommandsText)); }
    private void StopActionsChanged(object? sender, NotifyCollectionChangedEventArgs e) { ActionsChanged(_stopActions, e, nameof(StopActions), nameof(StopCommandsText)); }
    /// <summary>
    /// Shared handler for both lists: it moves the per-action PropertyChanged subscription from
    /// removed items to added ones, then renumbers the whole list, since an insert or remove shifts
    /// every later position.
    /// </summary>
    private void ActionsChanged(ObservableCollection<ShowControlAction> actions, NotifyCollectionChangedEventArgs e, string propertyName, string textPropertyName)
    {
        if (e.OldItems is not null) foreach (ShowControlAction action in e.OldItems) action.PropertyChanged -= ActionPropertyChanged;
        if (e.NewItems is not null) foreach (ShowControlAction action in e.NewItems) action.PropertyChanged += ActionPropertyChanged;
        Renumber(actions); OnPropertyChanged(propertyName); OnPropertyChanged(textPropertyName);
    }
    private void ActionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ShowControlAction action) return;
        // The owning list is found by looking the action up in StartActions; an action not found
        // there is treated as a stop action.
        OnPropertyChanged(StartActions.Contains(action) ? nameof(StartActions) : nameof(StopActions));
        OnPropertyChanged(StartActions.Contains(action) ? nameof(StartCommandsText) : nameof(StopCommandsText));
    }
    private static void Renumber(IEnumerable<ShowControlAction> actions)
    {
        int number = 1;
        foreach (ShowControlAction action in actions) action.Number = number++;
    }
    private void HookActions(ObservableCollection<ShowControlAction> actions, NotifyCollectionChangedEventHandler handler)
    {
        actions.CollectionChanged += handler;
        // Existing actions are subscribed too, so edits inside any action raise this button's list
        // and text properties.
        foreach (ShowControlAction action in actions) action.PropertyChanged += ActionPropertyChanged;
        Renumber(actions);
    }
    private void UnhookActions(ObservableCollection<ShowControlAction> actions, NotifyCollectionChangedEventHandler handler)
    {
        actions.CollectionChanged -= handler;
        foreach (ShowControlAction action in actions) action.PropertyChanged -= ActionPropertyChanged;
    }
    private static string FormatDuration(double seconds)
    {
        // Rounds to whole milliseconds first, then splits with integer division: 3725.5 gives
        // 01:02:05.500, and 3725.9996 rounds up to 01:02:06.000.
        long milliseconds = (long)Math.Round(Math.Max(0, seconds) * 1000);
        long hours = milliseconds / 3_600_000; milliseconds %= 3_600_000;
        long minutes = milliseconds / 60_000; milliseconds %= 60_000;
        long secs = milliseconds / 1000;
        return $"{hours:00}:{minutes:00}:{secs:00}.{milliseconds % 1000:000}";
    }
    private (int Hours, int Minutes, int Seconds, int Milliseconds) DurationParts()
    {
        // Same split as FormatDuration, applied to StartDurationSeconds only, returning numbers
        // for the part editors instead of text.
        long milliseconds = (long)Math.Round(StartDurationSeconds * 1000);
        int hours = (int)(milliseconds / 3_600_000); milliseconds %= 3_600_000;
        int minutes = (int)(milliseconds / 60_000); milliseconds %= 60_000;
        int seconds = (int)(milliseconds / 1000);
        return (hours, minutes, seconds, (int)(milliseconds % 1000));
    }
    private void SetDurationPart(string? text, int part)
    {
        // NumberStyles.None accepts digits only, so a sign, a separator or an empty box fails and
        // just re-raises the edited part.
        if (!int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value))
        { NotifyDurationPart(part); return; }
        // The other three parts come from the current value and only the edited part is clamped:
        // with 01:02:05.500 and 75 typed as minutes, minutes become 59 and the total 3600 + 3540 +
        // 5 + 0.5 = 7145.5 seconds.
        var current = DurationParts();
        int h = part == 0 ? Math.Clamp(value, 0, 999) : current.Hours;
        int m = part == 1 ? Math.Clamp(value, 0, 59) : current.Minutes;
        int s = part == 2 ? Math.Clamp(value, 0, 59) : current.Seconds;
        int ms = part == 3 ? Math.Clamp(value, 0, 999) : current.Milliseconds;
        StartDurationSeconds = h * 3600d + m * 60d + s + ms / 1000d;
        // Raised again because when the clamped total equals the stored value,
        // StartDurationSeconds raises nothing and the edited box would keep the rejected text.
        NotifyDurationPart(part);
    }
    private void NotifyDurationPart(int part) => OnPropertyChanged(part switch
    { 0 => nameof(StartHoursText), 1 => nameof(StartMinutesText), 2 => nameof(StartSecondsText), _ => nameof(StartMillisecondsText) });
    private static bool TryParseDuration(string? value, out double seconds)
    {
        seconds = 0;
        // Commas become points, so 90,5 reads as 90.5 seconds; a plain number is taken as seconds
        // and clamped to the allowed range.
        string text = (value ?? "").Trim().Replace(',', '.');
        if (double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double direct))
        { seconds = Math.Clamp(direct, 0, 3_599_999.999); return direct >= 0; }
        // Otherwise expects h:mm:ss with an optional .ms or :ms tail; hours take up to three
        // digits, and minutes and seconds above 59 are rejected below.
        Match match = Regex.Match(text, @"^(?<h>\d{1,3}):(?<m>\d{1,2}):(?<s>\d{1,2})(?:[\.:](?<ms>\d{1,3}))?$");
        if (!match.Success) return false;
        int h = int.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture);
        int m = int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture);
        int s = int.Parse(match.Groups["s"].Value, CultureInfo.InvariantCulture);
        if (m > 59 || s > 59) return false;
        string msText = match.Groups["ms"].Value;
        // The fraction is read as decimal digits, so 1:02:05.5 gives 500 ms and 3725.5 seconds,
        // .05 gives 50 ms, and no fraction gives 0.
        int ms = msText.Length switch { 1 => int.Parse(msText) * 100, 2 => int.Parse(msText) * 10, 3 => int.Parse(msText), _ => 0 };
        seconds = h * 3600d + m * 60d + s + ms / 1000d;
        return seconds <= 3_599_999.999;
    }
}

/// <summary>
/// One page of buttons with its canvas size; buttons are held in a plain list, so adding or
/// removing one raises no events from this class.
/// </summary>
public sealed class ShowControlPageData
{
    public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } = "主控";
    public double CanvasWidth { get; set; } = 1600; public double CanvasHeight { get; set; } = 900;
    public List<ShowControlButtonModel> Buttons { get; set; } = [];
}

/// <summary>
/// Root object saved for the show-control surface: grid options, property panel width, all pages
/// and the Id of the active page. ActivePageId defaults to Guid.Empty, which matches no page
/// created through the Id initializer.
/// </summary>
public sealed class ShowControlDocument
{
    public int FormatVersion { get; set; } = 2;
    public Guid ActivePageId { get; set; }
    public bool ShowGrid { get; set; } = true;
    public bool SnapToGrid { get; set; } = true;
    public double GridSize { get; set; } = 20;
    public double PropertyPanelWidth { get; set; } = 330;
    public List<ShowControlPageData> Pages { get; set; } = [];
}
