/*
 * Saves, reads and deletes an API key in the Windows credential store through advapi32, under a
 * target name that the caller chooses. The key is stored as its UTF-16 bytes, and the native
 * buffers are released in finally blocks so they are freed even when a call fails.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
namespace MA2Workbench.Services;

internal static class AiCredentialStore
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags; public uint Type; public string TargetName; public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize; public IntPtr CredentialBlob; public uint Persist;
        public uint AttributeCount; public IntPtr Attributes; public string TargetAlias; public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr credential);

    public static void Save(string target, string token)
    {
        // The token is copied to unmanaged memory because the credential blob is a raw pointer;
        // ZeroFreeCoTaskMemUnicode clears that copy before freeing it.
        var blob = Marshal.StringToCoTaskMemUni(token);
        try
        {
            // The blob size is in bytes, two per UTF-16 character, so a 10-character key is stored
            // as 20 bytes.
            var credential = new NativeCredential { Type = 1, TargetName = target, CredentialBlobSize = (uint)(token.Length * 2), CredentialBlob = blob, Persist = 2, UserName = Environment.UserName, Comment = "ShowNexa AI 密钥" };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法安全保存AI API 密钥。");
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
    }

    public static string? Load(string target)
    {
        // A failed read is reported as no key rather than as an error.
        if (!CredRead(target, 1, 0, out var handle)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(handle);
            // The byte size is halved back to a character count, the reverse of Save; checked
            // makes an oversized value throw instead of wrapping.
            return credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0
                ? null : Marshal.PtrToStringUni(credential.CredentialBlob, checked((int)credential.CredentialBlobSize) / 2);
        }
        finally { CredFree(handle); }
    }

    public static void Clear(string target)
    {
        if (!CredDelete(target, 1, 0))
        {
            var error = Marshal.GetLastWin32Error();
            // Error 1168 is ignored, so clearing a key that is already gone does not throw; any
            // other error does.
            if (error != 1168) throw new Win32Exception(error, "无法删除保存的AI API 密钥。");
        }
    }
}
