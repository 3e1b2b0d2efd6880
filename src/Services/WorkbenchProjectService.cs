/*
 * Keeps a project as a folder whose top level holds a JSON manifest with its name and id. Ensure
 * creates the folder, and a manifest when none is found. ReadManifest reads the ordinal-first
 * manifest file. SaveAs copies everything into an empty folder under a fresh name and id, and Pack
 * zips the folder. ValidateProjectName checks names that become file names, and both copy paths
 * read through OpenShared.
 */
using System.IO.Compression;
using System.Text.Json;

namespace MA2Workbench.Services;

/// <summary>A project is a folder holding a project file named after the project; that file is its manifest.</summary>
public static class WorkbenchProjectService
{
    public const string Extension = ".shownexa";

    public sealed class Manifest
    {
        public string Name { get; set; } = "";
        public Guid ProjectId { get; set; }
    }

    public static string GetProjectFilePath(string folder, string name) => Path.Combine(folder, name + Extension);

    public static string ValidateProjectName(string name)
    {
        // A null name becomes empty and is rejected like a blank one; callers get the trimmed name
        // back.
        name = name?.Trim() ?? "";
        if (name.Length == 0) throw new ArgumentException("请填写项目名称。");
        // The explicit list keeps the Windows characters banned even where GetInvalidFileNameChars
        // returns fewer; names of 101 or more characters, "." and "..", and trailing periods are
        // refused too.
        if (name.Length > 100 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0
            || name is "." or ".." || name.EndsWith('.'))
            throw new ArgumentException("项目名称不能作为文件夹名称：不能包含 \\ / : * ? \" < > | 等字符，也不能以句点结尾。");
        return name;
    }

    /// <summary>Creates the project folder and its manifest when missing; returns the full root.</summary>
    public static string Ensure(string? root)
    {
        // Trailing separators are trimmed so Path.GetFileName gives the folder's own name, which
        // becomes the project name; a blank root uses a fixed folder under Documents.
        root = Path.GetFullPath(string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ShowNexa", "未命名项目")
            : root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Directory.CreateDirectory(root);
        // An existing manifest is never rewritten; one with an empty id makes ReadManifest throw
        // rather than being replaced.
        if (ReadManifest(root) is null)
        {
            var name = Path.GetFileName(root);
            File.WriteAllText(GetProjectFilePath(root, name), JsonSerializer.Serialize(new Manifest { Name = name, ProjectId = Guid.NewGuid() }, new JsonSerializerOptions { WriteIndented = true }));
        }
        return root;
    }

    public static Manifest? ReadManifest(string root)
    {
        if (!Directory.Exists(root)) return null;
        // With several manifest files the ordinal-first one wins, whatever the enumeration order.
        var file = Directory.EnumerateFiles(root, "*" + Extension, SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal).FirstOrDefault();
        if (file is null) return null;
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(file));
        return manifest is null || manifest.ProjectId == Guid.Empty ? throw new IOException("项目文件无效：" + file) : manifest;
    }

    /// <summary>Copies the whole project to <paramref name="destination"/> as a new project (its own name and project id).</summary>
    public static string SaveAs(string root, string destination, string name)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        destination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        name = ValidateProjectName(name);
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) throw new IOException("目标文件夹不是空的：" + destination);
        // Adding a separator to both sides keeps a sibling such as Show2 from counting as inside
        // Show, while the root itself or any folder below it is refused.
        if ((destination + Path.DirectorySeparatorChar).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("不能把项目另存到它自己的文件夹里。");
        var manifest = ReadManifest(root);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(root, file);
            // Top-level manifest files are skipped only when a manifest was read, because a new
            // one is written under the new name afterwards; without one, every file is copied.
            if (manifest is not null && Path.GetDirectoryName(relative) == "" && relative.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) continue;
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var source = OpenShared(file)) using (var copy = new FileStream(target, FileMode.CreateNew)) source.CopyTo(copy);
        }
        var id = Guid.NewGuid();
        File.WriteAllText(GetProjectFilePath(destination, name), JsonSerializer.Serialize(new Manifest { Name = name, ProjectId = id }, new JsonSerializerOptions { WriteIndented = true }));
        CueCoreStore.AdoptProjectId(destination, id);
        ScriptProjectStore.AdoptProjectId(destination, id);
        return destination;
    }

    /// <summary>Packs the whole project folder into one zip archive (under a folder named as the project folder).</summary>
    public static void Pack(string root, string archive)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // An archive inside the project would be enumerated into itself, so it is refused.
        if (Path.GetFullPath(archive).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("不能把工程打包到它自己的文件夹里。");
        if (File.Exists(archive)) File.Delete(archive);
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            using var source = OpenShared(file);
            // Entry names put every file under the folder's name with forward slashes, so
            // media\a.png in Show becomes Show/media/a.png.
            using var entry = zip.CreateEntry(Path.GetFileName(root) + "/" + Path.GetRelativePath(root, file).Replace('\\', '/'), CompressionLevel.Optimal).Open();
            source.CopyTo(entry);
        }
    }

    // A file that another handle still writes (the cue monitor's transcript) is read with write sharing, which Windows requires.
    private static FileStream OpenShared(string file) => new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}
