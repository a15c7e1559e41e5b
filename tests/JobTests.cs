/*
 * Runs the program end to end, one job per test: each test hands a settings text and a body to
 * Ui.Run, and the body gets the MainForm. It acts on the form by clicking controls, passing
 * commands to Ui.X or calling private members by reflection. It then checks the files in the shot
 * folder, the status line, settings.txt, the registry and the open forms. The assembly attribute
 * turns off parallel runs because the tests share process state: environment variables and PATH,
 * the clipboard, the display, hotkey registrations and statics such as ClickHook.On and T.K.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job (shared/JOBS.md), through the real MainForm as Program.Main starts it.
public class JobTests
{
    /// <summary>
    /// Expected folder when date folders are on: the shot folder plus the current date as
    /// yyyy-MM-dd, read from the clock at each call.
    /// </summary>
    static string Today { get { return Path.Combine(Ui.ShotDir, DateTime.Now.ToString("yyyy-MM-dd")); } }
    /// <summary>
    /// Image.FromFile keeps the file open until the image is disposed, so the size is read inside a
    /// using and the file is left free.
    /// </summary>
    static Size SizeOf(string p) { using (var i = Image.FromFile(p)) return i.Size; }
    /// <summary>
    /// Short form of Ui.Get bound to the main form, reading a member by its field name.
    /// </summary>
    static T Of<T>(MainForm f, string name) { return Ui.Get<T>(f, name); }

    // A recorder for what the program hands Explorer: an explorer.exe first on the PATH.
    static string Explorer()
    {
        string bin = Path.Combine(Ui.Dir, "bin"), log = Path.Combine(Ui.Dir, "explorer.txt");
        Directory.CreateDirectory(bin);
        // The recorder is a shell script saved under the name explorer.exe; each run appends all
        // its arguments, joined by spaces, as one line to the log.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\nprintf '%s\\n' \"$*\" >> '" + log + "'\n");
        // chmod must finish before anything can run the script, hence the WaitForExit.
        Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        // The bin folder goes first, with ':' as the Unix separator, so a PATH lookup of
        // explorer.exe finds the recorder; the change stays for the rest of the process.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }
    /// <summary>
    /// Waits up to 3000 ms for the log to appear, then returns its trimmed text, or an empty string
    /// if nothing ran, so the assertion fails on a value rather than on a missing file.
    /// </summary>
    static string Read(string log) { Ui.Pump(3000, () => File.Exists(log)); return File.Exists(log) ? File.ReadAllText(log).Trim() : ""; }

    /// <summary>
    /// Runs the program once for the first-start checks. It then calls Program.Main again on
    /// another thread while the test holds the single-instance mutex. That second call must end
    /// after showing a form captioned with the program name, and no MainForm.
    /// </summary>
    [Fact]
    public void J1_StartOpensWindowAndTray_SecondStartSaysSoAndEnds()
    {
        Ui.Run("", f =>
        {
            Assert.True(f.Visible);
            Assert.Equal(new[] { "캡처", "설정" }, Of<Seg>(f, "tabs").Items);
            Assert.True(Of<NotifyIcon>(f, "tray").Visible);
        });
        string caption = null; bool formMade = false;
        // The test owns the mutex under the program's name for the whole Main call, so that call
        // runs as a second start.
        using (var running = new Mutex(true, "빠른캡처_한번만"))
        {
            var th = new Thread(() =>
            {
                // Forms open before Main runs, so the timer reacts only to a form that Main opens.
                var before = Application.OpenForms.Cast<Form>().ToList();
                // A WinForms timer ticks on the thread that made it and only while that thread
                // pumps messages, so it fires while Main is waiting inside its own loop.
                var t = new System.Windows.Forms.Timer { Interval = 300 };
                t.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !before.Contains(x));
                    if (box == null) return;
                    // The |= keeps a MainForm sighting from any tick, and closing the form lets
                    // Main return so Join can succeed.
                    formMade |= box is MainForm; caption = box.Text; box.Close();
                };
                t.Start();
                // Program and its Main are not public, so they are reached by name through
                // reflection; the empty argument array is a plain start without --tray.
                typeof(MainForm).Assembly.GetType("Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { new string[0] });
                t.Dispose();
            });
            th.Start();
            // The 20 s limit on Join turns a hanging second start into a failure instead of a
            // stuck run.
            Assert.True(th.Join(20000), "a second start did not end");
        }
        Assert.Equal("빠른캡처", caption);
        Assert.False(formMade);
    }

    /// <summary>
    /// With tray: true the form starts hidden, yet the tray icon and the global hotkey already
    /// work, and the tray menu brings the window back.
    /// </summary>
    [Fact]
    public void J2_TrayStartShowsNoWindowAndHotkeysWork()
    {
        Ui.Run("", f =>
        {
            Assert.False(f.Visible);
            Assert.Equal("", Ui.X("search --maxdepth 1 --onlyvisible --name ."));   // no window is mapped on the display either
            Assert.True(Of<NotifyIcon>(f, "tray").Visible);
            Ui.X("key ctrl+r");
            // Ctrl+R is the default full-shot key, and one file must appear within 5 s even though
            // the window was never shown.
            Assert.True(Ui.Pump(5000, () => Ui.Shots().Length == 1));
            Of<NotifyIcon>(f, "tray").ContextMenuStrip.Items[6].PerformClick();   // 빠른캡처 창 열기
            Ui.Pump(1000);
            // The window must come back restored, not minimized, and the display must now report a
            // visible window.
            Assert.True(f.Visible && f.WindowState == FormWindowState.Normal);
            Assert.NotEqual("", Ui.X("search --maxdepth 1 --onlyvisible --name ."));
        }, tray: true);
    }

    [Fact]
    public void J3_SelfTestPassesEveryCheck()
    {
        Ui.Run("", f => { });      // a fresh QC_DATA
        string log = Path.Combine(Ui.Dir, "selftest.txt");
        // The self-test runs in a separate mono process on this assembly with --selftest and a log
        // path. Both paths are quoted in case they contain spaces, and UseShellExecute false
        // starts mono directly.
        var psi = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --selftest \"" + log + "\"") { UseShellExecute = false };
        // Up to 240 s is allowed for every check to run and for the process to close itself.
        using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(240000), "selftest did not close");
        // The first log line is the summary and must report zero failures. Every later line is one
        // check and must carry the pass tag, and the check for click capture after 2 seconds must
        // be among them.
        var lines = File.ReadAllLines(log);
        Assert.Contains("실패 0건", lines[0]);
        Assert.All(lines.Skip(1), l => Assert.StartsWith("[통과]", l));
        Assert.Contains(lines, l => l.Contains("클릭 캡처 2초 뒤"));
    }

    [Fact]
    public void J4_NowSavesTheTargetNamedAndShown_HotkeyAndDelayToo()
    {
        // Clipboard=1 turns copying on, so the shot must also be on the clipboard.
        Ui.Run("Clipboard=1\n", f =>
        {
            Ui.Click(Of<ActionTile>(f, "aNow"));
            string p = Assert.Single(Ui.Shots());
            Assert.Equal(Today, Path.GetDirectoryName(p));
            // Default name: a fixed prefix, date and time as digits, then the label for the first
            // monitor, as png.
            Assert.Matches(@"^캡처_\d{8}_\d{6}_모니터1\.png$", Path.GetFileName(p));
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, SizeOf(p));
            Assert.Equal(p, Of<StatusLine>(f, "status").OpenPath);
            Assert.Equal(p, Of<List<ThumbTile>>(f, "thumbs")[0].FilePath);
            Assert.True(Clipboard.ContainsImage());

            // The delay is set on the live settings object. With 3 s, no second shot may appear in
            // the first 2 s, but one must appear within the next 4 s, which bounds the delay on
            // both sides.
            Ui.S(f).Delay = 3;
            Ui.X("key ctrl+r");
            Assert.False(Ui.Pump(2000, () => Ui.Shots().Length > 1), "shot before the delay");
            Assert.True(Ui.Pump(4000, () => Ui.Shots().Length == 2), "no shot after the delay");
        });
    }

    [Fact]
    public void J5_RegionSavesTheDraggedPart_EscCancels()
    {
        Ui.Run("", f =>
        {
            // The pointer starts at (5, 5), away from where the drag begins.
            Ui.X("mousemove 5 5");
            // xdotool sleeps 2 s before dragging, so the drag lands while the Click below is in
            // region selection. Dragging from (100, 120) to (300, 270) spans 200 by 150 pixels,
            // which must be the saved size.
            Process.Start("xdotool", "sleep 2 mousemove 100 120 mousedown 1 mousemove 200 200 mousemove 300 270 mouseup 1");
            Ui.Click(Of<ActionTile>(f, "aRegion"));
            string p = Assert.Single(Ui.Shots());
            Assert.EndsWith("_영역.png", p);
            Assert.Equal(new Size(200, 150), SizeOf(p));

            // Escape during a second selection must cancel with a status message and save nothing,
            // leaving the one file.
            Process.Start("xdotool", "sleep 2 key Escape");
            Ui.Click(Of<ActionTile>(f, "aRegion"));
            Assert.Equal("영역 캡처를 취소했어요", Of<StatusLine>(f, "status").Msg);
            Assert.Single(Ui.Shots());
        });
    }

    [Fact]
    public void J6_RepeatShootsAtOnceThenEveryInterval_TileGreenUntilOff()
    {
        Ui.Run("RepeatSec=1\n", f =>
        {
            var tile = Of<ActionTile>(f, "aRepeat");
            // Starting repeat with RepeatSec=1 shoots once at once and marks the tile active.
            Ui.Click(tile);
            Assert.True(tile.Active);
            Assert.Single(Ui.Shots());
            Ui.Pump(2600);
            Ui.Click(tile);
            // During the 2.6 s wait, shots come at about 1 s and 2 s, giving 3 in all; the range
            // allows one more for timer slack.
            int n = Ui.Shots().Length;
            Assert.False(tile.Active);
            Assert.InRange(n, 3, 4);
            // Once repeat is off, the count must not change over 1.5 s.
            Ui.Pump(1500);
            Assert.Equal(n, Ui.Shots().Length);
        });
    }

    [Fact]
    public void J7_ClickCaptureShootsOnClicksElsewhereAfterTheDelay()
    {
        Ui.Run("ClickDelay=0\n", f =>
        {
            var tile = Of<ActionTile>(f, "aClick");
            Ui.Click(tile);
            // Turning click capture on sets the static ClickHook.On and marks the tile active.
            Assert.True(ClickHook.On && tile.Active);
            Ui.X("mousemove 3 3 click 1");
            // With ClickDelay=0, a click away from the window shoots at once.
            Assert.True(Ui.Pump(3000, () => Ui.Shots().Length == 1), "a click elsewhere shot nothing");
            Ui.Pump(500);
            Ui.X("mousemove " + (f.Left + 300) + " " + (f.Top + 20) + " click 1");   // the header
            // Clicks inside the program's own window must not count as capture clicks.
            Assert.False(Ui.Pump(1000, () => Ui.Shots().Length > 1), "a click on the window shot");

            // With a 1 s delay, the shot must not come within 600 ms but must come within 3 s.
            Ui.S(f).ClickDelay = 1;
            Ui.X("mousemove 3 3 click 1");
            Assert.False(Ui.Pump(600, () => Ui.Shots().Length > 1), "shot before the click delay");
            Assert.True(Ui.Pump(3000, () => Ui.Shots().Length == 2), "no shot after the click delay");

            // Turning the tile off clears the hook flag, and a later click shoots nothing in 1.5
            // s.
            Ui.Click(tile);
            Assert.False(ClickHook.On || tile.Active);
            Ui.X("mousemove 3 3 click 1");
            Assert.False(Ui.Pump(1500, () => Ui.Shots().Length > 2), "shot with click capture off");
        });
    }

    [Fact]
    public void J8_PickedTargetIsSavedShownAndShot()
    {
        Ui.Run("", f =>
        {
            var tiles = Of<List<Tile>>(f, "targets");
            // Target keys in order: one per screen, then all, mouse and window; exactly one screen
            // tile is expected here.
            Assert.Equal(new[] { "screen:0", "all", "mouse", "window" }, tiles.Select(t => t.Key));
            // Picking a tile selects it, writes Target=all to settings.txt at once and reports the
            // choice in the status line; the next shot then covers the whole virtual screen.
            Ui.Click(tiles.Single(t => t.Key == "all"));
            Assert.True(tiles.Single(t => t.Key == "all").Selected);
            Assert.Contains("Target=all", File.ReadAllText(Path.Combine(Ui.Dir, "settings.txt")));
            Assert.Contains("찍을 화면: 모든 모니터", Of<StatusLine>(f, "status").Msg);
            Ui.Click(Of<ActionTile>(f, "aNow"));
            Assert.Equal(SystemInformation.VirtualScreen.Size, SizeOf(Assert.Single(Ui.Shots())));

            Ui.Click(tiles.Single(t => t.Key == "window"));
            // The main form is brought to the front so the window target has a known active
            // window; the pause lets focus settle.
            Native.SetForegroundWindow(f.Handle);
            Ui.Pump(300);
            Ui.Click(Of<ActionTile>(f, "aNow"));
            string p = Ui.Shots().Single(x => x.EndsWith("_창.png"));
            // The window shot must match the active window's size and be narrower than the virtual
            // screen, so it cannot be the full desktop.
            Assert.Equal(Shot.ActiveWindow().Size, SizeOf(p));
            Assert.True(Shot.ActiveWindow().Width < SystemInformation.VirtualScreen.Width);
        });
    }

    [Fact]
    public void J9_NumbersShowABadgeOnEveryScreen_GoldOnTheTarget()
    {
        Ui.Run("", f =>
        {
            // bNumbers opens one Badge per screen. The first badge has its private sel flag set,
            // since screen 0 is the default target, and lies on screen 0. All badges close by
            // themselves within 4 s.
            Ui.Click(Of<Btn>(f, "bNumbers"));
            var badges = Application.OpenForms.OfType<Badge>().ToList();
            Assert.Equal(Screen.AllScreens.Length, badges.Count);
            Assert.True(Ui.Get<bool>(badges[0], "sel"));
            Assert.True(badges[0].Bounds.IntersectsWith(Screen.AllScreens[0].Bounds));
            Assert.True(Ui.Pump(4000, () => !Application.OpenForms.OfType<Badge>().Any()), "badges stayed");
        });
    }

    [Fact]
    public void J10_FolderOpensInExplorer_ChangeReloadsRecent()
    {
        Ui.Run("", f =>
        {
            string log = Explorer();
            // The path box starts on the shot folder, and bOpen hands that folder to Explorer and
            // leaves it existing.
            Assert.Equal(Ui.ShotDir, Of<PathBox>(f, "pathBox").Text);
            Ui.Click(Of<Btn>(f, "bOpen"));
            Assert.Equal(Ui.ShotDir, Read(log));
            Assert.True(Directory.Exists(Ui.ShotDir));

            string other = Path.Combine(Ui.Dir, "other");
            Directory.CreateDirectory(other);
            // old.png in the other folder is what the recent list must show after the change.
            using (var b = new Bitmap(40, 30)) b.Save(Path.Combine(other, "old.png"));
            // The folder dialog is modal, so the Click on bChange blocks while this timer ticks
            // inside its loop. The tick finds the dialog's form by type name, reaches the
            // FolderBrowserDialog through the private owner field, sets the private selectedPath
            // and presses OK through OnClickOKButton.
            var t = new System.Windows.Forms.Timer { Interval = 500 };
            t.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "DialogForm");
                if (dlg == null) return;
                t.Stop();
                var fb = Ui.Get<FolderBrowserDialog>(dlg, "owner");
                Ui.Set(fb, "selectedPath", other);
                Ui.Call(fb, "OnClickOKButton", null, EventArgs.Empty);
            };
            t.Start();
            Ui.Click(Of<Btn>(f, "bChange"));
            t.Dispose();
            // Picking the folder updates the Folder setting and reloads the thumbnails to the one
            // file there.
            Assert.Equal(other, Ui.S(f).Folder);
            Assert.Equal(Path.Combine(other, "old.png"), Of<List<ThumbTile>>(f, "thumbs").Single().FilePath);
        });
    }

    [Fact]
    public void J11_RecentShowsTheEightNewest_RightClickSelectsInExplorer()
    {
        Ui.Run("", f =>
        {
            string log = Explorer();
            var made = new List<string>();
            // Ten images get modification times of now plus i minutes, so s9 is newest. Even i go
            // into a subfolder and odd i straight into the shot folder. An i divisible by 3 is
            // saved as jpg, so s3 and s9 are jpg at the top and s0 and s6 are jpg in subfolders.
            for (int i = 0; i < 10; i++)
            {
                string d = Path.Combine(Ui.ShotDir, i % 2 == 0 ? "2026-01-0" + i : "");
                Directory.CreateDirectory(d);
                string p = Path.Combine(d, "s" + i + (i % 3 == 0 ? ".jpg" : ".png"));
                using (var b = new Bitmap(16, 9)) b.Save(p);
                File.SetLastWriteTime(p, DateTime.Now.AddMinutes(i));
                made.Add(p);
            }
            // A non-image file that the recent list must skip.
            File.WriteAllText(Path.Combine(Ui.ShotDir, "note.txt"), "");
            Ui.Call(f, "LoadRecent");
            var thumbs = Of<List<ThumbTile>>(f, "thumbs");
            // Reversed, made runs newest first. The expected eight are s9 down to s2, taken from
            // both levels and both formats, with s1 and s0 dropped as oldest.
            made.Reverse();
            Assert.Equal(made.Take(8), thumbs.Select(t => t.FilePath));
            // Right-clicking the newest thumbnail must ask Explorer to select that file, with
            // /select, in front of its path.
            Ui.Click(thumbs[0], right: true);
            Assert.Equal("/select," + made[0], Read(log));
        });
    }

    [Fact]
    public void J12_FileSettingsShapeTheSavedName()
    {
        Ui.Run("", f =>
        {
            // Index 1 of the format picker is jpg.
            Ui.Call(Of<Seg>(f, "sFormat"), "Pick", 1);
            // The slash and the trailing space are dropped, so the stored prefix is ab, and the
            // example line shows it with the jpg ending.
            Of<InputBox>(f, "prefix").Box.Text = "a/b ";
            Assert.Equal("ab", Ui.S(f).NamePrefix);
            Assert.Matches(@"^예\) ab_\d{8}_\d{6}_모니터1\.jpg$", Of<Txt>(f, "prefixEx").Text);
            Ui.Click(Of<ToggleRow>(f, "tDate"));
            // With date folders off, the shot goes straight into the shot folder.
            Assert.False(Ui.S(f).DateFolder);
            // a shot in a second that already has one gets _2
            Directory.CreateDirectory(Ui.ShotDir);
            // The empty files cover the current second and the next three, so whichever of those
            // seconds the click lands in is taken; the real shot is the only non-empty file.
            for (int i = 0; i < 4; i++)
                File.WriteAllText(Path.Combine(Ui.ShotDir, "ab_" + DateTime.Now.AddSeconds(i).ToString("yyyyMMdd_HHmmss") + "_모니터1.jpg"), "");
            Ui.Click(Of<ActionTile>(f, "aNow"));
            string p = Ui.Shots().Single(x => new FileInfo(x).Length > 0);
            Assert.Equal(Ui.ShotDir, Path.GetDirectoryName(p));
            Assert.Matches(@"^ab_\d{8}_\d{6}_모니터1_2\.jpg$", Path.GetFileName(p));
            // Reloading from disk shows that all three choices were saved.
            var back = Settings.Load();
            Assert.True(back.Format == "jpg" && back.NamePrefix == "ab" && !back.DateFolder);
        });
    }

    [Fact]
    public void J13_TimeSettingsFollowTheirControls()
    {
        Ui.Run("", f =>
        {
            // Index 2 of the delay picker is 5 s, and the now tile's description follows it.
            Ui.Call(Of<Seg>(f, "sDelay"), "Pick", 2);
            Assert.Equal(5, Ui.S(f).Delay);
            Assert.Equal("고른 화면을 5초 뒤 저장", Of<ActionTile>(f, "aNow").Desc);
            var click = Of<NumPick>(f, "nClick");
            // Commit clamps 75 to the click-delay maximum of 60, and the tile text updates.
            click.Num.Box.Text = "75"; click.Commit();
            Assert.Equal(60, Ui.S(f).ClickDelay);
            Assert.Equal("클릭하면 60초 뒤 찍기", Of<ActionTile>(f, "aClick").Desc);
            var rep = Of<NumPick>(f, "nRepeat");
            // 120 is in range, so typing alone updates RepeatSec without a Commit, and the tile
            // shows it in minutes.
            rep.Num.Box.Text = "120";
            Assert.Equal(120, Ui.S(f).RepeatSec);
            Assert.StartsWith("2분마다", Of<ActionTile>(f, "aRepeat").Desc);
            // Plus adds one second, from 120 to 121.
            rep.Plus.PerformClickTest();
            Assert.Equal(121, Ui.S(f).RepeatSec);
            // Set(5000) is clamped to MainForm.REPEAT_MAX, and that clamped value is what
            // Settings.Load reads back.
            rep.Set(5000);
            Assert.Equal(MainForm.REPEAT_MAX, Settings.Load().RepeatSec);
        });
    }

    /// <summary>
    /// Feeds a key to the chip's private ProcessCmdKey as if it were typed, with an empty Message,
    /// then pumps 50 ms so follow-up work can run.
    /// </summary>
    static void Press(KeyChip c, Keys k)
    {
        var m = new Message();
        Ui.Call(c, "ProcessCmdKey", m, k);
        Ui.Pump(50);
    }

    [Fact]
    public void J14_KeyChipsRecordTakeOverClearAndReset()
    {
        Ui.Run("", f =>
        {
            // Chips 0 to 3 hold the keys for full shot, region, repeat and click capture, in that
            // order.
            var chips = Of<KeyChip[]>(f, "chips");
            var hint = Of<Txt>(f, "keysHint");
            var down = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
            // A left mouse down puts the chip into listening.
            Ui.Call(chips[0], "OnMouseDown", down);
            Assert.True(chips[0].Listening);
            Press(chips[0], Keys.Q);
            // A bare letter is refused: the chip keeps listening, the hint turns T.Warn and HkFull
            // stays Ctrl+R.
            Assert.True(chips[0].Listening && hint.Fore == T.Warn && Ui.S(f).HkFull == "Ctrl+R");
            Press(chips[0], Keys.Control | Keys.Shift | Keys.K);
            Assert.Equal("Ctrl+Shift+K", Ui.S(f).HkFull);
            // The new key takes effect at once and shoots.
            Ui.X("key ctrl+shift+k");
            Assert.True(Ui.Pump(5000, () => Ui.Shots().Length == 1), "the new key does not shoot");

            Ui.Call(chips[1], "OnMouseDown", down);
            // Escape ends listening and keeps the old region key.
            Press(chips[1], Keys.Escape);
            Assert.Equal("Ctrl+Shift+R", Ui.S(f).HkRegion);
            Ui.Call(chips[1], "OnMouseDown", down);
            Press(chips[1], Keys.Control | Keys.Alt | Keys.C);
            // Taking a key that another chip holds moves it there: the click chip is emptied, and
            // the hint names the action that is now without a key.
            Assert.True(Ui.S(f).HkRegion == "Ctrl+Alt+C" && Ui.S(f).HkClick == "" && chips[3].Value == "");
            Assert.Contains("클릭 캡처 켜기·끄기", hint.Text);
            Ui.Call(chips[2], "OnMouseDown", down);
            // Delete clears the repeat key.
            Press(chips[2], Keys.Delete);
            Assert.Equal("", Ui.S(f).HkRepeat);

            Ui.Click(Of<Btn>(f, "bDefaults"));
            // bDefaults puts all four default keys back.
            Assert.Equal(new[] { "Ctrl+R", "Ctrl+Shift+R", "Ctrl+Alt+R", "Ctrl+Alt+C" }, chips.Select(c => c.Value));

            // The test registers Ctrl+Alt+Q under id 77 itself, so picking it in a chip must
            // report a key already in use. The finally releases it.
            Assert.True(Native.RegisterHotKey(f.Handle, 77, Native.MOD_CTRL | Native.MOD_ALT, (uint)Keys.Q));
            try
            {
                Ui.Call(chips[0], "OnMouseDown", down);
                Press(chips[0], Keys.Control | Keys.Alt | Keys.Q);
                Assert.Contains("다른 프로그램이 이미 쓰는 단축키예요: Ctrl+Alt+Q", Of<StatusLine>(f, "status").Msg);
            }
            finally { Native.UnregisterHotKey(f.Handle, 77); }
        });
    }

    [Fact]
    public void J15_OtherOptionsDoWhatTheySay()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        Registry.CurrentUser.CreateSubKey(run).Dispose();   // as every Windows has it
        Ui.Run("", f =>
        {
            var opts = Of<ToggleRow[]>(f, "opts");
            // Turning on the first and third options must put the next shot on the cleared
            // clipboard and open one Toast, which closes itself after 3 s, inside the 4.5 s wait.
            Ui.Click(opts[0]); Ui.Click(opts[2]);
            Clipboard.Clear();
            Ui.Click(Of<ActionTile>(f, "aNow"));
            Assert.True(Clipboard.ContainsImage());
            Assert.Single(Application.OpenForms.OfType<Toast>());
            Assert.True(Ui.Pump(4500, () => !Application.OpenForms.OfType<Toast>().Any()), "the toast stayed");

            // With the pointer at (40, 40), the fourth option draws the cursor into the next shot.
            // Some pixel in the 30 by 30 block from (25, 25) to (54, 54) must therefore differ
            // between the two shots; index i maps to x = 25 + i % 30 and y = 25 + i / 30.
            Ui.X("mousemove 40 40");
            Ui.Click(opts[3]);
            Ui.Click(Of<ActionTile>(f, "aNow"));
            var plain = Ui.Shots().First();
            var withPointer = Ui.Shots().Last();
            using (var a = new Bitmap(plain)) using (var b = new Bitmap(withPointer))
                Assert.Contains(Enumerable.Range(0, 900), i => a.GetPixel(25 + i % 30, 25 + i / 30) != b.GetPixel(25 + i % 30, 25 + i / 30));

            // The sixth option adds a Run value that starts the quoted exe with --tray, and a
            // second click removes it.
            Ui.Click(opts[5]);
            using (var k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", k.GetValue("빠른캡처"));
            Ui.Click(opts[5]);
            using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k.GetValue("빠른캡처"));

            // With the fifth option on, closing the form leaves it hidden but not disposed.
            Ui.Click(opts[4]);
            f.Close();
            Ui.Pump(300);
            Assert.False(f.Visible || f.IsDisposed);
        });
    }

    [Fact]
    public void J16_SettingsAreReadAtStart()
    {
        // Each setting in the start text must reach its control. jpg is format index 1 and a 10 s
        // delay is delay index 3. The repeat picker shows 9, the now tile shows the custom key and
        // the all tile is selected.
        Ui.Run("Target=all\nFormat=jpg\nRepeatSec=9\nHkFull=Ctrl+Alt+F\nDelay=10\n", f =>
        {
            Assert.Equal(1, Of<Seg>(f, "sFormat").Index);
            Assert.Equal(3, Of<Seg>(f, "sDelay").Index);
            Assert.Equal(9, Of<NumPick>(f, "nRepeat").Value);
            Assert.Equal("Ctrl+Alt+F", Of<ActionTile>(f, "aNow").Chip);
            Assert.True(Of<List<Tile>>(f, "targets").Single(t => t.Key == "all").Selected);
        });
    }

    [Fact]
    public void J17_TrayMenuAndDoubleClick()
    {
        // RepeatSec=60 keeps repeat from adding shots after its first one while the test runs.
        Ui.Run("RepeatSec=60\n", f =>
        {
            string log = Explorer();
            var tray = Of<NotifyIcon>(f, "tray");
            var items = tray.ContextMenuStrip.Items;
            // Menu items by index: 0 shoots now, 2 and 3 toggle repeat and click capture (each is
            // switched back off at once), 5 opens the folder, 6 shows the window and 7 quits.
            items[0].PerformClick();
            Assert.Single(Ui.Shots());
            items[2].PerformClick();
            Assert.True(Of<ActionTile>(f, "aRepeat").Active);
            items[2].PerformClick();
            items[3].PerformClick();
            Assert.True(ClickHook.On);
            items[3].PerformClick();
            items[5].PerformClick();
            Assert.Equal(Ui.ShotDir, Read(log));
            f.Hide();
            // The tray double click, raised through its protected OnDoubleClick, shows a hidden
            // window.
            Ui.Call(tray, "OnDoubleClick", EventArgs.Empty);
            Assert.True(f.Visible);
            f.Hide();
            items[6].PerformClick();
            Assert.True(f.Visible);
            items[7].PerformClick();
            Assert.True(f.IsDisposed, "끝내기 did not quit");
        });
    }

    [Fact]
    public void J18_DpiAndDisplayChangesRelayTheWindow()
    {
        Ui.Run("", f =>
        {
            var tabs = Of<Seg>(f, "tabs");
            // 16 bytes hold a RECT of four ints, the suggested bounds a WM_DPICHANGED message
            // points to in lParam.
            IntPtr rc = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.StructureToPtr(new Native.RECT { L = 10, T = 10, R = 1270, B = 1000 }, rc, false);
                // wParam 144 is the new DPI. 144 / 96 gives T.K 1.5, so the 36 px tab strip
                // becomes 54, and the window takes the suggested rect of 1260 by 990.
                var m = new object[] { Message.Create(f.Handle, Native.WM_DPICHANGED, (IntPtr)144, rc) };
                Ui.Call(f, "WndProc", m);
                Ui.Pump(200);
                Assert.Equal(1.5f, T.K);
                Assert.Equal(54, tabs.Height);
                Assert.Equal(new Rectangle(10, 10, 1260, 990), f.Bounds);
                // Back at 96, the tabs return to 36.
                m[0] = Message.Create(f.Handle, Native.WM_DPICHANGED, (IntPtr)96, rc);
                Ui.Call(f, "WndProc", m);
                Assert.Equal(36, tabs.Height);
            }
            finally { Marshal.FreeHGlobal(rc); T.K = 1; }

            var before = Of<List<Tile>>(f, "targets").ToList();
            // A display change must rebuild the target tiles: the same count, but none of the old
            // instances.
            Ui.Call(f, "OnDisplayChanged", null, EventArgs.Empty);
            Ui.Pump(300);
            var after = Of<List<Tile>>(f, "targets");
            Assert.Equal(before.Count, after.Count);
            Assert.DoesNotContain(after, t => before.Contains(t));
        });
    }
}
