/*
 * Declares the Win32 calls, constants and structures the program uses to register global hotkeys,
 * find and measure windows, draw the mouse cursor, follow window events, and set window frame and
 * capture behaviour. A few helpers are built on top of them. Mine and ClassOf identify a window by
 * its owning process and its class name, Exclude asks for a window to be left out of screen
 * captures, and DarkFrame darkens a window frame.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

static class Native
{
    /// <summary>
    /// These are the modifier bits for RegisterHotKey. Hotkey.Parse ORs them together, so
    /// Ctrl+Shift gives 6.
    /// </summary>
    public const uint MOD_ALT = 1;
    public const uint MOD_CTRL = 2;
    public const uint MOD_SHIFT = 4;
    public const uint MOD_WIN = 8;
    /// <summary>
    /// MOD_NOREPEAT is a separate flag ORed with the modifiers so that holding the keys down does
    /// not resend the hotkey.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// WM_HOTKEY is the message a registered hotkey posts to its window. WM_DPICHANGED arrives when
    /// the window's display scale changes.
    /// </summary>
    public const int WM_HOTKEY = 0x0312;
    public const int WM_DPICHANGED = 0x02E0;
    public const int CURSOR_SHOWING = 1;
    public const int DI_NORMAL = 3;
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h, int id);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    public static extern int SetWindowTheme(IntPtr h, string app, string id);

    // 표시 배율이 높은 화면에서 또렷하게 그리고 창을 옳은 자리에 놓기 위해
    [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr h);

    [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO ci);
    [DllImport("user32.dll")] public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int w, int h, int step, IntPtr brush, int flags);
    [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr o);

    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr h, uint affinity);
    /// <summary>
    /// Native code keeps only a pointer to a delegate passed to SetWinEventHook, so the caller must
    /// hold a reference to it until UnhookWinEvent.
    /// </summary>
    public delegate void WinEventProc(IntPtr hook, uint ev, IntPtr h, int obj, int child, uint thread, uint time);
    [DllImport("user32.dll")] public static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr mod, WinEventProc proc, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")] public static extern bool UnhookWinEvent(IntPtr hook);

    // 이 프로그램의 창인지
    public static bool Mine(IntPtr h)
    {
        // The window's owning process id is compared with this process's id, so a window created
        // by any thread of the program counts.
        uint pid;
        GetWindowThreadProcessId(h, out pid);
        return pid == (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
    }

    public static string ClassOf(IntPtr h)
    {
        // Class names longer than the 256-character buffer come back cut to fit.
        var sb = new StringBuilder(256);
        GetClassName(h, sb, sb.Capacity);
        return sb.ToString();
    }

    // 화면 찍기에서 이 창을 빼 달라고 해요 (WDA_EXCLUDEFROMCAPTURE). 된 때만 true.
    public static bool Exclude(IntPtr h) { return SetWindowDisplayAffinity(h, 0x11); }

    public static void DarkFrame(IntPtr h)
    {
        // Windows 10·11: 창 틀을 본문과 같은 까만색으로 맞춰요
        try
        {
            // The returned HRESULTs are ignored, so a value the system rejects just leaves the
            // frame as it was.
            int on = 1; DwmSetWindowAttribute(h, 20, ref on, 4);          // DWMWA_USE_IMMERSIVE_DARK_MODE
            int round = 2; DwmSetWindowAttribute(h, 33, ref round, 4);    // DWMWA_WINDOW_CORNER_PREFERENCE
        }
        catch { /* 이 값을 모르는 Windows 에서는 건너뛰어요 */ }
    }

    /// <summary>
    /// Sequential layout keeps the fields in the order the native structure expects: left, top,
    /// right, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int L, T, R, B; }

    /// <summary>
    /// cbSize must be set to the structure's marshalled size before GetCursorInfo is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO { public int cbSize; public int flags; public IntPtr hCursor; public POINT pt; }

    /// <summary>
    /// GetIconInfo creates the hbmMask and hbmColor bitmaps, and the caller frees them with
    /// DeleteObject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO { public bool fIcon; public int xHot; public int yHot; public IntPtr hbmMask; public IntPtr hbmColor; }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }
}
