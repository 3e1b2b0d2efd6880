/*
 * Builds a minimal xlsx package by hand. The worksheet XML is assembled with LINQ to XML from the
 * snapshot's headers, rows and column widths. The fixed package parts (content types,
 * relationships, workbook and styles) are written as literal strings into a new zip. Each cell is
 * an inline string, so no shared-strings part is needed. The style indexes given to cells must
 * match the order of cellXfs in styles.xml.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace MA2Workbench.Services;

/// <summary>Writes a <see cref="CueExcelSnapshot"/> as a one-sheet xlsx: xl/worksheets/sheet1.xml with the header in row 1,
/// inline strings, column widths, and no drawing or sheet-level rels (AiDesignExporter adds its pictures afterwards).</summary>
public static class CueTableExcelExporter
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Package = "http://schemas.openxmlformats.org/package/2006/", Office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static void Export(string path, CueExcelSnapshot snapshot)
    {
        // Builds one row. Each cell reference joins the column letters and the 1-based row number
        // (column index 2, row 5 → C5), s picks a cellXfs entry, and xml:space="preserve" keeps
        // leading and trailing spaces in the text.
        XElement Row(string[] values, int index, int style) => new(Main + "row", new XAttribute("r", index),
            values.Select((value, column) => new XElement(Main + "c", new XAttribute("r", Column(column) + index), new XAttribute("s", style), new XAttribute("t", "inlineStr"),
                new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value)))));
        // The pane with ySplit 1 and A2 as the top-left scrolling cell freezes row 1, so the
        // header stays visible.
        var sheet = new XElement(Main + "worksheet",
            new XElement(Main + "sheetViews", new XElement(Main + "sheetView", new XAttribute("workbookViewId", 0),
                new XElement(Main + "pane", new XAttribute("ySplit", 1), new XAttribute("topLeftCell", "A2"), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")))),
            new XElement(Main + "cols", snapshot.Widths.Select((width, i) => new XElement(Main + "col", new XAttribute("min", i + 1), new XAttribute("max", i + 1), new XAttribute("width", width), new XAttribute("customWidth", 1)))),
            new XElement(Main + "sheetData", snapshot.Rows.Select((row, i) => Row(row, i + 2, 2)).Prepend(Row(snapshot.Headers, 1, 1))));
        // File.Create truncates any existing file; disposing the archive at method end writes the
        // zip's central directory and closes the file stream.
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        // Each part is UTF-8 without a BOM, prefixed by the XML declaration. The writer is
        // disposed immediately because Create mode allows only one open entry at a time.
        void Write(string name, string xml) { using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml); }
        Write("[Content_Types].xml", $"<Types xmlns=\"{Package}content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
            "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>");
        Write("_rels/.rels", $"<Relationships xmlns=\"{Package}relationships\"><Relationship Id=\"rId1\" Type=\"{Office}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Write("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Office}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Write("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{Package}relationships\"><Relationship Id=\"rId1\" Type=\"{Office}/worksheet\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Type=\"{Office}/styles\" Target=\"styles.xml\"/></Relationships>");
        // cellXfs 0 is the default, 1 uses the bold font and 2 is plain. The none and gray125
        // fills are the pair the format reserves at indexes 0 and 1.
        Write("xl/styles.xml", $"<styleSheet xmlns=\"{Main}\"><fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Microsoft YaHei\"/></font><font><b/><sz val=\"11\"/><name val=\"Microsoft YaHei\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills><borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs>" +
            "<cellXfs count=\"3\"><xf/><xf fontId=\"1\" applyFont=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\" wrapText=\"1\"/></xf><xf applyAlignment=\"1\"><alignment vertical=\"top\" wrapText=\"1\"/></xf></cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
        Write("xl/worksheets/sheet1.xml", sheet.ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>
    /// Converts a 0-based column index to bijective base-26 letters: 0 → A, 25 → Z, 26 → AA
    /// (26/26-1 = 0 → A, 26%26 = 0 → A), 701 → ZZ, 702 → AAA.
    /// </summary>
    private static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);
}
