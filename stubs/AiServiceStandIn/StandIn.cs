// The stand-in AI service's HTTPS server (see Program.cs): a certificate made at start, the routes, the key check.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AiServiceStandIn;

public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    public X509Certificate2 Certificate { get; }
    public int Port { get; }
    /// <summary>What to enter as the API base address in ShowNexa's AI settings.</summary>
    public string BaseUrl => $"https://localhost:{Port}/v1";

    private StandIn(WebApplication app, X509Certificate2 certificate, int port) { _app = app; Certificate = certificate; Port = port; }

    /// <summary>Serves on loopback at <paramref name="port"/> (0: any free port). <paramref name="key"/>: the only API key
    /// accepted (null: any). A chat answer longer than <paramref name="maxAnswer"/> characters is cut off with finish_reason "length".</summary>
    public static async Task<StandIn> StartAsync(int port, string? key = null, int maxAnswer = int.MaxValue)
    {
        var certificate = MakeCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            // Unlike the service it imitates, a null key here lets every request through, and a
            // set key must match the whole Authorization header exactly.
            if (key != null && context.Request.Headers.Authorization != "Bearer " + key) await Error("Incorrect API key provided.", 401).ExecuteAsync(context);
            else await next(context);
        });
        // The model list is fixed to these two ids.
        app.MapGet("/v1/models", () => Results.Json(new { @object = "list", data = new[] { "stand-in-text", "stand-in-image" }.Select(id => new { id, @object = "model", owned_by = "stand-in" }) }));
        app.MapPost("/v1/chat/completions", async (HttpContext context) =>
        {
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var messages = body?["messages"]?.AsArray().Select(x => (Role: (string?)x?["role"], Content: (string?)x?["content"] ?? "")).ToArray() ?? [];
            var request = new ChatRequest((string?)body?["model"] ?? "", string.Join("\n", messages.Where(x => x.Role == "system").Select(x => x.Content)), string.Join("\n", messages.Where(x => x.Role == "user").Select(x => x.Content)))
            { UserMessages = messages.Where(x => x.Role == "user").Select(x => x.Content).ToArray() };
            var answer = ChatAnswers.Answer(request);
            if (answer == null) return Error("The stand-in has no answer for this prompt (see stubs/AiServiceStandIn/ChatAnswers.cs).", 400);
            // The cut is by characters against a limit fixed at start, not by tokens against a
            // limit in the request.
            var finish = answer.Length > maxAnswer ? "length" : "stop";
            if (finish == "length") answer = answer[..maxAnswer];
            return Results.Json(new { id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model = request.Model, choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = finish } } });
        });
        app.MapPost("/v1/images/generations", async (HttpContext context) =>
        {
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var references = body?["images"]?.AsArray().Select(x => Convert.FromBase64String(((string?)x ?? "")[(((string?)x ?? "").IndexOf(',') + 1)..])).ToList() ?? [];
            return Image((string?)body?["prompt"], (string?)body?["size"], references);
        });
        app.MapPost("/v1/images/edits", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var references = new List<byte[]>();
            foreach (var file in form.Files.GetFiles("image[]")) { using var data = new MemoryStream(); await file.CopyToAsync(data); references.Add(data.ToArray()); }
            return references.Count == 0 ? Error("image[] is required.", 400) : Image(form["prompt"], form["size"], references);
        });
        await app.StartAsync();
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new(app, certificate, new Uri(bound).Port);
    }

    /// <summary>A picture for the prompt: its colour from the prompt's hash, one band along the bottom for each reference.</summary>
    private static IResult Image(string? prompt, string? size, IReadOnlyList<byte[]> references)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return Error("prompt is required.", 400);
        var match = Regex.Match(size ?? "1024x1024", @"^(\d{2,4})x(\d{2,4})$");
        if (!match.Success) return Error("size must be WIDTHxHEIGHT.", 400);
        // The picture is drawn from hashes of the prompt and the references, not generated from
        // their content.
        var png = Png.Draw(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(prompt)), references.Select(SHA256.HashData).ToArray());
        return Results.Json(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { new { b64_json = Convert.ToBase64String(png), revised_prompt = prompt } } });
    }

    private static IResult Error(string message, int status) => Results.Json(new { error = new { message, type = "invalid_request_error" } }, statusCode: status);

    private static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost"); names.AddIpAddress(IPAddress.Loopback); names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // A fresh self-signed certificate valid for 30 days, so clients must trust Certificate
        // explicitly, unlike a certificate from a public authority.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
