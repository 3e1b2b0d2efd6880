using System.Net;
using System.Net.Sockets;
using MA2Workbench.Services;
using ShowNexa.Stubs;

namespace ShowNexa.Tests;

public class ContentServerTests
{
    private static (ContentServerStandIn Server, string Address) Start(TempFolder folder)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return (new ContentServerStandIn(folder.Root, port, TextWriter.Null), $"http://127.0.0.1:{port}");
    }

    [Fact]
    public async Task MessagesAndSlidesAreReadFromTheServer()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.PathOf("messages.json"), """
            [{"id":"m1","kind":"update","title":"1.2 已发布","body":"新增灯具库中心。","action_text":"","action_url":"https://example.com/get","active":true,"published_at":"2025-02-01T09:00:00+00:00"},
             {"id":"m2","kind":"notice","title":"旧消息","body":"","action_text":"","action_url":"","active":false,"published_at":"2024-01-01T00:00:00+00:00"}]
            """);
        File.WriteAllText(temp.PathOf("slides.json"), """[{"id":"s1","kicker":"新","title":"首页","subtitle":"副标题","image_url":"","active":true}]""");
        var (server, address) = Start(temp);
        using var _ = server;
        using var service = new ContentService(address);

        var content = await service.GetAsync();

        Assert.Equal(["m1", "m2"], content!.Messages.Select(x => x.Id));
        var first = content.Messages[0];
        Assert.Equal(("版本更新", "查看详情", true, new DateTimeOffset(2025, 2, 1, 9, 0, 0, TimeSpan.Zero)), (first.KindLabel, first.ActionLabel, first.HasAction, first.PublishedAt));
        Assert.False(content.Messages[1].Active);
        Assert.Equal(("s1", "首页", "副标题"), (content.Slides[0].Id, content.Slides[0].Title, content.Slides[0].Subtitle));

        using var unset = new ContentService("");
        Assert.Null(await unset.GetAsync());
    }

    [Fact]
    public async Task AnOpenIsReportedToTheServer()
    {
        using var temp = new TempFolder();
        var (server, address) = Start(temp);
        using var _ = server;

        await new TelemetryService(address).ReportOpenAsync(new Version(1, 2, 3, 0));

        Assert.Contains(" open 1.2.3.0 from ", File.ReadAllText(temp.PathOf("opens.log")));
    }

    [Theory]
    [InlineData("1.0.0.0", true, true)]
    [InlineData("1.1.0.0", true, false)]
    [InlineData("1.2.0.0", false, false)]
    public async Task UpdateCheckComparesWithTheLatestAndMinimumVersion(string current, bool hasUpdate, bool isRequired)
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.PathOf("latest.json"), """
            {"title":"ShowNexa 1.2","latest_version":"1.2","minimum_version":"1.1.0","notes":"修复。","download_url":"https://example.com/get"}
            """);
        var (server, address) = Start(temp);
        using var _ = server;
        using var service = new UpdateService(address);

        var result = await service.CheckAsync(Version.Parse(current));

        Assert.Equal((hasUpdate, isRequired, "1.2"), (result!.HasUpdate, result.IsRequired, result.Info.LatestVersion));
    }
}
