/*
 * Imports a DOCX or text-based PDF script into a ScriptDocumentRecord and stores a copy under the
 * project's Scripts/Sources folder. Import checks the path, extension and size first. A DOCX is
 * read into memory once, and that buffer is both parsed and written out; a PDF is parsed from its
 * path and then copied. ReadDocx walks WordprocessingML paragraphs while counting pages. ReadPdf
 * scans raw and Flate-compressed content for text-showing operators through ExtractPdfText.
 * BuildStructure then groups the paragraphs into act and scene sections using the same heading
 * patterns.
 */
using MA2Workbench.Models;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MA2Workbench.Services;

/// <summary>Imports DOCX and text-based PDF scripts into semantic records
/// without OCR or layout coordinates.</summary>
public sealed class ScriptImportService
{
    /// <summary>
    /// This matches 第, then one to twelve characters, then 幕, followed by whitespace or the end.
    /// "第一幕 序" matches, while "第一幕序" does not.
    /// </summary>
    private static readonly Regex ActPattern = new(@"^\s*第.{1,12}幕(?:\s|$)", RegexOptions.Compiled);
    private static readonly Regex ScenePattern = new(@"^\s*第.{1,12}场(?:\s|$)", RegexOptions.Compiled);

    public ScriptDocumentRecord Import(string sourcePath, string projectRoot)
    {
        sourcePath = Path.GetFullPath(sourcePath);
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("找不到剧本文件。", sourcePath);
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not ".docx" and not ".pdf") throw new IOException("第一阶段只支持 DOCX 和 PDF 剧本。");
        if (new FileInfo(sourcePath).Length > 200_000_000) throw new IOException("剧本文件超过 200 MB，未导入。");
        byte[]? bytes = null;
        // The shared read mode allows reading a file that is open elsewhere. Only the DOCX path
        // fills bytes, so a null buffer later means PDF.
        if (extension == ".docx") using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var copy = new MemoryStream()) { stream.CopyTo(copy); bytes = copy.ToArray(); }
        var document = bytes is null ? ReadPdf(sourcePath) : ReadDocx(bytes);
        document.Name = Path.GetFileNameWithoutExtension(sourcePath);
        document.SourceFileName = Path.GetFileName(sourcePath);
        var sources = Path.Combine(Path.GetFullPath(projectRoot), "Scripts", "Sources");
        Directory.CreateDirectory(sources);
        var stored = document.Id + extension;
        // The stored name is the document Id plus the extension, and an existing file is
        // overwritten.
        if (bytes is null) File.Copy(sourcePath, Path.Combine(sources, stored), overwrite: true);
        else File.WriteAllBytes(Path.Combine(sources, stored), bytes);
        // The relative path always uses forward slashes.
        document.ProjectSourcePath = Path.Combine("Scripts", "Sources", stored).Replace('\\', '/');
        BuildStructure(document);
        return document;
    }

    private static ScriptDocumentRecord ReadDocx(byte[] bytes)
    {
        using var memory = new MemoryStream(bytes, writable: false);
        using var archive = new ZipArchive(memory, ZipArchiveMode.Read);
        using var stream = (archive.GetEntry("word/document.xml") ?? throw new IOException("DOCX 缺少正文内容。")).Open();
        var xml = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var paragraphs = new List<ScriptParagraphRecord>();
        // pageBroken stops a lastRenderedPageBreak that comes right after an explicit page break
        // from counting twice. It resets when text appears.
        var page = 1; var pageBroken = false;
        foreach (var p in xml.Descendants(w + "p"))
        {
            var builder = new StringBuilder(); var breaks = 0;
            foreach (var node in p.Descendants())
            {
                if (node.Name == w + "t") { builder.Append(node.Value); pageBroken = false; }
                else if (node.Name == w + "tab") builder.Append('\t');
                else if (node.Name == w + "br" || node.Name == w + "cr") { builder.Append('\n'); if (node.Name == w + "br" && string.Equals(node.Attribute(w + "type")?.Value, "page", StringComparison.OrdinalIgnoreCase)) { breaks++; pageBroken = true; } }
                else if (node.Name == w + "lastRenderedPageBreak" && !pageBroken) breaks++;
            }
            var text = builder.ToString();
            var style = p.Descendants(w + "pStyle").FirstOrDefault()?.Attribute(w + "val")?.Value ?? "";
            // Page is the page where the paragraph starts, and breaks inside it apply from the
            // next paragraph on. A paragraph holding one page break stays on page 1, and the next
            // one is on page 2.
            paragraphs.Add(new ScriptParagraphRecord { Order = paragraphs.Count, Text = text, Page = page, IsHeading = style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) || ActPattern.IsMatch(text) || ScenePattern.IsMatch(text) });
            page += breaks;
        }
        // A document with no paragraphs at all also throws, since All is true on an empty list.
        if (paragraphs.All(x => string.IsNullOrWhiteSpace(x.Text))) throw new IOException("DOCX 中没有可读取的正文段落。");
        return new ScriptDocumentRecord { SourceType = ScriptSourceType.DOCX, Paragraphs = paragraphs };
    }

    private static ScriptDocumentRecord ReadPdf(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 5 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-") throw new IOException("PDF 文件头无效。");
        var lines = new List<string>();
        // Latin1 maps each byte to one char, so string indices equal byte offsets; the
        // MemoryStream slice below relies on this.
        var text = Encoding.Latin1.GetString(bytes);
        ExtractPdfText(text, lines);
        foreach (Match match in Regex.Matches(text, @"stream\r?\n", RegexOptions.CultureInvariant))
        {
            var end = text.IndexOf("endstream", match.Index + match.Length, StringComparison.Ordinal);
            if (end < 0) continue;
            // The stream's dictionary is taken from the last "<<" before the keyword, and only
            // streams marked /FlateDecode in it are inflated.
            var dictionaryStart = Math.Max(0, text.LastIndexOf("<<", match.Index, StringComparison.Ordinal));
            if (!text[dictionaryStart..match.Index].Contains("/FlateDecode", StringComparison.Ordinal)) continue;
            var start = match.Index + match.Length; var count = end - start;
            while (count > 0 && bytes[start + count - 1] is 10 or 13) count--;
            try
            {
                using var compressed = new MemoryStream(bytes, start, count, false);
                using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
                using var output = new MemoryStream();
                inflate.CopyTo(output);
                ExtractPdfText(Encoding.Latin1.GetString(output.ToArray()), lines);
            }
            catch (InvalidDataException) { }
        }
        var body = string.Join('\n', lines).Replace("\0", "").Trim();
        // Each non-empty line becomes one paragraph with runs of whitespace collapsed to one
        // space.
        var paragraphs = body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(x => Regex.Replace(x, @"\s+", " ").Trim()).Where(x => x.Length > 0).ToArray();
        var records = paragraphs.Select((line, index) => new ScriptParagraphRecord { Order = index, Text = line, Page = null, IsHeading = ActPattern.IsMatch(line) || ScenePattern.IsMatch(line) }).ToList();
        // Finding no text marks the PDF as scanned instead of throwing, unlike the DOCX path.
        return new ScriptDocumentRecord { SourceType = ScriptSourceType.PDF, IsScannedPdf = records.Count == 0, Paragraphs = records };
    }

    private static void ExtractPdfText(string content, List<string> output)
    {
        // Matches a literal string followed by Tj, ' or ". Escaped parentheses are restored first,
        // and Regex.Unescape then handles the other backslash sequences.
        foreach (Match m in Regex.Matches(content, @"\((?<s>(?:\\.|[^\\)])*)\)\s*(?:Tj|'|"")", RegexOptions.CultureInvariant))
        {
            var value = Regex.Unescape(m.Groups["s"].Value.Replace("\\(", "(").Replace("\\)", ")"));
            // Strings with no letter or digit are dropped.
            if (value.Any(char.IsLetterOrDigit)) output.Add(value);
        }
        // The lazy match ends at the first ]. Kerning numbers in the TJ array are ignored, and
        // only the bracketed strings are joined.
        foreach (Match m in Regex.Matches(content, @"\[(?<a>.*?)\]\s*TJ", RegexOptions.Singleline | RegexOptions.CultureInvariant))
        {
            var value = string.Concat(Regex.Matches(m.Groups["a"].Value, @"\((?<s>(?:\\.|[^\\)])*)\)").Select(x => Regex.Unescape(x.Groups["s"].Value.Replace("\\(", "(").Replace("\\)", ")"))));
            if (value.Any(char.IsLetterOrDigit)) output.Add(value);
        }
    }

    private static void BuildStructure(ScriptDocumentRecord document)
    {
        string? actId = null, currentId = null;
        foreach (var paragraph in document.Paragraphs.OrderBy(x => x.Order))
        {
            // Only the first non-empty line of a paragraph is tested as a heading.
            var text = paragraph.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
            if (ActPattern.IsMatch(text))
            {
                var section = new ScriptSectionRecord { Title = text, Level = 1, ParagraphId = paragraph.Id };
                document.Sections.Add(section); actId = section.Id; currentId = section.Id; paragraph.IsHeading = true; paragraph.Kind = ScriptParagraphKind.Heading;
            }
            else if (ScenePattern.IsMatch(text))
            {
                // A scene's parent is the latest act, or null when no act has come before it.
                var section = new ScriptSectionRecord { Title = text, Level = 2, ParentId = actId, ParagraphId = paragraph.Id };
                document.Sections.Add(section); currentId = section.Id; paragraph.IsHeading = true; paragraph.Kind = ScriptParagraphKind.Heading;
            }
            // Paragraphs before the first heading get an empty SectionId.
            paragraph.SectionId = currentId ?? "";
        }
        // Without any heading, one level-1 section titled 正文 covers every paragraph.
        if (document.Sections.Count == 0 && document.Paragraphs.Count > 0)
        {
            var section = new ScriptSectionRecord { Title = "正文", Level = 1, ParagraphId = document.Paragraphs[0].Id };
            document.Sections.Add(section);
            foreach (var paragraph in document.Paragraphs) paragraph.SectionId = section.Id;
        }
    }
}
