/*
 * Posts the running version as {"version": "..."} to the content server's opens endpoint and does
 * nothing when no server is configured; a non-success status throws HttpRequestException, and
 * request errors are left to the caller.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace MA2Workbench.Services;

/// <summary>匿名启动统计：每次启动向服务器报告一次版本号（POST opens），不含任何用户或项目信息。</summary>
public sealed class TelemetryService(string? serverAddress = null)
{
    private readonly Uri? _server = ContentServer.Address(serverAddress);

    public async Task ReportOpenAsync(Version version)
    {
        if (_server is null) return;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var response = await http.PostAsJsonAsync(new Uri(_server, "opens"), new { version = version.ToString() }).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }
}
