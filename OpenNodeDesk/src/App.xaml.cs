using System.Diagnostics;
using System.Windows;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

/// <summary>
/// Program start: applies the saved language before the main window builds its texts, and holds
/// the size limits that the template editor checks.
/// </summary>
public partial class App : Application
{
    // RDP resolution limits (640×480 up to 8K).
    public const int RdpMinWidth = 640;
    public const int RdpMaxWidth = 7680;
    public const int RdpMinHeight = 480;
    public const int RdpMaxHeight = 4320;
    // A standalone SSH window may be smaller than an RDP screen, but no larger.
    public const int MinSshWindowWidth = 320;
    public const int MinSshWindowHeight = 240;

    /// <summary>Set by the data wipe, so the program starts again with an empty store.</summary>
    public static bool RestartOnExit { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The strings must be in the resources before MainWindow's DynamicResource lookups run.
        var data = new AssetStore().Load();
        LocalizationManager.Instance.Initialize(LocalizationManager.FromTag(data.Language));
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        if (RestartOnExit && Environment.ProcessPath is { } path)
            Process.Start(path);
    }
}
