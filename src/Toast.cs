/*
 * A small notice at the bottom right of the primary screen's working area: a thumbnail of the shot
 * and a line of text. It closes itself after 3 seconds; a click opens the saved file and closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using QuickCapture;

// 찍은 뒤 작은 알림. 3초 뒤 닫힘, 누르면 그림 열기.
class Toast : FloatForm {
  const string SUB = "누르면 열어요";
  readonly Image thumb;                  // 부른 쪽이 원본을 바로 버리므로 따로 가짐
  readonly string path, text;
  readonly Timer t = new Timer { Interval = 3000 };

  public Toast(Image shot, string path, string text) {
    thumb = Shot.Thumb(shot, T.P(96)); this.path = path; this.text = text;
    Cursor = Cursors.Hand;
    int pad = T.P(12), tw = Math.Min(T.P(280), Math.Max(T.Measure(text, T.BodyB).Width, T.Measure(SUB, T.Small).Width));
    int w = pad + T.P(96) + pad + tw + pad, h = pad + T.P(54) + pad;
    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
    Bounds = new Rectangle(wa.Right - w - T.P(16), wa.Bottom - h - T.P(16), w, h);
    t.Tick += (s, e) => Close();
    t.Start();
  }

  protected override void OnClick(EventArgs e) {
    base.OnClick(e);
    try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    Close();
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(T.Surface); T.Smooth(g);
    int pad = T.P(12), lb = T.LineH(T.BodyB), ls = T.LineH(T.Small);
    var box = new RectangleF(pad, pad, T.P(96), T.P(54));
    using (var b = new SolidBrush(Color.FromArgb(10, 12, 17))) g.FillRectangle(b, box);
    g.DrawImage(thumb, T.FitIn(thumb.Size, box));
    int x = pad * 2 + T.P(96), y = (Height - lb - T.P(2) - ls) / 2;
    TextFormatFlags f = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
    T.Draw(g, text, T.BodyB, T.Text, new Rectangle(x, y, Width - x - pad, lb), f);
    T.Draw(g, SUB, T.Small, T.Muted, new Rectangle(x, y + lb + T.P(2), Width - x - pad, ls), f);
    using (Pen p = new Pen(T.Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
  }

  protected override void Dispose(bool d) { if (d) { t.Dispose(); thumb.Dispose(); } base.Dispose(d); }
}
