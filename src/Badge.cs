/*
 * Shows a monitor's number large in the middle of that screen for two seconds, in gold with a gold
 * frame when that screen is the chosen capture target.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuickCapture;

// 모니터 번호. 그 화면 한복판에 2초 떠 있음. 고른 화면이면 금색.
class Badge : FloatForm {
  readonly int n;
  readonly bool sel;
  readonly Timer t = new Timer { Interval = 2000 };

  public Badge(Screen screen, int number, bool selected) {
    n = number; sel = selected;
    Size = new Size(T.P(160), T.P(160));
    Rectangle r = screen.Bounds;
    Location = new Point(r.Left + (r.Width - Width) / 2, r.Top + (r.Height - Height) / 2);
    t.Tick += (s, e) => Close();
    t.Start();
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(T.Surface);
    T.Draw(g, n.ToString(), T.F(72f, true), sel ? T.Gold : T.Text, ClientRectangle,
      TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    int k = sel ? T.P(3) : 1;
    using (Pen p = new Pen(sel ? T.Gold : T.Line, k)) g.DrawRectangle(p, k / 2, k / 2, Width - k, Height - k);
  }

  protected override void Dispose(bool d) { if (d) t.Dispose(); base.Dispose(d); }
}
