/*
 * Brings windows to the foreground through user32 calls. TryBringToFront restores and activates
 * one of this program's WPF windows. TryBringExistingVeltadexPageToFront looks for another
 * program's window by its title and restores it if minimized. Both return whether
 * SetForegroundWindow succeeded, which Windows may refuse.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace Veltadex.SelfCheck;

public static class WindowActivationService
{
    /// <summary>
    /// Command value passed to ShowWindow to restore a minimized window.
    /// </summary>
    private const int ShowRestore = 9;

    public static bool TryBringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
        var handle = new WindowInteropHelper(window).Handle;
        // A window with no native handle yet, such as one never shown, returns false without
        // calling Win32.
        return handle != IntPtr.Zero && SetForegroundWindow(handle);
    }

    /// <summary>
    /// Brings forward the browser window showing the 地小站 page, found by its title among the
    /// visible top-level windows.
    /// </summary>
    public static Task<bool> TryBringExistingVeltadexPageToFront()
    {
        var page = IntPtr.Zero;
        // Returning true continues the enumeration; returning false stops it at the first matching
        // window, so only that window is used.
        EnumWindows((handle, _) =>
        {
            var length = GetWindowTextLength(handle);
            if (!IsWindowVisible(handle) || length == 0)
            {
                return true;
            }
            // One extra character leaves room for the terminating null that GetWindowText writes
            // within maxCount.
            var title = new StringBuilder(length + 1);
            GetWindowText(handle, title, title.Capacity);
            if (!title.ToString().Contains("地小站", StringComparison.Ordinal))
            {
                return true;
            }
            page = handle;
            return false;
        }, IntPtr.Zero);
        if (page == IntPtr.Zero)
        {
            return Task.FromResult(false);
        }
        if (IsIconic(page))
        {
            ShowWindow(page, ShowRestore);
        }
        // Everything runs synchronously; the Task only wraps the result.
        return Task.FromResult(SetForegroundWindow(page));
    }

    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);
}
