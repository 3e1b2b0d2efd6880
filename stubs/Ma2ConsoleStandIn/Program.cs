// Stand-in for a grandMA2 console (see StandInConsole.cs): dotnet run --project stubs/Ma2ConsoleStandIn -- [port] [user password]
// Lines typed here run on the stand-in's own command line (Store, Go+ Executor, Select Executor, Info ...).
using Ma2ConsoleStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 30000;
using var console = args.Length > 2 ? new StandInConsole(port, args[1], args[2]) : new StandInConsole(port);
Console.WriteLine($"grandMA2 stand-in on 127.0.0.1:{console.Port}; Ctrl+C stops it.");
while (Console.ReadLine() is { } line)
    if (line.Trim().Length > 0) Console.Write(console.Execute(line));
Thread.Sleep(Timeout.Infinite); // no console input (started in the background): keep serving
