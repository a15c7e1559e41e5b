/*
 * Persists the settings as JSON next to the executable. A missing or unreadable file yields
 * defaults, and write failures are ignored without notice.
 */
using System;
using System.IO;
using System.Text.Json;

namespace QuickCapture;

internal class Settings
{
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "settings.json");

    public bool AutostartInit { get; set; }   // 최초 1회는 자동 실행을 켜준다
    public string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "QuickCapture");
    // 플로팅 창 마지막 위치 (DIP).
    public double X { get; set; } = 100;
    public double Y { get; set; } = 100;

    public static Settings Load()
    {
        // A file containing literal null deserializes to null, which is replaced by defaults.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); }
        catch { }
    }
}
