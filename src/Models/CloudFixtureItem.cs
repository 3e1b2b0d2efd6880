/*
 * Immutable record for one downloadable fixture file, whose computed properties format its fields
 * as display text.
 */
namespace MA2Workbench.Models;

public sealed record CloudFixtureItem(
    string Id,
    string Manufacturer,
    string Name,
    string Mode,
    int Channels,
    string FileType,
    string XmlVersion,
    string FileVersion,
    string UpdatedAt,
    string Sha256,
    bool Verified,
    string DownloadUrl)
{
    public string DisplayName => $"{Manufacturer} · {Name} · {Mode}";
    /// <summary>
    /// A channel count of zero or less shows a fallback label, so 12 gives "12 CH".
    /// </summary>
    public string ChannelText => Channels > 0 ? $"{Channels} CH" : "通道未知";
    public string VerifyText => Verified ? "✓ FennoTec 已验证" : "○ 未验证";
}
