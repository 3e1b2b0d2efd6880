/*
 * Checks WorkbenchProjectService on real folders: creating a project and its manifest, refusing
 * names that cannot be folders, Save As under a new project id, packing into a zip, and the
 * per-project device list and connection settings stores. Each test works in its own temporary
 * folder.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

public class ProjectTests
{
    [Fact]
    public void EnsureCreatesFolderAndManifestOnce()
    {
        using var temp = new TempFolder();
        // The trailing separator is dropped from the returned root, and the project file takes the
        // folder's name.
        var root = WorkbenchProjectService.Ensure(Path.Combine(temp.Root, "雷雨") + Path.DirectorySeparatorChar);
        Assert.Equal(Path.Combine(temp.Root, "雷雨"), root);
        Assert.True(File.Exists(WorkbenchProjectService.GetProjectFilePath(root, "雷雨")));
        var manifest = WorkbenchProjectService.ReadManifest(root)!;
        Assert.Equal("雷雨", manifest.Name);
        WorkbenchProjectService.Ensure(root);
        // Ensuring an existing project keeps its ProjectId instead of making a new manifest.
        Assert.Equal(manifest.ProjectId, WorkbenchProjectService.ReadManifest(root)!.ProjectId);
        // A folder without a manifest reads as null.
        Assert.Null(WorkbenchProjectService.ReadManifest(temp.PathOf("none")));
    }

    /// <summary>
    /// Empty, a path separator, a colon, the parent folder and a trailing dot.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("a/b")]
    [InlineData("a:b")]
    [InlineData("..")]
    [InlineData("name.")]
    public void NamesThatCannotBeFoldersAreRefused(string name) =>
        Assert.Throws<ArgumentException>(() => WorkbenchProjectService.ValidateProjectName(name));

    [Fact]
    public void SaveAsKeepsTheContentUnderANewProjectId()
    {
        using var temp = new TempFolder();
        var root = WorkbenchProjectService.Ensure(temp.PathOf("原"));
        var id = WorkbenchProjectService.ReadManifest(root)!.ProjectId;
        new CueCoreService(CueCoreStore.Open(root, id)).CreatePending("ABC", "1", "1", "Go");
        ScriptProjectStore.Open(root, id).Update(d => d.Scripts.Add(new ScriptDocumentRecord { Name = "雷雨" }));
        File.WriteAllText(Path.Combine(root, "network-devices.json"), "[]");

        // The cue core and script store hold data under the old id; the copy must still open with
        // the new id, and a folder bound to one id refuses any other.
        var copy = WorkbenchProjectService.SaveAs(root, temp.PathOf("副本"), "副本");
        var manifest = WorkbenchProjectService.ReadManifest(copy)!;
        Assert.Equal("副本", manifest.Name);
        Assert.NotEqual(id, manifest.ProjectId);
        // Only the new project file is in the copy, not the source's.
        Assert.Single(Directory.GetFiles(copy, "*" + WorkbenchProjectService.Extension));
        Assert.Equal("Go", new CueCoreService(CueCoreStore.Open(copy, manifest.ProjectId)).Find("ABC")?.CueName);
        Assert.Equal("雷雨", Assert.Single(ScriptProjectStore.Open(copy, manifest.ProjectId).Snapshot().Scripts).Name);
        Assert.True(File.Exists(Path.Combine(copy, "network-devices.json")));
        // The source keeps its id.
        Assert.Equal(id, WorkbenchProjectService.ReadManifest(root)!.ProjectId);
        // A copy inside the source project is refused.
        Assert.Throws<IOException>(() => WorkbenchProjectService.SaveAs(root, Path.Combine(root, "inner"), "inner"));
    }

    [Fact]
    public void PackHoldsEveryFile()
    {
        using var temp = new TempFolder();
        var root = WorkbenchProjectService.Ensure(temp.PathOf("演出"));
        Directory.CreateDirectory(Path.Combine(root, "Scripts", "Sources"));
        File.WriteAllText(Path.Combine(root, "Scripts", "Sources", "a.docx"), "x");
        var archive = temp.PathOf("演出.zip");
        WorkbenchProjectService.Pack(root, archive);
        using var zip = ZipFile.OpenRead(archive);
        // Every file in the project, under the project folder's name, with forward slashes.
        var expected = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(f => "演出/" + Path.GetRelativePath(root, f).Replace('\\', '/')).Order();
        Assert.Equal(expected, zip.Entries.Select(x => x.FullName).Order());

        var inside = Path.Combine(root, "Scripts", "演出.zip");
        // An archive inside the project is refused and not left half-written.
        Assert.Throws<IOException>(() => WorkbenchProjectService.Pack(root, inside));
        Assert.False(File.Exists(inside));
    }

    [Fact]
    public void KnownDevicesKeepTheirDraggedOrderPerProject()
    {
        using var temp = new TempFolder();
        var root = WorkbenchProjectService.Ensure(temp.PathOf("演出"));
        var devices = new ObservableCollection<NetworkDeviceItem> { new() { Address = "node-a", Alias = " 主控 ", IsWatched = true }, new() { Address = "node-b" } };
        // The second device is dragged to the front; the saved order must follow.
        devices.Move(1, 0);
        ProjectNetworkDeviceStore.Save(root, devices);

        var loaded = ProjectNetworkDeviceStore.Load(root);
        Assert.Equal(["node-b", "node-a"], loaded.Select(x => x.Address));
        // The alias loses its surrounding spaces and the watch flag is kept.
        Assert.Equal(("主控", true), (loaded[1].Alias, loaded[1].IsWatched));
        // Devices belong to their project, so another one has none.
        Assert.Empty(ProjectNetworkDeviceStore.Load(WorkbenchProjectService.Ensure(temp.PathOf("另一个"))));
    }

    [Fact]
    public void SettingsAreKeptAndReadBack()
    {
        using var temp = new TempFolder();
        var file = temp.PathOf("settings.json");
        // A missing settings file gives defaults, port 30000 among them.
        Assert.Equal(30000, ConnectionSettingsStore.Load(file).Port);
        ConnectionSettingsStore.Save(new ConnectionSettings { Host = "127.0.0.1", Port = 30001, Username = "op", ProjectRoot = "/p", RecentProjectRoots = ["/p", "/q"], CuePromptFile = "/p/a.wbprompts.json" }, file);
        var loaded = ConnectionSettingsStore.Load(file);
        Assert.Equal(("127.0.0.1", 30001, "op", "/p", "/p/a.wbprompts.json"), (loaded.Host, loaded.Port, loaded.Username, loaded.ProjectRoot, loaded.CuePromptFile));
        Assert.Equal(["/p", "/q"], loaded.RecentProjectRoots);
    }
}
