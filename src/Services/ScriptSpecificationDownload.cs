using System.Windows;
using Microsoft.Win32;

namespace MA2Workbench.Services;

public static partial class ScriptSpecificationService
{
    /// <summary>Saves the guide where the user chooses; false when cancelled or not saved.</summary>
    public static bool Download(Window? owner)
    {
        var dialog = new SaveFileDialog { Title = "下载 AI 分析规范", FileName = FileName, Filter = "规范文件 (*.md)|*.md|文本文件 (*.txt)|*.txt" };
        // ShowDialog returns null or false on cancel; only true goes on to write.
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true) return false;
        // Only IO and access errors are reported here and turned into false; any other exception
        // reaches the caller.
        try { File.WriteAllBytes(dialog.FileName, Read()); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ThemedMessageBox.Show(owner, "保存规范失败：" + ex.Message, "下载 AI 分析规范", icon: MessageBoxImage.Error);
            return false;
        }
    }
}
