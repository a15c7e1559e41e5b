/*
 * Holds the user's options as public fields with defaults and stores them in a plain key=value
 * text file. Load starts from a fresh default object and overwrites only the fields named in the
 * file, matching them by reflection. Save writes every public field back in the same form, so
 * adding a public field is enough to have it stored.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

class Settings
{
    public string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "빠른캡처");
    public string Target = "screen:0";      // 어떤 화면을 담을지
    public string HkFull = "Ctrl+R";
    public string HkRegion = "Ctrl+Shift+R";
    public string HkRepeat = "Ctrl+Alt+R";
    public string HkClick = "Ctrl+Alt+C";
    public int ClickDelay = 1;
    public string Format = "png";           // "png" 또는 "jpg"
    public int JpgQuality = 92;
    public bool DateFolder = true;
    public bool Cursor;
    public bool Clipboard = true;
    public bool Sound = true;
    public bool Preview = true;
    public bool ToTray = true;
    public bool AutoStart;
    public int RepeatSec = 5;
    public string NamePrefix = "캡처";
    public int Delay;

    // 설정 파일 위치 — QC_DATA 가 비어 있으면 %APPDATA%\빠른캡처
    public static string Dir
    {
        get
        {
            // A non-empty QC_DATA variable replaces the whole folder, and settings.txt sits
            // directly inside it.
            string env = Environment.GetEnvironmentVariable("QC_DATA");
            if (!string.IsNullOrEmpty(env)) return env;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "빠른캡처");
        }
    }
    static string FilePath { get { return Path.Combine(Dir, "settings.txt"); } }

    public static Settings Load()
    {
        Settings s = new Settings();
        // Any exception, including a missing file, stops reading and returns the object as far as
        // it was filled.
        try
        {
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                // Lines with no '=', or with '=' first, are skipped. The value is everything after
                // the first '=', so it may itself contain '='.
                int i = line.IndexOf('=');
                if (i < 1) continue;
                string k = line.Substring(0, i), v = line.Substring(i + 1);
                FieldInfo f = typeof(Settings).GetField(k);
                if (f == null) continue;
                // Unknown keys are ignored, an int that fails to parse keeps its default, and a
                // bool is true only for exactly "1". Example: RepeatSec=abc leaves 5, and
                // Sound=yes turns Sound off.
                if (f.FieldType == typeof(string)) f.SetValue(s, v);
                else if (f.FieldType == typeof(int)) { int n; if (int.TryParse(v, out n)) f.SetValue(s, n); }
                else if (f.FieldType == typeof(bool)) f.SetValue(s, v == "1");
            }
        }
        catch { }
        return s;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            StringBuilder sb = new StringBuilder();
            foreach (FieldInfo f in typeof(Settings).GetFields())
            {
                object v = f.GetValue(this);
                // Bools are written as 1 or 0 to match what Load reads.
                sb.AppendLine(f.Name + "=" + (v is bool ? ((bool)v ? "1" : "0") : Convert.ToString(v)));
            }
            File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }
        catch { }
    }
}
