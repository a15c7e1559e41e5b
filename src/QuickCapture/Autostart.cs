/*
 * Turns launch-at-logon on or off through the current user's Run registry key, storing the quoted
 * executable path under one fixed value name.
 */
using System;
using Microsoft.Win32;

namespace QuickCapture;

internal static class Autostart
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "QuickCapture";

    public static bool Enabled
    {
        get { using var k = Registry.CurrentUser.OpenSubKey(Key); return k?.GetValue(Name) != null; }
    }

    public static void Set(bool on)
    {
        using var k = Registry.CurrentUser.OpenSubKey(Key, true);
        // If the Run key can't be opened, nothing changes.
        if (k == null) return;
        if (on) k.SetValue(Name, "\"" + Environment.ProcessPath + "\"");
        else k.DeleteValue(Name, false);
    }
}
