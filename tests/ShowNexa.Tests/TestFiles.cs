/*
 * Gives tests a throwaway folder and builds minimal .docx and .pdf inputs in it for the import
 * services: a zip with one document.xml part, and a PDF with a single content stream.
 */
using System.IO.Compression;
using System.Text;

namespace ShowNexa.Tests;

/// <summary>A temporary folder that a test writes into and that is removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each instance its own uniquely named folder.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("shownexa-").FullName;
    public string PathOf(string name) => Path.Combine(Root, name);
    /// <summary>
    /// Only IOException is swallowed, so a locked file does not fail a test, while other errors
    /// still propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

    public string Docx(string name, params string[] paragraphs)
    {
        var path = PathOf(name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The writer is declared after the zip, so it is disposed first and the entry is flushed
        // before the archive closes; SecurityElement.Escape escapes XML special characters in each
        // paragraph.
        using var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open(), new UTF8Encoding(false));
        writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>");
        foreach (var p in paragraphs) writer.Write($"<w:p><w:r><w:t>{System.Security.SecurityElement.Escape(p)}</w:t></w:r></w:p>");
        writer.Write("</w:body></w:document>");
        return path;
    }

    public string Pdf(string name, string content)
    {
        var path = PathOf(name);
        // /Length is the character count of content, which matches its byte count in Latin1 for
        // Latin1 characters.
        File.WriteAllText(path, $"%PDF-1.4\n1 0 obj\n<< /Length {content.Length} >>\nstream\n{content}\nendstream\nendobj\n%%EOF\n", Encoding.Latin1);
        return path;
    }
}
