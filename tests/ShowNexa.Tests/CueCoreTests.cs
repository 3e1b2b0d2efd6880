/*
 * Checks the cue core and its helpers through their public calls. Cues are written by one
 * CueCoreService and read back through fresh stores opened on the same folder and project id, so
 * each assertion rests on what reached the disk. Other tests cover the console names made from
 * Chinese cue names, saving and loading the prompt document, and batch renumbering with the order
 * the console needs.
 */
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

public class CueCoreTests
{
    [Fact]
    public void OpenUpdateReopenKeepsCuesAndWbidCase()
    {
        using var temp = new TempFolder();
        var id = Guid.NewGuid();
        // Every CueCoreService below is opened on this same folder and id, so the later checks
        // only pass if CreatePending persisted the cue.
        var core = new CueCoreService(CueCoreStore.Open(temp.Root, id));
        core.CreatePending("ABCDEF", "1", "2.5", "Scene");
        var reopened = new CueCoreService(CueCoreStore.Open(temp.Root, id));
        // The cue was created as "ABCDEF" but is found by "abcdef", so lookup by Wbid ignores
        // case, and the number comes back as the text "2.5".
        Assert.Equal("2.5", reopened.Find("abcdef")?.CueNumber);
        // A second cue under the same Wbid, written in another case, is refused.
        Assert.Throws<InvalidOperationException>(() => reopened.CreatePending("abcdef", "1", "3", "Twice"));
        reopened.UpdateConsoleName("abcdef", "Renamed");
        // A third opening sees the rename, and Single shows that the refused duplicate left no row
        // behind.
        Assert.Equal("Renamed", Assert.Single(new CueCoreService(CueCoreStore.Open(temp.Root, id)).All()).CueName);
    }

    [Fact]
    public void OtherProjectIdIsRefused()
    {
        using var temp = new TempFolder();
        CueCoreStore.Open(temp.Root, Guid.NewGuid());
        // The folder is now bound to the first id, so opening it with any other Guid throws
        // instead of sharing the cue store.
        Assert.Throws<IOException>(() => CueCoreStore.Open(temp.Root, Guid.NewGuid()));
    }

    [Fact]
    public void ConsoleNamesOfChineseNamesArePrintableAscii()
    {
        foreach (var name in new[] { "开场", "雷声 大作", "Act \"1\"", new string('长', 100) })
            Assert.Matches("^[ !#-~]{1,64}$", ConsoleCueName.Generate(name));
        // Two different Chinese names must not collapse into one console name.
        Assert.NotEqual(ConsoleCueName.Generate("开场"), ConsoleCueName.Generate("闭幕"));
    }

    [Fact]
    public void PromptDocumentSavesAndLoads()
    {
        using var temp = new TempFolder();
        var path = temp.PathOf("prompts.json");
        var document = new CuePromptDocument();
        document.Prompts["ABC123"] = new CuePrompt("灯亮", "转场", "{\\rtf1 x}");
        document.Save(path);
        document.Prompts["ABC123"] = new CuePrompt("第二版", "");
        // The second Save overwrites the first file; the two-argument prompt loaded back compares
        // equal, so the RTF text given earlier is gone.
        document.Save(path);
        var loaded = CuePromptDocument.Load(path);
        Assert.Equal(new CuePrompt("第二版", ""), loaded.Prompts["ABC123"]);
        // A hand-written file whose prompt key "bad id" holds a space is refused on load, while
        // keys like "ABC123" pass.
        File.WriteAllText(path, """{"FormatVersion":1,"Prompts":{"bad id":{"Text":"","Next":""}}}""");
        Assert.Throws<IOException>(() => CuePromptDocument.Load(path));
    }

    /// <summary>
    /// Builds a record with only the Wbid and number set, which is all the renumber calls read
    /// here.
    /// </summary>
    private static CueCoreRecord Cue(string id, string number) => new() { Wbid = id, CueNumber = number };

    [Fact]
    public void BatchRenumberPreviewsAndOrdersForConsole()
    {
        var cues = new[] { Cue("A", "1"), Cue("B", "2"), Cue("C", "3"), Cue("D", "10") };
        // The selection A, B, C starts at "2" with step "1": A goes 1→2, B 2→3 and C 3→4, in
        // selection order.
        var rows = CueBatchRenumber.Preview(cues, ["A", "B", "C"], "2", "1");
        Assert.Equal([new("A", "1", "2"), new("B", "2", "3"), new CueRenumberRow("C", "3", "4")], rows);
        // Each cue moves only once its destination is free: C first, then B, then A.
        Assert.Equal(["C", "B", "A"], CueBatchRenumber.OrderForConsole(rows).Select(x => x.Wbid));
        // A and B starting at 9 would take 9 and 10, but 10 belongs to D, which is not selected,
        // so the preview is refused.
        Assert.Throws<ArgumentException>(() => CueBatchRenumber.Preview(cues, ["A", "B"], "9", "1"));
        // Renumbering A to its own number 1 is refused.
        Assert.Throws<ArgumentException>(() => CueBatchRenumber.Preview(cues, ["A"], "1", "1"));
        // A needs B's number and B needs A's, so neither slot is ever free and no order exists.
        Assert.Throws<InvalidOperationException>(() => CueBatchRenumber.OrderForConsole([new("A", "1", "2"), new("B", "2", "1")]));
    }
}
