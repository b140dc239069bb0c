using System.IO;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Obvaro.Desktop.Companion.IPC;
using Obvaro.Desktop.Companion.Utils;

namespace Obvaro.Desktop.Companion;

public partial class App : Application, IApp
{
    private ClipboardChangeListener? _clipboardListener;

    /// <summary>
    /// The IPC server; AppBridge tells it who is signed in and reads its port.
    /// </summary>
    internal LocalServer? Server { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Logger.Log.Level = Settings.UserSettings.LogLevel;
        Logger.Log.LogPath = Globals.getUserDataFolder();

        Settings.RegisterProtocolScheme();

        // Only the web app's origin, not its path, may call the server from a page.
        var server = new LocalServer(Config.Conf.IpcPort)
        {
            Origin = new Uri(Config.Conf.AppUrl).GetLeftPart(UriPartial.Authority),
            TenantId = Config.Conf.TenantId,
            ClientId = Config.Conf.ClientId,
        };
        server.RegisterEndPoint(new EPNavigate());
        server.RegisterEndPoint(new EPScanRun());
        server.RegisterEndPoint(new EPScanStatus());
        server.RegisterEndPoint(new EPSettingsRefresh());
        server.RegisterEndPoint(new EPNotifications(server));
        server.RegisterEndPoint(new EPClipboard());
        server.RegisterEndPoint(new EPClipboardRead());
        server.RegisterEndPoint(new EPClipboardClear());
        server.RegisterEndPoint(new EPClipboardReportPaste());
        server.RegisterEndPoint(new EPClipboardFile());
        server.RegisterEndPoint(new EPFileType());
        server.RegisterEndPoint(new EPApp());
        server.Start();
        Server = server;

        IEndPoint.App = this;

        // The listener's message-only window must belong to the UI thread.
        _clipboardListener = new ClipboardChangeListener();
        _clipboardListener.Start();

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // StopAsync bounds its own wait; it runs off the UI thread so that its awaits don't need
        // the dispatcher this thread is blocked in. Its log lines would echo to the web view through
        // that same dispatcher, so the echo stops first.
        Logger.Log.Web = null;
        if (Server != null)
        {
            Task.Run(Server.StopAsync).Wait();
        }
        _clipboardListener?.Dispose();
        Settings.UserSettings.save();
        base.OnExit(e);
    }

    public void ShowWindow()
    {
        MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized)
        {
            MainWindow.WindowState = WindowState.Normal;
        }
        MainWindow.Activate();
    }

    public nint GetMainWindowHandle() => new WindowInteropHelper(MainWindow).Handle;

    /// <summary>
    /// Asks the user for a file to open, starting in the folder of the last choice; null when the
    /// dialog is cancelled.
    /// </summary>
    public Task<string?> getOpenFileName(string filename)
    {
        var dialog = new OpenFileDialog
        {
            FileName = filename,
            InitialDirectory = Settings.UserSettings.LastPath ?? string.Empty,
        };
        if (dialog.ShowDialog(MainWindow) != true)
        {
            return Task.FromResult<string?>(null);
        }
        Settings.UserSettings.LastPath = Path.GetDirectoryName(dialog.FileName);
        return Task.FromResult<string?>(dialog.FileName);
    }
}
