/*
 * Wraps one HttpClient to call an OpenAI-compatible service in three ways: a connection test on
 * the models route, a non-streaming chat completion that returns text, and image generation that
 * returns bytes. Every call goes through Request, which sends the bearer key, turns a non-success
 * status into an IOException and parses the body under ReadLimited's size cap. GenerateAsync picks
 * one of three request shapes: Bailian JSON with base64 data URIs, plain JSON generation, or a
 * multipart edit form. Images come back either as inline base64 or as a downloaded https URL.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

/// <summary>通过 OpenAI 兼容协议访问官方或用户指定的 AI 服务。</summary>
public sealed class AiApiClient : IDisposable
{
    private readonly HttpClient _http;
    public AiApiClient(HttpMessageHandler? handler = null)
    {
        // A caller-supplied handler replaces the default one entirely. The default handler does
        // not follow redirects, so a 3xx status reaches Request as a failure. The eight-minute
        // timeout applies to every call, including image downloads.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromMinutes(8) };
    }

    /// <summary>
    /// A null body means GET; any body means POST. The request message disposes the content it is
    /// given, and the caller must dispose the returned JsonDocument.
    /// </summary>
    private async Task<JsonDocument> Request(AiEndpointSettings settings, string? key, string route, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(content is null ? HttpMethod.Get : HttpMethod.Post, AiSettingsStore.Endpoint(settings, route)) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // Reading only the headers first lets the status be checked before any of the body is
        // read, and the body is then streamed through ReadLimited under its cap.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"AI 服务返回 HTTP {(int)response.StatusCode}。请检查 API 地址、模型、权限和余额。{(response.StatusCode == System.Net.HttpStatusCode.NotFound ? " 此服务可能不支持该接口。" : "")}");
        return JsonDocument.Parse(await ReadLimited(response.Content, 40_000_000, ct));
    }

    /// <summary>
    /// The declared Content-Length is checked first, and the bytes actually read are counted too,
    /// because the header may be missing. For example, with a maximum of 30,000,000 and 29,950,000
    /// already buffered, an 81,920-byte read would give 30,031,920 and throws. A body of exactly
    /// the maximum is accepted.
    /// </summary>
    private static async Task<byte[]> ReadLimited(HttpContent content, int maximum, CancellationToken ct)
    {
        if (content.Headers.ContentLength > maximum) throw new IOException("AI 返回内容过大。");
        await using var input = await content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int bytes;
        while ((bytes = await input.ReadAsync(buffer, ct)) > 0)
        {
            if (output.Length + bytes > maximum) throw new IOException("AI 返回内容过大。");
            output.Write(buffer, 0, bytes);
        }
        return output.ToArray();
    }

    public async Task TestAsync(AiEndpointSettings settings, string? key, CancellationToken ct)
    {
        using var document = await Request(settings, key, "models", null, ct);
        // Only the presence of a data property is checked; its contents are not inspected.
        if (!document.RootElement.TryGetProperty("data", out _))
            throw new IOException("接口没有返回兼容的模型列表。");
    }

    public async Task<string> AnalyzeAsync(AiEndpointSettings settings, string? key, IReadOnlyList<(string Role, string Content)> messages, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.Model)) throw new ArgumentException("请在设置中填写文字模型名称。");
        var body = JsonSerializer.Serialize(new
        {
            model = settings.Model,
            messages = messages.Select(x => new { role = x.Role, content = x.Content }),
            stream = false
        });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var document = await Request(settings, key, "chat/completions", content, ct);
        // Only the first choice is used. If choices is missing or empty, the lookup throws instead
        // of returning text.
        var choice = document.RootElement.GetProperty("choices")[0];
        // A finish_reason of length means the reply was cut off, so a truncated text is rejected
        // instead of being returned.
        if (choice.TryGetProperty("finish_reason", out var finish) && finish.GetString() == "length")
            throw new IOException("AI 输出达到模型长度限制，尚未形成完整文件。请缩小分析范围后重试。");
        var text = choice.GetProperty("message").GetProperty("content").GetString();
        if (string.IsNullOrWhiteSpace(text)) throw new IOException("AI 未返回文本内容。");
        return text;
    }

    public async Task<byte[]> GenerateAsync(AiEndpointSettings settings, string? key, string prompt, IReadOnlyList<string> references, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.Model)) throw new ArgumentException("请在设置中填写图片模型名称。");
        if (references.Count > 0 && !settings.SupportsReferences)
            throw new InvalidOperationException("本次需要参考图。请在设置中选用支持多图参考的图片接口，或明确移除参考；不会自动降级为纯文字生成。");
        // This limit of eight applies to every route; the Bailian branch below can narrow it
        // further.
        if (references.Count > 8) throw new ArgumentException("本次参考图超过8张，请减少人物参考或关闭沿用上一张。");

        HttpContent content;
        string route;
        if (IsBailian(settings) && references.Count > 0)
        {
            // 百炼 Image Edit：以 images.generations 数组接收人物图，不能发送普通 image/[] 表单。
            var maximum = settings.Model.StartsWith("qwen-image-2.1", StringComparison.OrdinalIgnoreCase) ? 8 : 3;
            if (references.Count > maximum) throw new ArgumentException($"该百炼图片模型最多使用 {maximum} 张参考图。请减少人物参考或使用人物合照参考。");
            var images = new List<string>();
            foreach (var path in references)
            {
                if (!File.Exists(path) || new FileInfo(path).Length > 10_000_000) throw new IOException("百炼参考图不存在或超过10 MB。");
                var extension = Path.GetExtension(path).ToLowerInvariant();
                // Any extension other than .jpg or .jpeg is labelled PNG.
                var type = extension is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png";
                images.Add($"data:{type};base64,{Convert.ToBase64String(await File.ReadAllBytesAsync(path, ct))}");
            }
            route = "images/generations";
            content = new StringContent(JsonSerializer.Serialize(new
            {
                model = settings.Model,
                prompt,
                n = 1,
                size = settings.Size,
                images
            }), Encoding.UTF8, "application/json");
        }
        else if (references.Count == 0)
        {
            route = "images/generations";
            content = new StringContent(JsonSerializer.Serialize(new
            {
                model = settings.Model,
                prompt,
                n = 1,
                size = settings.Size
            }), Encoding.UTF8, "application/json");
        }
        else
        {
            route = "images/edits";
            var form = new MultipartFormDataContent();
            // The form is assigned before it is filled, so on success the request releases it, and
            // the catch below releases it if a file check or read fails.
            content = form;
            try
            {
                form.Add(new StringContent(settings.Model), "model");
                form.Add(new StringContent(prompt), "prompt");
                form.Add(new StringContent("1"), "n");
                form.Add(new StringContent(settings.Size), "size");
                foreach (var path in references)
                {
                    if (!File.Exists(path) || new FileInfo(path).Length > 20_000_000) throw new IOException("参考图不存在或超过20 MB。");
                    var image = new ByteArrayContent(await File.ReadAllBytesAsync(path, ct));
                    var extension = Path.GetExtension(path).ToLowerInvariant();
                    image.Headers.ContentType = new MediaTypeHeaderValue(extension is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png");
                    form.Add(image, "image[]", Path.GetFileName(path));
                }
            }
            catch
            {
                form.Dispose();
                throw;
            }
        }
        using var result = await Request(settings, key, route, content, ct);
        // Only the first data entry is used. Inline base64 is preferred over a URL.
        var data = result.RootElement.GetProperty("data")[0];
        if (data.TryGetProperty("b64_json", out var base64) && base64.ValueKind == JsonValueKind.String)
            return Convert.FromBase64String(base64.GetString()!);
        // A URL is downloaded only if it is absolute, uses https and has no user info; any other
        // URL falls through to the final exception. The download carries no Authorization header.
        if (data.TryGetProperty("url", out var urlValue) && Uri.TryCreate(urlValue.GetString(), UriKind.Absolute, out var url) && url.Scheme == "https" && string.IsNullOrEmpty(url.UserInfo))
        {
            using var download = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            download.EnsureSuccessStatusCode();
            // The download is capped at 30,000,000 bytes, which is lower than the 40,000,000
            // allowed for JSON replies.
            return await ReadLimited(download.Content, 30_000_000, ct);
        }
        throw new IOException("图片接口未返回可用的图片数据。");
    }

    public static bool IsBailian(AiEndpointSettings settings)
    {
        // 百炼
        var host = AiSettingsStore.Endpoint(settings, "").Host;
        // An ImageProtocol of bailian forces this mode. With auto, both a known host and a
        // qwen-image model prefix are required. For example, auto with host dashscope.aliyuncs.com
        // and model qwen-image-edit returns true; the same settings with any other protocol value
        // return false.
        return settings.ImageProtocol == "bailian" || (settings.ImageProtocol == "auto" && (host == "dashscope.aliyuncs.com" || host.EndsWith(".maas.aliyuncs.com", StringComparison.OrdinalIgnoreCase)) && settings.Model.StartsWith("qwen-image", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Disposing the client also disposes the handler, including one passed in by the caller.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
