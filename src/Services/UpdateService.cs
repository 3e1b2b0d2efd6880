/*
 * Fetches JSON from the server's update path, reads it into UpdateInfo, and compares its versions
 * with the running one in CheckAsync, which returns an UpdateCheckResult. Full pads each version
 * so that missing parts count as zero before any comparison.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MA2Workbench.Services;

public sealed record UpdateInfo(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("latest_version")] string LatestVersion,
    [property: JsonPropertyName("minimum_version")] string MinimumVersion,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("download_url")] string DownloadUrl);

public sealed record UpdateCheckResult(bool HasUpdate, bool IsRequired, UpdateInfo Info);

/// <summary>读取服务器上的最新版本信息（GET update）：高于当前版本即有更新，当前版本低于最低版本即必须更新。</summary>
public sealed class UpdateService(string? serverAddress = null) : IDisposable
{
    private readonly Uri? _server = ContentServer.Address(serverAddress);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<UpdateCheckResult?> CheckAsync(Version current)
    {
        // Without a server address no request is made, and the caller gets null, just as for an
        // unreadable answer.
        if (_server is null) return null;
        // GetFromJsonAsync throws on network errors and on non-success statuses rather than
        // returning null.
        var info = await _http.GetFromJsonAsync<UpdateInfo>(new Uri(_server, "update")).ConfigureAwait(false);
        if (info is null || !Version.TryParse(info.LatestVersion, out var latest)) return null;
        var now = Full(current);
        // Example: current 1.2, latest 1.2.1 and minimum 1.3 give HasUpdate and IsRequired both
        // true; an unparsable minimum leaves IsRequired false.
        return new UpdateCheckResult(Full(latest) > now, Version.TryParse(info.MinimumVersion, out var minimum) && now < Full(minimum), info);
    }

    // 1.2 与 1.2.0.0 视为同一版本。
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    public void Dispose() => _http.Dispose();
}
