/*
 * Turns any cue label into a console-safe name: characters outside printable ASCII, and double
 * quotes, become spaces, and runs of spaces collapse to one.
 */
using System.Security.Cryptography;
using System.Text;

namespace MA2Workbench.Services;

/// <summary>由本地（中文）Cue 名称生成控台可用的名称：半角可打印字符、不含双引号、最多 64 字节。</summary>
public static class ConsoleCueName
{
    public static string Generate(string localName)
    {
        var text = localName ?? "";
        var ascii = string.Join(' ', new string(text.Select(c => c is >= ' ' and <= '~' and not '"' ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Pure-ASCII labels are only cut to 64 characters. Other labels keep at most 56 ASCII
        // characters (or "Cue" when none remain), then a space and 6 hex digits of the label's
        // SHA-256, which gives 63 characters at most.
        if (ascii.Length > 0 && text.All(c => c <= '~')) return ascii[..Math.Min(64, ascii.Length)];
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..6];
        return (ascii.Length == 0 ? "Cue" : ascii[..Math.Min(56, ascii.Length)]) + " " + hash;
    }
}
