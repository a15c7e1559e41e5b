/*
 * Shows a status strip pinned to the bottom-right corner of the primary screen's working area.
 * SetMain sets the steady text and whether it should stay up, and Flash swaps in a temporary
 * message for a given number of milliseconds. Every change goes through Sync, which decides
 * visibility, resizes the strip to its text and requests a repaint. OnPaint draws a gold dot while
 * flashing and a green one otherwise, and shows the SUB hint only in steady mode.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuickCapture {

// 화면 오른쪽 아래에 떠 있는 상태 줄. 누르면 Clicked를 보냄. 알림은 잠깐 [흘림]으로 바꿔 보임.
class Pill : FloatForm {
  const string SUB = "누르면 끄기";                 // 알림 흘림(flash) 중에는 이 보조 글이 안 보임

  [DllImport("user32.dll")]
  static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint fl);

  string main = "";                      // 평소에 보이는 것
  string flash;                          // 알림 흘림 — 잠깐 바뀌어 보이는 것
  bool wanted;
  readonly Timer ft = new Timer();

  public Action Clicked;                 // 누르면 보냄
  public int Flashes;                    // 지금껏 흘린 횟수

  public Pill() {
    Cursor = Cursors.Hand;
    // The timer stops itself so each flash ends once; Sync then falls back to the main text or
    // hides the strip.
    ft.Tick += (s, e) => { ft.Stop(); flash = null; Sync(); };
    Click += (s, e) => { if (Clicked != null) Clicked(); };
  }

  public bool Wanted { get { return wanted; } }
  public string ShownText { get { return flash ?? main; } }
  public bool Flashing { get { return flash != null; } }

  // want가 참이고 글이 있을 때만 늘 보인다. 그 밖에는 흘림으로만.
  public void SetMain(string s, bool want) { main = s ?? ""; wanted = want; Sync(); }

  public void Flash(string s, int ms) {
    flash = s; Flashes++;
    // Restarting the timer lets a new flash replace the current one and get its full duration.
    ft.Stop(); ft.Interval = ms; ft.Start();
    Sync();
  }

  // 다른 띄우기 창에 가려지지 않도록 줄을 다시 위로
  public void Raise() {
    if (IsHandleCreated && Visible) SetWindowPos(Handle, (IntPtr)(-1), 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001);  // 활성화 안 함 / 안 옮김 / 크기 안 바꿈
  }

  public void Sync() {
    // The strip shows while flashing or when the main text is wanted and not empty; for example,
    // SetMain("", true) hides it.
    bool show = flash != null || (wanted && main != "");
    if (!show) { if (Visible) Hide(); return; }
    string s = flash ?? main;
    int dot = T.P(8), pad = T.P(14);
    // The width adds both paddings, the dot and its gap to the measured text. It adds room for SUB
    // only when not flashing, which matches what OnPaint draws.
    int w = pad + dot + T.P(10) + T.Measure(s, T.BodyB).Width + (flash == null ? T.P(12) + T.Measure(SUB, T.Small).Width : 0) + pad;
    int h = T.P(36);
    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
    // The width is capped at the working-area width minus T.P(32), so the strip stays on screen
    // with a margin.
    w = Math.Min(w, wa.Width - T.P(32));
    // The strip sits T.P(16) in from the right and bottom edges of the working area.
    Bounds = new Rectangle(wa.Right - w - T.P(16), wa.Bottom - h - T.P(16), w, h);
    Invalidate();
    if (!Visible) Show();                // 이미 보이는 창은 다시 띄우지 않음
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(T.Surface); T.Smooth(g);
    int pad = T.P(14), dot = T.P(8);
    using (SolidBrush b = new SolidBrush(flash != null ? T.Gold : T.Green))
      g.FillEllipse(b, pad, (Height - dot) / 2f, dot, dot);
    int tx = pad + dot + T.P(10);
    int right = Width - pad;
    if (flash == null) {
      int sw = T.Measure(SUB, T.Small).Width;
      T.Draw(g, SUB, T.Small, T.Muted, new Rectangle(right - sw, 0, sw + 1, Height), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
      // SUB's width is reserved first, so the main text gets only what is left and long text ends
      // in an ellipsis instead of overlapping.
      right -= sw + T.P(12);
    }
    T.Draw(g, flash ?? main, T.BodyB, T.Text, new Rectangle(tx, 0, right - tx, Height), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    using (Pen p = new Pen(T.Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
  }

  protected override void Dispose(bool d) { if (d) ft.Dispose(); base.Dispose(d); }
}
}
