/*
 * Routes each launch by its arguments. --autoclean runs the cleaner off the UI thread and exits,
 * and --snap renders pages to PNG files in light and dark themes. Otherwise a named mutex decides
 * whether this is the first instance. A later instance writes its --scan paths into a named pipe
 * and exits, while the first shows the main window and loops on the pipe server, scanning the
 * paths it receives and bringing its window forward. Unhandled dispatcher exceptions are appended
 * to errors.log in the app data folder and are either shown in a dialog or end the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Metla.Core;

namespace Metla;

public partial class App : Application {
    /// <summary>
    /// Held for the life of the process so the named mutex stays owned. Restart and the admin
    /// relaunch release and close it before launching a new copy.
    /// </summary>
    static Mutex? _single;
    const string PipeName = "Metla.Single.Pipe";

    /// <summary>
    /// True only in --snap mode. The crash handler then skips Shutdown and leaves ending the app to
    /// the snapshot branch's finally block.
    /// </summary>
    public static bool Snapshot { get; private set; }

    protected override async void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        // Marking the exception handled keeps the app alive. Logging is best effort and its
        // failures are swallowed, so the handler cannot throw again while writing the log.
        DispatcherUnhandledException += (_, ex) => {
            ex.Handled = true;
            try {
                Directory.CreateDirectory(Dirs.AppData);
                File.AppendAllText(Path.Combine(Dirs.AppData, "errors.log"), $"{DateTime.Now:u} {ex.Exception}\n\n");
            } catch { }
            // A visible main window shows the error and keeps running. With no visible window
            // there is nothing to return to, so the app shuts down, except in snapshot mode.
            Window? owner = MainWindow;
            if (owner != null && owner.IsVisible) {
                Dialog.Info(owner, "Ошибка", ex.Exception.Message);
                return;
            }
            if (!Snapshot) Shutdown();
        };
        Loc.Init();
        string[] args = e.Args;

        // Unattended mode. OnExplicitShutdown keeps the app alive with no window while
        // Cleaner.AutoClean runs on a pool thread. Its failures are ignored and the app always
        // exits afterwards.
        if (args.Contains("--autoclean")) {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try {
                await Task.Run<long>(Cleaner.AutoClean);
            } catch { }
            Shutdown();
            return;
        }

        // --snap must be followed by an output folder. --pages optionally takes a comma-separated
        // list such as "clean,net"; without it every page is captured.
        int snap = Array.IndexOf(args, "--snap");
        if (snap >= 0 && snap + 1 < args.Length) {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Snapshot = true;
            int pagesAt = Array.IndexOf(args, "--pages");
            string[]? pages = pagesAt >= 0 && pagesAt + 1 < args.Length ? args[pagesAt + 1].Split(',') : null;
            try {
                ThemeManager.Init(Metla.ThemeMode.Light);
                await Snapshots(args[snap + 1], pages);
            } catch (Exception ex) {
                try {
                    File.AppendAllText(Path.Combine(Dirs.AppData, "errors.log"), $"{DateTime.Now:u} snap: {ex}\n\n");
                } catch { }
            } finally {
                Shutdown();
            }
            return;
        }

        // The mutex is checked only after the autoclean and snap branches, so those modes can run
        // alongside an open window. first is false when the name already exists in this session.
        _single = new Mutex(true, "Local\\Metla.Single", out bool first);
        int scanAt = Array.IndexOf(args, "--scan");
        // Every argument after --scan is taken as a path. For example, "--scan C:\a D:\b" gives
        // two paths, and a trailing --scan with nothing after it gives an empty array.
        string[] scan = scanAt >= 0 && scanAt + 1 < args.Length ? args.Skip(scanAt + 1).ToArray() : Array.Empty<string>();
        if (!first) {
            // A second launch hands over its paths, possibly none, and exits. The first instance
            // still activates its window when the message is empty.
            SendToRunning(scan);
            Shutdown();
            return;
        }
        try {
            ThemeManager.Init(null);
            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
            if (scan.Length != 0) window.ScanPaths(scan);
            // Fire-and-forget: the listener loops for the rest of the process.
            _ = ListenForOtherInstances();
        } catch (Exception ex) {
            try {
                Directory.CreateDirectory(Dirs.AppData);
                File.AppendAllText(Path.Combine(Dirs.AppData, "errors.log"), $"{DateTime.Now:u} startup: {ex}\n\n");
            } catch { }
            // With a null owner the dialog is centered on screen and has its own taskbar entry.
            Dialog.Info(null, "Метла не запустилась", ex.Message);
            Shutdown();
        }
    }

    public static void Restart() {
        ReleaseSingle();
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        Current.Shutdown();
    }

    /// <summary>
    /// Lets a copy started next become the single instance instead of handing over to this one.
    /// HoldSingle takes the lock back when that copy did not start.
    /// </summary>
    internal static void ReleaseSingle() {
        try {
            _single?.ReleaseMutex();
            _single?.Dispose();
            _single = null;
        } catch { }
    }

    internal static void HoldSingle() => _single ??= new Mutex(true, "Local\\Metla.Single", out _);

    /// <summary>
    /// Paths are joined with newlines. Disposing the writer and the pipe closes the stream, which
    /// ends the server's ReadToEndAsync. If no server answers within 3000 ms, the paths are dropped
    /// silently.
    /// </summary>
    static void SendToRunning(string[] paths) {
        try {
            using NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.Out);
            pipe.Connect(3000);
            using StreamWriter writer = new(pipe, new UTF8Encoding(false));
            writer.Write(string.Join("\n", paths));
        } catch { }
    }

    /// <summary>
    /// Handles one client per iteration: it creates a single-connection server, reads to the end,
    /// then disposes it before the next loop. The awaits resume on the UI thread that started the
    /// loop, so the window is touched directly. Paths that no longer exist are dropped. Any failure
    /// waits one second before retrying, so a persistent error does not spin.
    /// </summary>
    async Task ListenForOtherInstances() {
        while (true) {
            try {
                using NamedPipeServerStream server = new(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                using StreamReader reader = new(server, Encoding.UTF8);
                string[] paths = (await reader.ReadToEndAsync())
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => File.Exists(p) || Directory.Exists(p))
                    .ToArray();
                if (MainWindow is MainWindow window) {
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Activate();
                    if (paths.Length != 0) window.ScanPaths(paths);
                }
            } catch {
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>
    /// Shows the real window far off-screen at a fixed 1120x720 size. Names not in the known list
    /// are ignored. "net" is not a page of its own: it opens protect, checks its TabNet tab, then
    /// waits 8 seconds.
    /// </summary>
    async Task Snapshots(string dir, string[]? pages) {
        Directory.CreateDirectory(dir);
        MainWindow window = new MainWindow {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000,
            Top = -32000,
            ShowActivated = false,
            ShowInTaskbar = false,
            Width = 1120,
            Height = 720,
        };
        MainWindow = window;
        window.Show();
        string[] all = { "clean", "analyze", "dups", "programs", "protect", "net", "tools" };
        foreach (string page in (pages ?? all).Where(all.Contains)) {
            string target = page == "net" ? "protect" : page;
            window.Navigate(target);
            // Waits for the page to report Ready, capped at four minutes so a stuck page cannot
            // block the run.
            if (window.Page(target) is IPage ready)
                await Task.WhenAny(ready.Ready, Task.Delay(TimeSpan.FromMinutes(4)));
            if (page == "net" && window.Page(target)?.FindName("TabNet") is RadioButton tab) {
                tab.IsChecked = true;
                await Task.Delay(8000);
            }
            foreach (Metla.ThemeMode theme in new[] { Metla.ThemeMode.Light, Metla.ThemeMode.Dark }) {
                ThemeManager.Apply(theme, false);
                // Letting the dispatcher reach ApplicationIdle, plus a short delay, gives the new
                // theme's resources and layout time to settle before capture.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                await Task.Delay(300);
                FrameworkElement content = (FrameworkElement)window.Content;
                content.UpdateLayout();
                // Rendering at 96 DPI makes the PNG's pixel size equal the layout size. Files are
                // named page-theme, for example clean-dark.png.
                RenderTargetBitmap bitmap = new((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(content);
                PngBitmapEncoder png = new();
                png.Frames.Add(BitmapFrame.Create(bitmap));
                using FileStream fs = File.Create(Path.Combine(dir, page + "-" + theme.ToString().ToLowerInvariant() + ".png"));
                png.Save(fs);
            }
            // Resets to light so every page starts from the same theme.
            ThemeManager.Apply(Metla.ThemeMode.Light, false);
        }
        window.Close();
    }
}
