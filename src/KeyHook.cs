/*
 * Decides, for each low-level keyboard event, whether to swallow it and fire a mapped action.
 * Handle first settles key-ups and repeats through held. While the app's own window is listening,
 * it reports PrintScreen combos to OnListenKey. Otherwise it looks the key up in map with Shift
 * folded in, lets it pass while Ctrl, Alt or Win is held, and lets gated keys pass through OnPass
 * when a text field is active. A matched key goes to OnFire and is swallowed.
 */
using System;
using QuickCapture;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;

static partial class KeyHook {
  public static volatile bool Listening;
  static volatile Dictionary<int, string> map = new Dictionary<int, string>();
  static volatile HashSet<int> gated = new HashSet<int>();
  public static volatile bool LetterOn = true;
  public static volatile bool TypingPass = true;
  /// <summary>
  /// Virtual-key codes whose key-down was swallowed; their repeats and key-up are swallowed too,
  /// and Stop clears it.
  /// </summary>
  static readonly HashSet<uint> held = new HashSet<uint>();
  static readonly LLHook hook = new LLHook(13, Handle);
  [StructLayout(LayoutKind.Sequential)]
  struct KBDLLHOOKSTRUCT { public uint vk, scan, flags, time; public IntPtr extra; }
  public static System.Action<string> OnFire, OnListenKey;
  public static System.Action<int,string> OnPass; // gate vk, reason
  public static bool On { get { return hook.On; } }
  public static void Set(Dictionary<int, string> m, HashSet<int> g) { map = m; gated = g; }
  public static bool Start() { return hook.Start(); }
  public static void Stop() { hook.Stop(); held.Clear(); }
  static bool Down(int vk) { return (Native.GetAsyncKeyState(vk) & 0x8000) != 0; }

  static bool Handle(IntPtr w, IntPtr l) {
    KBDLLHOOKSTRUCT k = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(KBDLLHOOKSTRUCT));
    int m = w.ToInt32();
    // 0x100 and 0x104 are key-down and system key-down, 0x101 and 0x105 the matching key-ups.
    bool dn = m == 0x100 || m == 0x104, up = m == 0x101 || m == 0x105;
    // swallow the key-up for anything we swallowed the down for
    if (up) return held.Remove(k.vk);
    if (!dn) return false;
    if (held.Contains(k.vk)) return true; // auto-repeat
    // record-key sheet: own PrintScreen only, any modifiers
    if (Listening && k.vk == 0x2C && Native.Mine(Native.GetForegroundWindow())) {
      string combo = (Down(0x11) ? "Ctrl+" : "") + (Down(0x10) ? "Shift+" : "")
        + (Down(0x12) ? "Alt+" : "") + "PrintScreen";
      if (OnListenKey != null) OnListenKey(combo);
      held.Add(k.vk);
      return true;
    }
    Dictionary<int, string> map = KeyHook.map;
    if (map.Count == 0) return false;
    // modifier chord kills plain letters
    if (Down(0x11) || Down(0x12) || Down(0x5B) || Down(0x5C)) return false;
    // With Shift held, vk 0x41 becomes 0x10041, so Shift+A and A are separate map entries.
    int mapKey = (int)k.vk | (Down(0x10) ? 0x10000 : 0);
    string p;
    if (!map.TryGetValue(mapKey, out p)) return false;
    // while the own sheet is listening, mapped keys stay plain letters
    IntPtr fg = Native.GetForegroundWindow();
    if (Listening && Native.Mine(fg)) return false;
    if (gated.Contains(mapKey)) {
      if (!KeyHook.LetterOn) return false;
      // live text box -> pass through
      if (TypingPass) {
        string why = Typing.Why(fg);
        if (why != null) { var hp = OnPass; if (hp != null) hp(mapKey, why); return false; }
      }
    }
    // Added before firing so this key's auto-repeats and key-up are swallowed too.
    held.Add(k.vk);
    var f = KeyHook.OnFire;
    if (f != null) f(p);
    return true;
  }
}
