/*
 * Base class and concrete owner-drawn controls: buttons, text labels, a segmented picker, an
 * on/off row, a hotkey capture field and large action tiles. UiBase paints over the parent's
 * background colour and keeps hover and pressed state for subclasses to read while painting. It
 * also turns Enter or Space into a click and drops clicks from any mouse button but the left one.
 * Each subclass can answer Overflow with a message when its text is wider than the space it gets.
 * KeyChip hands captured keys to Hotkey.FromKeys and Hotkey.Safe and reports the outcome through
 * its Changed and Warn callbacks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// ---- 공통 뼈대 --------------------------------------------------------------
//  그리기로 그리는 조각들의 바탕이에요. 부모 창의 바탕색을 그대로 살리고,
//  마우스를 올리면 색이 바뀌는 걸 붙여요.
class UiBase : Control
{
    /// <summary>
    /// These are set by the mouse handlers below and read by subclasses when painting. Leaving the
    /// control clears both, so a press dragged outside does not stay drawn pressed.
    /// </summary>
    protected bool hover, down;

    public UiBase(bool focusable)
    {
        // Every paint redraws the whole control into a back buffer, and ResizeRedraw repaints it
        // whenever its size changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, focusable);
        TabStop = focusable;
        if (focusable) Cursor = Cursors.Hand;
    }

    protected Color Back { get { return Parent == null ? T.Bg : Parent.BackColor; } }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    /// <summary>
    /// Subclasses that return true let right and middle clicks through OnClick.
    /// </summary>
    protected virtual bool RightClick { get { return false; } }
    protected override void OnClick(EventArgs e)
    {
        MouseEventArgs m = e as MouseEventArgs;
        // Keyboard clicks arrive as plain EventArgs rather than MouseEventArgs, so they always
        // pass this filter.
        if (m != null && m.Button != MouseButtons.Left && !RightClick) return;
        base.OnClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Only controls with TabStop turn Enter or Space into a click. It is raised through
        // OnClick, so subclasses handle it the same way as a mouse click.
        if (TabStop && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space))
        { e.Handled = true; OnClick(EventArgs.Empty); }
        base.OnKeyDown(e);
    }

    // 키보드 초점이 있을 때만 테두리를 그려요
    protected void Ring(Graphics g, RectangleF r, float rad, Color c)
    {
        if (!Focused || !ShowFocusCues) return;
        // Insetting by 1.5 keeps the 2-pixel stroke inside r.
        RectangleF x = r; x.Inflate(-1.5f, -1.5f);
        T.Stroke(g, x, rad, c, 2) ;
    }
    protected void Ring(Graphics g, RectangleF r, float rad) { Ring(g, r, rad, T.Gold); }

    // 글이 틀 밖으로 넘치는지 검사 때 물어요. 넘치면 알림 글을, 아니면 null 을 돌려줘요.
    public virtual string Overflow() { return null; }
    protected static string Over(string what, string s, Font f, int w)
    {
        // There is one pixel of slack: with w at 100, text 101 wide passes and text 102 wide is
        // reported.
        int got = T.Measure(s, f).Width;
        if (got > w + 1) return what + " 글자 넘침: " + s;
        return null;
    }
}

// ---- 단추 -------------------------------------------------------------------
class Btn : UiBase
{
    /// <summary>
    /// A primary button gets a gold fill, dark text and no outline.
    /// </summary>
    public bool Primary;
    public int PadX = 32;

    public Btn(string text) : this(text, false) { }
    public Btn(string text, bool primary) : base(true)
    {
        Text = text; Primary = primary;
        AccessibleName = text; AccessibleRole = AccessibleRole.PushButton;
    }

    public int PrefW() { return T.Measure(Text, T.BodyB).Width + T.P(PadX); }
    /// <summary>
    /// After Fit the width equals PrefW, so Overflow finds nothing to report.
    /// </summary>
    public void Fit() { Size = new Size(PrefW(), T.P(36)); }
    /// <summary>
    /// Passes EventArgs.Empty, so it behaves like a keyboard click and is not filtered by UiBase.
    /// </summary>
    public void PerformClickTest() { OnClick(EventArgs.Empty); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Back);
        T.Smooth(g);
        Color fill = Primary ? (hover ? T.GoldHover : T.Gold) : (hover ? T.Hover : T.Surface2);
        // Pressing mixes whichever fill was chosen with T.Ink by 0.12.
        if (down) fill = T.Mix(fill, T.Ink, 0.12f);
        // Using Width-1 and Height-1 keeps the right and bottom edges of the outline inside the
        // control.
        RectangleF r = new RectangleF(0, 0, Width - 1, Height - 1);
        T.Fill(g, r, T.P(8), fill);
        if (!Primary) T.Stroke(g, r, T.P(8), T.Line, 1);
        T.Draw(g, Text, T.BodyB, Primary ? T.Ink : T.Text, ClientRectangle,
               TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        // On a gold button the ring uses T.Ink so it stands apart from the fill.
        Ring(g, r, T.P(8), Primary ? T.Ink : T.Gold);
    }

    public override string Overflow()
    {
        if (PrefW() <= Width + 1) return null;
        return "단추 글자 넘침: " + Text;
    }
}

// ---- 글 -------------------------------------------------------------------
class Txt : UiBase
{
    /// <summary>
    /// Fnt is a function, so Fit, painting and Overflow read the font each time they run.
    /// </summary>
    public Func<Font> Fnt;
    public Color Fore;
    public bool Wrap;

    public Txt(string s, Func<Font> f, Color c) : base(false) { Text = s; Fnt = f; Fore = c; }

    // 주어진 폭에 맞춰 크기를 정하고 높이를 돌려줘요
    public int Fit(int maxW)
    {
        Font f = Fnt();
        // Wrapped text takes the full maxW and grows in height. Single-line text takes its
        // measured width plus one, capped at maxW and never below 1. Example: maxW 200 with text
        // 250 wide gives width 200, which is drawn with an ellipsis and reported by Overflow.
        if (Wrap) Size = new Size(Math.Max(1, maxW), T.WrapH(Text, f, maxW));
        else
        {
            Size sz = T.Measure(Text, f);
            Size = new Size(Math.Max(1, Math.Min(maxW, sz.Width + 1)), sz.Height);
        }
        return Height;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Back);
        T.Draw(e.Graphics, Text, Fnt(), Fore, ClientRectangle,
               Wrap ? TextFormatFlags.WordBreak : (TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine));
    }

    public override string Overflow()
    {
        if (Wrap) return null;    // 여러 줄 글은 스스로 줄을 바꿔요
        return Over("글", Text, Fnt(), Width);
    }
}

// ---- 여럿 가운데 하나 골라요 ------------------------------------------------
class Seg : UiBase
{
    public string[] Items;
    /// <summary>
    /// idx is kept between 0 and Items.Length-1 by the constructor, Index and Pick.
    /// </summary>
    int idx;
    public Action<int> Changed;
    int hov = -1;

    public Seg(string[] items, int index) : base(true)
    {
        Items = items;
        // Example: with three items, an index of 5 becomes 2 and -1 becomes 0.
        idx = Math.Max(0, Math.Min(items.Length - 1, index));
    }

    /// <summary>
    /// Setting Index repaints but does not call Changed, which only user picks trigger.
    /// </summary>
    public int Index { get { return idx; } set { idx = Math.Max(0, Math.Min(Items.Length - 1, value)); Invalidate(); } }

    int ItemW(int i) { return T.Measure(Items[i], T.BodyB).Width + T.P(24); }

    // 글이 다 들어가는 폭
    public int PrefW()
    {
        int m = 0;
        for (int i = 0; i < Items.Length; i++) m = Math.Max(m, ItemW(i));
        // Rect splits the width evenly, so every slot is given the widest item's width, plus
        // T.P(4) of padding on each side. Example: item widths 60 and 80 give 2×80 plus twice
        // T.P(4).
        return m * Items.Length + T.P(4) * 2;
    }

    RectangleF Rect(int i)
    {
        float pad = T.P(4);
        // Slots are equal slices of the width left after the padding on each side.
        float w = (Width - pad * 2) / Items.Length;
        return new RectangleF(pad + w * i, pad, w, Height - pad * 2);
    }

    int Hit(Point p)
    {
        // Points in the padding fall in no slot and give -1.
        for (int i = 0; i < Items.Length; i++) if (Rect(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    { int h = Hit(e.Location); if (h != hov) { hov = h; Invalidate(); } base.OnMouseMove(e); }
    protected override void OnMouseLeave(EventArgs e) { hov = -1; base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e)
    { if (e.Button == MouseButtons.Left) Pick(Hit(e.Location)); base.OnMouseClick(e); }

    void Pick(int i)
    {
        // Misses and the slot already selected are ignored, so Changed fires only on a real
        // change.
        if (i < 0 || i == idx) return;
        idx = i; Invalidate();
        if (Changed != null) Changed(i);
    }

    /// <summary>
    /// Claiming Left and Right as input keys sends them to OnKeyDown instead of letting them move
    /// focus.
    /// </summary>
    protected override bool IsInputKey(Keys k) { return k == Keys.Left || k == Keys.Right || base.IsInputKey(k); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // At either end the clamped index equals idx, so Pick does nothing.
        if (e.KeyCode == Keys.Left) Pick(Math.Max(0, idx - 1));
        else if (e.KeyCode == Keys.Right) Pick(Math.Min(Items.Length - 1, idx + 1));
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Back);
        T.Smooth(g);
        RectangleF outer = new RectangleF(0, 0, Width - 1, Height - 1);
        T.Fill(g, outer, T.P(8), T.Surface2);
        T.Stroke(g, outer, T.P(8), T.Line, 1);
        for (int i = 0; i < Items.Length; i++)
        {
            RectangleF r = Rect(i);
            bool on = (i == idx);
            if (on) T.Fill(g, r, T.P(6), T.Gold);
            else if (i == hov) T.Fill(g, r, T.P(6), T.Hover);
            T.Draw(g, Items[i], on ? T.BodyB : T.Body, on ? T.Ink : T.Text, Rectangle.Round(r),
                   TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
        Ring(g, outer, T.P(8), T.Gold);
    }

    public override string Overflow()
    {
        // 칸 안쪽 여백을 빼고도 글이 칸보다 넓으면 넘침으로 봐요
        for (int i = 0; i < Items.Length; i++)
            if (T.Measure(Items[i], T.BodyB).Width > Rect(i).Width - T.P(8)) return "고르기 글자 넘침: " + Items[i];
        return null;
    }
}

// ---- 켜고 꺼요 --------------------------------------------------------------
//  네모 칸 대신 쓰는 둥근 스위치예요.
class ToggleRow : UiBase
{
    public string Title, Desc;
    bool on;
    public Action<bool> Changed;
    public bool Divider;

    public ToggleRow(string title, string desc, bool v) : base(true)
    {
        Title = title; Desc = desc; on = v;
        AccessibleName = title; AccessibleRole = AccessibleRole.CheckButton;
    }

    public bool On { get { return on; } set { on = value; Invalidate(); } }
    /// <summary>
    /// A row with a description is taller to make room for its second line.
    /// </summary>
    public int PrefH() { return T.P((Desc == null) ? 48 : 60); }

    RectangleF Sw()
    {
        // The switch is T.P(44) by T.P(24), placed against the right edge and centred vertically.
        // The text stops T.P(16) to the left of it.
        float w = T.P(44), h = T.P(24);
        return new RectangleF(Width - w - 1, (Height - h) / 2, w, h);
    }

    protected override void OnClick(EventArgs e)
    {
        // UiBase.OnClick raises Click only for left clicks, but this override still runs for other
        // buttons, so the button is checked again before toggling.
        base.OnClick(e);
        MouseEventArgs m = e as MouseEventArgs;
        if (m != null && m.Button != MouseButtons.Left) return;
        on = !on; Invalidate();
        if (Changed != null) Changed(on);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Back);
        T.Smooth(g);
        if (Divider) using (Pen p = new Pen(T.Line)) g.DrawLine(p, 0, 0, Width, 0);

        RectangleF sw = Sw();
        int textW = (int)sw.Left - T.P(16);
        if (Desc == null) T.Draw(g, Title, T.Body, T.Text, new Rectangle(0, 0, textW, Height), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        else
        {
            int tH = T.LineH(T.Body), dH = T.LineH(T.Small);
            // top centres the title, a T.P(4) gap and the description as one block.
            int top = (Height - tH - T.P(4) - dH) / 2;
            T.Draw(g, Title, T.Body, T.Text, new Rectangle(0, top, textW, tH), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            T.Draw(g, Desc, T.Small, T.Muted, new Rectangle(0, top + tH + T.P(4), textW, dH), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }

        T.Fill(g, sw, sw.Height / 2, on ? (hover ? T.GoldHover : T.Gold) : (hover ? T.Mix(T.Off, T.Text, 0.15f) : T.Off));
        float knob = sw.Height - T.P(6);
        // The knob sits at the right when on and at the left when off, inset by T.P(3).
        float kx = on ? (sw.Right - knob - T.P(3)) : (sw.Left + T.P(3));
        using (SolidBrush b = new SolidBrush(on ? T.Ink : T.Text))
            g.FillEllipse(b, kx, sw.Top + T.P(3), knob, knob);
        Ring(g, RectangleF.Inflate(sw, 3, 3), sw.Height / 2 + 3, T.Gold);
    }

    public override string Overflow()
    {
        int w = (int)Sw().Left - T.P(16);
        string s = Over("켜기 줄", Title, T.Body, w);
        // The description is checked only when the title fits.
        return s ?? (Desc == null ? null : Over("켜기 줄 설명", Desc, T.Small, w));
    }
}

// ---- 단축키 칸 --------------------------------------------------------------
class KeyChip : UiBase
{
    public string Value;
    bool listening;
    public Action<string> Changed;
    public Action<string> Warn;
    public Action Began;
    public Action Ended;

    public KeyChip(string v, string name) : base(true) { Value = v; AccessibleName = name; }

    public bool Listening { get { return listening; } }

    void Start()
    {
        // The guards in Start and Stop mean each Began is matched by at most one Ended.
        if (listening) return;
        listening = true;
        if (Began != null) Began();
        Invalidate();
    }
    public void Stop()
    {
        if (!listening) return;
        listening = false;
        if (Ended != null) Ended();
        Invalidate();
    }

    /// <summary>
    /// A left press focuses the chip and starts listening at once. The click that follows is a
    /// MouseEventArgs and is ignored by OnClick, which starts listening only for keyboard clicks.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); Start(); } }
    protected override void OnClick(EventArgs e) { if (!(e is MouseEventArgs)) Start(); base.OnClick(e); }
    /// <summary>
    /// Losing focus, for example by clicking elsewhere, ends listening without changing Value.
    /// </summary>
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Stop(); }

    // 이 칸이 키를 기다리는 동안 눌린 키는 여기로 와요
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (!listening) return base.ProcessCmdKey(ref msg, keyData);

        Keys code = keyData & Keys.KeyCode;
        // A plain Tab ends listening and is passed on so focus moves. Ctrl+Tab and Alt+Tab are
        // captured like other keys.
        if (code == Keys.Tab && (keyData & (Keys.Control | Keys.Alt)) == 0)
        { Stop(); return base.ProcessCmdKey(ref msg, keyData); }
        if (code == Keys.Escape) { Stop(); return true; }
        // Backspace or Delete with no modifier clears the hotkey and reports "" through Changed.
        if ((code == Keys.Back || code == Keys.Delete) && (keyData & (Keys.Shift | Keys.Control | Keys.Alt)) == 0)
        { Value = ""; if (Changed != null) Changed(""); Stop(); return true; }

        string name = Hotkey.FromKeys(keyData);
        // A lone modifier is swallowed, and listening continues until a full combination arrives.
        if (name == null) return true;
        // An unsafe combination is refused with a warning and listening continues. Example:
        // Shift+A warns, while Ctrl+Shift+R becomes the Value.
        if (!Hotkey.Safe(keyData))
        {
            if (Warn != null) Warn("「" + name + "」 처럼 글자 하나는 글 쓸 때 막혀요. Ctrl 이나 Alt 와 함께 눌러 주세요.");
            return true;
        }
        Value = name;
        if (Changed != null) Changed(name);
        Stop();
        return true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Back);
        T.Smooth(g);
        RectangleF r = new RectangleF(0, 0, Width - 1, Height - 1);
        // While listening, the chip is filled with T.Bg and outlined in gold 2 pixels wide, inset
        // by one pixel so the thicker line stays inside.
        T.Fill(g, r, T.P(8), listening ? T.Bg : (hover ? T.Hover : T.Surface2));
        T.Stroke(g, listening ? RectangleF.Inflate(r, -1, -1) : r, T.P(8), listening ? T.Gold : T.Line, listening ? 2 : 1);
        string s = listening ? "새 키를 누르세요 · Esc 취소" : (string.IsNullOrEmpty(Value) ? "없음 (누르면 정하기)" : Value);
        T.Draw(g, s, listening ? T.Body : T.BodyB, listening ? T.Gold : (string.IsNullOrEmpty(Value) ? T.Muted : T.Text), ClientRectangle,
               TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    public override string Overflow()
    {
        // The listening prompt is measured here instead of Value, with T.P(16) taken off the
        // width.
        return Over("단축키 칸", "새 키를 누르세요 · Esc 취소", T.Body, Width - T.P(16));
    }
}

// ---- 큰 단추 ----------------------------------------------------------------
class ActionTile : UiBase
{
    public string Title, Desc, Chip;
    /// <summary>
    /// Active takes precedence over Primary, so an active tile is filled green.
    /// </summary>
    public bool Primary, Active;
    public int IconKind;

    public ActionTile(int icon, string title, bool primary) : base(true)
    { IconKind = icon; Title = title; Primary = primary; AccessibleName = title; AccessibleRole = AccessibleRole.PushButton; }

    public static int PrefH() { return T.P(50) + T.LineH(T.Small) + T.P(50); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Back);
        T.Smooth(g);
        // Filled tiles, whether primary or active, draw the icon, text and chip in T.Ink and skip
        // the outline.
        bool hot = Primary || Active;
        Color fill = Active ? (hover ? T.Mix(T.Green, Color.White, 0.12f) : T.Green)
                   : Primary ? (hover ? T.GoldHover : T.Gold) : (hover ? T.Hover : T.Surface);
        if (down) fill = T.Mix(fill, T.Ink, 0.1f);
        Color ic = hot ? T.Ink : T.Text;
        Color ch = hot ? T.Mix(T.Ink, fill, 0.3f) : T.Muted;
        RectangleF r = new RectangleF(0, 0, Width - 1, Height - 1);
        T.Fill(g, r, T.P(12), fill);
        if (!hot) T.Stroke(g, r, T.P(12), T.Line, 1);

        // The icon sits at the top-left padding, with the title beside it centred on the icon's
        // height. The description goes below, and the chip runs along the bottom edge.
        int pad = T.P(16), iw = T.P(24), left = pad + iw + T.P(10), titleH = T.LineH(T.H);
        T.Icon(g, IconKind, new RectangleF(pad, pad, iw, iw), ic);
        T.Draw(g, Title, T.H, ic, new Rectangle(left, pad + (iw - titleH) / 2, Width - left - pad, titleH), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        int dy = pad + iw + T.P(10);
        T.Draw(g, Desc, T.Small, ch, new Rectangle(pad, dy, Width - pad * 2, T.LineH(T.Small)), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

        // The chip is as wide as its text plus T.P(16), but never wider than the space between the
        // paddings.
        int cH = T.P(24), cW = Math.Min(Width - pad * 2, T.Measure(Chip, T.SmallB).Width + T.P(16));
        RectangleF cr = new RectangleF(pad, Height - pad - cH, cW, cH);
        T.Fill(g, cr, T.P(6), hot ? T.Mix(fill, T.Ink, 0.14f) : T.Surface2);
        T.Draw(g, Chip, T.SmallB, hot ? T.Ink : T.Text, Rectangle.Round(cr), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        Ring(g, r, T.P(12), hot ? T.Ink : T.Gold);
    }

    public override string Overflow()
    {
        int iw = T.P(24), left = T.P(16) + iw + T.P(10);
        // Title, description and chip are checked in that order, and the first overflow found is
        // returned. The chip's own T.P(16) is taken off its allowed width.
        return Over("큰 단추 이름", Title, T.H, Width - left - T.P(16))
            ?? Over("큰 단추 설명", Desc, T.Small, Width - T.P(16) * 2)
            ?? Over("큰 단추 단축키", Chip, T.SmallB, Width - T.P(16) * 2 - T.P(16));
    }
}
