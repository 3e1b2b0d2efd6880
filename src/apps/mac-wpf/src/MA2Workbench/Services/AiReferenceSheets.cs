namespace MA2Workbench.Services;

using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MA2Workbench.Models;

public static class AiReferenceSheets
{
    public static string[] Prepare(string root, IReadOnlyList<string> paths, int maximum)
    {
        if (paths.Count <= maximum) return paths.ToArray();
        var result = new List<string>();
        var store = new CueImageAssetStore(root);
        foreach (var group in paths.Select((path, index) => (path, index)).Chunk((int)Math.Ceiling(paths.Count / (double)maximum)))
        {
            const int size = 2048;
            var columns = (int)Math.Ceiling(Math.Sqrt(group.Length));
            var rows = (int)Math.Ceiling(group.Length / (double)columns);
            var cell = size / (double)columns;
            var rowHeight = size / (double)rows;
            var visual = new DrawingVisual();
            using (var drawing = visual.RenderOpen())
            {
                drawing.DrawRectangle(Brushes.White, null, new(0, 0, size, size));
                var index = 0;
                foreach (var (path, number) in group)
                {
                    using var input = File.OpenRead(path);
                    var frame = BitmapDecoder.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                    var scale = Math.Min((cell - 16) / frame.PixelWidth, (rowHeight - 52) / frame.PixelHeight);
                    var x = index % columns * cell;
                    var y = index / columns * rowHeight;
                    drawing.DrawImage(frame, new(x + (cell - frame.PixelWidth * scale) / 2, y + 10, frame.PixelWidth * scale, frame.PixelHeight * scale));
                    drawing.DrawText(new($"参考 {number + 1}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new("Microsoft YaHei"), 26, Brushes.Black, 1), new(x + 12, y + rowHeight - 38));
                    index++;
                }
            }
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            result.Add(store.FullPath(store.AddBitmap(bitmap)));
        }
        return [.. result];
    }
}

public static class AiScriptResponse
{
    public static EventScriptPayload? Parse(string response)
    {
        var text = response.Trim();
        if (text.StartsWith("```"))
        {
            var firstLine = text.IndexOf('\n');
            if (firstLine >= 0 && text.EndsWith("```", StringComparison.Ordinal)) text = text[(firstLine + 1)..^3].Trim();
        }
        if (!text.StartsWith("{", StringComparison.Ordinal)) return null;
        var path = Path.Combine(Path.GetTempPath(), $"ShowNexa-AI-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return EventScriptImportService.Read(path);
        }
        finally
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}

public static class AiSettingsStore
{
    public static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShowNexa", "ai-settings.json");

    public static AiSettings Load() => File.Exists(PathName) ? JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(PathName)) ?? new() : new();

    public static Uri Endpoint(AiEndpointSettings config, string route)
    {
        if (!Uri.TryCreate(config.BaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(baseUri.UserInfo) || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment)) throw new ArgumentException("API 地址请填写 HTTPS 基础地址，例如 https://api.openai.com/v1，不能含密钥、查询参数或片段。");
        return new(baseUri, route);
    }

    public static string CredentialTarget(AiEndpointSettings config, bool image) => "ShowNexa.AI." + (image ? "Image." : "Text.") + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Endpoint(config, "").AbsoluteUri)));

    public static string Key(AiEndpointSettings config, bool image) => AiCredentialStore.Load(CredentialTarget(config, image)) ?? throw new InvalidOperationException($"请先在设置中填写并保存{(image ? "图片" : "文字")} API 密钥。");

    public static void Save(AiSettings settings)
    {
        Endpoint(settings.Text, "");
        Endpoint(settings.Image, "");
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        var temp = PathName + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, PathName, true);
    }
}
