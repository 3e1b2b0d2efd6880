// Stand-in for a grandMA2 console, as ShowNexa's telnet link talks to it. Not the console: it listens on loopback,
// answers Login, and keeps a small in-memory show (sequences, cues with number, name and Info, executors, the selected
// executor and its current cue). It runs the `Lua "..."` bodies it is sent with MoonSharp against that show through
// the gma calls the program uses, executes the command forms the program sends (Store, Move, Label, Delete, Info,
// Select, Go+ / GoBack Executor, ListVar, SetVar) and prints what they give. Every answer comes from the show.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;

namespace Ma2ConsoleStandIn;

public sealed class StandInConsole : IDisposable
{
    private sealed class Sequence { public int Handle, Number; public string Name = ""; public readonly List<Cue> Cues = []; }
    private sealed class Cue { public int Handle, PartHandle; public decimal Number; public string Name = "", Info = ""; public Sequence Sequence = null!; }
    private sealed record Part(Cue Cue);
    private sealed class Executor { public int Handle; public string Address = ""; public Sequence Sequence = null!; public Cue? Current; }

    private const string CueNo = @"(\d{1,6}(?:\.\d{1,3})?)";
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    // Console strings are byte strings (Lua 5.1): each char holds one byte of the UTF-8 text.
    private static readonly Encoding Bytes = Encoding.Latin1;
    private readonly object _gate = new();
    /// <summary>
    /// The show lives only in memory and starts empty on every start, unlike a console, which loads
    /// a show file.
    /// </summary>
    private readonly Dictionary<int, object> _objects = [];
    private readonly Dictionary<int, Sequence> _sequences = [];
    private readonly Dictionary<string, Executor> _executors = [];
    private readonly Dictionary<string, string> _vars = new(StringComparer.OrdinalIgnoreCase);
    private readonly Script _lua = new(CoreModules.Preset_SoftSandbox);
    private readonly TcpListener _listener;
    private readonly List<TcpClient> _sessions = [];
    private readonly string _user, _password;
    private string _selected = "1.1";
    private int _nextHandle = 1000;
    private StringBuilder _output = new();

    public int Port { get; }

    /// <param name="port">loopback port to listen on; 0 takes a free one (see Port).</param>
    public StandInConsole(int port, string user = "administrator", string password = "admin")
    {
        _user = user; _password = password;
        RegisterGma();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    /// <summary>The console's own command line: runs one command and returns what it prints.</summary>
    public string Execute(string command) => Encoding.UTF8.GetString(Bytes.GetBytes(Run(Bytes.GetString(Encoding.UTF8.GetBytes(command)))));

    public void Dispose()
    {
        _listener.Stop();
        lock (_sessions) foreach (var tcp in _sessions) tcp.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            lock (_sessions) _sessions.Add(tcp);
            _ = SessionAsync(tcp);
        }
    }

    private async Task SessionAsync(TcpClient tcp)
    {
        try
        {
            var stream = tcp.GetStream();
            var reader = new StreamReader(stream, Bytes);
            Task Send(string text) => stream.WriteAsync(Bytes.GetBytes(text)).AsTask();
            await stream.WriteAsync(new byte[] { 255, 251, 1, 255, 251, 3 }); // IAC WILL ECHO, IAC WILL SUPPRESS-GO-AHEAD
            await Send("grandMA2 stand-in. Please login.\r\n");
            var loggedIn = false;
            while (await reader.ReadLineAsync() is { } line)
            {
                var login = Regex.Match(line, "^\\s*Login\\s+\"([^\"]*)\"\\s+\"([^\"]*)\"\\s*$", Options);
                if (login.Success) loggedIn = login.Groups[1].Value == _user && login.Groups[2].Value == _password;
                var reply = login.Success ? (loggedIn ? $"Logged in as User '{_user}'\r\n" : "Error : wrong user name or password\r\n")
                    : loggedIn ? Run(line) : "Error : Please login\r\n";
                if (reply.Length > 0) await Send(reply);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
        finally { lock (_sessions) _sessions.Remove(tcp); tcp.Dispose(); }
    }

    private string Run(string command)
    {
        lock (_gate)
        {
            _output = new StringBuilder();
            Command(command.Trim());
            return _output.ToString();
        }
    }

    private void Print(string line) => _output.Append(line).Append("\r\n");

    /// <summary>
    /// Only the forms below are understood; any other line, including many commands the console
    /// accepts, prints an unknown-command error here.
    /// </summary>
    private void Command(string line)
    {
        var m = Match.Empty;
        bool Is(string pattern) => (m = Regex.Match(line, "^" + pattern + "$", Options)).Success;
        if (Is("Lua\\s+\"(.*)\""))
        {
            try { _lua.DoString(m.Groups[1].Value); }
            catch (InterpreterException ex) { Print("Error : Lua " + (ex.DecoratedMessage ?? ex.Message)); }
            return;
        }
        // Trailing options such as /merge and /noconfirm are stripped and ignored here, while the
        // console acts on them.
        line = Regex.Replace(line, "(\\s+/\\w+)+\\s*$", ""); // /merge /noconfirm
        if (Is("ListVar\\s+\\$?(\\S+)"))
        {
            if (_vars.TryGetValue(m.Groups[1].Value, out var value)) Print($"Global : ${m.Groups[1].Value} = {value}");
        }
        else if (Is("SetVar\\s+\\$(\\S+)\\s*=\\s*\"?(.*?)\"?"))
        {
            if (m.Groups[2].Value.Length == 0) _vars.Remove(m.Groups[1].Value);
            else _vars[m.Groups[1].Value] = m.Groups[2].Value;
        }
        else if (Is("Select\\s+Executor\\s+(\\S+)")) { if (Address(m.Groups[1].Value) is { } address) _selected = address; else Print("Error : no such executor"); }
        else if (Is("(Go\\+|GoBack)\\s+Executor\\s+(\\S+)")) Go(m.Groups[2].Value, m.Groups[1].Value.Equals("Go+", StringComparison.OrdinalIgnoreCase));
        else if (Is($"Store\\s+Sequence\\s+(\\d{{1,6}})\\s+Cue\\s+{CueNo}(?:\\s+\"([^\"]*)\")?"))
        {
            var number = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            Store(_sequences.GetValueOrDefault(number) ?? NewSequence(number), m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null);
        }
        else if (Is($"Store\\s+Cue\\s+{CueNo}\\s+Executor\\s+(\\S+)(?:\\s+\"([^\"]*)\")?"))
        {
            if (Address(m.Groups[2].Value) is not { } address) { Print("Error : no such executor"); return; }
            if (!_executors.TryGetValue(address, out var executor))
            {
                executor = new Executor { Handle = ++_nextHandle, Address = address, Sequence = NewSequence(_sequences.Count == 0 ? 1 : _sequences.Keys.Max() + 1) };
                _executors[address] = executor; _objects[executor.Handle] = executor;
            }
            Store(executor.Sequence, m.Groups[1].Value, m.Groups[3].Success ? m.Groups[3].Value : null);
        }
        else if (Is($"Move\\s+Sequence\\s+(\\d{{1,6}})\\s+Cue\\s+{CueNo}\\s+At\\s+Sequence\\s+(\\d{{1,6}})\\s+Cue\\s+{CueNo}"))
        {
            var cue = FindCue(m.Groups[1].Value, m.Groups[2].Value);
            var target = _sequences.GetValueOrDefault(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
            if (cue is null || target is null) Print("Error : no such object");
            else if (FindCue(m.Groups[3].Value, m.Groups[4].Value) is not null) Print("Error : target cue exists");
            else { cue.Sequence.Cues.Remove(cue); cue.Number = Number(m.Groups[4].Value); cue.Sequence = target; Insert(cue); }
        }
        else if (Is($"Label\\s+Sequence\\s+(\\d{{1,6}})\\s+Cue\\s+{CueNo}\\s+\"([^\"]*)\""))
        {
            if (FindCue(m.Groups[1].Value, m.Groups[2].Value) is { } cue) cue.Name = m.Groups[3].Value; else Print("Error : no such object");
        }
        else if (Is($"Info\\s+Sequence\\s+(\\d{{1,6}})\\s+Cue\\s+{CueNo}(?:\\s+Part\\s+0)?\\s+\"([^\"]*)\""))
        {
            if (FindCue(m.Groups[1].Value, m.Groups[2].Value) is { } cue) cue.Info = m.Groups[3].Value; else Print("Error : no such object");
        }
        else if (Is($"Delete\\s+Sequence\\s+(\\d{{1,6}})\\s+Cue\\s+{CueNo}"))
        {
            if (FindCue(m.Groups[1].Value, m.Groups[2].Value) is not { } cue) { Print("Error : no such object"); return; }
            cue.Sequence.Cues.Remove(cue); _objects.Remove(cue.Handle); _objects.Remove(cue.PartHandle);
            foreach (var executor in _executors.Values.Where(x => x.Current == cue)) executor.Current = null;
        }
        else Print("Error : unknown command: " + line);
    }

    private void Go(string text, bool forward)
    {
        if (Address(text) is not { } address || !_executors.TryGetValue(address, out var executor)) { Print("Error : executor is empty"); return; }
        var cues = executor.Sequence.Cues;
        if (cues.Count == 0) return;
        var index = executor.Current is null ? (forward ? -1 : cues.Count) : cues.IndexOf(executor.Current);
        // Go+ past the last cue wraps to the first, and GoBack before the first wraps to the last,
        // with no sequence setting to turn wrapping off as the console has; only the current cue
        // changes.
        executor.Current = cues[((forward ? index + 1 : index - 1) + cues.Count) % cues.Count];
    }

    private Sequence NewSequence(int number)
    {
        var sequence = new Sequence { Handle = ++_nextHandle, Number = number };
        _sequences[number] = sequence; _objects[sequence.Handle] = sequence;
        return sequence;
    }

    private void Store(Sequence sequence, string number, string? label)
    {
        // Storing onto an existing cue here only renames it when a label is given, and no Store
        // records any values, whereas the console stores programmer contents into cues.
        if (sequence.Cues.FirstOrDefault(x => x.Number == Number(number)) is { } existing) { if (label is not null) existing.Name = label; return; }
        var cue = new Cue { Handle = ++_nextHandle, PartHandle = ++_nextHandle, Number = Number(number), Name = label ?? "", Sequence = sequence };
        _objects[cue.Handle] = cue; _objects[cue.PartHandle] = new Part(cue);
        Insert(cue);
    }

    private static void Insert(Cue cue)
    {
        var cues = cue.Sequence.Cues;
        var index = cues.FindIndex(x => x.Number > cue.Number);
        cues.Insert(index < 0 ? cues.Count : index, cue);
    }

    private Cue? FindCue(string sequence, string cue) =>
        _sequences.GetValueOrDefault(int.Parse(sequence, CultureInfo.InvariantCulture))?.Cues.FirstOrDefault(x => x.Number == Number(cue));

    private static decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
    private static string Text(decimal number) => number.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>"page.executor" (a leading part of three is dropped); null when not an executor address.</summary>
    private static string? Address(string text)
    {
        var m = Regex.Match(text, @"^(?:\d{1,6}\.)?(\d{1,6})\.(\d{1,6})$");
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + "." + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>gma.show.getobj.handle: Sequence N [Cue C [Part 0]], Executor P.E [Cue].</summary>
    private int? Find(string name)
    {
        var m = Regex.Match(name.Trim(), $@"^Sequence\s+(\d{{1,6}})(?:\s+Cue\s+{CueNo}(\s+Part\s+0)?)?$", Options);
        if (m.Success)
        {
            if (!_sequences.TryGetValue(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), out var sequence)) return null;
            if (!m.Groups[2].Success) return sequence.Handle;
            var cue = sequence.Cues.FirstOrDefault(x => x.Number == Number(m.Groups[2].Value));
            return cue is null ? null : m.Groups[3].Success ? cue.PartHandle : cue.Handle;
        }
        m = Regex.Match(name.Trim(), @"^Executor\s+(\S+)(\s+Cue)?$", Options);
        if (!m.Success || Address(m.Groups[1].Value) is not { } address || !_executors.TryGetValue(address, out var executor)) return null;
        return m.Groups[2].Success ? executor.Current?.Handle ?? executor.Sequence.Handle : executor.Handle;
    }

    private void RegisterGma()
    {
        static DynValue Fn(Func<CallbackArguments, DynValue> body) => DynValue.NewCallback((_, args) => body(args));
        static DynValue Num(double value) => DynValue.NewNumber(value);
        static DynValue Str(string value) => DynValue.NewString(value);
        object? Obj(CallbackArguments a) => a[0].Type == DataType.Number && _objects.TryGetValue((int)a[0].Number, out var o) ? o : null;
        var getobj = new Table(_lua);
        getobj["handle"] = Fn(a => Find(a[0].CastToString() ?? "") is { } h ? Num(h) : DynValue.Nil);
        getobj["class"] = Fn(a => Obj(a) switch { Sequence => Str("CMD_SEQUENCE"), Cue => Str("CMD_CUE"), Part => Str("CMD_CUE_PART"), Executor => Str("CMD_EXEC"), _ => DynValue.Nil });
        getobj["parent"] = Fn(a => Obj(a) switch { Cue c => Num(c.Sequence.Handle), Part p => Num(p.Cue.Handle), _ => DynValue.Nil });
        getobj["number"] = Fn(a => Obj(a) switch { Sequence s => Num(s.Number), Cue c => Num((double)c.Number), Part => Num(0), Executor e => Num(int.Parse(e.Address.Split('.')[1], CultureInfo.InvariantCulture)), _ => DynValue.Nil });
        getobj["amount"] = Fn(a => Num(Obj(a) is Sequence s ? s.Cues.Count : 0));
        getobj["child"] = Fn(a => Obj(a) is Sequence s && a[1].Type == DataType.Number && a[1].Number >= 0 && a[1].Number < s.Cues.Count ? Num(s.Cues[(int)a[1].Number].Handle) : DynValue.Nil);
        var property = new Table(_lua);
        property["get"] = Fn(a =>
        {
            var o = Obj(a);
            var cue = o as Cue ?? (o as Part)?.Cue;
            return a[1].CastToString()?.ToLowerInvariant() switch
            {
                "info" when cue is not null => Str(cue.Info),
                "name" when cue is not null => Str(cue.Name),
                "name" when o is Sequence s => Str(s.Name),
                _ => DynValue.Nil
            };
        });
        var show = new Table(_lua);
        show["getobj"] = getobj;
        show["property"] = property;
        show["getvar"] = Fn(a =>
        {
            var name = a[0].CastToString() ?? "";
            if (name.Equals("SELECTEDEXEC", StringComparison.OrdinalIgnoreCase)) return Str(_selected);
            if (name.Equals("SELECTEDEXECCUE", StringComparison.OrdinalIgnoreCase))
                return Str(_executors.GetValueOrDefault(_selected)?.Current is { } current ? Text(current.Number) : "NONE");
            return _vars.TryGetValue(name, out var value) ? Str(value) : DynValue.Nil;
        });
        show["setvar"] = Fn(a =>
        {
            var name = a[0].CastToString() ?? "";
            if (a[1].IsNil()) _vars.Remove(name); else _vars[name] = a[1].CastToString();
            return DynValue.Nil;
        });
        var gma = new Table(_lua);
        gma["show"] = show;
        gma["cmd"] = Fn(a => { Command((a[0].CastToString() ?? "").Trim()); return DynValue.Nil; });
        // Only the listed getobj, property, getvar, setvar and cmd functions exist in this stub;
        // other console functions such as gma.echo and gma.feedback are nil here.
        _lua.Globals["gma"] = gma;
    }
}
