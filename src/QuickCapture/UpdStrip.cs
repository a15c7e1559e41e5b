/*
 * Shows a banner docked at the top of its parent, with the update button and the later button
 * aligned right. Say stores the message, also uses it as the accessible name, and lays the buttons
 * out again. The message is drawn in whatever width the buttons leave.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickCapture {

// 새 버전이 있을 때 창 위에 뜨는 안내 줄.
class UpdStrip : Panel {
  public readonly Btn Go = new Btn("지금 업데이트", true);
  public readonly Btn Later = new Btn("나중에", false);
  string text = "";

  public UpdStrip() {
    DoubleBuffered = true;
    BackColor = T.Surface;
    Dock = DockStyle.Top;
    Visible = false;
    ResizeRedraw = true;
    Controls.Add(Later);
    Controls.Add(Go);
  }

  public void Say(string t) {
    text = t;
    AccessibleName = t;
    Arrange();
    Invalidate();
  }

  public void Arrange() {
    Height = T.P(56);
    Go.Fit(); Later.Fit();
    int y = (Height - Go.Height) / 2;
    // Go sits T.P(24) from the right edge, and Later sits T.P(8) to its left, both centred
    // vertically in the strip.
    Go.Location = new Point(Width - T.P(24) - Go.Width, y);
    Later.Location = new Point(Go.Left - T.P(8) - Later.Width, y);
  }

  protected override void OnResize(EventArgs e) {
    base.OnResize(e);
    // Layout waits until the handle exists, so early resizes during construction do nothing.
    if (IsHandleCreated) Arrange();
  }

  Rectangle TextR {
    get {
      // When Later is hidden, the text may run up to Go; the width never drops below 10.
      int right = (Later.Visible ? Later.Left : Go.Left) - T.P(12);
      int left = T.P(24);
      return new Rectangle(left, 0, Math.Max(10, right - left), Height - 1);
    }
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(T.Surface); T.Smooth(g);
    Rectangle r = TextR;
    int lh = T.LineH(T.BodyB);
    T.Draw(g, text, T.BodyB, T.Text, new Rectangle(r.X, (Height - lh) / 2, r.Width, lh), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    using (Pen p = new Pen(T.Line)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
  }

  public string Overflow() {
    // The result is null when the text fits, with one pixel of slack; otherwise it is a message
    // carrying the full text.
    if (T.Measure(text, T.BodyB).Width <= TextR.Width + 1) return null;
    return "새 버전 안내 글 넘침: " + text;
  }
}
}
