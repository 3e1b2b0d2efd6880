/*
 * Keeps a list of reference images within `maximum` paths. A short enough list is returned as is.
 * Otherwise the images are grouped, each group is drawn as a labelled grid on a 2048-pixel square
 * sheet, and the sheet is saved through CueImageAssetStore, with its full path returned.
 */
namespace MA2Workbench.Services;

using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MA2Workbench.Models;

public static class AiReferenceSheets
{
    public static string[] Prepare(string root, IReadOnlyList<string> paths, int maximum)
    {
        if (paths.Count <= maximum) return paths.ToArray();
        var result = new List<string>();
        var store = new CueImageAssetStore(root);
        // A chunk size of ceil(count/maximum) keeps the sheet count at or below maximum: 10 paths
        // with maximum 4 gives size 3 and groups of 3, 3, 3 and 1.
        foreach (var group in paths.Select((path, index) => (path, index)).Chunk((int)Math.Ceiling(paths.Count / (double)maximum)))
        {
            const int size = 2048;
            // Builds a near-square grid: 3 images give 2 columns and 2 rows of 1024-pixel cells.
            var columns = (int)Math.Ceiling(Math.Sqrt(group.Length));
            var rows = (int)Math.Ceiling(group.Length / (double)columns);
            var cell = size / (double)columns;
            var rowHeight = size / (double)rows;
            var visual = new DrawingVisual();
            using (var drawing = visual.RenderOpen())
            {
                drawing.DrawRectangle(Brushes.White, null, new(0, 0, size, size));
                var index = 0;
                foreach (var (path, number) in group)
                {
                    using var input = File.OpenRead(path);
                    var frame = BitmapDecoder.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                    // Fits the image inside its cell, leaving 16 pixels of width and 52 of height
                    // for margins and the label below it; small images are enlarged to fit.
                    var scale = Math.Min((cell - 16) / frame.PixelWidth, (rowHeight - 52) / frame.PixelHeight);
                    var x = index % columns * cell;
                    var y = index / columns * rowHeight;
                    drawing.DrawImage(frame, new(x + (cell - frame.PixelWidth * scale) / 2, y + 10, frame.PixelWidth * scale, frame.PixelHeight * scale));
                    // The label shows the image's 1-based position in the full input list, not its
                    // position within the sheet.
                    drawing.DrawText(new($"参考 {number + 1}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new("Microsoft YaHei"), 26, Brushes.Black, 1), new(x + 12, y + rowHeight - 38));
                    index++;
                }
            }
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            result.Add(store.FullPath(store.AddBitmap(bitmap)));
        }
        return [.. result];
    }
}
