using MA2Workbench.Services;

namespace ShowNexa.Tests;

public class ProjectTests
{
    [Fact]
    public void EnsureCreatesFolderAndManifestOnce()
    {
        using var temp = new TempFolder();
        var root = WorkbenchProjectService.Ensure(Path.Combine(temp.Root, "雷雨") + Path.DirectorySeparatorChar);
        Assert.Equal(Path.Combine(temp.Root, "雷雨"), root);
        Assert.True(File.Exists(WorkbenchProjectService.GetProjectFilePath(root, "雷雨")));
        var manifest = WorkbenchProjectService.ReadManifest(root)!;
        Assert.Equal("雷雨", manifest.Name);
        WorkbenchProjectService.Ensure(root);
        Assert.Equal(manifest.ProjectId, WorkbenchProjectService.ReadManifest(root)!.ProjectId);
        Assert.Null(WorkbenchProjectService.ReadManifest(temp.PathOf("none")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("a/b")]
    [InlineData("a:b")]
    [InlineData("..")]
    [InlineData("name.")]
    public void NamesThatCannotBeFoldersAreRefused(string name) =>
        Assert.Throws<ArgumentException>(() => WorkbenchProjectService.ValidateProjectName(name));
}
