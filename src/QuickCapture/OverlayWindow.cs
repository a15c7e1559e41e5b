/*
 * Shows a borderless, topmost window over the virtual-screen area x, y, w, h, drawing a frozen
 * screenshot on a canvas that a Viewbox stretches to the window. Everything outside the current
 * selection is dimmed. Before a drag, the selection is the window rectangle under the cursor.
 * During a drag, it is the rectangle from the press point to the current point. Releasing the left
 * button crops the screenshot into Result and closes; Escape or a right-click closes with Result
 * left null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace QuickCapture;

/// <summary>Full-virtual-screen snipping overlay over a frozen screenshot, with live window snap + dimension badge.</summary>
class OverlayWindow : Window
{
    readonly BitmapSource shot;
    readonly int vx, vy, vw, vh;
    readonly List<Rect> wins;
    readonly Canvas cv = new();
    readonly Path dim = new() { Fill = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), IsHitTestVisible = false };
    readonly Border frame = new() { BorderBrush = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)), BorderThickness = new Thickness(2), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    readonly Border tag = new() { Background = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    readonly TextBlock tagText = new() { Foreground = Brushes.White, FontSize = 13, FontFamily = new FontFamily("Segoe UI") };

    Point start, cur;
    bool down;
    Rect hover;
    /// <summary>
    /// Stays null unless the mouse-up produces a non-empty crop, so callers can treat null as
    /// cancelled.
    /// </summary>
    public BitmapSource? Result;

    public OverlayWindow(BitmapSource shot, int x, int y, int w, int h, List<Rect> windows)
    {
        this.shot = shot; vx = x; vy = y; vw = w; vh = h;
        // Shifts window rectangles into canvas coordinates. For example, with x = -1920, a window
        // at X = -1900 becomes X = 20.
        wins = windows.Select(r => new Rect(r.X - x, r.Y - y, r.Width, r.Height)).ToList();

        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; Topmost = true;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.Manual;
        Left = x; Top = y; Width = 100; Height = 100; // resized per-monitor in SourceInitialized
        Background = Brushes.Black;
        Cursor = Cursors.Cross;
        UseLayoutRounding = true;                // sub-pixel antialiasing = blurry at 125/150%

        cv.Width = w; cv.Height = h; cv.Background = Brushes.Black;
        cv.Children.Add(new Image { Source = shot, Width = w, Height = h, Stretch = Stretch.Fill });
        cv.Children.Add(dim); cv.Children.Add(frame);
        tag.Child = tagText; cv.Children.Add(tag);
        // The canvas keeps w×h units whatever size the window gets, so GetPosition(cv) yields the
        // same units the crop uses.
        Content = new Viewbox { Stretch = Stretch.Fill, Child = cv };

        // Win+Shift+S fires hotkey→window-creation same tick we call Activate: Windows
        // itself restores the previous foreground window (Chrome) right after. Forcing
        // again on Loaded wins that race.
        SourceInitialized += (_, _) => Native.Place(this, vx, vy, vw, vh);
        Loaded += (_, _) => { Native.Foreground(this); Activate(); Focus(); Refresh(); };

        // ESC poll — focus can drift back to Chrome and KeyDown never fires otherwise
        var esc = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        // Polls every 30 ms, so Escape still closes the overlay without keyboard focus.
        esc.Tick += (_, _) => { if (Native.EscDown()) Close(); };
        Loaded += (_, _) => esc.Start();
        Closed += (_, _) => esc.Stop();
    }

    protected override void OnDpiChanged(DpiScale o, DpiScale n) { base.OnDpiChanged(o, n); Native.Place(this, vx, vy, vw, vh); }

    protected override void OnKeyDown(KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) => Close();

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    { start = cur = e.GetPosition(cv); down = true; CaptureMouse(); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        cur = e.GetPosition(cv);
        // Returns the first matching rectangle in list order, or a zero-size Rect when none
        // contains the point; Refresh and the mouse-up treat a zero-size Rect as no selection.
        if (!down) hover = wins.FirstOrDefault(w => w.Contains(cur));
        Refresh();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!down) return;
        down = false; ReleaseMouseCapture();
        var r = new Rect(start, cur);
        // Treats a press-and-release without a real drag as a click on the hovered window.
        if (r.Width < 5 || r.Height < 5) r = hover;
        // Intersect yields Rect.Empty when there is no overlap, which the following check rejects.
        r.Intersect(new Rect(0, 0, vw, vh));
        if (!r.IsEmpty && r.Width >= 1 && r.Height >= 1)
        {
            // The casts truncate, so X 10.7 with width 100.6 crops from 10 with width 100.
            var cb = new CroppedBitmap(shot, new Int32Rect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height));
            cb.Freeze(); Result = cb;
        }
        Close();
    }

    void Refresh()
    {
        var full = new RectangleGeometry(new Rect(0, 0, vw, vh));
        // Rect(start, cur) normalises the corners, so dragging in any direction gives a positive
        // size.
        Rect sel = down ? new Rect(start, cur) : hover;
        if (sel.Width < 1 || sel.Height < 1)
        { dim.Data = full; frame.Visibility = tag.Visibility = Visibility.Collapsed; return; }

        dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(sel));
        // The 1-unit offset and 2-unit growth centre the 2-unit border on the selection edge.
        Canvas.SetLeft(frame, sel.X - 1); Canvas.SetTop(frame, sel.Y - 1);
        frame.Width = sel.Width + 2; frame.Height = sel.Height + 2;
        frame.Visibility = Visibility.Visible;

        tagText.Text = $"{(int)sel.Width} × {(int)sel.Height}";
        Canvas.SetLeft(tag, sel.X);
        // Puts the badge 28 units above the selection, or 4 units inside it when the top is within
        // 28 of the canvas edge.
        Canvas.SetTop(tag, sel.Y > 28 ? sel.Y - 28 : sel.Y + 4);
        tag.Visibility = Visibility.Visible;
    }
}
