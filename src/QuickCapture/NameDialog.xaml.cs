/*
 * Asks for a file name that is prefilled and fully selected for quick overwriting; blank input
 * yields "capture", and any other input is trimmed.
 */
using System.Windows;

namespace QuickCapture;

public partial class NameDialog : Window
{
    public string FileName => string.IsNullOrWhiteSpace(Box.Text) ? "capture" : Box.Text.Trim();

    public NameDialog(string defaultName)
    {
        InitializeComponent();
        Box.Text = defaultName;
        SourceInitialized += (_, _) => { Native.DarkTitle(this); };
        Loaded += (_, _) => { Box.Focus(); Box.SelectAll(); };
    }

    private void Ok_Click(object s, RoutedEventArgs e) => DialogResult = true;
}
