/*
 * Starts the tray capture app once per session: sets DPI awareness, reads an optional self-test
 * log path, exits if a named mutex shows another copy running, then runs the main form, hidden
 * when asked.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // A false result or exception falls back to the older call, and failures there are
        // ignored.
        try { if (!Native.SetProcessDpiAwarenessContext(new IntPtr(-4))) Native.SetProcessDPIAware(); }
        catch { try { Native.SetProcessDPIAware(); } catch { } }

        // 시험용 — 자동점검 결과를 적을 파일 경로를 받습니다
        int i = Array.IndexOf(args, "--selftest");
        string selfTestLog = (i >= 0 && i + 1 < args.Length) ? args[i + 1] : null;

        bool created;
        // Self-test runs use a separate name, so they never block or get blocked by a normal
        // instance.
        Mutex single = new Mutex(true, "빠른캡처_한번만" + (selfTestLog != null ? "_시험" : ""), out created);

        if (!created)
        {
            // 이미 실행 중이면 트레이 아이콘을 안내하고 끝냅니다
            MessageBox.Show(
                "빠른캡처가 이미 켜져 있어요.\n시계 옆 노란 카메라 아이콘을 두 번 누르세요.",
                "빠른캡처");
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        MainForm form = new MainForm();
        form.SelfTestLog = selfTestLog;
        if (args.Contains("--tray"))
        {
            // --tray 로 켜졌을 때는 창 없이 트레이에만 둡니다
            form.StartHidden();
        }
        Application.Run(form);
        // Keeps the mutex reachable until the form closes, so garbage collection cannot release it
        // early.
        GC.KeepAlive(single);
    }
}
