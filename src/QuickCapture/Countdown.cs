/*
 * Shows a square window centred on the given screen that counts seconds down. After it is shown, a
 * one-second timer lowers the number and repaints. On reaching zero it closes the window and then
 * runs done. Cancel stops the timer and closes the window without running done.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickCapture {

// 카운트다운 숫자. 화면 한복판에 뜨고 0이 되면 닫고 done을 부름.
class Countdown : FloatForm {
  int left;
  readonly Timer t = new Timer { Interval = 1000 };
  readonly Action done;
  public Countdown(Rectangle screen, int sec, Action done) {
    left = sec; this.done = done;
    Size = new Size(T.P(168), T.P(168));
    Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2);
    t.Tick += (s, e) => {
      left--;
      // Because of <= 0, a start of 1 or less finishes on the first tick. A start of 3 shows 3, 2
      // and 1, and done runs three seconds after the window is shown.
      if (left <= 0) { t.Stop(); Close(); if (this.done != null) this.done(); }
      else Invalidate();
    };
  }
  public int SecondsLeft { get { return left; } }
  public void Cancel() { t.Stop(); Close(); }
  /// <summary>
  /// The timer starts in OnShown rather than the constructor, so the first second counts from when
  /// the number is visible.
  /// </summary>
  protected override void OnShown(EventArgs e) { base.OnShown(e); t.Start(); }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(T.Surface);
    Font big = T.F(72f, true);
    int hNum = T.LineH(big), hSub = T.LineH(T.Small), gap = T.P(4);
    // y0 centres the number, the gap and the label as one block within the window's height.
    int y0 = (Height - hNum - gap - hSub) / 2;
    TextFormatFlags center = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
    T.Draw(g, left.ToString(), big, T.Gold, new Rectangle(0, y0, Width, hNum), center);
    T.Draw(g, "초 뒤 찍어요", T.Small, T.Muted, new Rectangle(0, y0 + hNum + gap, Width, hSub), center);
    using (Pen p = new Pen(T.Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
  }
  protected override void Dispose(bool d) { if (d) t.Dispose(); base.Dispose(d); }
}
}
