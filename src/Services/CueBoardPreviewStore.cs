/*
 * Stores one JPEG preview per cue board in a Previews folder under the project's Scripts/CueBoards
 * directory. PathFor turns a board ID into a file path, and Save uses it to scale down a rendered
 * image and write it there.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

public sealed class CueBoardPreviewStore
{
    private readonly string _directory;

    public CueBoardPreviewStore(string projectRoot) =>
        _directory = Path.Combine(Path.GetFullPath(projectRoot), "Scripts", "CueBoards", "Previews");

    public string PathFor(string boardId)
    {
        // The ID must be exactly 32 hex characters, so it cannot contain path separators or dots.
        if (!System.Text.RegularExpressions.Regex.IsMatch(boardId, "\\A[a-fA-F0-9]{32}\\z"))
            throw new ArgumentException("画板 ID 无效。");
        return Path.Combine(_directory, boardId + ".jpg");
    }

    public string Save(string boardId, BitmapSource source)
    {
        var path = PathFor(boardId);
        Directory.CreateDirectory(_directory);
        // Wide images are scaled down to 640 pixels wide and never scaled up; 1920×1080 becomes
        // 640×360.
        var scale = Math.Min(1d, 640d / source.PixelWidth);
        // Dimensions are clamped to at least 1 pixel so RenderTargetBitmap always gets a valid
        // size.
        var width = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // JPEG has no alpha channel, so a white background is painted first and transparent
            // areas come out white.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(source, new Rect(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new JpegBitmapEncoder { QualityLevel = 78 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The image is written to a temporary file and then moved over the target, so an existing
        // preview is replaced only after the new file is fully written.
        var temp = path + ".tmp";
        using (var stream = File.Create(temp)) encoder.Save(stream);
        File.Move(temp, path, overwrite: true);
        return path;
    }
}
