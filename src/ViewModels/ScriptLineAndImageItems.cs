/*
 * Defines immutable display items for the script timeline. One kind is an image or board
 * thumbnail; the other is a row that holds either a paragraph or a cue, built through the
 * ForParagraph and ForCue factories.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

using MA2Workbench.Models;
using MA2Workbench.Services;

namespace MA2Workbench.ViewModels;

/// <summary>当前编辑区或卡片中的一张图片项；图像对象不写入项目 JSON。</summary>
public sealed record CueImageItem(string ImageRef, string FullPath, string ThumbnailPath, string BoardId = "")
{
public bool IsBoard => BoardId.Length > 0;
public string Caption => IsBoard ? "画板" : "图片";
/// <summary>
/// Reads the file again on every get, and a missing or blank path yields null.
/// </summary>
public BitmapSource? ThumbnailSource => LoadBitmap(ThumbnailPath);
public static BitmapSource? LoadBitmap(string path)
{
    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
    var bitmap = new BitmapImage();
    bitmap.BeginInit();
    // OnLoad decodes the whole file so it is not kept open, IgnoreImageCache picks up a file
    // rewritten at the same path, and Freeze lets the bitmap be used across threads.
    bitmap.CacheOption = BitmapCacheOption.OnLoad;
    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
    bitmap.UriSource = new Uri(path);
    bitmap.EndInit(); bitmap.Freeze(); return bitmap;
}
}

/// <summary>单时间线视图中的一行正文座位，或原 Prompt 导出的 Cue 行。</summary>
public sealed record ScriptLineItem(
    string Key,
    ScriptParagraphRecord? Paragraph,
    CueCoreRecord? Cue,
    ScriptAnchorRecord? Anchor)
{
    public bool IsCue => Cue != null;
    public string Text => Paragraph?.Text ?? "";
    public string CueTitle => Cue is null ? "" :
        string.Join("  |  ", new[] { Cue.CueNumber,
            Cue.LocalName, Cue.CueName,
            Cue.StoryTime,Cue.Environment,Cue.Characters,Cue.EventSummary}.Where(value=>!string.IsNullOrWhiteSpace(value)).Select(value=>value.Trim()));
    public string CuePrompt => Cue?.PromptText ?? "";
    public bool IsHeading => Paragraph?.IsHeading ?? false;

    /// <summary>
    /// The P: and C: prefixes keep paragraph keys and cue keys apart even when their ids match.
    /// </summary>
    public static ScriptLineItem ForParagraph(ScriptParagraphRecord value) =>
        new("P:" + value.Id, value, null, null);
    public static ScriptLineItem ForCue(CueCoreRecord cue, ScriptAnchorRecord? anchor) =>
        new("C:" + cue.Wbid, null, cue, anchor);
}
