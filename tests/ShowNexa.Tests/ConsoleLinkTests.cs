using System.Net;
using Ma2ConsoleStandIn;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

/// <summary>The console jobs through the real telnet client, CueMonitorService and Cue Core against the stand-in console.</summary>
public class ConsoleLinkTests
{
    // Sequence 1 on executor 1.1 with cues 1 "Opening" and 2 "Storm"; executor 1.1 selected and running cue 1.
    private static readonly string[] Show =
        ["Store Cue 1 Executor 1.1 \"Opening\" /merge /noconfirm", "Store Cue 2 Executor 1.1 \"Storm\" /merge /noconfirm", "Select Executor 1.1", "Go+ Executor 1.1"];

    private sealed class Link : IAsyncDisposable
    {
        public readonly TempFolder Temp = new();
        public readonly StandInConsole Console = new(0);
        public readonly Ma2TelnetClient Client = new();
        public readonly CueMonitorService Service;
        public readonly CueCoreService Core;
        public readonly CueSyncEngine Engine;
        public Link(string[] show)
        {
            foreach (var command in show) Console.Execute(command);
            Service = new CueMonitorService(Client);
            Core = new CueCoreService(CueCoreStore.Open(Temp.Root, Guid.NewGuid()));
            Engine = new CueSyncEngine(Core, new Ma2CueAdapter(Service));
        }
        public static async Task<Link> OpenAsync(string[] show, string password = "admin")
        {
            var link = new Link(show);
            await link.Client.ConnectAsync(IPAddress.Loopback.ToString(), link.Console.Port, "administrator", password);
            return link;
        }
        public Task Backup(CueInfo info) => Task.CompletedTask;
        public async ValueTask DisposeAsync() { await Service.DisposeAsync(); Client.Dispose(); Console.Dispose(); Temp.Dispose(); }
    }

    [Fact]
    public async Task FollowSeesAGoOnTheConsoleAndBindsEachCue()
    {
        await using var link = await Link.OpenAsync(Show);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var seen = new List<string>();
        var second = new TaskCompletionSource();
        var follow = link.Service.MonitorAsync("", "", async (current, info) =>
        {
            if (info is null) return;
            var synced = await link.Engine.ObserveCurrentAsync(current, info, link.Backup, stop.Token);
            seen.Add(current.Cue + " " + synced.Name);
            if (seen.Count == 1) link.Console.Execute("Go+ Executor 1.1"); else second.TrySetResult();
        }, _ => { }, stop.Token, followSelected: true);
        await second.Task.WaitAsync(stop.Token);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => follow);
        Assert.Equal(["1 Opening", "2 Storm"], seen);
        Assert.Equal(["1", "2"], link.Core.ActiveInSequence("1").Select(x => x.CueNumber).Order());
    }

    [Fact]
    public async Task ReadsACuesInfoAndName()
    {
        await using var link = await Link.OpenAsync([.. Show, "Info Sequence 1 Cue 2 Part 0 \"雷声 [WBID:ABC123]\""]);
        var info = await link.Service.ReadInfoAsync("1", "2");
        Assert.Equal(("雷声 [WBID:ABC123]", "Storm"), (info.Info, info.Name));
        Assert.Equal(["ABC123"], info.Wbids);
    }

    [Fact]
    public async Task BindsAWbidToTheSelectedCueAfterBackingUpItsInfo()
    {
        await using var link = await Link.OpenAsync([.. Show, "Info Sequence 1 Cue 1 \"front light\""]);
        using var transcript = new CueTranscript(link.Temp.PathOf("logs"), "test");
        var current = await link.Service.ReadSelectedAsync();
        var bound = await link.Service.WriteIdAsync(current.Sequence, current.Cue, transcript.BackupAsync, true, default, current);
        Assert.Matches("^front light \\[WBID:[0-9A-F]{32}\\]$", bound.Info);
        Assert.Equal(bound, await link.Service.ReadInfoAsync("1", "1"));
        Assert.Contains("\"Info\":\"front light\"", File.ReadAllText(Assert.Single(Directory.GetFiles(link.Temp.PathOf("logs"), "*.jsonl"))));
    }

    [Fact]
    public async Task ValidatingASequenceGivesADuplicatedWbidANewOne()
    {
        await using var link = await Link.OpenAsync([.. Show, "Info Sequence 1 Cue 1 \"[WBID:DUP1]\"", "Info Sequence 1 Cue 2 \"[WBID:DUP1]\""]);
        var report = await link.Engine.ValidateSequenceAsync("1", link.Backup);
        Assert.Equal((2, 1, 0), (report.Checked, report.Cloned, report.Conflicts));
        var index = await link.Service.ReadSequenceIndexAsync("1");
        Assert.Equal("DUP1", index[0].Wbid);
        Assert.NotEqual("DUP1", index[1].Wbid);
        Assert.Equal(index.Select(x => x.Wbid).Order(), link.Core.ActiveInSequence("1").Select(x => x.Wbid).Order());
    }

    [Fact]
    public async Task CreatesMovesRenamesAndDeletesACue()
    {
        await using var link = await Link.OpenAsync(Show);
        var created = await link.Engine.CreateFromShowNexaAsync("1", "3", "Finale", link.Backup);
        var wbid = Assert.Single(created.Wbids);
        var moved = await link.Engine.MoveFromShowNexaAsync(created, "2.5");
        var renamed = await link.Engine.RenameFromShowNexaAsync(moved, "Bow");
        Assert.Equal(["1", "2", "2.5"], (await link.Service.ReadSequenceIndexAsync("1")).Select(x => x.Cue));
        Assert.Equal(("2.5", "Bow", CueSyncStatus.SYNCED), (link.Core.Find(wbid)!.CueNumber, link.Core.Find(wbid)!.CueName, link.Core.Find(wbid)!.SyncStatus));
        await new Ma2CueAdapter(link.Service).DeleteCueAsync(renamed);
        Assert.Equal(["1", "2"], (await link.Service.ReadSequenceIndexAsync("1")).Select(x => x.Cue));
    }

    [Fact]
    public async Task PublishesTwoDesignCuesToAnEmptyExecutor()
    {
        await using var link = await Link.OpenAsync([]);
        var cues = new[] { link.Core.CreateDesignCue("1", "Opening"), link.Core.CreateDesignCue("2", "Storm") };
        var publisher = new CuePublishService(link.Core, new Ma2CueAdapter(link.Service), () => link.Client.IsConnected, link.Backup);
        var sequence = await publisher.PublishToExecutorAsync("1.1", cues, _ => { });
        var index = await link.Service.ReadSequenceIndexAsync(sequence);
        Assert.Equal(cues.Select(x => (x.CueNumber, x.Wbid)), index.Select(x => (x.Cue, x.Wbid)));
        Assert.All(cues, cue => Assert.Equal((sequence, CueSyncStatus.SYNCED), (link.Core.Find(cue.Wbid)!.SequenceNumber, link.Core.Find(cue.Wbid)!.SyncStatus)));
    }

    [Fact]
    public async Task AQueryWithNoAnswerTimesOut()
    {
        await using var link = await Link.OpenAsync(Show, password: "wrong");
        link.Service.QueryTimeout = TimeSpan.FromMilliseconds(300);
        await Assert.ThrowsAsync<TimeoutException>(() => link.Service.ReadSelectedAsync());
    }

    [Fact]
    public async Task AClosedConnectionFailsThePendingQuery()
    {
        await using var link = await Link.OpenAsync(Show, password: "wrong");
        var pending = link.Service.ReadSelectedAsync();
        await Task.Delay(100);
        link.Console.Dispose();
        await Assert.ThrowsAsync<IOException>(() => pending);
        Assert.False(link.Client.IsConnected);
    }

    [Fact]
    public async Task AChangedSelectionRefusesABind()
    {
        await using var link = await Link.OpenAsync(Show);
        var current = await link.Service.ReadSelectedAsync();
        link.Console.Execute("Go+ Executor 1.1");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => link.Service.WriteIdAsync(current.Sequence, current.Cue, link.Backup, true, default, current));
        Assert.Contains("SELECTION_CHANGED", refused.Message);
        Assert.Empty((await link.Service.ReadInfoAsync("1", "1")).Info);
    }
}
