// Stand-in for the AI service that ShowNexa's AI settings point at: an OpenAI-compatible HTTPS API with the routes
// AiApiClient calls (models, chat/completions, images/generations, images/edits). It holds no model: its chat answers
// are built from the prompt (ChatAnswers.cs) and its pictures are drawn from the prompt (Png.cs).
// Start: dotnet run --project stubs/AiServiceStandIn -- [--port 8443] [--key KEY] [--max-answer CHARS] [--cert-out FILE.cer]
using AiServiceStandIn;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var standIn = await StandIn.StartAsync(int.Parse(Option("--port") ?? "8443"), Option("--key"), int.Parse(Option("--max-answer") ?? int.MaxValue.ToString()));
if (Option("--cert-out") is { } file) File.WriteAllBytes(file, standIn.Certificate.RawData);
Console.WriteLine($"AI service stand-in at {standIn.BaseUrl} (certificate {standIn.Certificate.Thumbprint}); Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
await standIn.DisposeAsync();
