/*
 * Lets only one instance run: a later launch finds the named mutex already taken and shuts down.
 */
namespace QuickCapture;

public partial class App : System.Windows.Application
{
    private static System.Threading.Mutex? single;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        single = new(true, "QuickCapture.SingleInstance", out var first);
        if (!first) { Shutdown(); return; }
        base.OnStartup(e);
    }
}
