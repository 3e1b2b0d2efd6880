/*
 * Reads grandMA2 fixture type files, plain XML or gzip-packed, into FixtureLibraryInfo summaries,
 * and keeps an observable list of files read plus a newest-first log. LoadFile wraps the static
 * Read: on success it replaces any entry with the same path and logs a summary; on I/O, access,
 * XML or format errors it logs the message and returns null. Read checks the MA root and its
 * version attributes, takes names from the FixtureType, and works out the DMX footprint from
 * module channel offsets and instance patch offsets.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using MA2Workbench.Core;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

/// <summary>灯具库中心：读取拖入的 grandMA2 灯具类型文件（.xml / .xmlp），保留已读文件的信息与读取失败的原因。</summary>
public sealed class FixtureLibraryService : ObservableObject
{
    /// <summary>
    /// Channel-type attributes that may hold a DMX offset; the largest value found among them sets
    /// a module's width.
    /// </summary>
    private static readonly string[] DmxOffsets = ["coarse", "fine", "extra_fine1", "extra_fine2"];

    public ObservableCollection<FixtureLibraryInfo> Files { get; } = [];
    public ObservableCollection<FixtureLibraryLogEntry> Log { get; } = [];

    public FixtureLibraryInfo? LoadFile(string path)
    {
        try
        {
            var info = Read(path);
            // Paths compare case-insensitively, so reading the same file again replaces its entry
            // rather than adding a second one.
            if (Files.FirstOrDefault(x => string.Equals(x.FilePath, info.FilePath, StringComparison.OrdinalIgnoreCase)) is { } old) Files.Remove(old);
            Files.Insert(0, info);
            Log.Insert(0, new FixtureLibraryLogEntry(DateTime.Now, $"已读取 {info.FileName}：{info.Manufacturer} {info.LongName} · {info.Mode} · {info.DmxFootprint} 通道"));
            return info;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or InvalidDataException)
        {
            // Only these four exception kinds are logged here; any other exception reaches the
            // caller.
            Log.Insert(0, new FixtureLibraryLogEntry(DateTime.Now, $"无法读取 {Path.GetFileName(path)}：{ex.Message}"));
            return null;
        }
    }

    /// <summary>MA 根元素（major_vers / minor_vers / stream_vers）下的 FixtureType：name、mode、short_name、manufacturer、
    /// short_manufacturer，Modules/Module/ChannelType 的 DMX 偏移，Instances/Instance 的 module_index 与 patch。</summary>
    public static FixtureLibraryInfo Read(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var bytes = File.ReadAllBytes(fullPath);
        // The gzip magic bytes 1F 8B mark a packed file; anything else is parsed as read. The size
        // and SHA-256 reported later are taken from the bytes on disk, not the unpacked data.
        var root = XDocument.Load(new MemoryStream(bytes is [0x1F, 0x8B, ..] ? Unpack(bytes) : bytes)).Root!;
        // Children matches on local name only, so elements are found whatever XML namespace the
        // file uses.
        var type = root.Name.LocalName == "MA" ? Children(root, "FixtureType").FirstOrDefault() : null;
        string? major = (string?)root.Attribute("major_vers"), minor = (string?)root.Attribute("minor_vers"), stream = (string?)root.Attribute("stream_vers");
        // stream_vers is optional. A missing FixtureType or major/minor version throws
        // InvalidDataException, which LoadFile logs.
        if (type is null || string.IsNullOrEmpty(major) || string.IsNullOrEmpty(minor))
            throw new InvalidDataException("不是 grandMA2 灯具类型文件（需要带 major_vers / minor_vers 的 MA 根元素和 FixtureType）。");
        // For example, major 3, minor 9 and stream 60 give "3.9.60"; without a stream it is "3.9".
        var xmlVersion = string.IsNullOrEmpty(stream) ? $"{major}.{minor}" : $"{major}.{minor}.{stream}";
        string Text(string name) => Children(type, name).FirstOrDefault()?.Value.Trim() ?? "";

        var modules = Children(type, "Modules").SelectMany(x => Children(x, "Module")).ToList();
        var instances = Children(type, "Instances").SelectMany(x => Children(x, "Instance")).ToList();
        // A missing or non-numeric offset counts as 0. A null module (module_index out of range)
        // or one without channel types is 0 wide.
        int Width(XElement? module) => module is null ? 0 : Children(module, "ChannelType")
            .SelectMany(c => DmxOffsets.Select(a => Number(c, a) ?? 0)).DefaultIfEmpty(0).Max();
        // 每个实例从其 patch 偏移起占用所属模块的通道；没有带 patch 的实例时按最宽的模块计。
        var patched = instances.Where(x => Number(x, "patch") is not null).ToList();
        // Example: two instances patched at 1 and 7 on a 6-channel module give max(1-1+6, 7-1+6) =
        // 12. A missing module_index means module 0.
        var footprint = patched.Count == 0
            ? modules.Select(Width).DefaultIfEmpty(0).Max()
            : patched.Max(x => Number(x, "patch")!.Value - 1 + Width(modules.ElementAtOrDefault(Number(x, "module_index") ?? 0)));

        return new FixtureLibraryInfo(fullPath, Path.GetFileName(fullPath), Path.GetExtension(fullPath).TrimStart('.').ToUpperInvariant(),
            (string?)type.Attribute("name") ?? "", Text("short_name"), Text("manufacturer"), Text("short_manufacturer"),
            (string?)type.Attribute("mode") ?? "", footprint, Math.Max(1, instances.Count), $"grandMA2 {major}.x",
            xmlVersion, xmlVersion, false, bytes.LongLength, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    /// <summary>grandMA2 自带库的 .xmlp 为 gzip 压缩：解压后是以 "MA DATA" 开头的二进制头，其后才是 XML，从第一个 '&lt;' 读起。</summary>
    private static byte[] Unpack(byte[] packed)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress)) gzip.CopyTo(output);
        var data = output.ToArray();
        // Skips the binary header by starting at the first '<'. With no '<', IndexOf gives -1, the
        // clamp yields 0 and the whole data is returned, so XDocument.Load then throws
        // XmlException.
        return data[Math.Max(0, Array.IndexOf(data, (byte)'<'))..];
    }

    /// <summary>
    /// Null for a missing or non-integer attribute, so callers can tell an absent value from 0.
    /// </summary>
    private static int? Number(XElement element, string attribute) => int.TryParse((string?)element.Attribute(attribute), out var n) ? n : null;

    private static IEnumerable<XElement> Children(XElement parent, string name) => parent.Elements().Where(x => x.Name.LocalName == name);
}
