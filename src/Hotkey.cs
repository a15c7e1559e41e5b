/*
 * Converts between hotkey text such as 「Ctrl+Shift+R」 and a Win32 modifier mask plus key code.
 * FromKeys builds that text from a WinForms key event using the Keys names that Parse reads back,
 * and Safe decides whether a combination may be chosen at all.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

static class Hotkey
{
    /// <summary>
    /// Each '+'-separated part is matched case-insensitively: modifier names OR their Native bit
    /// into mod, and any other part must name a Keys member, with the last such part winning.
    /// Example: "ctrl+shift+r" gives MOD_CTRL|MOD_SHIFT and Keys.R. "Ctrl+" fails on its empty
    /// part, and "Ctrl+Shift" fails because vk stays 0.
    /// </summary>
    public static bool Parse(string s, out uint mod, out uint vk)
    {
        mod = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        foreach (string raw in s.Split('+'))
        {
            string part = raw.Trim();
            string up = part.ToUpperInvariant();
            if (part == "") return false;
            if (up == "CTRL") mod |= Native.MOD_CTRL;
            else if (up == "SHIFT") mod |= Native.MOD_SHIFT;
            else if (up == "ALT") mod |= Native.MOD_ALT;
            else if (up == "WIN") mod |= Native.MOD_WIN;
            else
            {
                Keys k;
                if (!Enum.TryParse(part, true, out k)) return false;
                vk = (uint)k;
            }
        }
        return vk != 0;
    }

    // 누른 키를 「Ctrl+Shift+R」 꼴로. 보조 키만 눌렸으면 null 이에요.
    public static string FromKeys(Keys keyData)
    {
        Keys k = keyData & Keys.KeyCode;
        if (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin || k == Keys.None)
            return null;
        List<string> parts = new List<string>();
        if ((keyData & Keys.Control) != 0) parts.Add("Ctrl");
        if ((keyData & Keys.Shift) != 0) parts.Add("Shift");
        if ((keyData & Keys.Alt) != 0) parts.Add("Alt");
        parts.Add(k.ToString());
        return string.Join("+", parts);
    }

    // 보조 키 없이 글자 하나만 잡으면 글 쓸 때 화면이 초점을 뺏겨요 — 꼭 Ctrl·Alt 가 같이 들어가게 해요
    public static bool Safe(Keys keyData)
    {
        Keys k = keyData & Keys.KeyCode;
        // Example: Shift+A is refused, while Alt+A and a bare F5 are accepted.
        if ((keyData & (Keys.Control | Keys.Alt)) != 0) return true;
        return (k >= Keys.F1 && k <= Keys.F24) || k == Keys.Snapshot || k == Keys.Pause || k == Keys.Scroll;
    }
}
