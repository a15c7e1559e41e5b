/*
 * Test helper that starts the app's main form in a throwaway data folder and drives it from inside
 * its own UI thread. Run writes a settings file, points QC_DATA at the folder, and runs the form
 * on an STA thread; once the form is shown, it runs the test body there, then closes the form.
 * Get, Set and Call reach private fields and methods by name, and Click, Pump, Shots and X give
 * the body input, waiting, results and display control.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// Runs the real MainForm, as Program.Main starts it, on a UI thread of its own, with its settings
// and shots in a fresh QC_DATA folder, and reaches its parts by name.
static class Ui
{
    /// <summary>
    /// Holds the folder made by the latest Run; ShotDir and Shots read it, so they only make sense
    /// after Run has started.
    /// </summary>
    public static string Dir;
    public static string ShotDir { get { return Path.Combine(Dir, "shots"); } }

    public static void Run(string settings, Action<MainForm> body, bool tray = false)
    {
        Dir = Path.Combine(Path.GetTempPath(), "qc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "settings.txt"),
            "Folder=" + ShotDir + "\nSound=0\nPreview=0\nToTray=0\nClipboard=0\n" + settings);
        Environment.SetEnvironmentVariable("QC_DATA", Dir);
        Exception err = null;
        var th = new Thread(() =>
        {
            var f = new MainForm();
            if (tray) f.StartHidden();
            // BeginInvoke defers the body until after the Shown handlers finish, and the 300 ms
            // pump lets the first paint and layout settle.
            f.Shown += (s, e) => f.BeginInvoke((Action)(() =>
            {
                try { Pump(300); body(f); }
                catch (Exception ex) { err = ex; }
                // If the body closed the form itself, there is nothing left to shut down.
                if (f.IsDisposed) return;
                Set(f, "quitting", true);
                f.Close();
            }));
            Application.Run(f);
        });
        // WinForms needs a single-threaded apartment thread to run its message loop.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        // Join blocks the calling thread for at most two minutes.
        if (!th.Join(120000)) throw new TimeoutException("the window did not close");
        // An error from the body is rethrown on the calling thread, with the original kept as the
        // inner exception.
        if (err != null) throw new Exception(err.Message, err);
    }

    static FieldInfo Field(Type t, string name)
    {
        // GetField does not return private fields declared on base classes, so each base type is
        // searched in turn.
        for (; t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f;
        }
        throw new MissingFieldException(name);
    }
    public static T Get<T>(object o, string name) { return (T)Field(o.GetType(), name).GetValue(o); }
    public static void Set(object o, string name, object v) { Field(o.GetType(), name).SetValue(o, v); }
    public static object Call(object o, string name, params object[] a)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == a.Length);
            if (m != null) return m.Invoke(o, a);
        }
        throw new MissingMethodException(name);
    }
    public static Settings S(MainForm f) { return Get<Settings>(f, "S"); }

    // A left click (or a right one) as the control receives it.
    public static void Click(Control c, bool right = false)
    { Call(c, "OnClick", new MouseEventArgs(right ? MouseButtons.Right : MouseButtons.Left, 1, 0, 0, 0)); Pump(50); }

    // Pumps the UI thread until the condition holds or ms run out; returns the condition.
    public static bool Pump(int ms, Func<bool> until = null)
    {
        var w = System.Diagnostics.Stopwatch.StartNew();
        do
        {
            Application.DoEvents();
            if (until != null && until()) return true;
            Thread.Sleep(20);
        } while (w.ElapsedMilliseconds < ms);
        Application.DoEvents();
        return until != null && until();
    }

    public static string[] Shots()
    {
        return Directory.Exists(ShotDir)
            ? Directory.GetFiles(ShotDir, "*.*", SearchOption.AllDirectories).OrderBy(p => p).ToArray()
            : new string[0];
    }

    // Runs an X client command (xdotool) on the test's display; returns what it printed.
    public static string X(string args)
    {
        using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
        { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000); return o; }
    }
}
