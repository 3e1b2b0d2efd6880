using System.Text.Json.Serialization;

namespace MA2Workbench.Models;

/// <summary>局域网内观察到的非本地灯光控制台信号。</summary>
public sealed record LightingPacketObservation(
    string Protocol,
    string Source,
    string SourceName,
    string Universe,
    int Channels,
    int Priority,
    DateTime SeenAt);
