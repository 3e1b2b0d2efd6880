/*
 * Immutable snapshot of one discovered device, where Latency may be null.
 */
namespace MA2Workbench.Models;

public sealed record DiscoveredNetworkDevice(
    string Address,
    string MacAddress,
    string HostName,
    string DeviceType,
    string DiscoverySource,
    bool IsOnline,
    long? Latency);
