/*
 * Covers the whole virtual screen with a frozen grab of it and lets the user drag a rectangle.
 * Outside the selection is dimmed, the selection is framed in gold with a "W × H" tag. Result is the
 * dragged rectangle in virtual-screen coordinates, or Rectangle.Empty after Esc or a right click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// 영역 고르기. 멈춘 화면 위에서 네모를 끌어 고름.
class RegionPicker : Form {
  readonly Rectangle v = Shot.Virtual();
  readonly Bitmap shot;
  Point a, b;
  bool down;
  public Rectangle Result;   // 가상 화면 좌표, 취소면 Empty

  public RegionPicker() {
    shot = Shot.Grab(v, false);
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false; TopMost = true;
    StartPosition = FormStartPosition.Manual;
    Bounds = v;
    DoubleBuffered = true;
    Cursor = Cursors.Cross;
  }

  Rectangle Sel {
    get { return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); }
  }

  protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { down = false; Close(); } }

  protected override void OnMouseDown(MouseEventArgs e) {
    // down is cleared so a later button-up cannot set Result after a cancel.
    if (e.Button == MouseButtons.Right) { down = false; Close(); }
    else if (e.Button == MouseButtons.Left) { a = b = e.Location; down = true; }
  }

  protected override void OnMouseMove(MouseEventArgs e) { if (down) { b = e.Location; Invalidate(); } }

  protected override void OnMouseUp(MouseEventArgs e) {
    if (!down || e.Button != MouseButtons.Left) return;
    down = false; b = e.Location;
    Rectangle r = Sel;
    // A click without a drag selects nothing; the picker stays open for another try.
    if (r.Width < 1 || r.Height < 1) { Invalidate(); return; }
    r.Offset(v.Location);
    Result = r;
    Close();
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.DrawImageUnscaled(shot, 0, 0);
    Rectangle r = Sel;
    bool on = down && r.Width > 0 && r.Height > 0;
    using (var dim = new Region(ClientRectangle))
    using (var br = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) {
      if (on) dim.Exclude(r);
      g.FillRegion(br, dim);
    }
    if (!on) return;
    // The 2 px frame lies just outside the selection, so the picked pixels stay undimmed and unframed.
    using (var f = new Region(Rectangle.Inflate(r, 2, 2)))
    using (var gb = new SolidBrush(T.Gold)) { f.Exclude(r); g.FillRegion(gb, f); }
    string s = r.Width + " × " + r.Height;
    Size sz = T.Measure(s, T.SmallB);
    int th = sz.Height + T.P(4);
    // The tag sits above the selection, or just inside its top edge near the screen top.
    var tr = new Rectangle(r.X, r.Y > th + T.P(6) ? r.Y - th - T.P(6) : r.Y + T.P(4), sz.Width + T.P(12), th);
    T.Smooth(g);
    T.Fill(g, tr, T.P(4), T.Gold);
    T.Draw(g, s, T.SmallB, T.Ink, tr, TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
  }

  protected override void Dispose(bool d) { if (d) shot.Dispose(); base.Dispose(d); }
}
