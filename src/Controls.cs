/*
 * Custom-painted WinForms controls: an image tile with a selection badge, a thumbnail that opens
 * or reveals a file, a path display, a status line with an optional reveal link, a rounded text
 * input, a numeric picker built on that input, a card that lays out a caller-supplied body, a
 * header, and a scrolling page. Each paint handler clears to a background and then draws fills,
 * strokes, icons and text through the shared T helpers, with most sizes passed through T.P.
 * NumPick keeps its value and its InputBox text in step through Set, Commit and the TextChanged
 * handler. Card and HeaderPanel report overflow by measuring text against the same widths their
 * paint code uses.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

    /// <summary>
    /// Selectable tile exposed to accessibility as a radio button; Selected adds the gold outline
    /// and corner badge, and IconKind is drawn only when Img is null.
    /// </summary>
    class Tile : UiBase {
        public Image Img;
        public string Head, Sub;
        public string Key;
        public bool Selected;
        public int IconKind = -1;
        public Tile() : base(true) { AccessibleRole = AccessibleRole.RadioButton; }
        /// <summary>
        /// Matches the vertical space OnPaint uses: the thumbnail starts at 8 and is 72 tall, and
        /// the text starts 10 below it, so 90 comes first, then the bold line, a 2 gap, the small
        /// line and 12 of bottom space.
        /// </summary>
        public static int PrefH() { return T.P(90) + T.LineH(T.BodyB) + T.P(2) + T.LineH(T.Small) + T.P(12); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Back); T.Smooth(g);
            var rf = new RectangleF(0, 0, Width - 1, Height - 1);
            // A selected tile keeps the Surface2 fill even under the pointer, so only an
            // unselected, hovered tile switches to Hover.
            T.Fill(g, rf, T.P(10), Selected ? T.Surface2 : (hover ? T.Hover : T.Surface2));
            int pad = T.P(8);
            var thumb = new Rectangle(pad, pad, Width - pad * 2, T.P(72));
            using (var gp = T.Round(thumb, T.P(6))) {
                using (var b = new SolidBrush(Color.FromArgb(10, 12, 17))) g.FillPath(b, gp);
                if (Img != null) {
                    // Clipping to the rounded path makes the image corners follow the thumbnail
                    // shape; the graphics state is restored so the later text and outline are not
                    // clipped.
                    var sv = g.Save(); g.SetClip(gp);
                    g.DrawImage(Img, T.FitIn(Img.Size, thumb));
                    g.Restore(sv);
                } else {
                    // Centres a 32-unit icon, offsetting by half of the thumbnail's spare width
                    // and height.
                    T.Icon(g, IconKind, new RectangleF(thumb.X + (thumb.Width - T.P(32)) / 2f, thumb.Y + (thumb.Height - T.P(32)) / 2f, T.P(32), T.P(32)), T.Muted);
                }
            }
            int y = thumb.Bottom + T.P(10);
            int lh = T.LineH(T.BodyB);
            T.Draw(g, Head, T.BodyB, T.Text, new Rectangle(pad, y, Width - pad * 2, lh), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            T.Draw(g, Sub, T.Small, T.Muted, new Rectangle(pad, y + lh + T.P(2), Width - pad * 2, T.LineH(T.Small)), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            if (Selected) {
                T.Stroke(g, RectangleF.Inflate(rf, -1, -1), T.P(10), T.Gold, T.P(2));
                float d = T.P(22);
                // Places the badge inside the thumbnail's top-right corner, 6 in from its top and
                // right edges.
                var badge = new RectangleF(thumb.Right - d - T.P(6), thumb.Top + T.P(6), d, d);
                using (var b = new SolidBrush(T.Gold)) g.FillEllipse(b, badge);
                T.Icon(g, 8, RectangleF.Inflate(badge, -T.P(3), -T.P(3)), T.Ink);
            }
            Ring(g, rf, T.P(10));
        }
        public override string Overflow() {
            // The text width is the tile width minus both 8 pads, the same width OnPaint gives the
            // two text lines.
            int w = Width - T.P(16);
            // Sub is checked only when the Head check yields null, so at most one message comes
            // back.
            return Over("화면 칸 이름", Head, T.BodyB, w) ?? Over("화면 칸 설명", Sub, T.Small, w);
        }
    }

    class ThumbTile : UiBase {
        public Image Img;
        public string FilePath;
        public ThumbTile() : base(true) { AccessibleRole = AccessibleRole.Graphic; }
        protected override bool RightClick { get { return true; } }
        /// <summary>
        /// A right click reveals the file in Explorer with /select; any other click opens it
        /// through the shell. Any exception from starting the process is swallowed.
        /// </summary>
        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            // e is a MouseEventArgs only for mouse clicks; otherwise m is null and the open branch
            // runs.
            var m = e as MouseEventArgs;
            try {
                if (m != null && m.Button == MouseButtons.Right) Process.Start("explorer.exe", "/select,\"" + FilePath + "\"");
                else Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true });
            } catch { }
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Back); T.Smooth(g);
            var rf = new RectangleF(0, 0, Width - 1, Height - 1);
            using (var gp = T.Round(rf, T.P(8))) {
                using (var b = new SolidBrush(Color.FromArgb(10, 12, 17))) g.FillPath(b, gp);
                if (Img != null) {
                    var sv = g.Save(); g.SetClip(gp);
                    g.DrawImage(Img, T.FitIn(Img.Size, rf));
                    g.Restore(sv);
                }
                // On hover, a black overlay at alpha 150 darkens the image before the centred
                // label is drawn on top.
                if (hover) {
                    using (var b = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillPath(b, gp);
                    T.Draw(g, "열기", T.BodyB, Color.White, ClientRectangle, TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
                // The border is gold and 2 wide on hover, and the Line colour and 1 wide
                // otherwise.
                using (var p = new Pen(hover ? T.Gold : T.Line, hover ? 2 : 1)) g.DrawPath(p, gp);
            }
            Ring(g, rf, T.P(8));
        }
    }

    class PathBox : UiBase {
        public PathBox() : base(true) { AccessibleRole = AccessibleRole.Link; }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Back); T.Smooth(g);
            var rf = new RectangleF(0, 0, Width - 1, Height - 1);
            T.Fill(g, rf, T.P(8), hover ? T.Hover : T.Surface2);
            T.Stroke(g, rf, T.P(8), T.Line);
            int iw = T.P(18), ix = T.P(12);
            // The text starts after the 12 left inset, the 18 icon and a 10 gap.
            T.Icon(g, 7, new RectangleF(ix, (Height - iw) / 2f, iw, iw), T.Gold);
            int tx = ix + iw + T.P(10);
            // PathEllipsis shortens the middle of a long path, keeping its end visible.
            T.Draw(g, Text, T.Body, T.Text, new Rectangle(tx, 0, Width - tx - T.P(12), Height),
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PathEllipsis | TextFormatFlags.EndEllipsis);
            Ring(g, rf, T.P(8));
        }
    }

    class StatusLine : UiBase {
        const string LINK = "폴더에서 보기 ›";
        /// <summary>
        /// Selects the dot colour: 1 is Warn, 2 is Gold, and any other value is Green.
        /// </summary>
        public int Tone = 0;
        public string OpenPath;
        public string Msg = "";
        public StatusLine() : base(false) { }
        public void Set(string msg, int tone) { Set(msg, tone, null); }
        /// <summary>
        /// A non-null path makes the line clickable: hand cursor, link text on the right, and a
        /// click reveals the path in Explorer. The message also becomes the accessible name.
        /// </summary>
        public void Set(string msg, int tone, string path) {
            Msg = msg; Tone = tone; OpenPath = path;
            Cursor = path != null ? Cursors.Hand : Cursors.Default;
            AccessibleName = msg;
            Invalidate();
        }
        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            if (OpenPath != null) {
                try { Process.Start("explorer.exe", "/select,\"" + OpenPath + "\""); }
                catch { }
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Back); T.Smooth(g);
            var rf = new RectangleF(0, 0, Width - 1, Height - 1);
            // The hover highlight appears only when there is a path to open.
            T.Fill(g, rf, T.P(10), OpenPath != null && hover ? T.Surface2 : T.Surface);
            T.Stroke(g, rf, T.P(10), T.Line);
            float d = T.P(8);
            using (var b = new SolidBrush(Tone == 1 ? T.Warn : (Tone == 2 ? T.Gold : T.Green)))
                g.FillEllipse(b, T.P(16), (Height - d) / 2f, d, d);
            // The message starts after the 16 left inset, the 8 dot and a 10 gap.
            int tx = T.P(16) + (int)d + T.P(10);
            int right = Width - T.P(16);
            // The link is right-aligned and right moves left by its width plus 16, so a long
            // message is ellipsized before it reaches the link.
            if (OpenPath != null) {
                int lw = T.Measure(LINK, T.SmallB).Width;
                T.Draw(g, LINK, T.SmallB, hover ? T.Gold : T.Muted, new Rectangle(right - lw, 0, lw + 1, Height),
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                right -= lw + T.P(16);
            }
            T.Draw(g, Msg, T.Body, T.Text, new Rectangle(tx, 0, right - tx, Height),
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>둥근 테두리 입력칸. 바탕 TextBox 대신 테두리까지 직접 그린다.</summary>
    class InputBox : Panel {
        public readonly TextBox Box;
        public InputBox() {
            DoubleBuffered = true; ResizeRedraw = true;
            BackColor = T.Surface;
            Cursor = Cursors.IBeam;
            Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = T.Surface2, ForeColor = T.Text };
            Controls.Add(Box);
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
            Click += delegate { Box.Focus(); };
        }
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // Compared first so the font is assigned only when it differs; Box.Height depends on
            // the font, so this must come before the centring below.
            if (Box.Font != T.Body) Box.Font = T.Body;
            int nx = T.P(12);
            // Keeps at least 10 of width even when the panel is narrower than the 12 insets on
            // both sides.
            Box.Width = Math.Max(10, Width - nx * 2);
            Box.Location = new Point(nx, (Height - Box.Height) / 2);
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            // Clearing with the parent's colour makes the area outside the rounded fill match what
            // surrounds the panel.
            g.Clear(Parent != null ? Parent.BackColor : T.Surface);
            T.Smooth(g);
            var rf = new RectangleF(0, 0, Width - 1, Height - 1);
            T.Fill(g, rf, T.P(8), T.Surface2);
            // When focused, the stroke is inset by 1, gold and 2 wide; otherwise it is the Line
            // colour and 1 wide.
            T.Stroke(g, Box.Focused ? RectangleF.Inflate(rf, -1, -1) : rf, T.P(8), Box.Focused ? T.Gold : T.Line, Box.Focused ? 2 : 1);
        }
    }

    /// <summary>− [입력칸] + 로 정하는 값.</summary>
    class NumPick : Panel {
        public readonly Btn Minus = new Btn("−"), Plus = new Btn("+");
        public readonly InputBox Num = new InputBox();
        readonly Txt unit;
        public readonly int Min, Max;
        /// <summary>
        /// Always within Min..Max: the constructor and Set clamp it, and TextChanged accepts only
        /// in-range values.
        /// </summary>
        int val;
        /// <summary>
        /// Raised only when the value actually changes, from Set or from live typing.
        /// </summary>
        public Action<int> Changed;

        public NumPick(int min, int max, int v, string unitText, string name) {
            BackColor = T.Surface; DoubleBuffered = true;
            Min = min; Max = max; val = Clamp(v);
            Minus.PadX = 12; Plus.PadX = 12;
            Minus.AccessibleName = name + " 1 줄이기";
            Plus.AccessibleName = name + " 1 늘리기";
            Num.Box.AccessibleName = name;
            unit = new Txt(unitText, delegate { return T.Body; }, T.Muted);
            Controls.Add(Minus); Controls.Add(Num); Controls.Add(Plus); Controls.Add(unit);
            Num.Box.TextAlign = HorizontalAlignment.Center;
            // Together with the KeyPress filter below, typing gives at most four digits, so a
            // minus sign cannot be entered.
            Num.Box.MaxLength = 4;
            Num.Box.Text = val.ToString();
            Minus.Click += delegate { Set(val - 1); };
            Plus.Click += delegate { Set(val + 1); };
            Num.Box.KeyPress += delegate(object s, KeyPressEventArgs e) {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
            };
            Num.Box.KeyDown += delegate(object s, KeyEventArgs e) {
                // Up and Down step by one through Set; Return commits and suppresses the key so
                // the TextBox does not act on it.
                if (e.KeyCode == Keys.Up) { Set(val + 1); e.Handled = true; }
                else if (e.KeyCode == Keys.Down) { Set(val - 1); e.Handled = true; }
                else if (e.KeyCode == Keys.Return) { Commit(); e.Handled = e.SuppressKeyPress = true; }
            };
            // Updates the value live only for in-range text. Empty or out-of-range text leaves val
            // alone until Commit clamps it; with Min 1 and Max 60, typing 90 is ignored here, then
            // Commit calls Set(90), which stores 60 and rewrites the text.
            Num.Box.TextChanged += delegate {
                int p;
                if (int.TryParse(Num.Box.Text, out p) && p >= Min && p <= Max && p != val) {
                    val = p;
                    if (Changed != null) Changed(p);
                }
            };
            Num.Box.LostFocus += delegate { Commit(); };
        }
        int Clamp(int v) { return Math.Max(Min, Math.Min(Max, v)); }
        /// <summary>
        /// Unparsable text, such as an empty box, falls back to the current value and rewrites the
        /// text to it.
        /// </summary>
        public void Commit() { int p; Set(int.TryParse(Num.Box.Text, out p) ? p : val); }
        public int Value { get { return val; } }
        public void Set(int v) {
            v = Clamp(v);
            bool ch = v != val;
            val = v;
            // Rewriting the text raises TextChanged again, but the parsed value then equals val,
            // so Changed does not fire twice. The caret moves to the end.
            if (Num.Box.Text != v.ToString()) { Num.Box.Text = v.ToString(); Num.Box.SelectionStart = Num.Box.Text.Length; }
            if (ch && Changed != null) Changed(v);
        }
        /// <summary>
        /// Mirrors OnLayout: two 36 buttons, the 80 input, two 8 gaps, 12 before the unit text, its
        /// measured width, and 2 of slack.
        /// </summary>
        public int PrefW() {
            int n = T.P(36), nw = T.P(80), gap = T.P(8);
            return n * 2 + nw + gap * 2 + T.P(12) + T.Measure(unit.Text, T.Body).Width + 2;
        }
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            int n = T.P(36), gap = T.P(8);
            Minus.Bounds = new Rectangle(0, 0, n, n);
            Num.Bounds = new Rectangle(n + gap, 0, T.P(80), n);
            Plus.Bounds = new Rectangle(Num.Right + gap, 0, n, n);
            int u = Plus.Right + T.P(12);
            // The unit text gets whatever width remains, but never less than 1.
            unit.Fit(Math.Max(1, Width - u));
            unit.Location = new Point(u, (n - unit.Height) / 2);
        }
    }

    class Card : Panel {
        public string Title, Caption;
        public Control HeadBtn;
        /// <summary>
        /// Receives the starting y and the inner width, places the body controls, and returns the y
        /// below them; Arrange adds the bottom pad to that result to get Height.
        /// </summary>
        public Func<int, int, int> Body;
        int titleY, capY, capH;
        public Card(string title, string caption) { Title = title; Caption = caption; BackColor = T.Surface; DoubleBuffered = true; ResizeRedraw = true; }
        public int Pad { get { return T.P(20); } }
        /// <summary>
        /// Sets titleY, capY and capH for OnPaint and resizes the card to fit its content, so it
        /// has to run again after a width, caption, head button or body change.
        /// </summary>
        public void Arrange() {
            int p = Pad, iw = Width - p * 2;
            int th = T.LineH(T.H), rowH = T.P(36);
            // A Btn is sized by Fit before its height is read for the header row.
            if (HeadBtn is Btn) ((Btn)HeadBtn).Fit();
            if (HeadBtn != null) {
                // The header row is as tall as the taller of the title line and the button, and
                // both are centred in it; without a button the row is 36.
                rowH = Math.Max(th, HeadBtn.Height);
                HeadBtn.Location = new Point(Width - p - HeadBtn.Width, p + (rowH - HeadBtn.Height) / 2);
            }
            titleY = p + (rowH - th) / 2;
            int y = p + rowH;
            if (!string.IsNullOrEmpty(Caption)) {
                capY = y + T.P(4);
                // The caption wraps at the inner width and starts 4 below the header row.
                capH = T.WrapH(Caption, T.Small, iw);
                y = capY + capH;
            }
            y += T.P(16);
            if (Body != null) y = Body(y, iw);
            Height = y + p;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : T.Bg); T.Smooth(g);
            var rf = new RectangleF(0, 0, Width - 1, Height - 1);
            T.Fill(g, rf, T.P(12), T.Surface);
            // The border colour is a 0.7 mix of Surface and Line.
            T.Stroke(g, rf, T.P(12), T.Mix(T.Surface, T.Line, 0.7f));
            int p = Pad;
            // The title ends 12 before the head button, or at the right pad when there is no
            // button.
            int right = HeadBtn != null ? HeadBtn.Left - T.P(12) : Width - p;
            T.Draw(g, Title, T.H, T.Text, new Rectangle(p, titleY, right - p, T.LineH(T.H)), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            if (!string.IsNullOrEmpty(Caption)) T.Draw(g, Caption, T.Small, T.Muted, new Rectangle(p, capY, Width - p * 2, capH), TextFormatFlags.WordBreak | TextFormatFlags.Left);
        }
        public string Overflow() {
            int right = HeadBtn != null ? HeadBtn.Left - T.P(12) : Width - Pad;
            // Uses the same available width as OnPaint, with 1 of tolerance.
            return T.Measure(Title, T.H).Width <= (right - Pad) + 1 ? null : "카드 제목 넘침: " + Title;
        }
    }

    class HeaderPanel : Panel {
        const string SUB = "단축키 한 번으로 화면을 바로 저장해요";
        public Control Tabs;
        public HeaderPanel() { DoubleBuffered = true; BackColor = T.Bg; ResizeRedraw = true; }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(T.Bg); T.Smooth(g);
            int p = T.P(24), iw = T.P(36);
            T.AppGlyph(g, new RectangleF(p, (Height - iw) / 2f, iw, iw));
            int tx = p + iw + T.P(12);
            // The text area ends 16 before the tabs when they are set.
            int right = Tabs != null ? Tabs.Left - T.P(16) : Width - p;
            int th = T.LineH(T.Display), sh = T.LineH(T.Small);
            // The title and subtitle are stacked with a 2 gap, and the block is centred
            // vertically.
            int ty = (Height - th - T.P(2) - sh) / 2;
            T.Draw(g, "빠른캡처", T.Display, T.Text, new Rectangle(tx, ty, right - tx, th), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            T.Draw(g, SUB, T.Small, T.Muted, new Rectangle(tx, ty + th + T.P(2), right - tx, sh), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            using (var b = new Pen(T.Line)) g.DrawLine(b, 0, Height - 1, Width, Height - 1);
        }
        public string Overflow() {
            // L repeats OnPaint's text start of 24 + 36 + 12; only the subtitle is measured.
            int L = T.P(24) + T.P(36) + T.P(12);
            int R = Tabs != null ? Tabs.Left - T.P(16) : Width - T.P(24);
            return T.Measure(SUB, T.Small).Width <= (R - L) + 1 ? null : "머리 소개 글 넘침";
        }
    }

    class Page : Panel {
        public Page() { DoubleBuffered = true; AutoScroll = true; BackColor = T.Bg; Dock = DockStyle.Fill; }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Any failure to apply the dark window theme is ignored.
            try { Native.SetWindowTheme(Handle, "DarkMode_Explorer", null); } catch { }
        }
        // 포커스가 옮겨 가도 보이던 쪽을 그대로 두고,
        // 컨트롤이 화면 밖에 있을 때만 필요한 만큼 스크롤한다.
        protected override Point ScrollToControl(Control active) {
            // The returned point becomes the scroll position, so returning keep leaves the view
            // where it is.
            var keep = AutoScrollPosition;
            Control a = active;
            var f = FindForm();
            // The form's active control takes priority over the argument.
            if (f != null && f.ActiveControl != null) a = f.ActiveControl;
            if (a == null || !Contains(a)) return keep;
            // The control's bounds converted into this page's client coordinates.
            Rectangle r = RectangleToClient(a.RectangleToScreen(a.ClientRectangle));
            int pad = T.P(16);
            // keep.Y is zero or negative, so y is the current scroll offset. With a 200 offset and
            // a control top at -30, y becomes 200 - 30 - 16 = 154 and the point returned is
            // (keep.X, -154).
            int y = -keep.Y;
            if (r.Top < 0) y += r.Top - pad;
            else if (r.Bottom > ClientSize.Height) y += r.Bottom - ClientSize.Height + pad;
            else return keep;
            // Clamped at 0 and negated to match the sign convention of AutoScrollPosition.
            return new Point(keep.X, -Math.Max(0, y));
        }
    }
