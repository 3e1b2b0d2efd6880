namespace MA2Workbench.Services;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MA2Workbench.Models;

public static class AiSettingsStore
{
    public static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShowNexa", "ai-settings.json");

    public static AiSettings Load() => File.Exists(PathName) ? JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(PathName)) ?? new() : new();

    public static Uri Endpoint(AiEndpointSettings config, string route)
    {
        // The base URL must be an absolute HTTPS URL with no user info, query or fragment. A
        // trailing slash is forced so a route is appended instead of replacing the last segment:
        // ".../v1" plus "chat" gives ".../v1/chat".
        if (!Uri.TryCreate(config.BaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(baseUri.UserInfo) || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment)) throw new ArgumentException("API 地址请填写 HTTPS 基础地址，例如 https://api.openai.com/v1，不能含密钥、查询参数或片段。");
        return new(baseUri, route);
    }

    /// <summary>
    /// Keys are stored per SHA-256 of the normalised base URL, separately for text and image.
    /// Changing the endpoint therefore looks up a different stored key.
    /// </summary>
    public static string CredentialTarget(AiEndpointSettings config, bool image) => "ShowNexa.AI." + (image ? "Image." : "Text.") + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Endpoint(config, "").AbsoluteUri)));

    public static string Key(AiEndpointSettings config, bool image) => AiCredentialStore.Load(CredentialTarget(config, image)) ?? throw new InvalidOperationException($"请先在设置中填写并保存{(image ? "图片" : "文字")} API 密钥。");

    public static void Save(AiSettings settings)
    {
        // Both endpoints are validated before anything is written, so invalid settings never reach
        // disk.
        Endpoint(settings.Text, "");
        Endpoint(settings.Image, "");
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        // Writing to a temp file and then moving it over the target avoids leaving a half-written
        // settings file.
        var temp = PathName + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, PathName, true);
    }
}
