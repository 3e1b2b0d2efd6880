/*
 * Tests ScriptImportService on .docx and .pdf files and EventScriptImportService on JSON event
 * scripts. A .docx turns its act and scene headings into nested sections that own the following
 * paragraphs. A .pdf yields text paragraphs, or is marked as scanned when it has no text. Bad or
 * unsupported input is refused with IOException.
 */
using System.Text;
using MA2Workbench.Models;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

public class ScriptImportTests
{
    [Fact]
    public void DocxActsAndScenesBecomeSections()
    {
        using var temp = new TempFolder();
        var docx = temp.Docx("戏.docx", "第一幕 雨夜", "第一场 街口", "甲：走吧。", "第二场 屋内", "乙：来了。");
        var script = new ScriptImportService().Import(docx, temp.Root);
        Assert.Equal(ScriptSourceType.DOCX, script.SourceType);
        // Headings become sections in document order, while the dialogue lines become paragraphs
        // rather than sections.
        Assert.Equal(["第一幕 雨夜", "第一场 街口", "第二场 屋内"], script.Sections.Select(x => x.Title));
        var act = script.Sections[0];
        // Each scene heading after the act is nested under that act through ParentId.
        Assert.All(script.Sections.Skip(1), s => Assert.Equal(act.Id, s.ParentId));
        // A paragraph belongs to the section of the nearest heading above it.
        Assert.Equal(script.Sections[2].Id, script.Paragraphs.Single(p => p.Text == "乙：来了。").SectionId);
        // The import copies the source into the project, and ProjectSourcePath is relative to the
        // root passed to Import.
        Assert.True(File.Exists(Path.Combine(temp.Root, script.ProjectSourcePath)));
    }

    [Fact]
    public void DocxWithoutHeadingsGetsOneBodySection()
    {
        using var temp = new TempFolder();
        var script = new ScriptImportService().Import(temp.Docx("a.docx", "一段话。", "又一段。"), temp.Root);
        // With no act or scene headings, all text goes into one section titled "正文".
        Assert.Equal("正文", Assert.Single(script.Sections).Title);
    }

    [Fact]
    public void PdfTextIsReadAndTextlessPdfIsScanned()
    {
        using var temp = new TempFolder();
        // Tj shows a string; the TJ array joins its strings and drops the -20 spacing number,
        // giving "Hello"; the repeated "Yes." line comes through twice.
        var text = new ScriptImportService().Import(temp.Pdf("t.pdf", "BT (Act One) Tj ET\nBT (Yes.) Tj ET\nBT (Yes.) Tj ET\nBT [(Hel) -20 (lo)] TJ ET"), temp.Root);
        Assert.False(text.IsScannedPdf);
        Assert.Equal(["Act One", "Yes.", "Yes.", "Hello"], text.Paragraphs.Select(x => x.Text));
        // This stream only draws an image with Do and has no text operators, so the file is marked
        // as scanned and gives no paragraphs.
        var scanned = new ScriptImportService().Import(temp.Pdf("s.pdf", "q 100 0 0 100 0 0 cm /Im1 Do Q"), temp.Root);
        Assert.True(scanned.IsScannedPdf);
        Assert.Empty(scanned.Paragraphs);
    }

    [Fact]
    public void PlainTextAndBrokenPdfAreRefused()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.PathOf("a.txt"), "第一幕");
        File.WriteAllText(temp.PathOf("b.pdf"), "not a pdf");
        // A .txt file and a .pdf without a PDF header are both refused.
        Assert.Throws<IOException>(() => new ScriptImportService().Import(temp.PathOf("a.txt"), temp.Root));
        Assert.Throws<IOException>(() => new ScriptImportService().Import(temp.PathOf("b.pdf"), temp.Root));
    }

    /// <summary>
    /// Internal so other test classes can use it; the second cue has no act or scene and an empty
    /// character list.
    /// </summary>
    internal const string EventScript = """
    {"format":"ShowNexa Script","version":"1.0","script":{"title":"雷雨","characters":[{"name":"周朴园"}]},
     "cues":[
      {"cue_name":"开场","time":"傍晚","environment":"客厅","characters":["周朴园","鲁侍萍"],"event":"两人重逢","script":{"text":"你来干什么？","act":"第一幕","scene":"第一场"}},
      {"cue_name":"雷声","time":"夜","environment":"客厅","characters":[],"event":"雷声大作","script":{"text":"（雷声）"}}]}
    """;

    [Fact]
    public void EventScriptImportsOneCuePerEvent()
    {
        using var temp = new TempFolder();
        var path = temp.PathOf("s.json");
        File.WriteAllText(path, EventScript, new UTF8Encoding(false));
        var payload = EventScriptImportService.Read(path);
        var bundle = EventScriptImportService.Build(payload);
        Assert.Equal("雷雨", bundle.Script.Name);
        Assert.Equal(2, bundle.Cues.Length);
        Assert.Equal(2, bundle.Anchors.Length);
        // Cue numbers are assigned in input order starting at "1", with one anchor per cue.
        Assert.Equal(["1", "2"], bundle.Cues.Select(x => x.CueNumber));
        Assert.Equal(["周朴园", "鲁侍萍"], bundle.Cues[0].CharacterNames);
        // Cue names given in Chinese still come out as 1 to 64 printable ASCII characters, space
        // through tilde.
        Assert.All(bundle.Cues, c => Assert.Matches("^[ -~]{1,64}$", c.CueName));
        Assert.All(bundle.Cues, c => Assert.Equal(bundle.Script.Id, c.ScriptId));
    }

    /// <summary>
    /// Refused cases: wrong format name, an empty cue list, a number where a character name is
    /// expected, and truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"format":"Other","version":"1.0","script":{"title":"x"},"cues":[]}""")]
    [InlineData("""{"format":"ShowNexa Script","version":"1.0","script":{"title":"x"},"cues":[]}""")]
    [InlineData("""{"format":"ShowNexa Script","version":"1.0","script":{"title":"x"},"cues":[{"cue_name":"a","time":"","environment":"","characters":[1],"event":"e","script":{"text":"t"}}]}""")]
    [InlineData("""{"format":"ShowNexa Script",""")]
    public void MalformedEventScriptIsRefused(string json)
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.PathOf("bad.json"), json);
        Assert.Throws<IOException>(() => EventScriptImportService.Read(temp.PathOf("bad.json")));
    }
}
