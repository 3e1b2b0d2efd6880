/*
 * Observable model for one received lighting signal stream. Identity fields are init-only, while
 * counters and timing raise change notifications so a bound view refreshes.
 */
using MA2Workbench.Core;

namespace MA2Workbench.Models;

public sealed class LightingSignalItem : ObservableObject
{
    private long _packetCount;
    private DateTime _lastSeen;
    private double _framesPerSecond;
    private int _channels;
    private int _priority;

    public string Key { get; init; } = string.Empty;
    public string Protocol { get; init; } = string.Empty;
    public string Universe { get; init; } = "—";
    public string Source { get; init; } = string.Empty;
    public string SourceName { get; init; } = string.Empty;
    public int Channels { get => _channels; set => SetProperty(ref _channels, value); }
    public int Priority { get => _priority; set => SetProperty(ref _priority, value); }
    public long PacketCount { get => _packetCount; set => SetProperty(ref _packetCount, value); }
    /// <summary>
    /// The derived text properties have no backing field, so these setters raise their change
    /// notice only when SetProperty reports an actual change.
    /// </summary>
    public DateTime LastSeen { get => _lastSeen; set { if (SetProperty(ref _lastSeen, value)) OnPropertyChanged(nameof(LastSeenText)); } }
    public double FramesPerSecond { get => _framesPerSecond; set { if (SetProperty(ref _framesPerSecond, value)) OnPropertyChanged(nameof(FrameRateText)); } }
    public string LastSeenText => LastSeen.ToString("HH:mm:ss.fff");
    /// <summary>
    /// Rates of zero or less show a dash, and 29.97 renders as "30.0 fps".
    /// </summary>
    public string FrameRateText => FramesPerSecond > 0 ? $"{FramesPerSecond:0.0} fps" : "—";
}
