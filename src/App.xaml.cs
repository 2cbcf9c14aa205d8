using System.IO;
using System.Text.Json;
using System.Windows;
using JaldaZa.Models;
using JaldaZa.Services;

namespace JaldaZa;

public partial class App : Application
{
    private static string CrashLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldaZa", "crash.log");

    private void InstallCrashHandlers()
    {
        // UI-thread exceptions (the common case — a null bind, a parse error in a field, etc).
        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash("dispatcher", args.Exception);
            // Without this the exception would end the process after logging.
            args.Handled = true; // keep the app alive while a window is open
            // Showing the box can itself throw, for example during shutdown, so failures here are
            // swallowed.
            try
            {
                MessageBox.Show("Something went wrong inside the app.\n\n" + args.Exception.Message +
                                "\n\nDetails were saved to:\n" + CrashLogPath +
                                "\n\nYou can keep going, or email offers@tradein.example and we'll quote your PC by hand.",
                                "JaldaZa", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { }
            // With no window open (a failed headless run) nothing else would end the process.
            if (Windows.Count == 0) Shutdown(1);
        };

        // This event cannot keep the process alive; it only records the crash before termination.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            LogCrash("appdomain", args.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash("task", args.Exception);
            // Marking it observed stops the runtime from treating the faulted task as fatal.
            args.SetObserved();
        };
    }

    private static void LogCrash(string source, Exception? ex)
    {
        // Logging runs inside crash handlers, so it must never throw; any I/O failure is dropped.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            File.AppendAllText(CrashLogPath,
                $"\n===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] v{AppConfig.AppVersion} =====\n{ex}\n");
        }
        catch { }
    }

    /// <summary>
    /// Async void is required by the override; exceptions after an await reach the dispatcher
    /// handler.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Handlers go in first so that failures in the headless modes and window creation are
        // logged too.
        InstallCrashHandlers();
        base.OnStartup(e);

        // Headless modes used by tooling/QA (no UI):
        if (e.Args.Any(a => a.Equals("--quote-only", StringComparison.OrdinalIgnoreCase)))
        {
            var manifest = HardwareReader.Read(null);
            File.WriteAllText(ArgValue(e.Args, "--out") ?? Path.Combine(Path.GetTempPath(), "cfp-manifest.json"),
                JsonSerializer.Serialize(manifest, Pretty));
            Shutdown(0);
            return;
        }
        if (e.Args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            await RunSelfTest(ArgValue(e.Args, "--out") ?? Path.Combine(Path.GetTempPath(), "cfp-selftest.json"));
            Shutdown(0);
            return;
        }

        // A portable .exe copy has no desktop entry unless we make one. MSIX installs manage
        // their own Start tile, and a shortcut alongside one would be a duplicate.
        EnsureDesktopShortcut();

        // Deep link: jaldaza://go?token=...
        new MainWindow(ExtractDeepLinkToken(e.Args)).Show();
    }

    // Creates (or repairs) a Desktop shortcut to the running executable. Skipped for MSIX installs.
    private static void EnsureDesktopShortcut()
    {
        if (PackageIdentity.IsPackaged) return;
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;

            // DesktopDirectory (not ...\Desktop) follows a OneDrive/relocated desktop folder when there is one.
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "JALDAZA.lnk");

            // Idempotent: only write when missing or pointing somewhere else.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null) return;
            // Late-bound COM through dynamic avoids a compile-time reference to the scripting
            // host.
            dynamic sh = Activator.CreateInstance(t)!;
            dynamic link = sh.CreateShortcut(lnk);
            // The shortcut is rewritten only when its target differs from the running exe, so a
            // moved copy repairs it and repeated launches write nothing.
            if (!string.Equals((string)link.TargetPath, exe, StringComparison.OrdinalIgnoreCase))
            {
                link.TargetPath = exe;
                link.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
                link.Description = "JALDAZA";
                link.IconLocation = exe + ",0";
                link.Save();
            }
        }
        catch { /* best effort — a missing shortcut must never block the app */ }
    }

    private static async Task RunSelfTest(string outPath)
    {
        var result = new Dictionary<string, object?>();
        try
        {
            var manifest = HardwareReader.Read(null);
            result["manifest"] = manifest;
            var api = new ApiClient();
            result["quote"] = await api.QuoteAsync(manifest, null, null);
        }
        catch (Exception ex) { result["error"] = ex.Message; }
        // The file is always written, holding either the manifest and quote or just the error
        // message.
        File.WriteAllText(outPath, JsonSerializer.Serialize(result, Pretty));
    }

    public static string? ExtractDeepLinkToken(string[] args)
    {
        foreach (var a in args)
        {
            if (!a.StartsWith(AppConfig.UrlProtocol + "://", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // A malformed link throws here and is skipped, moving on to the next argument.
                var uri = new Uri(a);
                // The token parameter is matched case-insensitively and split on the first '='
                // only, so a token containing '=' stays whole; the first matching link and key
                // win.
                foreach (var kv in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = kv.Split('=', 2);
                    if (p.Length == 2 && p[0].Equals("token", StringComparison.OrdinalIgnoreCase))
                        return Uri.UnescapeDataString(p[1]);
                }
            }
            catch { }
        }
        return null;
    }

    private static string? ArgValue(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // The value is the argument right after the flag; a trailing flag with nothing after it
        // yields null.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
}
