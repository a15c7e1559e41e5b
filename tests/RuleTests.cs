/*
 * Checks the rules behind the jobs: hotkey text parsing and printing, which keys may be used
 * alone, settings defaults and line-by-line loading, NumPick clamping and change events, and the
 * Binds list format. The settings tests point QC_DATA at a fresh temp folder through InTempData,
 * so each one starts with no settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using QuickCapture;
using Xunit;

// The rules the program's jobs rest on. One class, so the QC_DATA tests never run side by side.
public class RuleTests
{
    /// <summary>
    /// Parse ignores case and the spaces around +, and Win maps to MOD_WIN. It returns false
    /// without throwing on null, blanks, empty parts, modifiers with no key and unknown key names.
    /// </summary>
    [Fact]
    public void HotkeyParse()
    {
        uint mod, vk;
        Assert.True(Hotkey.Parse("ctrl + shift + r", out mod, out vk));
        Assert.Equal(Native.MOD_CTRL | Native.MOD_SHIFT, mod);
        Assert.Equal((uint)Keys.R, vk);
        Assert.True(Hotkey.Parse("ALT+Win+f5", out mod, out vk));
        Assert.Equal(Native.MOD_ALT | Native.MOD_WIN, mod);
        Assert.Equal((uint)Keys.F5, vk);
        foreach (string bad in new[] { "", " ", null, "Ctrl+", "Ctrl++", "Ctrl++R", "Ctrl+Shift", "Ctrl+Nokey" })
            Assert.False(Hotkey.Parse(bad, out mod, out vk), "\"" + bad + "\"");
    }

    [Fact]
    public void HotkeyFromKeysReadsBack()
    {
        // FromKeys writes the modifiers as Ctrl, Shift, Alt in that order before the key, and its
        // output parses back to the same flags; a modifier key alone, a Win key or no key gives
        // null.
        string s = Hotkey.FromKeys(Keys.F5 | Keys.Alt | Keys.Shift | Keys.Control);
        Assert.Equal("Ctrl+Shift+Alt+F5", s);
        uint mod, vk;
        Assert.True(Hotkey.Parse(s, out mod, out vk));
        Assert.Equal(Native.MOD_CTRL | Native.MOD_SHIFT | Native.MOD_ALT, mod);
        Assert.Equal((uint)Keys.F5, vk);
        Assert.Equal("A", Hotkey.FromKeys(Keys.A));
        foreach (Keys lone in new[] { Keys.Control | Keys.ControlKey, Keys.Shift | Keys.ShiftKey, Keys.Alt | Keys.Menu, Keys.LWin, Keys.RWin, Keys.None })
            Assert.Null(Hotkey.FromKeys(lone));
    }

    [Fact]
    public void HotkeySafeNeedsCtrlOrAltForLetters()
    {
        // A letter alone or with Shift is refused, and Ctrl or Alt makes it allowed; F5 and Print
        // Screen (Keys.Snapshot) pass on their own.
        Assert.False(Hotkey.Safe(Keys.A));
        Assert.False(Hotkey.Safe(Keys.Shift | Keys.A));
        Assert.True(Hotkey.Safe(Keys.Control | Keys.A));
        Assert.True(Hotkey.Safe(Keys.Alt | Keys.A));
        Assert.True(Hotkey.Safe(Keys.F5));
        Assert.True(Hotkey.Safe(Keys.Snapshot));
    }

    // Runs body with QC_DATA on a fresh temp dir, then restores QC_DATA and removes the dir.
    static void InTempData(Action<string> body)
    {
        // old may be null, and setting null back in the finally removes the variable again.
        string old = Environment.GetEnvironmentVariable("QC_DATA");
        string dir = Path.Combine(Path.GetTempPath(), "qc-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("QC_DATA", dir);
        try { body(dir); }
        finally { Environment.SetEnvironmentVariable("QC_DATA", old); Directory.Delete(dir, true); }
    }

    [Fact]
    public void SettingsDefaultsAndRoundTrip()
    {
        InTempData(dir =>
        {
            // With no settings file, Load gives the defaults.
            Settings d = Settings.Load();
            Assert.Equal("Ctrl+R", d.HkFull);
            Assert.Equal("png", d.Format);
            Assert.True(d.DateFolder);
            Assert.False(d.Cursor);
            Assert.Equal(5, d.RepeatSec);
            d.HkFull = "Alt+F9"; d.NamePrefix = "화면"; d.RepeatSec = 42; d.DateFolder = false; d.Cursor = true;
            d.Save();
            // Booleans are written as 0 and 1, and the file is read as UTF-8 so the Korean prefix
            // survives the round trip.
            string text = File.ReadAllText(Path.Combine(dir, "settings.txt"), Encoding.UTF8);
            Assert.Contains("DateFolder=0", text);
            Assert.Contains("Cursor=1", text);
            Settings s = Settings.Load();
            Assert.Equal("Alt+F9", s.HkFull);
            Assert.Equal("화면", s.NamePrefix);
            Assert.Equal(42, s.RepeatSec);
            Assert.False(s.DateFolder);
            Assert.True(s.Cursor);
        });
    }

    [Fact]
    public void SettingsLoadSkipsBadLines()
    {
        InTempData(dir =>
        {
            // Bad lines come first: one that threw would abort the good lines after it.
            File.WriteAllText(Path.Combine(dir, "settings.txt"),
                "no equals\n=x\nNope=1\nRepeatSec=abc\nSound=true\nCursor=1\nJpgQuality=70\nNamePrefix=a=b\n", Encoding.UTF8);
            // Skipped: a line with no '=', an empty key, an unknown key, a number that does not
            // parse, and "true", since only 1 sets a bool. The value is split at the first '=', so
            // NamePrefix keeps a=b.
            Settings s = Settings.Load();
            Assert.Equal(5, s.RepeatSec);
            Assert.False(s.Sound);
            Assert.True(s.Cursor);
            Assert.Equal(70, s.JpgQuality);
            Assert.Equal("a=b", s.NamePrefix);
        });
    }

    [Fact]
    public void NumPickClampsStartAndSet()
    {
        // A start outside the 1 to 60 range is clamped: 99 becomes 60 and -3 becomes 1.
        Assert.Equal(60, new NumPick(1, 60, 99, "초", "n").Value);
        NumPick p = new NumPick(1, 60, -3, "초", "n");
        Assert.Equal("1", p.Num.Box.Text);
        var got = new List<int>();
        p.Changed = got.Add;
        // Changed fires only when the value moves. Set(1) at 1 fires nothing, Set(100) clamps to
        // 60 and fires once, and Set(70) clamps to 60 again with no change and no event.
        p.Set(1);
        Assert.Empty(got);
        p.Set(100);
        p.Set(70);
        Assert.Equal(60, p.Value);
        Assert.Equal("60", p.Num.Box.Text);
        Assert.Equal(new[] { 60 }, got);
    }

    [Fact]
    public void NumPickTypingAndCommit()
    {
        NumPick p = new NumPick(1, 60, 5, "초", "n");
        var got = new List<int>();
        p.Changed = got.Add;
        // Text out of range leaves Value alone until Commit clamps it, while in-range text such as
        // 7 sets Value at once.
        p.Num.Box.Text = "75";
        Assert.Equal(5, p.Value);
        Assert.Empty(got);
        p.Commit();
        Assert.Equal(60, p.Value);
        Assert.Equal("60", p.Num.Box.Text);
        p.Num.Box.Text = "7";
        Assert.Equal(7, p.Value);
        p.Commit();
        Assert.Equal(new[] { 60, 7 }, got);
        // Commit refuses empty, non-numeric and int-overflowing text: the box shows 7 again and no
        // event fires.
        foreach (string bad in new[] { "", "abc", "99999999999" })
        {
            p.Num.Box.Text = bad;
            p.Commit();
            Assert.Equal(7, p.Value);
            Assert.Equal("7", p.Num.Box.Text);
        }
        Assert.Equal(new[] { 60, 7 }, got);
    }

    [Fact]
    public void NumPickButtonsStopAtEnds()
    {
        // Minus does nothing at the minimum of 1, and plus does nothing at 60.
        NumPick p = new NumPick(1, 60, 1, "초", "n");
        p.Minus.PerformClickTest();
        Assert.Equal(1, p.Value);
        p.Plus.PerformClickTest();
        Assert.Equal(2, p.Value);
        p.Set(60);
        p.Plus.PerformClickTest();
        Assert.Equal(60, p.Value);
        p.Minus.PerformClickTest();
        Assert.Equal(59, p.Value);
    }

    [Fact]
    public void BindsParseKeepsKnownOnly()
    {
        // Entries are split on ';' and trimmed. A key>action pair with one '>' and a known action
        // is kept, and so is screen:N for N from 0 to 15; 16, -1, x, an entry with no key and
        // unknown actions are dropped, while duplicate keys stay.
        List<Bind> l = Binds.Parse("F8>now; F9 > region ;now;X>nope;A>now>x;Y>screen:0;Y>screen:15;Z>screen:16;W>screen:-1;Q>screen:x");
        Assert.Equal("F8>now;F9>region;Y>screen:0;Y>screen:15", Binds.Join(l));
        Assert.Empty(Binds.Parse(null));
        string many = "";
        for (int i = 0; i < 15; i++) many += "K" + i + ">now;";
        // Only the first 12 of the 15 entries are kept, in order.
        l = Binds.Parse(many);
        Assert.Equal(12, l.Count);
        Assert.Equal("K11", l[11].Key);
        // The built-in lists survive Parse and Join unchanged.
        foreach (string s in new[] { Binds.DEFAULT, Binds.LETTER, Binds.FKEYS })
            Assert.Equal(s, Binds.Join(Binds.Parse(s)));
    }

    [Fact]
    public void BindsScreenNamesCountFromOne()
    {
        // Screen index 0 is named monitor 1, and the short form has no space.
        Assert.Equal("모니터 1 캡처", Binds.Name("screen:0"));
        Assert.Equal("모니터3", Binds.Short("screen:2"));
    }
}
