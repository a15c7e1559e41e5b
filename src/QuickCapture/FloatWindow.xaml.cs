/*
 * A small floating window, a tray icon and global hotkeys all lead to the same screen capture.
 * Requests are posted through the dispatcher to StartCapture. StartCapture closes open previews,
 * hides this window, grabs the whole virtual screen and the visible window outlines, runs the
 * overlay modally, and opens a preview for a selected region. Settings are loaded once at
 * construction and saved when the window is dragged, the folder changes, or autostart is first
 * enabled. Hotkeys are registered once the native handle exists and released when the window
 * closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace QuickCapture;

public partial class FloatWindow : Window
{
    public static FloatWindow? Instance { get; private set; }
    private readonly Settings cfg;
    private readonly System.Windows.Controls.ContextMenu menu;
    private NotifyIcon? tray;
    private bool capturing;

    public FloatWindow()
    {
        cfg = Settings.Load();
        InitializeComponent();
        Instance = this;
        // Clamps the saved position so at least 46 DIPs of the window stay inside the virtual
        // screen, e.g. screen left 0, width 1920 and saved X 3000 give Left 1874.
        Left = Math.Clamp(cfg.X, SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 46);
        Top = Math.Clamp(cfg.Y, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 46);
        // Autostart is enabled only on first run, and the flag is persisted so that a later
        // opt-out is not overridden.
        if (!cfg.AutostartInit) { Autostart.Set(true); cfg.AutostartInit = true; cfg.Save(); }
        ContextMenu = menu = BuildMenu();
        BuildTray();
        // Hotkey registration and the DWM call need the native handle, which exists from
        // SourceInitialized on.
        SourceInitialized += (_, _) => { RegisterHotkeys(); Native.NoAnim(this); };
        // Id 2 is the Ctrl+Shift+X registration made in RegisterHotkeys.
        Closed += (_, _) => { var h = new WindowInteropHelper(this).Handle; Native.UnregisterHotKey(h, HotkeyId); Native.UnregisterHotKey(h, 2); };
        Application.Current.Exit += (_, _) => { if (tray != null) { tray.Visible = false; tray.Dispose(); } };
    }

    /// <summary>
    /// Posts rather than calls, so hotkey, tray and menu handlers return before the capture's hide,
    /// sleep and modal overlay run.
    /// </summary>
    public void RequestCapture() => Dispatcher.BeginInvoke(new Action(StartCapture));

    private System.Windows.Controls.ContextMenu BuildMenu()
    {
        var m = new System.Windows.Controls.ContextMenu();
        m.Items.Add(Item("캡처 시작      PrtSc", RequestCapture));
        m.Items.Add(new System.Windows.Controls.Separator());
        m.Items.Add(Item("저장폴더 열기", OpenFolder));
        m.Items.Add(Item("저장폴더 변경...", ChangeFolder));
        m.Items.Add(new System.Windows.Controls.Separator());
        var auto = new System.Windows.Controls.MenuItem { Header = "Windows 시작 시 자동 실행", IsCheckable = true };
        auto.Click += (_, _) => Autostart.Set(auto.IsChecked);
        // The check state is re-read from the registry each time the menu opens, so it reflects
        // changes made outside the app.
        m.Opened += (_, _) => auto.IsChecked = Autostart.Enabled;
        m.Items.Add(auto);
        m.Items.Add(new System.Windows.Controls.Separator());
        m.Items.Add(Item("종료", () => Application.Current.Shutdown()));
        return m;
    }

    private static System.Windows.Controls.MenuItem Item(string text, Action a)
    {
        var mi = new System.Windows.Controls.MenuItem { Header = text };
        mi.Click += (_, _) => a();
        return mi;
    }

    private void BuildTray()
    {
        using var s = Application.GetResourceStream(new Uri("pack://application:,,,/app.ico"))!.Stream;
        tray = new NotifyIcon
        {
            Icon = new System.Drawing.Icon(s, System.Windows.Forms.SystemInformation.SmallIconSize),
            Text = "QuickCapture — 클릭: 캡처",
            Visible = true
        };
        // A left click captures, and a right click brings this window to the foreground and opens
        // the same context menu at the mouse.
        tray.MouseUp += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) RequestCapture();
            else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            { Native.Foreground(this); menu.PlacementTarget = this; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint; menu.IsOpen = true; }
        };
    }

    private void RegisterHotkeys()
    {
        var h = new WindowInteropHelper(this).Handle;
        // Without this hook the WM_HOTKEY messages sent to this handle would never reach Hook.
        HwndSource.FromHwnd(h).AddHook(Hook);
        bool ok1 = Native.RegisterHotKey(h, HotkeyId, 0, 0x2C /*PrtSc*/);
        bool ok2 = Native.RegisterHotKey(h, 2, 0x06 /*Ctrl+Shift*/, 0x58 /*X*/);
        // A warning appears only when both hotkeys fail; if either one registers, nothing is
        // shown.
        if (!ok1 && !ok2)
            MessageBox.Show("단축키(PrtSc, Ctrl+Shift+X)가 다른 프로그램과 충돌해 등록하지 못했습니다.\n아이콘 클릭으로는 사용할 수 있습니다.",
                "QuickCapture");
    }

    private const int HotkeyId = 1, WM_HOTKEY = 0x0312;
    private IntPtr Hook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        // Both hotkey ids lead to the same capture, and the id in w is not inspected.
        if (msg == WM_HOTKEY) { handled = true; RequestCapture(); }
        return IntPtr.Zero;
    }

    private void Window_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
    {
        // DragMove returns after the button is released, so comparing positions tells a click from
        // a drag: movement under 5 DIPs (e.g. 2 right plus 2 down = 4) restores the position and
        // captures, otherwise the new spot is saved.
        var ox = Left; var oy = Top;
        DragMove();
        if (Math.Abs(Left - ox) + Math.Abs(Top - oy) < 5) { Left = ox; Top = oy; StartCapture(); }
        else { cfg.X = Left; cfg.Y = Top; cfg.Save(); }
    }

    private void Logo_MouseEnter(object s, MouseEventArgs e) { Zoom.ScaleX = Zoom.ScaleY = 1.08; }
    private void Logo_MouseLeave(object s, MouseEventArgs e) { Zoom.ScaleX = Zoom.ScaleY = 1; }

    private void StartCapture()
    {
        // The flag stops re-entry, for example a request posted while the modal overlay runs its
        // own message loop would otherwise start a nested capture.
        if (capturing) return;
        capturing = true;
        try
        {
            var previews = Application.Current.Windows.OfType<PreviewWindow>().ToList();
            // Previews are closed first so they are absent from the screenshot.
            foreach (var w in previews) w.Close();
            var (vx, vy, vw, vh) = Native.VirtualScreen();
            Hide();
            System.Threading.Thread.Sleep(previews.Count > 0 ? 160 : 80);  // 숨김·미리보기 닫힘 모두 포함해 데스크톱 다시 그리기 대기
            var shot = Native.Grab(vx, vy, vw, vh);
            // Window outlines are collected after Hide, so this window is excluded as not visible.
            var wins = Native.VisibleWindows();
            var ov = new OverlayWindow(shot, vx, vy, vw, vh, wins);
            ov.ShowDialog();
            // The window is shown again after the overlay closes, whether or not a region was
            // selected.
            Show();
            // A null Result means no region was chosen, so no preview opens; the preview receives
            // the settings it needs.
            if (ov.Result is { } b) new PreviewWindow(b, cfg).Show();
        }
        finally { capturing = false; }
    }

    private void OpenFolder()
    {
        // Creates the folder first so Explorer can open it before any capture has been saved; the
        // quotes keep paths with spaces intact.
        Directory.CreateDirectory(cfg.Folder);
        System.Diagnostics.Process.Start("explorer.exe", "\"" + cfg.Folder + "\"");
    }

    private void ChangeFolder()
    {
        var d = new OpenFolderDialog { InitialDirectory = cfg.Folder, Title = "저장 폴더 선택" };
        // Only a confirmed choice is stored and persisted.
        if (d.ShowDialog() == true) { cfg.Folder = d.FolderName; cfg.Save(); }
    }
}
