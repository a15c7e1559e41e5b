/*
 * Installs a low-level Windows hook of the given kind, with all events going to handler. Start
 * creates a background thread that installs the hook and then pumps messages. Start waits up to 3
 * seconds for that thread to report whether installing worked. Stop posts WM_QUIT to that thread,
 * which ends its loop so the thread unhooks.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuickCapture {

// 저수준 전역 훅. 훅은 그 훅을 건 스레드의 메시지 루프에서 불리므로, 메시지만 펌프하는
// 별도 스레드에서 건다. handler가 참을 돌려주면 그 이벤트를 삼킴.
class LLHook {
  delegate IntPtr Proc(int code, IntPtr w, IntPtr l);
  [StructLayout(LayoutKind.Sequential)]
  struct MSG { public IntPtr h; public uint msg; public IntPtr w, l; public uint time; public Native.POINT pt; }
  [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, Proc fn, IntPtr mod, uint tid);
  [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr h);
  [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
  [DllImport("user32.dll")] static extern int GetMessage(out MSG m, IntPtr h, uint min, uint max);
  [DllImport("user32.dll")] static extern bool PostThreadMessage(uint tid, uint msg, IntPtr w, IntPtr l);
  [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);

  readonly int kind;
  readonly Func<IntPtr, IntPtr, bool> handler;
  Thread th;
  uint tid;
  volatile IntPtr hook;
  Proc keep;                           // GC가 콜백을 못 모으게 붙들어 둠

  public LLHook(int kind, Func<IntPtr, IntPtr, bool> handler) { this.kind = kind; this.handler = handler; }
  public bool On { get { return hook != IntPtr.Zero; } }

  public bool Start() {
    // A second Start does not create another thread; it only reports whether the hook is
    // installed.
    if (th != null) return On;
    var ready = new ManualResetEvent(false);
    th = new Thread(() => {
      tid = GetCurrentThreadId();
      keep = (c, w, l) => {
        // Exceptions from handler are swallowed so the event still passes on, and negative codes
        // always go straight to CallNextHookEx.
        try { if (c >= 0 && handler(w, l)) return (IntPtr)1; } catch { }   // 삼킴 → CallNext를 안 불러 이벤트를 없앰
        return CallNextHookEx(IntPtr.Zero, c, w, l);
      };
      hook = SetWindowsHookEx(kind, keep, GetModuleHandle(null), 0);
      // ready is set before the failure check, so Start does not sit out the full 3 seconds when
      // installing fails.
      ready.Set();
      if (hook == IntPtr.Zero) return;
      MSG m; while (GetMessage(out m, IntPtr.Zero, 0, 0) > 0) { }
      UnhookWindowsHookEx(hook); hook = IntPtr.Zero;
    }) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
    th.Start();
    ready.WaitOne(3000);
    // No hook within the wait counts as failure, and clearing th lets a later Start try again.
    if (hook == IntPtr.Zero) { th = null; return false; }
    return true;
  }

  public void Stop() {
    if (th == null) return;
    PostThreadMessage(tid, 0x0012, IntPtr.Zero, IntPtr.Zero);    // WM_QUIT
    // Join waits at most 2 seconds, and hook is cleared here too so On reads false right away.
    th.Join(2000); th = null; hook = IntPtr.Zero;
  }
}
}
