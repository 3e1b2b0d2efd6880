/*
 * Stores cue images in a content-addressed library folder inside the project. Each image is drawn
 * onto white and shrunk to at most 2048 pixels on its longer side. It is then encoded as JPEG and
 * named by the SHA-256 hash of those bytes, with a 320-pixel thumbnail stored beside it. Returned
 * references are project-relative and use forward slashes. FullPath and ThumbnailPath turn them
 * back into paths that must stay inside the project root.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MA2Workbench.Services;

public sealed class CueImageAssetStore
{
    private readonly string _projectRoot;
    private readonly string _library;

    public CueImageAssetStore(string projectRoot)
    {
        _projectRoot = Path.GetFullPath(projectRoot);
        _library = Path.Combine(_projectRoot, "Scripts", "CueImages", "Library");
    }

    public string AddFile(string file)
    {
        using var stream = File.OpenRead(file);
        // OnLoad decodes the pixels before the stream is disposed at the end of the method; only
        // the first frame is kept.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        return AddBitmap(decoder.Frames[0]);
    }

    public string AddBitmap(BitmapSource source)
    {
        if (source.PixelWidth < 1 || source.PixelHeight < 1) throw new ArgumentException("图片内容为空。");
        Directory.CreateDirectory(_library);
        var rendered = Render(source, 2048);
        var bytes = Encode(rendered, 84);
        // Identical encoded bytes produce the same name, so adding the same picture twice reuses
        // the existing files instead of rewriting them.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var target = Path.Combine(_library, hash + ".jpg");
        if (!File.Exists(target)) File.WriteAllBytes(target, bytes);
        var thumb = Path.Combine(_library, hash + "-thumb.jpg");
        // The thumbnail is made from the already-downscaled image, not from the original source.
        if (!File.Exists(thumb)) File.WriteAllBytes(thumb, Encode(Render(rendered, 320), 76));
        return Path.GetRelativePath(_projectRoot, target).Replace('\\', '/');
    }

    public string FullPath(string imageRef)
    {
        var full = Path.GetFullPath(Path.Combine(_projectRoot, imageRef.Replace('/', Path.DirectorySeparatorChar)));
        // Comparing against the root plus a trailing separator rejects ".." escapes and sibling
        // folders whose names merely start with the root's name.
        if (!full.StartsWith(_projectRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("图片路径超出项目目录。");
        return full;
    }

    public string ThumbnailPath(string imageRef)
    {
        var full = FullPath(imageRef);
        var thumb = Path.Combine(Path.GetDirectoryName(full)!, Path.GetFileNameWithoutExtension(full) + "-thumb.jpg");
        // Falls back to the full image when no thumbnail file exists.
        return File.Exists(thumb) ? thumb : full;
    }

    private static BitmapSource Render(BitmapSource source, int maxSide)
    {
        // A 4000×3000 source with maxSide 2048 gets a scale of 0.512 and becomes 2048×1536.
        // Smaller images keep a scale of 1 and are never enlarged.
        var scale = Math.Min(1d, maxSide / (double)Math.Max(source.PixelWidth, source.PixelHeight));
        var width = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The white fill means transparent areas come out white, because JPEG stores no alpha
            // channel.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(source, new Rect(0, 0, width, height));
        }
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        // Freezing makes the bitmap immutable, so it can be used from other threads.
        target.Freeze();
        return target;
    }

    private static byte[] Encode(BitmapSource bitmap, int quality)
    {
        // The main image is encoded at quality 84 and the thumbnail at 76.
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
