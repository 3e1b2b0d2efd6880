/*
 * Holds two device models: a plain mutable class with no notifications, and an observable item for
 * live display. Setters notify through SetProperty. Properties that feed computed text also raise
 * change notices for DisplayName, OnlineText, LastSeenText or LatencyText, because those getters
 * have no setter of their own.
 */
using MA2Workbench.Core;

namespace MA2Workbench.Models;

/// <summary>
/// Has only plain auto-properties and raises no change notifications.
/// </summary>
public sealed class SavedNetworkDevice
{
    public string Address { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public bool IsWatched { get; set; }
}

public sealed class NetworkDeviceItem : ObservableObject
{
    private string _address = string.Empty;
    private string _macAddress = string.Empty;
    private string _alias = string.Empty;
    private string _hostName = string.Empty;
    private string _deviceType = "网络设备";
    private string _discoverySource = string.Empty;
    private bool _isWatched;
    private bool _isOnline;
    /// <summary>
    /// A new item starts as last seen at its construction time, in local time.
    /// </summary>
    private DateTime _lastSeen = DateTime.Now;
    /// <summary>
    /// Null means no latency has been measured, and LatencyText then shows a dash.
    /// </summary>
    private long? _latency;
    private bool _isSelectedForAdd;

    public string Address { get => _address; set => SetProperty(ref _address, value); }
    public string MacAddress { get => _macAddress; set => SetProperty(ref _macAddress, value); }
    public string HostName { get => _hostName; set { if (SetProperty(ref _hostName, value)) { OnPropertyChanged(nameof(DisplayName)); } } }
    public string DeviceType { get => _deviceType; set => SetProperty(ref _deviceType, value); }
    public string DiscoverySource { get => _discoverySource; set => SetProperty(ref _discoverySource, value); }
    public string Alias { get => _alias; set { if (SetProperty(ref _alias, value)) { OnPropertyChanged(nameof(DisplayName)); } } }
    public bool IsWatched { get => _isWatched; set => SetProperty(ref _isWatched, value); }
    public bool IsSelectedForAdd { get => _isSelectedForAdd; set => SetProperty(ref _isSelectedForAdd, value); }
    public bool IsOnline { get => _isOnline; set { if (SetProperty(ref _isOnline, value)) { OnPropertyChanged(nameof(OnlineText)); } } }
    public DateTime LastSeen { get => _lastSeen; set { if (SetProperty(ref _lastSeen, value)) { OnPropertyChanged(nameof(LastSeenText)); } } }
    public long? Latency { get => _latency; set { if (SetProperty(ref _latency, value)) { OnPropertyChanged(nameof(LatencyText)); } } }

    /// <summary>
    /// Falls back from a non-blank Alias to HostName, then to Address. An alias of only spaces is
    /// skipped, so HostName "desk" wins.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Alias)
        ? Alias
        : !string.IsNullOrWhiteSpace(HostName) ? HostName : Address;
    public string OnlineText => IsOnline ? "在线" : "离线";
    public string LastSeenText => LastSeen.ToString("HH:mm:ss");
    public string LatencyText => Latency.HasValue ? $"{Latency} ms" : "—";
}
