using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace QuickCapture;

/// <summary>Shows a picked region; 저장 asks for a name and writes it as PNG into the capture folder.</summary>
class PreviewWindow : Window
{
    readonly BitmapSource shot;
    readonly Settings cfg;

    public PreviewWindow(BitmapSource shot, Settings cfg)
    {
        this.shot = shot; this.cfg = cfg;
        Title = "QuickCapture"; SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Topmost = true;
        UseLayoutRounding = true;

        var save = new Button { Content = "저장", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(16, 2, 16, 2) };
        save.Click += (_, _) => Save();
        var p = new StackPanel { Margin = new Thickness(12) };
        // A shot larger than 80% of the work area is scaled down to fit; smaller ones keep their size.
        p.Children.Add(new Image { Source = shot, Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            MaxWidth = SystemParameters.WorkArea.Width * 0.8, MaxHeight = SystemParameters.WorkArea.Height * 0.8 });
        p.Children.Add(save);
        Content = p;
        SourceInitialized += (_, _) => Native.DarkTitle(this);
    }

    void Save()
    {
        var d = new NameDialog($"capture_{DateTime.Now:yyyyMMdd_HHmmss}") { Owner = this };
        if (d.ShowDialog() != true) return;
        try
        {
            // The folder may have been deleted or changed since the last save.
            Directory.CreateDirectory(cfg.Folder);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(shot));
            using (var f = File.Create(Path.Combine(cfg.Folder, d.FileName + ".png"))) enc.Save(f);
            Close();
        }
        // A bad name or an unwritable folder leaves the preview open so the user can try again.
        catch (Exception e) { MessageBox.Show(e.Message, "QuickCapture"); }
    }
}
