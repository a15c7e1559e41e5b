/*
 * A Windows Forms main window for a screen capture tool. It loads Settings once, builds a capture
 * page and a settings page out of cards whose Body delegates place their children, and wires a
 * tray menu, a repeat timer, four global hotkeys and a global mouse hook so that each of them ends
 * in DoCapture. DoCapture resolves a rectangle from the chosen target or a dragged region, grabs
 * it through Shot, saves a uniquely named PNG or JPG under the save folder, and updates the recent
 * strip, the status line and the tray text. Settings edits go through Saved, which persists S and
 * calls RefreshAll; RefreshAll rewrites every derived text and reruns DoLayout. Hotkeys belong to
 * the window handle, so they are registered when the form is first shown and again whenever a
 * handle is recreated or a key chip finishes editing. When SelfTestLog is set, RunSelfTest drives
 * the form through parsing, layout, capture and input checks, writes a log and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

class MainForm : Form
{
    public const int CLICK_MAX = 60;     // a mouse click waits at most this long
    /// <summary>
    /// Upper bound in seconds for the repeat interval. It is the NumPick maximum, so the longest
    /// timer interval is 3600 × 1000 = 3,600,000 ms.
    /// </summary>
    public const int REPEAT_MAX = 3600;

    /// <summary>
    /// Seconds for the four delay segments: segment index i means DelayVals[i]. A stored delay that
    /// is not in this list makes Array.IndexOf return -1, which Build turns into segment 0.
    /// </summary>
    static readonly int[] DelayVals = { 0, 3, 5, 10 };
    /// <summary>
    /// The order here is the hotkey order used everywhere else: index i is registered as hotkey id
    /// i + 1, GetHk and SetHk use the same order, and WndProc maps the ids back to actions.
    /// </summary>
    static readonly string[] HkNames = { "지금 캡처", "영역 캡처", "연속 캡처 켜기·끄기", "클릭 캡처 켜기·끄기" };

    /// <summary>
    /// The one settings object for the form. Handlers write to it directly and call Saved or S.Save
    /// to persist it.
    /// </summary>
    readonly Settings S;
    readonly NotifyIcon tray;
    /// <summary>
    /// Interval is set from RepeatSec on start, and live while running. Each Tick takes a quiet
    /// capture, which means no preview toast.
    /// </summary>
    readonly Timer repeat;

    // ---------------------------------------------------------- layout
    HeaderPanel head;
    Seg tabs;
    Page pageCap, pageSet;

    ActionTile aNow, aRegion, aRepeat, aClick;
    StatusLine status;

    Card cTarget, cSave, cRecent, cFile, cTime, cKeys, cOpts;
    Btn bNumbers, bChange, bOpen, bDefaults;
    PathBox pathBox;
    Txt recentEmpty, keysHint, prefixEx;
    Txt lFormat, lPrefix, lDelay, lRepeat, lClick;
    Seg sFormat, sDelay;
    NumPick nRepeat, nClick;
    InputBox prefix;
    ToggleRow tDate;
    ToggleRow[] opts;
    KeyChip[] chips;
    Txt[] keyLabels;
    readonly List<Tile> targets = new List<Tile>();
    readonly List<ThumbTile> thumbs = new List<ThumbTile>();
    readonly List<string> recentFiles = new List<string>();

    /// <summary>
    /// Shots taken since start. It shows in the tray tooltip and in the status line.
    /// </summary>
    int shotCount;
    long lastClickShot;    // ms, so one click shoots once
    bool picking;          // the window is out of the way while dragging a region
    bool quitting;
    bool startHidden;
    /// <summary>
    /// Re-entry guard for DoLayout. Setting bounds raises ClientSizeChanged on the pages, and that
    /// event calls DoLayout again.
    /// </summary>
    bool layingOut;
    /// <summary>
    /// True while the status line shows idle text. RefreshAll only rewrites the line while this is
    /// set, so a save or error message stays until SetReady runs or a target tile is clicked.
    /// </summary>
    bool statusReady = true;
    /// <summary>
    /// When non-null, the self test runs after the form is shown, balloons are suppressed, closing
    /// never hides to the tray, and settings are not saved on close.
    /// </summary>
    public string SelfTestLog;

    public MainForm()
    {
        // Loaded before Build, because Build seeds every control from S.
        S = Settings.Load();
        Text = "빠른캡처";
        Icon = AppIcon();
        BackColor = T.Bg;
        ForeColor = T.Text;
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        Font = T.Body;

        Build();

        // Shown in the tray right away. FormClosed sets Visible to false so the icon does not
        // linger after exit.
        tray = new NotifyIcon { Icon = Icon, Text = "빠른캡처", Visible = true };
        tray.DoubleClick += (s, e) => ShowMainCentered();
        var m = new ContextMenuStrip();
        m.Items.Add("지금 캡처", null, (s, e) => Snap(false));
        m.Items.Add("영역 캡처", null, (s, e) => Snap(true));
        m.Items.Add("연속 캡처 켜기·끄기", null, (s, e) => ToggleRepeat());
        m.Items.Add("클릭 캡처 켜기·끄기", null, (s, e) => ToggleClick());
        m.Items.Add("-");
        m.Items.Add("저장 폴더 열기", null, (s, e) => OpenFolder());
        m.Items.Add("빠른캡처 창 열기", null, (s, e) => ShowMainCentered());
        // quitting must be set before Close, or the FormClosing handler would turn the exit into a
        // hide when ToTray is on.
        m.Items.Add("끝내기", null, (s, e) => { quitting = true; Close(); });
        tray.ContextMenuStrip = m;

        repeat = new Timer();
        repeat.Tick += (s, e) => DoCapture(false, true);

        // The hook only calls OnGlobalClick once ToggleClick has started it.
        ClickHook.OnLeftDown = OnGlobalClick;
        FormClosing += (s, e) =>
        {
            // Only a user close (window button, Alt+F4) is turned into hiding. Shutdown and other
            // close reasons, an explicit quit, and the self test all close for real.
            if (!quitting && SelfTestLog == null && S.ToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                Balloon(2000, "빠른캡처", "시계 옆 노란 카메라 아이콘으로 숨었어요. 단축키는 계속 돼요.", ToolTipIcon.Info);
            }
        };
        // Teardown: stop the hook and the timer, remove the tray icon and detach from the static
        // SystemEvents event, which would otherwise keep a reference to this form. Settings are
        // saved unless a self test ran, so test changes do not persist.
        FormClosed += (s, e) => { ClickHook.Stop(); repeat.Stop(); tray.Visible = false;
                                  Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
                                  if (SelfTestLog == null) S.Save(); };
        Shown += (s, e) => OnFirstShown();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
    }

    void OnDisplayChanged(object s, EventArgs e)
    {
        // Monitor changes can arrive off the UI thread, so the work is posted with BeginInvoke.
        // That needs a handle, hence the check. Monitor tiles are rebuilt because the count or
        // resolution may have changed.
        if (IsHandleCreated) BeginInvoke((Action)(() => { RefreshMonitors(); DoLayout(); }));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs for every new handle. The scale T.K is read from the window's own DPI before
        // anything is laid out, and the dark title bar is applied to the new handle.
        UpdateK();
        Native.DarkFrame(Handle);
        // Hotkeys belong to a window handle: the old handle gives them up (below) and a new one
        // (ShowInTaskbar makes one, as the --tray start sets it) takes them over.
        if (RecreatingHandle) RegisterKeys();
    }

    /// <summary>
    /// Hotkey ids are tied to this handle, so they are released before the base class destroys it.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e) { UnregisterKeys(); base.OnHandleDestroyed(e); }

    // --------------------------------------------------------------- show
    void OnFirstShown()
    {
        // A tray start skips centering so the hidden, minimized window is left alone.
        if (!startHidden) PlaceCenter();
        // First hotkey registration. OnHandleCreated only re-registers on a recreated handle.
        RegisterKeys();
        RefreshMonitors();
        LoadRecent();
        RefreshAll();
        if (!startHidden)
        {
            // ShowWindow with 1 (SW_SHOWNORMAL) and SetForegroundWindow bring the window forward
            // at launch. Briefly setting TopMost while activating lifts it above other windows,
            // and clearing TopMost right after lets it behave normally.
            Native.ShowWindow(Handle, 1);
            Native.SetForegroundWindow(Handle);
            TopMost = true; Activate(); TopMost = false;
        }
        // Clears focus so no input box or key chip starts out focused.
        ActiveControl = null;
        DoLayout();
        // Posted, so the self test starts only after Shown handling has finished.
        if (SelfTestLog != null) BeginInvoke((Action)RunSelfTest);
    }

    Txt Label(Control parent, string t)
    {
        // The font is passed as a function returning T.Body, so the label reads the current font
        // after a scale change.
        var l = new Txt(t, () => T.Body, T.Text);
        parent.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Creates every control once and attaches each card's Body delegate. A Body takes the top y
    /// and the inner width and returns the y below its content. Positions are only set later, from
    /// DoLayout.
    /// </summary>
    void Build()
    {
        head = new HeaderPanel { Dock = DockStyle.Top };
        tabs = new Seg(new[] { "캡처", "설정" }, 0) { AccessibleName = "탭" };
        tabs.Changed = i => ShowTab(i);
        head.Controls.Add(tabs);
        head.Tabs = tabs;

        pageCap = new Page();
        pageSet = new Page { Visible = false };
        Controls.Add(pageCap); Controls.Add(pageSet); Controls.Add(head);
        foreach (var pg in new[] { pageCap, pageSet })
        {
            // A page lays out again whenever its client size changes, which includes a window
            // resize or a scroll bar appearing.
            pg.ClientSizeChanged += (s, e) => DoLayout();
            // Clicking empty page space ends any key capture in progress.
            pg.MouseDown += (s, e) => StopKeyListening();
        }

        // ------------------------------------------------- capture tab
        aNow = new ActionTile(0, "지금 캡처", true);
        aNow.Click += (s, e) => Snap(false);
        aRegion = new ActionTile(1, "영역 캡처", false);
        aRegion.Click += (s, e) => Snap(true);
        aRepeat = new ActionTile(2, "연속 캡처", false);
        aRepeat.Click += (s, e) => ToggleRepeat();
        aClick = new ActionTile(3, "클릭 캡처", false);
        aClick.Click += (s, e) => ToggleClick();
        foreach (Control c in new Control[] { aNow, aRegion, aRepeat, aClick }) pageCap.Controls.Add(c);
        status = new StatusLine();
        pageCap.Controls.Add(status);

        cTarget = new Card("찍을 화면", "누르면 골라져요. 노란 테두리가 지금 고른 화면이에요.");
        bNumbers = new Btn("모니터 번호 보기", false);
        bNumbers.Click += (s, e) => FlashNumbers();
        cTarget.Controls.Add(bNumbers); cTarget.HeadBtn = bNumbers;
        cTarget.Body = (y, w) =>
        {
            int sp = T.P(12), n = targets.Count;
            if (n == 0) return y;
            // Columns are as many 132-pixel tiles as fit, between 1 and n. Example at scale 1, w =
            // 600, five targets: (600 + 12) / 144 = 4 columns, tw = (600 − 36) / 4 = 141, rows =
            // (5 + 3) / 4 = 2, so 2 × ch + 12 is added to y.
            int cols = Math.Max(1, Math.Min(n, (w + sp) / (T.P(132) + sp))), ch = Tile.PrefH();
            int tw = (w - sp * (cols - 1)) / cols;
            for (int i = 0; i < n; i++)
                targets[i].Bounds = new Rectangle(cTarget.Pad + (i % cols) * (tw + sp),
                                                  y + (i / cols) * (ch + sp), tw, ch);
            int rows = (n + cols - 1) / cols;
            return y + rows * ch + (rows - 1) * sp;
        };

        cSave = new Card("저장할 곳", "");
        pathBox = new PathBox();
        pathBox.Click += (s, e) => OpenFolder();
        bChange = new Btn("폴더 바꾸기", false);
        bChange.Click += (s, e) => PickFolder();
        bOpen = new Btn("열기", false);
        bOpen.Click += (s, e) => OpenFolder();
        foreach (Control c in new Control[] { pathBox, bChange, bOpen }) cSave.Controls.Add(c);
        cSave.Body = (y, w) =>
        {
            int gap = T.P(8), h = T.P(36), x0 = cSave.Pad;
            // Buttons are measured first, and the path box gets what is left. Example: w = 500,
            // buttons 110 and 60 wide, gap 8 gives pw = 500 − 170 − 16 = 314, which is at least
            // 220, so everything stays on one row.
            bChange.Fit(); bOpen.Fit();
            int pw = w - bChange.Width - bOpen.Width - gap * 2;
            if (pw < T.P(220))
            {
                // one row cannot hold both buttons and a readable path: stack them
                pathBox.Bounds = new Rectangle(x0, y, w, h);
                y += h + gap;
                bChange.Location = new Point(x0, y);
                bOpen.Location = new Point(x0 + bChange.Width + gap, y);
                return y + h;
            }
            pathBox.Bounds = new Rectangle(x0, y, pw, h);
            bChange.Location = new Point(x0 + pw + gap, y);
            bOpen.Location = new Point(bChange.Right + gap, y);
            return y + h;
        };

        cRecent = new Card("최근 캡처", "누르면 그림 열기 · 오른쪽 클릭하면 폴더에서 보기");
        recentEmpty = new Txt("아직 없어요. 위의 「지금 캡처」를 눌러 보세요.", () => T.Body, T.Muted);
        cRecent.Controls.Add(recentEmpty);
        cRecent.Body = (y, w) =>
        {
            int x0 = cRecent.Pad;
            // With no thumbnails, only the muted hint is shown and wrapped to the card width.
            if (thumbs.Count == 0)
            {
                recentEmpty.Visible = true;
                recentEmpty.Fit(w);
                recentEmpty.Location = new Point(x0, y);
                return y + recentEmpty.Height;
            }
            recentEmpty.Visible = false;
            // Column count steps with width: 4 from 560, 3 from 360, else 2. Thumbnails are 16:9.
            // At w = 600 that is tw = (600 − 36) / 4 = 141 and th = 141 × 9 / 16 = 79.
            int sp = T.P(12), cols = w >= T.P(560) ? 4 : w >= T.P(360) ? 3 : 2;
            int tw = (w - sp * (cols - 1)) / cols, th = tw * 9 / 16;
            for (int i = 0; i < thumbs.Count; i++)
                thumbs[i].Bounds = new Rectangle(x0 + (i % cols) * (tw + sp), y + (i / cols) * (th + sp), tw, th);
            int rows = (thumbs.Count + cols - 1) / cols;
            return y + rows * th + (rows - 1) * sp;
        };

        // Clicks on a card's background also end key capture.
        foreach (Card c in new[] { cTarget, cSave, cRecent }) { pageCap.Controls.Add(c); c.MouseDown += (s, e) => StopKeyListening(); }

        // ------------------------------------------------- settings tab
        cFile = new Card("파일", "찍은 그림을 어떤 모양으로 저장할지 정해요.");
        lFormat = Label(cFile, "형식");
        sFormat = new Seg(new[] { "PNG · 선명", "JPG · 가볍게" }, S.Format == "jpg" ? 1 : 0)
        { AccessibleName = "형식" };
        sFormat.Changed = i => { S.Format = i == 1 ? "jpg" : "png"; Saved(); };
        cFile.Controls.Add(sFormat);
        lPrefix = Label(cFile, "파일 이름 앞말");
        prefix = new InputBox();
        prefix.Box.Text = S.NamePrefix;
        prefix.Box.MaxLength = 30;
        cFile.Controls.Add(prefix);
        // Characters that cannot appear in a file name are removed by splitting on them and
        // joining the pieces, then the result is trimmed. The box keeps what was typed, so "a/b "
        // is stored as "ab". Every keystroke saves.
        prefix.Box.TextChanged += (s, e) => { S.NamePrefix = string.Join("", prefix.Box.Text.Split(Path.GetInvalidFileNameChars())).Trim(); Saved(); };
        prefixEx = new Txt("", () => T.Small, T.Muted);
        cFile.Controls.Add(prefixEx);
        tDate = new ToggleRow("날짜별 폴더로 나누기", "날마다 2026-11-18 같은 폴더를 따로 만들어요", S.DateFolder) { Divider = true };
        tDate.Changed = v => { S.DateFolder = v; Saved(); };
        cFile.Controls.Add(tDate);
        // Inspect lets a ToggleRow reach up to T.P(12) past the card's padding, and the row's
        // bottom lifted by 6 scaled pixels is returned as the card's content bottom.
        cFile.Body = (y, w) =>
        {
            y = FormRow(cFile, y, w, lFormat, sFormat) + T.P(12);
            y = FormRow(cFile, y, w, lPrefix, prefix);
            prefixEx.Fit(prefix.Width);
            prefixEx.Location = new Point(prefix.Left, y + T.P(6));
            y = prefixEx.Bottom + T.P(12);
            tDate.Bounds = new Rectangle(cFile.Pad, y, w, tDate.PrefH());
            return tDate.Bottom - T.P(6);
        };

        cTime = new Card("시간", "누른 뒤 언제 찍을지, 자동으로 몇 초마다 찍을지 정해요.");
        lDelay = Label(cTime, "「지금 캡처」 누른 뒤");
        sDelay = new Seg(new[] { "바로", "3초 뒤", "5초 뒤", "10초 뒤" },
                          Math.Max(0, Array.IndexOf(DelayVals, S.Delay))) { AccessibleName = "지금 캡처 지연" };
        sDelay.Changed = i => { S.Delay = DelayVals[i]; Saved(); };
        lRepeat = Label(cTime, "연속 캡처 간격");
        nRepeat = new NumPick(1, REPEAT_MAX, S.RepeatSec, "초마다 찍기 (1~3600)", "연속 캡처 간격");
        S.RepeatSec = nRepeat.Value;    // clamped, so the seconds label and repeat.Interval agree
        // While repeating, the running timer takes the new interval at once. Otherwise
        // ToggleRepeat reads RepeatSec when it starts.
        nRepeat.Changed = v => { S.RepeatSec = v; if (repeat.Enabled) repeat.Interval = v * 1000; Saved(); };
        lClick = Label(cTime, "클릭 캡처 찍는 때");
        nClick = new NumPick(0, CLICK_MAX, S.ClickDelay, "초 뒤 찍기 (0 = 바로, 최대 60)", "클릭 캡처 지연");
        S.ClickDelay = nClick.Value;    // stored clamped, so every reader below agrees
        nClick.Changed = v => { S.ClickDelay = v; Saved(); };
        foreach (Control c in new Control[] { sDelay, nRepeat, nClick }) cTime.Controls.Add(c);
        cTime.Body = (y, w) =>
        {
            int gap = T.P(12);
            y = FormRow(cTime, y, w, lDelay, sDelay) + gap;
            y = FormRow(cTime, y, w, lClick, nClick) + gap;
            return FormRow(cTime, y, w, lRepeat, nRepeat);
        };

        cKeys = new Card("단축키", "칸을 누르고 새 키를 함께 누르세요. Delete = 끄기 · Esc = 그대로");
        bDefaults = new Btn("처음대로", false);
        bDefaults.Click += (s, e) => ResetKeys();
        cKeys.Controls.Add(bDefaults);
        cKeys.HeadBtn = bDefaults;
        chips = new KeyChip[4];
        keyLabels = new Txt[4];
        for (int i = 0; i < 4; i++)
        {
            // A for loop has one shared variable, so each lambda captures its own copy. Without it
            // every chip would call SetHotkey(4, …).
            int ii = i;
            keyLabels[i] = Label(cKeys, HkNames[i]);
            var ch = new KeyChip(GetHk(i), HkNames[i]);
            chips[i] = ch;
            // All hotkeys are released while a chip listens, so pressing a currently registered
            // combination reaches the chip instead of firing WM_HOTKEY.
            ch.Began = () => { UnregisterKeys(); ShowKeysHint("새 키를 누르세요. 다른 곳을 누르거나 Esc 를 누르면 그대로 둬요.", false); };
            // When editing ends, the keys are registered again from S and every label refreshes.
            ch.Ended = () => { RegisterKeys(); RefreshAll(); };
            ch.Changed = v => SetHotkey(ii, v);
            ch.Warn = msg => ShowKeysHint(msg, true);
            cKeys.Controls.Add(ch);
        }
        keysHint = new Txt("", () => T.Small, T.Muted) { Wrap = true };
        cKeys.Controls.Add(keysHint);
        cKeys.Body = (y, w) =>
        {
            for (int i = 0; i < 4; i++)
            {
                y = FormRow(cKeys, y, w, keyLabels[i], chips[i]);
                if (i < 3) y += T.P(12);
            }
            // The hint takes no space when its text is empty; KeysNote returns an empty string
            // when there is nothing to say.
            keysHint.Visible = keysHint.Text != "";
            if (keysHint.Visible)
            {
                keysHint.Fit(w);
                keysHint.Location = new Point(cKeys.Pad, y + T.P(12));
                y = keysHint.Bottom;
            }
            return y;
        };

        cOpts = new Card("기타", null);
        // The array order matters: indices 0 to 5 pair with the Changed handlers below.
        opts = new[]
        {
            new ToggleRow("클립보드에도 복사", "찍자마자 Ctrl+V 로 바로 붙여넣을 수 있어요", S.Clipboard),
            new ToggleRow("찰칵 소리",          null, S.Sound),
            new ToggleRow("찍은 뒤 작은 알림", "화면 오른쪽 아래에 3초 동안 보여줘요", S.Preview),
            new ToggleRow("마우스 화살표도 찍기",   null, S.Cursor),
            new ToggleRow("창을 닫아도 계속 켜 두기", "시계 옆 노란 아이콘으로 숨고 단축키는 계속 돼요", S.ToTray),
            new ToggleRow("윈도우 켤 때 자동 실행", null, S.AutoStart),
        };
        opts[0].Changed = v => { S.Clipboard = v; Saved(); };
        opts[1].Changed = v => { S.Sound = v; Saved(); };
        opts[2].Changed = v => { S.Preview = v; Saved(); };
        opts[3].Changed = v => { S.Cursor = v; Saved(); };
        opts[4].Changed = v => { S.ToTray = v; Saved(); };
        // Auto start also writes the Run entry in the registry, not just the setting.
        opts[5].Changed = v => { S.AutoStart = v; SetAutoStart(v); Saved(); };
        foreach (var o in opts) cOpts.Controls.Add(o);
        cOpts.Body = (y, w) =>
        {
            // The first row is pulled up 8 scaled pixels and the end trimmed by 8. Every row after
            // the first gets a divider line above it.
            y -= T.P(8);
            for (int i = 0; i < opts.Length; i++)
            {
                opts[i].Divider = i > 0;
                opts[i].Bounds = new Rectangle(cOpts.Pad, y, w, opts[i].PrefH());
                y += opts[i].Height;
            }
            return y - T.P(8);
        };

        foreach (Card c in new[] { cFile, cTime, cKeys, cOpts }) { pageSet.Controls.Add(c); c.MouseDown += (s, e) => StopKeyListening(); }
    }

    // A label on the left of its control, or above it when the control
    // would not get the width it wants beside the label.
    int FormRow(Card c, int y, int w, Txt label, Control ctl)
    {
        int x0 = c.Pad, gap = T.P(12), h = T.P(36);
        int labelW = T.P(160);
        int boxW = Math.Min(w - labelW, T.P(400));
        // Seg and NumPick report the width they need; any other control asks for 220 scaled
        // pixels.
        int want = ctl is Seg sg ? sg.PrefW() : ctl is NumPick np ? np.PrefW() : T.P(220);
        // Example at scale 1: w = 600 gives boxW = min(440, 400) = 400, so a 300-wide Seg sits
        // beside its label. w = 400 gives boxW = 240, which is less than 300, so the label goes
        // above and the control takes min(400, 400) = 400.
        if (boxW >= want)
        {
            label.Fit(labelW - gap);
            label.Location = new Point(x0, y + (h - label.Height) / 2);
            ctl.Bounds = new Rectangle(x0 + labelW, y, boxW, h);
            return y + h;
        }
        label.Fit(w);
        label.Location = new Point(x0, y);
        y += label.Height + T.P(8);
        ctl.Bounds = new Rectangle(x0, y, Math.Min(w, T.P(400)), h);
        return y + h;
    }

    void ShowTab(int i)
    {
        // A chip on the page being hidden must not keep capturing keys.
        StopKeyListening();
        tabs.Index = i;
        pageCap.Visible = i == 0;
        pageSet.Visible = i == 1;
        DoLayout();
    }

    // ------------------------------------------------------------ layout
    void DoLayout()
    {
        // Skips the call while a layout is running, before Build has made the pages, or before a
        // handle exists.
        if (layingOut || pageCap == null || !IsHandleCreated) return;
        layingOut = true;
        try
        {
            head.Height = T.P(72);
            // The tab switch is at least 176 scaled pixels wide, right-aligned 24 pixels from the
            // edge and centered vertically in the 72-pixel header.
            int sw = Math.Max(tabs.PrefW(), T.P(176));
            tabs.Size = new Size(sw, T.P(36));
            tabs.Location = new Point(head.Width - T.P(24) - tabs.Width, (head.Height - tabs.Height) / 2);
            head.Invalidate();
            // Only the visible page is laid out. The other one is laid out when ShowTab makes it
            // visible.
            foreach (var pg in new[] { pageCap, pageSet })
                if (pg.Visible) LayoutPage(pg);
        }
        finally { layingOut = false; }
    }

    // At most two passes: laying out can change the page's client width
    // (a scroll bar appears or goes), and then the columns are recomputed.
    void LayoutPage(Page pg)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            // The content width never drops below 260 scaled pixels, even in a very narrow window.
            int pad = T.P(24), cw = Math.Max(T.P(260), pg.ClientSize.Width - pad * 2);
            // AutoScrollPosition.Y is zero or negative when scrolled, so adding it places the
            // controls in the page's scrolled coordinates.
            int y = pad + pg.AutoScrollPosition.Y, gap = T.P(16);
            pg.SuspendLayout();
            if (pg == pageCap)
            {
                var tiles = new[] { aNow, aRegion, aRepeat, aClick };
                // With 2 columns, 4 / cols = 2 rows, so the tiles take 2 × th + tg, plus one more
                // tg before the status line. With 4 columns they take one row plus tg.
                int tg = T.P(12), cols = cw >= T.P(560) ? 4 : 2;
                int tw = (cw - tg * (cols - 1)) / cols, th = ActionTile.PrefH();
                for (int i = 0; i < 4; i++)
                    tiles[i].Bounds = new Rectangle(pad + (i % cols) * (tw + tg), y + (i / cols) * (th + tg), tw, th);
                y += ((4 / cols) * th) + ((4 / cols) - 1) * tg + tg;
                status.Bounds = new Rectangle(pad, y, cw, T.P(44));
                y += status.Height + gap;
                foreach (var c in new[] { cTarget, cSave, cRecent })
                {
                    // Each card keeps its height when it is placed. Its height is read again after
                    // Arrange, so the next card goes below whatever height Arrange leaves.
                    c.Bounds = new Rectangle(pad, y, cw, c.Height);
                    c.Arrange();
                    y += c.Height + gap;
                }
            }
            else
            {
                foreach (var c in new[] { cFile, cTime, cKeys, cOpts })
                {
                    c.Bounds = new Rectangle(pad, y, cw, c.Height);
                    c.Arrange();
                    y += c.Height + gap;
                }
            }
            // The bottom scroll margin is pad − gap, which is 8 pixels at scale 1.
            pg.AutoScrollMargin = new Size(0, pad - gap);
            pg.ResumeLayout(true);
            // if the width did not move, the second pass would be identical
            if (Math.Max(T.P(260), pg.ClientSize.Width - pad * 2) == cw) break;
        }
    }

    /// <summary>
    /// An empty hotkey shows the no-key label instead of a blank chip.
    /// </summary>
    static string KeyOr(string k) => !string.IsNullOrEmpty(k) ? k : "단축키 없음";

    string RepeatName()
    {
        int s = S.RepeatSec;
        // Whole minutes are shown as minutes: 120 gives "2분", 60 gives "1분", and 90 stays "90초".
        return (s >= 60 && s % 60 == 0) ? s / 60 + "분" : s + "초";
    }

    /// <summary>
    /// Rebuilds every text that depends on S or on the repeat and click state. It ends with
    /// DoLayout because longer or shorter texts can change card heights.
    /// </summary>
    void RefreshAll()
    {
        aNow.Desc = S.Delay > 0 ? "고른 화면을 " + S.Delay + "초 뒤 저장" : "고른 화면을 바로 저장";
        aNow.Chip = KeyOr(S.HkFull);
        aRegion.Desc = "끌어서 원하는 곳만";
        aRegion.Chip = KeyOr(S.HkRegion);
        aRepeat.Active = repeat.Enabled;
        aRepeat.Desc = repeat.Enabled ? "다시 누르면 멈춰요" : RepeatName() + "마다 자동으로";
        aRepeat.Chip = repeat.Enabled ? "● " + RepeatName() + "마다 찍는 중" : KeyOr(S.HkRepeat);
        aClick.Active = ClickHook.On;
        aClick.Desc = ClickHook.On ? "다시 누르면 꺼져요" : "클릭하면 " + ClickName() + " 찍기";
        aClick.Chip = ClickHook.On ? "● 켜짐" : KeyOr(S.HkClick);
        foreach (var t in new[] { aNow, aRegion, aRepeat, aClick }) t.Invalidate();
        // The highlighted target tile is the one whose key equals S.Target.
        foreach (var t in targets) { t.Selected = t.Key == S.Target; t.Invalidate(); }
        pathBox.Text = S.Folder;
        cSave.Caption = (S.Format == "jpg" ? "JPG" : "PNG") + " · "
                     + (S.DateFolder ? "날짜별 폴더" : "폴더 하나에") + " · "
                     + "이름 앞말 「" + (S.NamePrefix == "" ? "없음" : S.NamePrefix) + "」"
                     + " — 설정 탭에서 바꿀 수 있어요";
        // The example file name uses the current time, so it changes on every refresh.
        prefixEx.Text = "예) " + ShotName("모니터1") + (S.Format == "jpg" ? ".jpg" : ".png");
        if (statusReady) SetReady();
        // A sticky hint, such as a warning or a confirmation from SetHotkey, is left in place.
        // Otherwise the Ctrl+R note, or an empty hint, is shown.
        if (!keysHintSticky) ShowKeysHint(KeysNote(), false);
        tray.Text = shotCount > 0 ? "빠른캡처 · 이번에 " + shotCount + "장" : "빠른캡처";
        DoLayout();
    }

    /// <summary>
    /// Picks the idle text: repeating, then click capture, then plain ready. Level 2 marks an
    /// active mode here; Say uses 1 for warnings and 0 otherwise.
    /// </summary>
    void SetReady()
    {
        statusReady = true;
        if (repeat.Enabled) status.Set("연속 캡처 중 · " + RepeatName() + "마다 찍고 있어요" +
            (shotCount > 0 ? " (이번에 " + shotCount + "장)" : ""), 2);
        else if (ClickHook.On) status.Set("클릭 캡처 중 · 클릭하면 " + ClickName() + " 찍어요", 2);
        else status.Set("준비됐어요 · " + (S.HkFull != "" ? S.HkFull + " 누르면" : "「지금 캡처」 누르면") +
            " 바로 찍혀요 · 찍을 화면: " + TargetName(), 0);
    }
    /// <summary>
    /// Clears statusReady, so the message survives RefreshAll calls until SetReady runs or a target
    /// is clicked.
    /// </summary>
    void Say(string t, bool warn) { statusReady = false; status.Set(t, warn ? 1 : 0); }
    void Balloon(int ms, string title, string text, ToolTipIcon icon)
    { if (SelfTestLog == null) tray.ShowBalloonTip(ms, title, text, icon); }
    /// <summary>
    /// The common path for any setting change: persist S, then redraw every derived text.
    /// </summary>
    void Saved() { S.Save(); RefreshAll(); }

    // The file name of a shot: the prefix, a time stamp and a tag.
    string ShotName(string tag)
    {
        // The pattern is prefix_yyyyMMdd_HHmmss_tag, with no leading underscore when the prefix is
        // empty. Two shots in the same second get the same name, and DoCapture's numbering loop
        // keeps them apart.
        return (S.NamePrefix == "" ? "" : S.NamePrefix + "_")
             + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + tag;
    }

    // ----------------------------------------------------------- targets
    void RefreshMonitors()
    {
        // Old tiles and their preview images are disposed before new ones are built, since each
        // holds GDI resources.
        foreach (var t in targets)
        {
            cTarget.Controls.Remove(t);
            if (t.Img != null) t.Img.Dispose();
            t.Dispose();
        }
        targets.Clear();
        var screens = Screens();
        for (int i = 0; i < screens.Length; i++)
            AddTarget("screen:" + i, "모니터 " + (i + 1) + (screens[i].Primary ? " · 주" : ""),
                      screens[i].Bounds.Width + " × " + screens[i].Bounds.Height, screens[i].Bounds, 0);
        // The three fixed targets follow the monitors. The icon numbers are passed through
        // unchanged.
        AddTarget("all", "모든 모니터", screens.Length + "대를 한 장에", Rectangle.Empty, 6);
        AddTarget("mouse", "마우스 쪽 화면", "화살표 있는 곳", Rectangle.Empty, 5);
        AddTarget("window", "지금 쓰는 창", "맨 앞 창만", Rectangle.Empty, 4);
        if (S.Target.StartsWith("screen:"))
        {
            int i;
            // "screen:" is 7 characters, so Substring(7) is the index. A saved "screen:2" with
            // only two screens becomes "screen:0" in memory; it is written to disk on the next
            // save.
            if (!int.TryParse(S.Target.Substring(7), out i) || i >= screens.Length) S.Target = "screen:0";
        }
        RefreshAll();
    }

    // Sorted left to right, then top down, so the tiles and the numbered
    // overlay always agree.
    static Screen[] Screens()
    { return Screen.AllScreens.OrderBy(s => s.Bounds.Left).ThenBy(s => s.Bounds.Top).ToArray(); }

    void AddTarget(string key, string name, string sub, Rectangle rc, int icon)
    {
        var t = new Tile { Key = key, Head = name, Sub = sub, IconKind = icon, AccessibleName = name };
        if (!rc.IsEmpty)
        {
            // A live thumbnail of each monitor, 320 pixels wide, grabbed without the cursor. It is
            // grabbed only for monitor tiles, since the fixed targets pass an empty rectangle.
            try { using (var full = Shot.Grab(rc, false)) t.Img = Shot.Thumb(full, 320); }
            catch { /* a preview is optional — the tile still picks the target */ }
        }
        // Selecting a target also sets statusReady, so the status line immediately names the new
        // target.
        t.Click += (s, e) => { S.Target = key; statusReady = true; Saved(); };
        targets.Add(t);
        cTarget.Controls.Add(t);
    }

    string TargetName()
    {
        if (S.Target == "all") return "모든 모니터";
        if (S.Target == "mouse") return "마우스 쪽 화면";
        if (S.Target == "window") return "지금 쓰는 창";
        // For "screen:n" this shows monitor n + 1. If the index cannot be parsed, it shows monitor
        // 1, matching TargetRect's fallback to index 0.
        int i; return "모니터 " + ((int.TryParse(S.Target.Substring(7), out i) ? i : 0) + 1);
    }

    void FlashNumbers()
    {
        var screens = Screens();
        for (int i = 0; i < screens.Length; i++)
            new Badge(screens[i], i + 1, S.Target == "screen:" + i).Show();
    }

    // --------------------------------------------------------- hotkeys
    string GetHk(int i)
    { switch (i) { case 0: return S.HkFull; case 1: return S.HkRegion; case 2: return S.HkRepeat; default: return S.HkClick; } }

    void SetHk(int i, string v)
    {
        if (i == 0) S.HkFull = v; else if (i == 1) S.HkRegion = v;
        else if (i == 2) S.HkRepeat = v; else S.HkClick = v;
    }

    /// <summary>
    /// A combination can belong to only one action. Any other slot holding v is cleared, both in S
    /// and in its chip. The self test checks this: giving slot 1 Ctrl+R empties slot 0.
    /// </summary>
    void SetHotkey(int i, string v)
    {
        string cleared = null;
        if (v != "")
            for (int o = 0; o < 4; o++)
                if (o != i && GetHk(o) == v)
                {
                    SetHk(o, ""); chips[o].Value = "";
                    chips[o].Invalidate();
                    cleared = "「" + HkNames[o] + "」에 있던 같은 키는 지웠어요.";
                }
        SetHk(i, v);
        chips[i].Value = v;
        S.Save();
        // ShowKeysHint sets keysHintSticky to false for a non-warning, so the flag is set to true
        // after it. That keeps the confirmation through the RefreshAll that the chip's Ended runs.
        ShowKeysHint(cleared ?? (v == "" ? "「" + HkNames[i] + "」 단축키를 껐어요." : "「" + HkNames[i] + "」 = " + v + " 로 바꿨어요."), false);
        keysHintSticky = true;
    }

    void ResetKeys()
    {
        // The built-in defaults. The self test checks that ResetKeys restores Ctrl+R and the
        // original region key.
        S.HkFull = "Ctrl+R"; S.HkRegion = "Ctrl+Shift+R"; S.HkRepeat = "Ctrl+Alt+R"; S.HkClick = "Ctrl+Alt+C";
        for (int i = 0; i < 4; i++) { chips[i].Value = GetHk(i); chips[i].Invalidate(); }
        S.Save();
        RegisterKeys();          // a typed set can be refused — show what is actually there
        // If a default key is refused, RegisterKeys puts its message on the status line through
        // Say. statusReady is then false, so RefreshAll leaves that message there.
        keysHintSticky = false;
        RefreshAll();
    }

    string KeysNote()
    {
        // Ctrl+R is a browser's own "refresh" key, so call it out when it is
        // one of the capture keys.
        for (int i = 0; i < 4; i++)
            if (GetHk(i) == "Ctrl+R")
                return "참고: Ctrl+R 은 웹 브라우저의 「새로 고침」 키와 같아요. " +
                       "빠른캡처가 켜져 있으면 캡처가 먼저예요.";
        // An empty note hides the hint row in the keys card.
        return "";
    }

    /// <summary>
    /// When true, RefreshAll does not overwrite the keys hint.
    /// </summary>
    bool keysHintSticky;
    void ShowKeysHint(string t, bool warn)
    {
        // Called from paths that can run before Build has created the hint; it does nothing until
        // the hint exists.
        if (keysHint == null) return;
        keysHint.Text = t ?? "";
        keysHint.Fore = warn ? T.Warn : T.Muted;
        // Warnings stay until something replaces them; plain notes can be replaced by RefreshAll.
        keysHintSticky = warn;
        keysHint.Invalidate();
        DoLayout();
    }

    void StopKeyListening()
    { if (chips != null) foreach (var ch in chips) ch.Stop(); }

    List<string> RegisterKeys()
    {
        // Every id is released first, so re-registering does not fail against this window's own
        // earlier registration.
        UnregisterKeys();
        var failed = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            uint mod, key;
            string hk = GetHk(i);
            // Ids are 1 to 4 in HkNames order. MOD_NOREPEAT keeps a held combination from firing
            // again and again. An empty or unparsable string is skipped and not counted as a
            // failure; only a refusal from Windows is.
            if (Hotkey.Parse(hk, out mod, out key) &&
                !Native.RegisterHotKey(Handle, i + 1, mod | Native.MOD_NOREPEAT, key)) failed.Add(hk);
        }
        if (failed.Count > 0)
        {
            string m = "다른 프로그램이 이미 쓰는 단축키예요: " + string.Join(", ", failed)
                     + " — 설정 탭에서 다른 키로 바꿔 주세요.";
            Say(m, true);
            ShowKeysHint(m, true);
        }
        // Returned so the self test can report which keys were refused.
        return failed;
    }

    void UnregisterKeys()
    { for (int i = 1; i <= 4; i++) Native.UnregisterHotKey(Handle, i); }

    protected override void WndProc(ref Message m)
    {
        // while a region is being dragged, the hotkeys must not start a second
        // capture on top of it
        if (m.Msg == Native.WM_HOTKEY && picking) { base.WndProc(ref m); return; }
        if (m.Msg == Native.WM_HOTKEY)
        {
            // The id is the one given to RegisterHotKey: 1 now, 2 region, 3 repeat toggle, 4 click
            // toggle.
            int id = m.WParam.ToInt32();
            if (id == 1) Snap(false);
            else if (id == 2) Snap(true);
            else if (id == 3) ToggleRepeat();
            else if (id == 4) ToggleClick();
        }
        else if (m.Msg == Native.WM_DPICHANGED)
        {
            // The low word of wParam is the new DPI. lParam points to the window rectangle Windows
            // suggests for that DPI, and the window adopts it. Example: 144 DPI gives T.K = 1.5.
            int dpi = m.WParam.ToInt32() & 0xFFFF;
            var rc = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
            if (dpi > 0)
            {
                T.K = dpi / 96f;
                ApplyFonts();
                SetBounds(rc.L, rc.T, rc.R - rc.L, rc.B - rc.T);
                DoLayout();
            }
            // A zero result tells Windows the message was handled, and base processing is skipped.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    void UpdateK()
    {
        try
        {
            uint dpi = Native.GetDpiForWindow(Handle);
            // Rescales only on a real change, with a 0.001 tolerance, so an equal DPI does not
            // trigger a full repaint.
            if (dpi > 0 && Math.Abs(dpi / 96f - T.K) > 0.001f) { T.K = dpi / 96f; ApplyFonts(); }
        }
        catch { /* OS without GetDpiForWindow — the startup DPI stays in force */ }
    }

    // Changing the scale must repaint every control, or text drawn at the
    // old size stops fitting.
    void ApplyFonts()
    {
        Font = T.Body;
        if (prefix != null) { prefix.Box.Font = T.Body; prefix.PerformLayout(); }
        // The minimum size scales too: at T.K = 1.5 it is 840 × 480 × 1.5 = 840 × 720.
        MinimumSize = new Size(T.P(560), T.P(480));
        InvalidateAll(this);
    }

    static void InvalidateAll(Control c)
    { c.Invalidate(); foreach (Control x in c.Controls) InvalidateAll(x); }

    // ------------------------------------------------------------- shoot
    void Snap(bool region)
    {
        // The delay applies only to a full capture; a region capture starts at once. A one-shot
        // timer disposes itself on its first tick. Example: a delay of 3 gives Interval 3000. The
        // delayed shot is not quiet, so the preview toast can show.
        if (S.Delay > 0 && !region)
        {
            Say(S.Delay + "초 뒤에 찍어요…", false);
            Balloon(900, "빠른캡처", S.Delay + "초 뒤에 찍어요", ToolTipIcon.None);
            var t = new Timer { Interval = S.Delay * 1000 };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); DoCapture(false, false); };
            t.Start();
            return;
        }
        DoCapture(region, false);
    }

    Rectangle TargetRect(out string tag)
    {
        var screens = Screens();
        // Each branch also sets the tag that ends up in the file name and the toast.
        if (S.Target == "all") { tag = "전체"; return Shot.Virtual(); }
        if (S.Target == "mouse")
        {
            // The monitor under the cursor is numbered by its position in the sorted Screens list,
            // matched by device name.
            var s = Screen.FromPoint(Cursor.Position);
            int i = Array.FindIndex(screens, x => x.DeviceName == s.DeviceName);
            tag = "모니터" + (i + 1);
            return s.Bounds;
        }
        // The active window's rectangle can come back empty or tiny; DoCapture rejects anything
        // under 2 pixels.
        if (S.Target == "window") { tag = "창"; return Shot.ActiveWindow(); }
        int n;
        // Same fallback as TargetName: an unparsable or out-of-range index means the first
        // monitor.
        if (!int.TryParse(S.Target.Substring(7), out n) || n >= screens.Length) n = 0;
        tag = "모니터" + (n + 1);
        return screens[n].Bounds;
    }

    // Capture one shot and return its path (null if nothing was saved).
    string DoCapture(bool region, bool quiet)
    {
        try
        {
            Rectangle rc;
            string tag;
            if (region)
            {
                // The form hides and pumps messages, then waits 150 ms, so it is gone from the
                // screen before the picker takes its image. picking blocks hotkeys for the whole
                // drag, and the finally clears it even if the picker throws.
                bool was = Visible;
                if (was) Hide();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(150);     // let the window leave before freezing
                picking = true;
                try
                {
                    using (var pk = new RegionPicker())
                    { pk.ShowDialog(); rc = pk.Result; }
                }
                finally { picking = false; }
                if (was) Show();
                // An empty result means the drag was cancelled: nothing is saved and null is
                // returned.
                if (rc.IsEmpty) { Say("영역 캡처를 취소했어요", false); return null; }
                tag = "영역";
            }
            else rc = TargetRect(out tag);

            // Anything smaller than 2 × 2 pixels, such as an empty active-window rectangle, is
            // refused with a warning.
            if (rc.Width < 2 || rc.Height < 2)
            {
                Say("찍을 창을 찾지 못했어요. 찍을 창을 한 번 누른 뒤 다시 해 보세요.", true);
                return null;
            }

            using (var img = Shot.Grab(rc, S.Cursor))
            {
                // With dated folders, shots go to a yyyy-MM-dd subfolder. CreateDirectory does
                // nothing when the folder already exists.
                string folder = S.DateFolder
                    ? Path.Combine(S.Folder, DateTime.Now.ToString("yyyy-MM-dd"))
                    : S.Folder;
                Directory.CreateDirectory(folder);
                string ext = S.Format == "jpg" ? ".jpg" : ".png";
                string name = ShotName(tag), path = Path.Combine(folder, name + ext);
                // Never overwrites: if name.png exists, it tries name_2.png, then name_3.png, and
                // so on.
                for (int n = 2; File.Exists(path); n++)
                    path = Path.Combine(folder, name + "_" + n + ext);

                if (S.Format == "jpg")
                {
                    // The JPEG encoder is looked up by format GUID, and the quality is passed as a
                    // long, the type GDI+ requires for Encoder.Quality.
                    var jpg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)S.JpgQuality);
                    img.Save(path, jpg, ep);
                }
                else img.Save(path, ImageFormat.Png);

                // A clipboard held by another process throws. The file is already saved by then,
                // so the copy and the sound are allowed to fail silently.
                // The clipboard gets its own copy, since img is disposed below and a clipboard that
                // reads its data later (Mono's) would find it gone.
                if (S.Clipboard) { try { Clipboard.SetImage((Image)img.Clone()); } catch { } }
                if (S.Sound) { try { System.Media.SystemSounds.Asterisk.Play(); } catch { } }

                // Bookkeeping runs only after the file is on disk. AddRecent makes its own
                // thumbnail, because img is disposed when the using block ends.
                shotCount++;
                AddRecent(path, img);
                statusReady = false;
                status.Set("저장했어요 · " + Path.GetFileName(path) + " · " + rc.Width + "×" + rc.Height +
                           (shotCount > 1 ? " · 이번에 " + shotCount + "장" : ""), 0, path);
                // Quiet shots (repeat, click, self test) never show the toast, even with the
                // preview setting on.
                if (S.Preview && !quiet)
                    new Toast(img, path, "저장했어요 · " + (tag == "영역" ? "영역" : tag.Replace("모니터", "모니터 "))).Show();
                tray.Text = "빠른캡처 · 이번에 " + shotCount + "장";
                return path;
            }
        }
        catch (Exception ex)
        {
            Say("캡처하지 못했어요: " + ex.Message, true);
            Balloon(3000, "빠른캡처", "캡처하지 못했어요: " + ex.Message, ToolTipIcon.Warning);
            return null;
        }
    }

    void ToggleRepeat()
    {
        // Stopping returns the status line to its idle text.
        if (repeat.Enabled)
        {
            repeat.Stop();
            Balloon(1500, "빠른캡처", "연속 캡처를 멈췄어요", ToolTipIcon.Info);
            SetReady(); RefreshAll(); return;
        }
        // Starting shoots once at once, then every RepeatSec seconds, with an interval of at least
        // 1 second.
        repeat.Interval = Math.Max(1, S.RepeatSec) * 1000;
        repeat.Start();
        DoCapture(false, true);
        RefreshAll();
        Balloon(1500, "빠른캡처", RepeatName() + "마다 찍어요 · 다시 누르면 멈춰요", ToolTipIcon.Info);
    }

    void ToggleClick()
    {
        if (ClickHook.On) { ClickHook.Stop(); Balloon(1500, "빠른캡처", "클릭 캡처를 껐어요", ToolTipIcon.Info); SetReady(); RefreshAll(); return; }
        // Start returns false when the hook cannot be installed, and the toggle stays off.
        if (!ClickHook.Start()) { Say("클릭 캡처를 켜지 못했어요(윈도우가 막음)", true); return; }
        SetReady();
        RefreshAll();
        Balloon(2000, "빠른캡처", "클릭할 때마다 " + ClickName() + " 찍어요 · 다시 누르면 꺼져요", ToolTipIcon.Info);
    }

    void OnGlobalClick(Point p)
    {
        // clicks on our own window do not count
        if (Visible && WindowState != FormWindowState.Minimized && Bounds.Contains(p)) return;

        long now = Environment.TickCount;
        // Clicks less than 400 ms after the last counted one are ignored. Example: last = 1000 and
        // now = 1300 is skipped, while now = 1500 shoots. When TickCount has wrapped below the
        // stored value, the check is false and the click counts.
        if (now >= lastClickShot && now - lastClickShot < 400) return;
        lastClickShot = now;

        // With no delay, the capture is posted to the form's thread.
        if (S.ClickDelay == 0) { BeginInvoke((Action)(() => DoCapture(false, true))); return; }
        // Each counted click gets its own one-shot timer that disposes itself on its first tick.
        // Clicks more than 400 ms apart can therefore leave several shots pending at once. The
        // timer is made on the form's thread, since the hook thread never dispatches its ticks.
        BeginInvoke((Action)(() =>
        {
            var t = new Timer { Interval = S.ClickDelay * 1000 };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); DoCapture(false, true); };
            t.Start();
        }));
    }

    string ClickName() { return S.ClickDelay > 0 ? S.ClickDelay + "초 뒤" : "바로"; }

    // -------------------------------------------------------- recent
    void LoadRecent()
    {
        recentFiles.Clear();
        try
        {
            if (Directory.Exists(S.Folder))
                recentFiles.AddRange(new DirectoryInfo(S.Folder)
                    .GetFiles("*.*", SearchOption.AllDirectories)
                    .Where(f => f.Extension == ".png" || f.Extension == ".jpg")
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(8).Select(f => f.FullName));
        }
        catch { /* an unreadable folder just leaves the strip empty */ }

        foreach (var t in thumbs)
        {
            cRecent.Controls.Remove(t);
            if (t.Img != null) t.Img.Dispose();
            t.Dispose();
        }
        thumbs.Clear();
        foreach (var p in recentFiles)
        {
            Image th = null;
            try
            {
                // Read through a stream that closes after the thumbnail is made, so the image file
                // is not left locked. Files that fail to load are skipped.
                using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read))
                using (var img = Image.FromStream(fs))
                    th = Shot.Thumb(img, 360);
            }
            catch { continue; }
            AddThumb(p, th, false);
        }
        DoLayout();
    }

    void AddThumb(string path, Image th, bool first)
    {
        // The file name doubles as the accessible name and the tooltip.
        var tt = new ThumbTile { Img = th, FilePath = path, AccessibleName = Path.GetFileName(path) };
        var tip = new ToolTip();
        tip.SetToolTip(tt, Path.GetFileName(path));
        // The tooltip has its own native window, so it is disposed with its tile.
        tt.Disposed += (s, e) => tip.Dispose();
        // New shots go to the front; LoadRecent adds in newest-first order at the end.
        if (first) thumbs.Insert(0, tt); else thumbs.Add(tt);
        cRecent.Controls.Add(tt);
    }

    void AddRecent(string path, Image img)
    {
        AddThumb(path, Shot.Thumb(img, 360), true);
        // Keeps at most 8 thumbnails: after a ninth is inserted at the front, the one at index 8
        // is removed and disposed.
        while (thumbs.Count > 8) { var t = thumbs[8]; thumbs.RemoveAt(8); cRecent.Controls.Remove(t); if (t.Img != null) t.Img.Dispose(); t.Dispose(); }
        DoLayout();
    }

    void PickFolder()
    {
        using (var d = new FolderBrowserDialog { Description = "캡처를 저장할 폴더를 고르세요",
                                                 SelectedPath = S.Folder, ShowNewFolderButton = true })
        {
            // Cancelling leaves the folder unchanged. A new folder reloads the recent strip from
            // its files.
            if (d.ShowDialog(this) != DialogResult.OK) return;
            S.Folder = d.SelectedPath;
            Saved();
            LoadRecent();
            Say("저장할 곳을 바꿨어요 · " + S.Folder, false);
        }
    }

    void OpenFolder()
    {
        // The folder is created first so Explorer always has something to open. The path is quoted
        // because it may contain spaces.
        try { Directory.CreateDirectory(S.Folder); System.Diagnostics.Process.Start("explorer.exe", "\"" + S.Folder + "\""); }
        catch { /* an unopenable folder is not worth an error dialog */ }
    }

    // --------------------------------------------------- window control
    // Centered on the primary screen's working area.
    void PlaceCenter()
    {
        var wa = Screen.PrimaryScreen.WorkingArea;
        // The window is first moved into the primary screen's working area, so UpdateK reads that
        // screen's DPI before the size is scaled.
        Location = new Point(wa.Left + wa.Width / 4, wa.Top + wa.Height / 4);
        UpdateK();
        // The size is capped at the working area minus 40. Example: a 1920 × 1040 area at scale 1
        // gives 840 × 900, placed at left + 540 and top + 70.
        int w = Math.Min(T.P(840), wa.Width - 40), h = Math.Min(T.P(900), wa.Height - 40);
        Bounds = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
        DoLayout();
    }

    void ShowMainCentered()
    {
        Show();
        WindowState = FormWindowState.Normal;
        PlaceCenter();
        Activate();
        // Monitor tiles are rebuilt on every reopen, since monitors may have changed while the
        // window was hidden.
        RefreshMonitors();
    }

    void SetAutoStart(bool on)
    {
        try
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (on)
                {
                    string lf = Environment.GetEnvironmentVariable("QC_LAUNCHER");
                    // The per-user Run entry starts the program hidden. When QC_LAUNCHER is set,
                    // PowerShell runs that script with -tray; otherwise the executable runs with
                    // --tray.
                    k.SetValue("빠른캡처", string.IsNullOrEmpty(lf)
                        ? "\"" + Application.ExecutablePath + "\" --tray"
                        : "powershell.exe -WindowStyle Hidden -STA -ExecutionPolicy Bypass -File \"" + lf + "\" -tray");
                }
                else k.DeleteValue("빠른캡처", false);
            }
        }
        catch { /* autostart is best-effort; the checkbox simply does not stick */ }
    }

    /// <summary>
    /// Has to be called before the form is first shown, since it changes the window state and adds
    /// a Shown handler.
    /// </summary>
    public void StartHidden()
    {
        startHidden = true;
        // The form starts minimized and off the taskbar so nothing flashes. After it is first shown,
        // it is hidden and its normal state is restored, so a later Show opens a regular window.
        WindowState = FormWindowState.Minimized;
        ShowInTaskbar = false;
        // Setting ShowInTaskbar recreates the handle. OnHandleCreated then sees RecreatingHandle
        // and registers the hotkeys on the new handle.
        Shown += (s, e) => BeginInvoke((Action)(() => { ShowInTaskbar = true; Hide(); WindowState = FormWindowState.Normal; }));
    }

    // ------------------------------------------------------------ icon
    // The app glyph drawn into a 64×64 icon, used by the window and the tray.
    public static Icon AppIcon()
    {
        var bmp = new Bitmap(64, 64);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            T.AppGlyph(g, new RectangleF(0, 0, 64, 64));
        }
        // GetHicon makes an icon handle from the bitmap drawn above.
        return Icon.FromHandle(bmp.GetHicon());
    }

    // ------------------------------------------------- self test (hidden)
    void RunSelfTest()
    {
        var log = new List<string>();
        int fails = 0;
        Action<bool, string> Check = (ok, msg) => { log.Add((ok ? "[통과] " : "[실패] ") + msg); if (!ok) fails++; };

        try
        {
            uint mod, key;
            // A letter key's virtual-key code equals its uppercase character, so 'R' is compared
            // directly.
            Check(Hotkey.Parse("Ctrl+Shift+R", out mod, out key) && mod == (Native.MOD_CTRL | Native.MOD_SHIFT) && key == 'R', "단축키 읽기 Ctrl+Shift+R");
            Check(Hotkey.FromKeys(Keys.Control | Keys.Alt | Keys.C) == "Ctrl+Alt+C", "단축키 글자 만들기 Ctrl+Alt+C");
            Check(!Hotkey.Parse("Ctrl+", out mod, out key) && !Hotkey.Parse("", out mod, out key), "잘못된 단축키 거르기");
            // A bare letter must be refused; a letter with Ctrl, or a function key alone, is
            // allowed.
            Check(!Hotkey.Safe(Keys.R) && Hotkey.Safe(Keys.R | Keys.Control) && Hotkey.Safe(Keys.F9), "글자 하나 단축키 막기");

            var mine = RegisterKeys();
            Check(mine.Count == 0, "단축키 4개 윈도우에 등록" + (mine.Count > 0 ? " — 못 한 것: " + string.Join(",", mine) : ""));

            // ---------- layout at four scales, both tabs, no overlap ----------
            float keep = T.K;
            var keepB = Bounds;
            foreach (float scale in new[] { 1.0f, 1.25f, 1.5f, 2.0f })
            {
                foreach (int width in new[] { 840, 600 })
                {
                    for (int tab = 0; tab < 2; tab++)
                    {
                        T.K = scale; ApplyFonts();
                        ClientSize = new Size(T.P(width), T.P(780));
                        ShowTab(tab);
                        Application.DoEvents(); DoLayout(); Application.DoEvents();
                        var errs = new List<string>();
                        Inspect(this, errs);
                        Check(errs.Count == 0, "배치 " + (int)(scale * 100) + "% · 폭 " + width +
                            " · " + (tab == 0 ? "캡처" : "설정") + " 탭" +
                            (errs.Count > 0 ? " — " + string.Join(" / ", errs.Distinct().Take(8)) : ""));
                    }
                }
            }
            T.K = keep; ApplyFonts(); Bounds = keepB; ShowTab(0); DoLayout();
            Application.DoEvents();

            // ---------------------------------------------------- real captures
            bool sndKeep = S.Sound, prevKeep = S.Preview;
            string targetKeep = S.Target, fmtKeep = S.Format;
            S.Preview = false; S.Sound = false;

            var cases = new List<string>();
            // One capture per monitor plus the three fixed targets. Each saved image's size must
            // equal the rectangle TargetRect reports.
            for (int i = 0; i < Screens().Length; i++) cases.Add("screen:" + i);
            cases.AddRange(new[] { "all", "mouse", "window" });
            foreach (var tgt in cases)
            {
                S.Target = tgt;
                string d;
                var rc = TargetRect(out d);
                string saved = DoCapture(false, true);
                bool ok = saved != null && File.Exists(saved);
                var sz = Size.Empty;
                if (ok) using (var fs = new FileStream(saved, FileMode.Open, FileAccess.Read))
                        using (var img = Image.FromStream(fs)) sz = img.Size;
                Check(ok && sz == rc.Size, "캡처 " + tgt + " → " + (saved == null ? "없음" : Path.GetFileName(saved)) +
                                        " " + sz.Width + "×" + sz.Height + " (기대 " + rc.Width + "×" + rc.Height + ")");
            }

            S.Target = "screen:0";
            S.Format = "jpg";
            string jpg = DoCapture(false, true);
            // The JPG must exist and be larger than 1000 bytes.
            Check(jpg != null && jpg.EndsWith(".jpg") && new FileInfo(jpg).Length > 1000, "JPG 저장");
            S.Format = fmtKeep;

            S.Clipboard = true;
            Clipboard.Clear();
            string clip = DoCapture(false, true);
            Check(Clipboard.ContainsImage(), "클립보드에 그림 복사");
            // The latest shot must already be the first thumbnail, and the strip must hold 1 to 8
            // of them.
            Check(clip != null && thumbs.Count > 0 && thumbs.Count <= 8 && thumbs[0].FilePath == clip, "최근 캡처 맨 앞에 바로 나타남 (" + thumbs.Count + "장)");

            string folder = S.Folder;
            string dated = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd"));
            Check(!S.DateFolder || Directory.Exists(dated), "날짜별 폴더 만들어짐");

            // ----------------------------------------------- repeat / click
            int keepSec = S.RepeatSec;
            // At 1 second for 2.6 s: one shot on start plus ticks near 1 s and 2 s, so at least 3.
            S.RepeatSec = 1;
            int before = shotCount;
            ToggleRepeat();
            Check(aRepeat.Active, "연속 캡처 켜면 단추가 초록으로");
            var w = System.Diagnostics.Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < 2600) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            ToggleRepeat();
            Check(shotCount - before >= 3 && !aRepeat.Active, "연속 캡처 1초마다 (" + (shotCount - before) + "장) · 끄면 멈춤");
            S.RepeatSec = keepSec;

            ToggleClick();
            Check(ClickHook.On && aClick.Active, "클릭 캡처 켜짐");
            ToggleClick();
            Check(!ClickHook.On, "클릭 캡처 꺼짐");

            // ------------------------------------------------------- hotkeys
            string keepHk = S.HkRegion;
            SetHotkey(1, S.HkFull);                    // give region capture the full key
            Check(S.HkFull == "" && S.HkRegion == "Ctrl+R", "같은 단축키 넣으면 앞의 것 지움");
            ResetKeys();
            Check(S.HkFull == "Ctrl+R" && S.HkRegion == keepHk, "단축키 처음대로");

            // ------------------------------------------------------ typing
            int keepRep = S.RepeatSec, keepClick = S.ClickDelay;
            ShowTab(1);
            nRepeat.Num.Box.Text = "7";
            Check(S.RepeatSec == 7 && aRepeat.Desc.StartsWith("7초"), "연속 간격 7 직접 입력 → 7초마다");
            nRepeat.Plus.PerformClickTest();
            Check(S.RepeatSec == 8, "연속 간격 + 단추 → 8");
            nRepeat.Num.Box.Text = "90"; Check(RepeatName() == "90초", "연속 간격 90 → 「90초」 표시");
            nRepeat.Num.Box.Text = "120"; Check(RepeatName() == "2분", "연속 간격 120 → 「2분」 표시");
            nClick.Num.Box.Text = "12";
            Check(S.ClickDelay == 12 && aClick.Desc.Contains("12초 뒤"), "클릭 캡처 12초 뒤 직접 입력");
            // Commit clamps 999 to CLICK_MAX. An empty box on Commit keeps the previous value, so
            // it stays at 60.
            nClick.Num.Box.Text = "999"; nClick.Commit();
            Check(S.ClickDelay == CLICK_MAX && nClick.Num.Box.Text == CLICK_MAX.ToString(), "클릭 999 → 최대 60 으로 맞춤");
            nClick.Num.Box.Text = ""; nClick.Commit();
            Check(S.ClickDelay == CLICK_MAX && nClick.Num.Box.Text == CLICK_MAX.ToString(), "빈칸으로 두면 원래 값");
            // both arrows stay inside the range at its ends
            nClick.Set(0); nClick.Minus.PerformClickTest();
            Check(S.ClickDelay == 0 && ClickName() == "바로", "0 에서 − 눌러도 0(바로)");
            nRepeat.Set(1); nRepeat.Minus.PerformClickTest();
            Check(S.RepeatSec == 1, "연속 간격 1 에서 − 눌러도 1");
            // end to end: the click delay has to elapse before a shot lands
            nClick.Set(2);                        // 2초 뒤: the test does not have to sit through 12
            int beforeClickShot = shotCount;
            bool keepPrev2 = S.Preview, keepSnd2 = S.Sound;
            S.Preview = false; S.Sound = false;   // no popup or sound during the test
            lastClickShot = 0;                    // a prior case must not throttle this one
            // A point far outside the form counts as a click elsewhere.
            OnGlobalClick(new Point(-30000, -30000));   // outside the window → counts
            var wc = System.Diagnostics.Stopwatch.StartNew();
            int sawEarly = -1;
            while (wc.ElapsedMilliseconds < 2700)
            {
                Application.DoEvents(); System.Threading.Thread.Sleep(20);
                // Sampled once at 1.5 s, when no shot may have landed yet. By 2.7 s exactly one
                // must have.
                if (sawEarly < 0 && wc.ElapsedMilliseconds >= 1500) sawEarly = shotCount - beforeClickShot;
            }
            Check(sawEarly == 0 && shotCount - beforeClickShot == 1,
              "클릭 캡처 2초 뒤: 1.5초엔 아직 0장, 2.7초엔 1장 (" + sawEarly + "→" + (shotCount - beforeClickShot) + ")");
            S.Preview = keepPrev2; S.Sound = keepSnd2;

            nRepeat.Set(keepRep); nClick.Set(keepClick);
            ShowTab(0); ShowTab(1);

            // ---- focus alone must not start listening for a key ------
            chips[0].Focus(); Application.DoEvents();
            // Focusing a chip must not start listening; only a click should.
            Check(!chips[0].Listening, "단축키 칸: 포커스만으로는 키를 가로채지 않음");
            ShowTab(0);   // leave the test on a usable tab

            S.Preview = prevKeep; S.Sound = sndKeep; S.Target = targetKeep;
            S.Save();
            // Saving and reading back must give the same folder, key, target, interval and
            // dated-folder flag.
            var back = Settings.Load();
            Check(back.Folder == S.Folder && back.HkFull == S.HkFull && back.Target == S.Target &&
              back.RepeatSec == S.RepeatSec && back.DateFolder == S.DateFolder, "설정 저장·읽기");
        }
        catch (Exception ex) { Check(false, "시험 중 오류: " + ex); }

        log.Insert(0, "빠른캡처 자체 시험 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                      " · 배율 " + (int)(T.K * 100) + "% · 실패 " + fails + "건");
        // A log that cannot be written is ignored, and the form still closes.
        try { File.WriteAllLines(SelfTestLog, log, System.Text.Encoding.UTF8); } catch { }
        quitting = true; Close();
    }

    // Walk the visible controls: report horizontal overflow, rows running
    // past the bottom of a card, overflow a control reports itself, and
    // siblings that overlap.
    void Inspect(Control parent, List<string> errs)
    {
        var kids = parent.Controls.Cast<Control>().Where(c => c.Visible).ToList();
        foreach (var c in kids)
        {
            // Falls back to the type name when neither the accessible name nor the text gives a
            // label.
            string nm = c.AccessibleName ?? c.Text ?? c.GetType().Name;
            if (nm == "") nm = c.GetType().Name;

            // rows inside a Card or a Page must stay inside it
            var card = parent as Card; var page = parent as Page;
            // Bounds are only checked for children of a Card, a Page or a NumPick. A ToggleRow may
            // reach T.P(12) into a card's bottom padding; any other child only 1 pixel.
            if (card != null || page != null || parent is NumPick)
            {
                if (c.Left < 0 || c.Right > parent.ClientSize.Width) errs.Add(nm + " 가로 넘침(" + c.Left + "~" + c.Right + " / " + parent.ClientSize.Width + ")");
                if (card != null && c.Bottom > card.Height - card.Pad + (c is ToggleRow ? T.P(12) : 1)) errs.Add(nm + " 카드 아래로 넘침");
            }

            var ui = c as UiBase;
            if (ui != null) { string o = ui.Overflow(); if (o != null) errs.Add(o); }
            var cd = c as Card;
            if (cd != null) { string o = cd.Overflow(); if (o != null) errs.Add(o); }
            var hp = c as HeaderPanel;
            if (hp != null) { string o = hp.Overflow(); if (o != null) errs.Add(o); }

            // siblings overlap
            foreach (var o in kids)
                if (!ReferenceEquals(c, o) && c.GetHashCode() < o.GetHashCode() &&
                    c.Bounds.IntersectsWith(o.Bounds))
                    errs.Add(nm + " ↔ " + (o.AccessibleName ?? o.Text ?? o.GetType().Name) + " 겹침");

            // Descends only into these container types; other controls report their own overflow
            // through Overflow.
            if (c is Card || c is Page || c is HeaderPanel || c is NumPick)
                Inspect(c, errs);
        }
    }
}
