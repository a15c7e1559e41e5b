/*
 * Keeps a list of floating windows that Native.Exclude did not accept, so a capture can hide them
 * first and show them again afterwards. Every FloatForm adds itself once its handle exists.
 * FloatForm gives all of them a borderless, topmost window that does not take focus when shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuickCapture {
// 화면 찍기 때 잠깐 숨기는 띄우기 창(동그라미·보기기)과, 만들어지며 다는 공통 모양.

static class Overlay {
  static readonly List<Form> noEx = new List<Form>();
  static readonly List<Form> hidden = new List<Form>();

  public static void Add(Form f) {
    // A true result from Native.Exclude keeps the window off the list, so HideForGrab never
    // touches it; only windows it rejects are tracked.
    if (Native.Exclude(f.Handle)) return;
    noEx.Add(f);
    f.FormClosed += (s, e) => noEx.Remove(f);
  }
  public static bool HideForGrab() {
    hidden.Clear();
    // Looping over a copy lets the list change during the loop without throwing; hidden remembers
    // exactly which windows this call took down.
    foreach (var f in noEx.ToArray()) if (!f.IsDisposed && f.Visible) { f.Hide(); hidden.Add(f); }
    if (hidden.Count == 0) return false;
    // DoEvents and the 80 ms pause let the hidden windows leave the screen before the caller grabs
    // it; when nothing was visible the pause is skipped and false is returned.
    Application.DoEvents();
    System.Threading.Thread.Sleep(80);
    return true;
  }
  public static void Restore() {
    // Only the windows taken down by the last HideForGrab come back, so each Restore belongs after
    // one HideForGrab.
    foreach (var f in hidden) if (!f.IsDisposed) f.Show();
    hidden.Clear();
  }
}

// 포커스를 가져가지 않고 늘 위에 뜨는 테두리 없는 창. 뜨는 창은 다 이걸로 만든다.
class FloatForm : Form {
  public FloatForm() {
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false; TopMost = true;
    StartPosition = FormStartPosition.Manual;
    DoubleBuffered = true;
    BackColor = T.Surface;
  }
  protected override CreateParams CreateParams {
    get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080; return p; }  // 포커스 안 가져감 | 창 목록에서 숨김
  }
  protected override bool ShowWithoutActivation { get { return true; } }
  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    Native.DarkFrame(Handle);
    Overlay.Add(this);
  }
}
}
