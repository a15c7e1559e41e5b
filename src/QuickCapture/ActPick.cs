/*
 * Shows a dropdown-like box with the name of the current action. A left click builds a new menu
 * from Options and checks the current action. Choosing a different action stores it, repaints the
 * box and calls Changed. Each menu is disposed after it closes, so a new one is built on every
 * click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QuickCapture {

// 단축키가 하는 일을 고르는 칸. 누르면 고를 수 있는 일을 메뉴로 보여 줌.
class ActPick : UiBase {
  public Action<string> Changed;
  public Func<List<string>> Options;
  public string Act = "now";

  public ActPick() : base(true) { AccessibleRole = AccessibleRole.ComboBox; }

  protected override void OnClick(EventArgs e) {
    base.OnClick(e);
    var me = e as MouseEventArgs;
    // A click without MouseEventArgs, such as one from the keyboard, still opens the menu; only
    // non-left mouse buttons are ignored.
    if (me != null && me.Button != MouseButtons.Left) return;
    if (Options == null) return;
    ContextMenuStrip menu = Menus.Make();
    foreach (string o in Options()) {
      ToolStripMenuItem it = Menus.Item(Binds.Name(o), (s, ev) => {
        // Choosing the action that is already selected does nothing, so Changed fires only on a
        // real change.
        if (o == Act) return;
        Act = o; Invalidate();
        if (Changed != null) Changed(o);
      });
      it.Checked = o == Act;
      menu.Items.Add(it);
    }
    // Disposal is posted with BeginInvoke so it runs after the menu has finished closing.
    menu.Closed += (s, ev) => { var mm = (ContextMenuStrip)s; BeginInvoke(new Action(() => mm.Dispose())); };
    menu.Show(this, new Point(0, Height + T.P(4)));
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(Back); T.Smooth(g);
    var r = new RectangleF(0, 0, Width - 1, Height - 1);
    T.Fill(g, r, T.P(8), hover ? T.Hover : T.Surface2);
    T.Stroke(g, r, T.P(8), T.Line, 1f);
    int pad = T.P(12), arrow = T.P(10);
    T.Draw(g, Binds.Name(Act), T.Body, T.Text, new Rectangle(pad, 0, Width - pad * 2 - arrow - T.P(6), Height), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    float cx = Width - pad - arrow / 2f, cy = Height / 2f;
    using (SolidBrush b = new SolidBrush(T.Muted))
      g.FillPolygon(b, new[] { new PointF(cx - arrow / 2f, cy - T.P(2)), new PointF(cx + arrow / 2f, cy - T.P(2)), new PointF(cx, cy + T.P(4)) });
    Ring(g, r, T.P(8), T.Gold);
  }

  public override string Overflow() {
    // The allowed width subtracts both paddings and T.P(16) for the arrow and its gap, close to
    // the text box that OnPaint uses.
    return UiBase.Over("하는 일", Binds.Name(Act), T.Body, Width - T.P(12) * 2 - T.P(16));
  }
}
}
