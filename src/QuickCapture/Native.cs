/*
 * Wraps the Win32 and DWM calls used by the capture flow: screen metrics, window placement, key
 * state, hotkeys, title-bar attributes and window enumeration. VisibleWindows returns frame
 * rectangles in enumeration order, skipping hidden, minimized, untitled and cloaked windows. Grab
 * copies a screen region into a frozen WPF bitmap.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

// CA1416(Win32 API의 Windows 정의 적용)은 비-Windows 플랫폼에서도 경고를 띄우므로, 이 파일 전체에서
// Windows 전용 API를 빌드 시 경고 없이 사용한다.
#pragma warning disable CA1416

namespace QuickCapture;

internal static class Native
{
    #region Capture

    /// <summary>
    /// Sequential layout makes the struct match the native left, top, right, bottom rectangle that
    /// the DWM call fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int L, T, R, B; }

    private delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("user32")] private static extern bool EnumWindows(EnumProc p, IntPtr l);
    [DllImport("user32")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32")] private static extern int GetWindowTextLength(IntPtr h);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int n);
    [DllImport("user32")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("dwmapi")]
    private static extern int DwmGetWindowAttribute(IntPtr h, int a, out RECT r, int s);
    [DllImport("dwmapi")]
    private static extern int DwmGetWindowAttribute(IntPtr h, int a, out int v, int s);
    [DllImport("dwmapi")]
    private static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int s);
    [DllImport("user32")]
    public static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
    [DllImport("user32")]
    public static extern bool UnregisterHotKey(IntPtr h, int id);

    public static (int X, int Y, int W, int H) VirtualScreen() => (
        GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));

    public static void Place(Window w, int x, int y, int cw, int ch)
    {
        SetWindowPos(new System.Windows.Interop.WindowInteropHelper(w).Handle, new IntPtr(-1), x, y, cw, ch, 0);
    }
    /// <summary>
    /// The high bit of GetAsyncKeyState's result is set while the key is held down at the moment of
    /// the call.
    /// </summary>
    public static bool EscDown() => (GetAsyncKeyState(0x1B) & 0x8000) != 0;
    public static void Foreground(Window w) => SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(w).Handle);

    public static void DarkTitle(Window w)
    {
        var v = 1;
        DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(w).Handle, 20, ref v, sizeof(int));
        // Also disables transitions, so dialogs get both effects from one call.
        NoAnim(w);
    }

    public static void NoAnim(Window w)
    {
        var v = 1; // DWMWA_TRANSITIONS_FORCEDISABLED
        DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(w).Handle, 3, ref v, sizeof(int));
    }

    private static bool IsPopup(IntPtr h)
    {
        // A 64-character buffer holds at most 63 characters, which is enough for the two short
        // class names compared below.
        var sb = new System.Text.StringBuilder(64); GetClassName(h, sb, 64);
        var cls = sb.ToString();
        return cls is "tooltips_class32" or "#32768"; // 툴팁·우클릭 메뉴는 창 제목이 없어 예외
    }

    /// <summary>최상단층부터 보이는 모든 창의 실제 윤곽 (DWM).</summary>
    public static List<Rect> VisibleWindows()
    {
        var list = new List<Rect>();
        EnumWindows((h, _) =>
        {
            // Returning true continues enumeration, so each filter skips a single window rather
            // than stopping the walk.
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            if (GetWindowTextLength(h) == 0 && !IsPopup(h)) return true;
            DwmGetWindowAttribute(h, 14 /*CLOAKED*/, out int cloaked, 4);
            if (cloaked != 0) return true;
            // A nonzero HRESULT means the bounds are unavailable, so the window is skipped;
            // extended frame bounds leave out the invisible resize border that plain window
            // rectangles include.
            if (DwmGetWindowAttribute(h, 9 /*EXTENDED_FRAME_BOUNDS*/, out RECT r, Marshal.SizeOf<RECT>()) != 0)
                return true;
            // Rectangles of 1 pixel or less in either dimension are dropped, e.g. 0x0
            // placeholders; the native pixel coordinates go into the WPF Rect unchanged.
            if (r.R - r.L > 1 && r.B - r.T > 1)
                list.Add(new Rect(r.L, r.T, r.R - r.L, r.B - r.T));
            return true; // 목록은 최상단→하단 순서
        }, IntPtr.Zero);
        return list;
    }

    public static BitmapSource Grab(int x, int y, int w, int h)
    {
        // The 32bppRgb layout has an unused fourth byte, which matches WPF's Bgr32, so the locked
        // buffer can be passed straight to BitmapSource.Create.
        using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(w, h));
        var d = bmp.LockBits(
            new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);
        try
        {
            // The buffer size is stride times height, e.g. width 1920 gives a stride of 7680 bytes
            // and 1920x1080 gives 8,294,400 bytes; Create copies the pixels, so the bitmap can be
            // unlocked and disposed afterwards.
            var src = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null,
                d.Scan0, d.Stride * h, d.Stride);
            // Freezing makes the bitmap read-only and usable from other threads.
            src.Freeze();
            return src;
        }
        finally { bmp.UnlockBits(d); }
    }
    #endregion
}
