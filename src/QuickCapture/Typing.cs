/*
 * Decides whether the focused control in the foreground window takes typed text. Why answers at
 * once from the caret and the window class. Otherwise Why uses the last UI Automation reading, but
 * only if that reading is about the same control and under 1.5 seconds old. Run starts the polling
 * thread that takes those readings. Run also adds a focus-change event hook that makes the current
 * reading stale and wakes the thread. The reading fields are shared between threads and are read
 * and written together under sync.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;

namespace QuickCapture {

// 포커스가 있는 곳이 글을 적는 칸인지 살핌. 캐럿, 창 클래스, UI 자동화 순으로 본다.
// UI 자동화는 느리므로 별도 스레드에서 읽어 두고, 여기서는 그 결과만 씀.
static class Typing {
  static volatile bool uiaTyping;      // UIA said the focused element accepts typed text
  static IntPtr uiaFocus;              // ...and this was the control it was looking at
  /// <summary>
  /// This is the TickCount at which the reading was taken; the focus hook sets it 1.5 seconds back
  /// so Why treats the old reading as stale.
  /// </summary>
  static int uiaTick;
  static readonly object sync = new object();

  [StructLayout(LayoutKind.Sequential)]
  struct GUITHREADINFO {
    public int cbSize, flags;
    public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
    public Native.RECT rc;
  }
  [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint tid, ref GUITHREADINFO gi);

  // The window that actually owns the focus.
  static IntPtr FocusOf(IntPtr fg, out bool caret) {
    uint pid;
    uint tid = Native.GetWindowThreadProcessId(fg, out pid);
    var gi = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
    // If GetGUIThreadInfo fails, the foreground window itself is used with no caret.
    if (!GetGUIThreadInfo(tid, ref gi)) { caret = false; return fg; }
    caret = gi.hwndCaret != IntPtr.Zero;
    // When the thread reports no focused window, the foreground window stands in for it.
    return gi.hwndFocus != IntPtr.Zero ? gi.hwndFocus : fg;
  }

  // Returns what made us think the focused control is a text field — "caret", "edit" or "uia" — or null.
  public static string Why(IntPtr fg) {
    if (fg == IntPtr.Zero) return null;
    bool caret;
    IntPtr focus = FocusOf(fg, out caret);
    if (caret) return "caret";
    string cls = Native.ClassOf(focus).ToLowerInvariant();
    // The class names match as lowercase substrings, so a class such as RichEdit20W counts as an
    // edit.
    if (cls.Contains("edit") || cls.Contains("scintilla") || cls.Contains("textbox")) return "edit";
    // The difference of two TickCount values stays correct when the counter wraps, because int
    // subtraction wraps the same way.
    lock (sync) return uiaTyping && uiaFocus == focus && Environment.TickCount - uiaTick < 1500 ? "uia" : null;
  }

  public static volatile bool Active;
  public static IntPtr TestTarget;     // automated tests only: read this window even though it is one of ours
  static Thread th;
  static readonly AutoResetEvent kick = new AutoResetEvent(false);
  static volatile bool kicked;
  static IntPtr focusHook;
  static Native.WinEventProc focusProc;// 훅에 넘긴 대리자를 GC가 치우지 않도록 필드에 남김

  public static void Run(bool on) {
    Active = on;
    if (on && th == null) { th = new Thread(Loop) { IsBackground = true, Name = "글쓰기 살핌" }; th.SetApartmentState(ApartmentState.MTA); th.Start(); }
    // 포커스가 바뀔 때마다 앞서 읽은 것을 버리고 곧바로 다시 읽게 함
    if (on && focusHook == IntPtr.Zero) {
      focusProc = (h, ev, hwnd, obj, child, thr, time) => { lock (sync) uiaTick = Environment.TickCount - 1500; kicked = true; kick.Set(); };
      focusHook = Native.SetWinEventHook(0x8005, 0x8005, IntPtr.Zero, focusProc, 0, 0, 2);
    } else if (!on && focusHook != IntPtr.Zero) { Native.UnhookWinEvent(focusHook); focusHook = IntPtr.Zero; }
  }

  static void Loop() {
    IntPtr lastFocus = IntPtr.Zero; int lastAt = 0;
    while (true) {
      // The wait is up to 90 ms while active and 400 ms while not, and it ends sooner when the
      // focus hook sets kick.
      kick.WaitOne(Active ? 90 : 400);
      if (!Active) { lastFocus = IntPtr.Zero; continue; }
      // An exception during a reading skips that round and leaves the previous reading in place.
      try {
        IntPtr fg = Native.GetForegroundWindow();
        if (fg == IntPtr.Zero) continue;
        // While one of our own windows is in front, the last reading stands.
        if (Native.Mine(fg) && fg != TestTarget) continue;
        bool caret;
        IntPtr focus = FocusOf(fg, out caret);
        // kicked is read and cleared together, so a focus change forces a fresh reading even when
        // the control is the same.
        bool changed = kicked; kicked = false;
        // Without a focus change, the same control is read again at most once every 250 ms.
        if (!changed && focus == lastFocus && Environment.TickCount - lastAt < 250) continue;
        bool ui = Editable(AutomationElement.FocusedElement);
        // All three fields are written under one lock, so Why never pairs a result with the wrong
        // control or time.
        lock (sync) { uiaTyping = ui; uiaFocus = focus; uiaTick = Environment.TickCount; }
        lastFocus = focus; lastAt = Environment.TickCount;
      } catch { }
    }
  }

  // Is the element one the user types into?
  static bool Editable(AutomationElement el) {
    if (el == null) return false;
    ControlType t = el.Current.ControlType;
    object pat;
    bool hasVal = el.TryGetCurrentPattern(ValuePattern.Pattern, out pat);
    bool ro = hasVal && ((ValuePattern)pat).Current.IsReadOnly;
    if (t == ControlType.Edit) return hasVal ? !ro : TextWritable(el, true);  // an edit without a Value pattern is judged by its TextPattern
    // A Document with a Value pattern is judged only by that pattern's read-only flag.
    if (t == ControlType.Document && hasVal) return !ro;
    // The remaining types count only if they have a writable Value pattern or a TextPattern
    // reported as not read-only; otherwise they are false.
    return (t == ControlType.Document || t == ControlType.Group || t == ControlType.Pane
            || t == ControlType.Custom || t == ControlType.ComboBox || t == ControlType.Text)
           && ((hasVal && !ro) || TextWritable(el, false));
  }
  static bool TextWritable(AutomationElement el, bool dflt) {
    // Word-style rich-edit controls report no Value pattern but carry a writable TextPattern.
    object tp;
    if (!el.TryGetCurrentPattern(TextPattern.Pattern, out tp)) return dflt;
    object ro = ((TextPattern)tp).DocumentRange.GetAttributeValue(TextPattern.IsReadOnlyAttribute);
    // A result that is not a bool, for example for a range that mixes read-only and writable text,
    // falls back to dflt.
    if (!(ro is bool)) return dflt;
    return !(bool)ro;
  }
}
}
