namespace WhisprFree.App;

/// <summary>
/// Custom entry point (StartupUri removed from App.xaml). Runs the Velopack install/update hook
/// *before* anything else: Velopack invokes the app executable with firstrun / install / update /
/// uninstall to perform self-update, and that hook must execute and let this process exit before
/// our normal WPF startup runs. It's a safe no-op on a normal dev run, so the app launches as a
/// plain WPF binary when not installed/updated via Velopack.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // This must come first. During install or update hooks Velopack may handle the invocation
        // and exit the process before any WPF object is created.
        Velopack.VelopackApp.Build().Run();
        var app = new App();
        // InitializeComponent is called by hand because this custom Main replaces the generated
        // entry point that would normally call it.
        app.InitializeComponent();
        app.Run();
    }
}
