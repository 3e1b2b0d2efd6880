// Stand-in for the ShowNexa content server that ContentService, UpdateService and TelemetryService talk to
// (the program finds it through the SHOWNEXA_CONTENT_SERVER environment variable). It listens on loopback at the
// port it is given and answers from the files in its folder, read afresh for every request:
//   GET  /content  {"messages": messages.json, "slides": slides.json}
//   GET  /update   latest.json (title, latest_version, minimum_version, notes, download_url)
//   POST /opens    an open report {"version": ...}; each is written to the log (and appended to opens.log).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ShowNexa.Stubs;

public sealed class ContentServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly TextWriter _log;

    public ContentServerStandIn(string folder, int port, TextWriter log)
    {
        _folder = Path.GetFullPath(folder);
        _log = log;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            try { await AnswerAsync(context.Request, context.Response); }
            catch (Exception ex) { _log.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} failed: {ex.Message}"); context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    private async Task AnswerAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        switch (request.HttpMethod, request.Url!.AbsolutePath)
        {
            case ("GET", "/content"):
                await WriteAsync(response, new JsonObject { ["messages"] = Read("messages.json"), ["slides"] = Read("slides.json") }.ToJsonString());
                break;
            case ("GET", "/update"):
                await WriteAsync(response, Read("latest.json").ToJsonString());
                break;
            case ("POST", "/opens"):
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    var version = JsonNode.Parse(await reader.ReadToEndAsync())?["version"]?.GetValue<string>() ?? "";
                    var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} open {version} from {request.RemoteEndPoint?.Address}";
                    _log.WriteLine(line);
                    File.AppendAllText(Path.Combine(_folder, "opens.log"), line + Environment.NewLine);
                }
                response.StatusCode = 204;
                break;
            default:
                response.StatusCode = 404;
                break;
        }
    }

    private JsonNode Read(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(_folder, name)))!;

    private static async Task WriteAsync(HttpListenerResponse response, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
