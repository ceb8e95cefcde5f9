using System.Runtime.InteropServices;

namespace quavoro.更新器;

/// <summary>Windows message box for errors that happen before any window exists.</summary>
internal static class NativeMessageBox
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

    /// <param name="type">MB_* flags, for example 16 (MB_ICONERROR).</param>
    public static void Show(string text, uint type) => MessageBoxW(IntPtr.Zero, text, "quavoro", type);
}
