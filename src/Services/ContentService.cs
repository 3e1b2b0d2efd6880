/*
 * ContentServer turns a configured or environment-supplied address into an absolute http or https
 * base Uri, or null. ContentService fetches the published content JSON from that base and returns
 * null whenever no server is set or the request fails.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

/// <summary>官方内容服务器（消息、首页轮播、最新版本、匿名启动统计）的地址。
/// 取自环境变量 SHOWNEXA_CONTENT_SERVER（如 http://127.0.0.1:8790/）；为空时不发出任何请求。</summary>
public static class ContentServer
{
    public const string Setting = "SHOWNEXA_CONTENT_SERVER";

    public static Uri? Address(string? configured = null)
    {
        var value = (configured ?? Environment.GetEnvironmentVariable(Setting))?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        return Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;
    }
}

/// <summary>读取服务器发布的消息与首页轮播（GET content）。</summary>
public sealed class ContentService(string? serverAddress = null) : IDisposable
{
    private readonly Uri? _server = ContentServer.Address(serverAddress);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<RemoteContent?> GetAsync()
    {
        if (_server is null) return null;
        // Network errors, the 15-second timeout (TaskCanceledException) and bad JSON all return
        // null, just as when no server is set.
        try { return await _http.GetFromJsonAsync<RemoteContent>(new Uri(_server, "content")).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    public void Dispose() => _http.Dispose();
}
