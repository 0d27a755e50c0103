/*
 * Finds the downloads folder through the shell's known-folder call, so a folder the user has moved
 * is still found. If the call fails, throws or returns an empty path, it falls back to the user's
 * profile folder.
 */
using System.Runtime.InteropServices;

namespace Norbevio.Windows;

/// <summary>
/// Where the user keeps their downloads, including when that folder has been moved
/// somewhere else (Documents, a network drive). The Downloads folder lives in the
/// registry, and asking the shell is the supported way to find it.
/// </summary>
internal static class KnownFolders
{
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    // 374DE290-123F-4565-9164-39C4925E467B
    public static string? Downloads
    {
        get
        {
            try
            {
                // A result of 0 means success, and only then is ptr read. The shell allocates the
                // string, so it is released with the COM task allocator once it has been copied
                // into p.
                if (SHGetKnownFolderPath(
                        new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var ptr) == 0)
                {
                    var p = Marshal.PtrToStringUni(ptr);
                    Marshal.FreeCoTaskMem(ptr);
                    if (!string.IsNullOrEmpty(p)) return p;
                }
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
    }
}
