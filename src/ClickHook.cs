/*
 * The mouse twin of KeyHook: a low-level mouse hook that hands the screen point of every left-button
 * press to OnLeftDown and always lets the click through.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using QuickCapture;

static class ClickHook {
  public static Action<Point> OnLeftDown;   // 훅 스레드에서 불림
  static readonly LLHook hook = new LLHook(14, Handle);   // WH_MOUSE_LL
  public static bool On { get { return hook.On; } }
  public static bool Start() { return hook.Start(); }
  public static void Stop() { hook.Stop(); }

  static bool Handle(IntPtr w, IntPtr l) {
    // 0x201 is WM_LBUTTONDOWN; MSLLHOOKSTRUCT starts with its POINT pt.
    var f = OnLeftDown;
    if (w.ToInt32() == 0x201 && f != null) f(new Point(Marshal.ReadInt32(l), Marshal.ReadInt32(l, 4)));
    return false;
  }
}
