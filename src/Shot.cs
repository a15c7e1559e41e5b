/*
 * Screen capture helpers: Grab copies a screen rectangle into a new 32bpp ARGB bitmap and, if
 * asked, draws the visible cursor at its hotspot-adjusted position. Virtual and ActiveWindow
 * supply rectangles for it, and Thumb scales an image to a given width while keeping the aspect
 * ratio. Callers own the bitmaps that are returned.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

    static class Shot {
        public static Bitmap Grab(Rectangle r, bool cursor) {
            var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) {
                g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
                if (cursor) {
                    var ci = new Native.CURSORINFO(); ci.cbSize = Marshal.SizeOf(ci);
                    // The cursor is drawn only when its flags equal CURSOR_SHOWING.
                    if (Native.GetCursorInfo(ref ci) && ci.flags == Native.CURSOR_SHOWING) {
                        int hx = 0, hy = 0;
                        Native.ICONINFO ii;
                        // GetIconInfo creates bitmaps that the caller must delete; only the
                        // hotspot is needed, so they are freed at once.
                        if (Native.GetIconInfo(ci.hCursor, out ii)) {
                            hx = ii.xHot; hy = ii.yHot;
                            if (ii.hbmMask != IntPtr.Zero) Native.DeleteObject(ii.hbmMask);
                            if (ii.hbmColor != IntPtr.Zero) Native.DeleteObject(ii.hbmColor);
                        }
                        IntPtr hdc = g.GetHdc();
                        // Converts the pointer to bitmap coordinates and subtracts the hotspot;
                        // with r.Left 100, a pointer at 150 and hotspot 0, the cursor is drawn at
                        // x 50.
                        Native.DrawIconEx(hdc, ci.pt.X - r.Left - hx, ci.pt.Y - r.Top - hy, ci.hCursor, 0, 0, 0, IntPtr.Zero, Native.DI_NORMAL);
                        g.ReleaseHdc(hdc);
                    }
                }
            }
            return bmp;
        }
        public static Rectangle Virtual() { return SystemInformation.VirtualScreen; }
        public static Rectangle ActiveWindow() {
            IntPtr h = Native.GetForegroundWindow();
            Native.RECT rc;
            // The extended frame bounds leave out the invisible resize border; a nonzero HRESULT
            // falls back to GetWindowRect.
            if (Native.DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out rc, Marshal.SizeOf(typeof(Native.RECT))) != 0)
                Native.GetWindowRect(h, out rc);
            var r = Rectangle.FromLTRB(rc.L, rc.T, rc.R, rc.B);
            // Clipped to the virtual screen, so a window partly off-screen gives only its visible
            // part, which can be empty.
            r.Intersect(Virtual());
            return r;
        }
        public static Image Thumb(Image im, int w) {
            // h = w * height / width; for example, 1920x1080 at w 240 gives 135. The Max calls
            // guard against a zero width and a zero height.
            int h = Math.Max(1, (int)((double)w * im.Height / Math.Max(1, im.Width)));
            var b = new Bitmap(w, h);
            using (var g = Graphics.FromImage(b)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(im, 0, 0, w, h);
            }
            return b;
        }
    }
