/*
 * Exports a two-column table to an .xlsx file and opens the result as a plain zip, reading its
 * parts as XML. The checks cover the package parts, the single worksheet, the cell text and column
 * widths, and the absence of drawing, table and extension parts, so that pictures can be added
 * later.
 */
using System.IO.Compression;
using System.Xml.Linq;
using MA2Workbench.Services;

namespace ShowNexa.Tests;

public class CueTableExcelTests
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    [Fact]
    public void ExportWritesOneSheetThatReadsBackAndLeavesRoomForPictures()
    {
        using var temp = new TempFolder();
        var path = temp.PathOf("cues.xlsx");
        // A file already at the path must be replaced; the zip opened below would fail if the old
        // text stayed.
        File.WriteAllText(path, "an older export the save dialog agreed to replace");
        CueTableExcelExporter.Export(path, new(["编号", "设计说明"], [["1", "雷雨 <夜> & 风"], ["2", " 两行\n说明"]], [25, 55]));

        using var zip = ZipFile.OpenRead(path);
        // The null-forgiving operator makes a missing part throw, which fails the test.
        XDocument Read(string name) { using var s = zip.GetEntry(name)!.Open(); return XDocument.Load(s); }
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        // The sheet has no relationships part, so nothing is attached to it yet.
        Assert.Null(zip.GetEntry("xl/worksheets/_rels/sheet1.xml.rels"));
        var rels = Read("xl/_rels/workbook.xml.rels").Root!.Elements().Select(x => (string)x.Attribute("Target")!);
        Assert.Contains("worksheets/sheet1.xml", rels);
        Assert.Single(Read("xl/workbook.xml").Descendants(Main + "sheet"));

        var sheet = Read("xl/worksheets/sheet1.xml");
        Assert.DoesNotContain(sheet.Descendants(), x => x.Name.LocalName is "drawing" or "tableParts" or "extLst");
        var rows = sheet.Descendants(Main + "row").ToArray();
        // Row 1 holds the headers and rows 2 and 3 the two data rows.
        Assert.Equal([1, 2, 3], rows.Select(x => (int)x.Attribute("r")!));
        var cells = rows.Select(r => r.Elements(Main + "c").Select(c => c.Value).ToArray()).ToArray();
        Assert.Equal(["编号", "设计说明"], cells[0]);
        Assert.Equal(["1", "雷雨 <夜> & 风"], cells[1]);
        // A leading space and a newline come back as they were written, as do the <, > and & in
        // the row above.
        Assert.Equal(["2", " 两行\n说明"], cells[2]);
        Assert.Equal("B3", (string)rows[2].Elements(Main + "c").Last().Attribute("r")!);
        // The widths 25 and 55 passed to Export come out as the width of each column.
        Assert.Equal([25.0, 55.0], sheet.Descendants(Main + "col").Select(x => (double)x.Attribute("width")!));
    }
}
