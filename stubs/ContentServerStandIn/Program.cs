// Stand-in for the ShowNexa content server: dotnet run --project stubs/ContentServerStandIn -- [port] [folder]
// (port 8790 and the data folder next to it unless given; the json files there are what it serves).
// Point the program at it with SHOWNEXA_CONTENT_SERVER=http://127.0.0.1:<port>/
using ShowNexa.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 8790;
var folder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var server = new ContentServerStandIn(folder, port, Console.Out);
Console.WriteLine($"ShowNexa content server stand-in on http://127.0.0.1:{port}/ serving {Path.GetFullPath(folder)}; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
