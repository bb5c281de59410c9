/*
 * Each test gets a fresh temporary folder whose install subfolder becomes the current directory,
 * plus an HttpListener thread that answers from the files dictionary and logs every request path,
 * so a test can assert the exact sequence of downloads. All Windows Forms work goes to one shared
 * STA thread through OnUiThread. RunMainReadingWindow makes .zip requests wait on releaseDownloads
 * until a watcher thread has read the window's labels. The stub launcher is compiled once, and
 * LauncherStarted detects a start by polling for launcher.log.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using UpdaterNamespace;
using Xunit;

/// <summary>
/// Runs Updater.Main as the program does, on an STA thread with a temporary folder as the current
/// directory, against an update server on 127.0.0.1 that the test fills.
/// </summary>
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Compiled once per process, when the class is first used, from the launcher.cs copied next to
    /// the test assembly.
    /// </summary>
    private static readonly string launcherExe = BuildLauncher();
    /// <summary>
    /// Windows Forms under Mono wants one UI thread for the process, as the program has, so every
    /// window of the tests runs on this one.
    /// </summary>
    private static readonly BlockingCollection<Action> uiWork = StartUiThread();
    /// <summary>
    /// Captured before the constructor changes directory; Dispose restores it first, so the current
    /// directory is not inside the tree that gets deleted.
    /// </summary>
    private readonly string previousDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test has its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    private readonly List<string> requests = new List<string>();
    /// <summary>
    /// Starts set, so .zip requests are answered at once except while RunMainReadingWindow holds
    /// them.
    /// </summary>
    private readonly ManualResetEventSlim releaseDownloads = new ManualResetEventSlim(true);
    /// <summary>
    /// Used both as the listener prefix and as the base for downloadHTTP. Because server +
    /// "update.json" must reach "/updater/update.json", the configured prefix ends in "/updater/".
    /// </summary>
    private readonly string server = ConfigurationManager.AppSettings["UpdateServer"];

    public UpdaterTests()
    {
        // Installing one level below folder lets the test check that a "../outside.txt" entry does
        // not land in folder itself.
        string installFolder = Path.Combine(folder, "install");
        Directory.CreateDirectory(installFolder);
        Directory.SetCurrentDirectory(installFolder);
        listener.Prefixes.Add(server);
        listener.Start();
        // A background thread, so it does not keep the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        // Closing the listener makes GetContext throw, which ends Serve.
        listener.Close();
        Directory.SetCurrentDirectory(previousDirectory);
        Directory.Delete(folder, true);
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Any failure here means the listener was closed, so the thread ends.
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            string path = context.Request.Url.AbsolutePath;
            // Locked because the test thread reads the list through Requests while Serve adds to
            // it.
            lock (requests) requests.Add(path);
            // Only package downloads are held back; update.json is answered at once, so the window
            // can open first.
            if (path.EndsWith(".zip"))
                releaseDownloads.Wait(TimeSpan.FromSeconds(30));
            byte[] body;
            if (files.TryGetValue(path, out body))
                context.Response.OutputStream.Write(body, 0, body.Length);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>
    /// The stand-in launcher from stubs/update-server, which writes launcher.log where it starts.
    /// </summary>
    private static string BuildLauncher()
    {
        string output = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.exe");
        var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = output };
        string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.cs");
        var result = new CSharpCodeProvider().CompileAssemblyFromFile(parameters, source);
        // Any compile error fails whichever test first touches the class.
        Assert.False(result.Errors.HasErrors);
        return output;
    }

    private static string UpdateJson(double version, string executable)
    {
        // The invariant culture writes 2.5 as "2.5" whatever the locale. For example, (2.5,
        // "Game.exe") gives {"Version": 2.5, "Description": "test", "executable": "Game.exe"}.
        return "{\"Version\": " + version.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ", \"Description\": \"test\", \"executable\": \"" + executable + "\"}";
    }

    /// <summary>
    /// Entry names, each followed by its content as text or bytes.
    /// </summary>
    private static byte[] Zip(params object[] namesAndContents)
    {
        var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            for (int i = 0; i < namesAndContents.Length; i += 2)
            {
                // Byte arrays are used as they are, and strings are encoded as UTF-8. The pair
                // "data/" and "" makes an empty entry whose name ends in a slash.
                byte[] content = namesAndContents[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)namesAndContents[i + 1]);
                using (Stream entry = archive.CreateEntry((string)namesAndContents[i]).Open())
                    entry.Write(content, 0, content.Length);
            }
        }
        // Read only after the archive is disposed, because ZipArchive writes the central directory
        // on dispose.
        return memory.ToArray();
    }

    private void Publish(double version, string executable)
    {
        files["/updater/update.json"] = Encoding.UTF8.GetBytes(UpdateJson(version, executable));
    }

    private void InstallLocally(double version, string executable)
    {
        // Written into the install folder, the current directory, as the installed version.
        File.WriteAllText("update.json", UpdateJson(version, executable));
    }

    private string[] Requests()
    {
        lock (requests) return requests.ToArray();
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // An exception in a window's handler leaves Application.Run instead of opening a dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            // Runs queued actions one at a time for the life of the process.
            foreach (Action action in work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    private static void OnUiThread(Action action)
    {
        Exception failure = null;
        var done = new ManualResetEventSlim();
        uiWork.Add(() =>
        {
            // An exception is captured and asserted on the test thread, so it fails the test
            // instead of ending the UI thread.
            try { action(); }
            catch (Exception e) { failure = e; }
            done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the UI thread did not finish");
        Assert.Null(failure);
    }

    private static void RunMain()
    {
        OnUiThread(() => Updater.Main(new string[0]));
    }

    private static string RunMainReadingConsole()
    {
        var console = new StringWriter();
        TextWriter previousOut = Console.Out;
        // Restored in the finally block even when Main throws, so later tests still write to the
        // real console.
        Console.SetOut(console);
        try { RunMain(); }
        finally { Console.SetOut(previousOut); }
        return console.ToString();
    }

    /// <summary>
    /// Holds the downloads back until the window is open, and reads its version labels then.
    /// </summary>
    private string[] RunMainReadingWindow(out InformationGUI window)
    {
        // From now on, .zip requests block in Serve until the watcher calls Set.
        releaseDownloads.Reset();
        string[] labels = null;
        InformationGUI shown = null;
        var watcher = new Thread(() =>
        {
            // Polls for up to 600 × 50 ms = 30 s, the same limit as Serve's wait.
            for (int i = 0; i < 600 && shown == null; i++)
            {
                Thread.Sleep(50);
                shown = Application.OpenForms.OfType<InformationGUI>().FirstOrDefault();
            }
            if (shown != null)
                labels = (string[])shown.Invoke(new Func<string[]>(() => new[] { shown.Current_version_label.Text, shown.Latest_version_label.Text }));
            // Set even when no window appeared, so the download can go on and RunMain can return;
            // the NotNull assert then reports the failure.
            releaseDownloads.Set();
        });
        watcher.Start();
        RunMain();
        watcher.Join();
        window = shown;
        Assert.NotNull(window);
        return labels;
    }

    private static bool LauncherStarted()
    {
        // Waits up to 200 × 50 ms = 10 s for the started launcher to write its log.
        for (int i = 0; i < 200 && !File.Exists("launcher.log"); i++)
            Thread.Sleep(50);
        return File.Exists("launcher.log");
    }

    [Fact]
    public void NewInstallationUnpacksLauncherZipIntoTheFolder()
    {
        Publish(2, "Game.exe");

        // A download that fails prints its error and closes the window; nothing is installed.
        Assert.Contains("(404)", RunMainReadingConsole());
        Assert.False(File.Exists("update.json"));

        files["/updater/data/Launcher.zip"] = Zip("update.json", UpdateJson(2, "Game.exe"), "launcher.exe",
            File.ReadAllBytes(launcherExe), "data/", "", "data/readme.txt", "inside", "../outside.txt", "escaped");

        InformationGUI window;
        string[] labels = RunMainReadingWindow(out window);

        Assert.Equal("Latest version: 2", labels[1]);
        // The first run asked for update.json and got 404 for the zip; the second run asked for
        // both again.
        Assert.Equal(new[] { "/updater/update.json", "/updater/data/Launcher.zip", "/updater/update.json",
            "/updater/data/Launcher.zip" }, Requests());
        Assert.Equal(UpdateJson(2, "Game.exe"), File.ReadAllText("update.json"));
        Assert.Equal("inside", File.ReadAllText(Path.Combine("data", "readme.txt")));
        // folder is the parent of the install folder, so "../outside.txt" would have landed there.
        Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
        Assert.False(Directory.Exists("tmp"));
        // The installed launcher is started once the window has closed.
        Assert.True(LauncherStarted());
    }

    [Fact]
    public void OlderLauncherIsReplacedWithTheServersLauncherZip()
    {
        Publish(2.5, "Game.exe");
        files["/updater/data/Launcher.zip"] = Zip("update.json", UpdateJson(2.5, "Game.exe"));
        InstallLocally(1.5, "Game.exe");
        File.WriteAllText("Game.exe", "installed");
        File.Copy(launcherExe, "launcher.exe");

        InformationGUI window;
        string[] labels = RunMainReadingWindow(out window);

        Assert.Equal(new[] { "Current version: 1.5", "Latest version: 2.5" }, labels);
        // Read after Main returned: the label now shows the installed version 2.5, not the 1.5
        // read while the window was open.
        Assert.Equal("Current version: 2.5", window.Current_version_label.Text);
        Assert.Equal(new[] { "/updater/update.json", "/updater/data/Launcher.zip" }, Requests());
        Assert.Equal(UpdateJson(2.5, "Game.exe"), File.ReadAllText("update.json"));
        Assert.True(LauncherStarted());
    }

    [Fact]
    public void MissingExecutableFetchesTheServersApplicationPackage()
    {
        Publish(1, "Game.exe");
        files["/updater/data/updated_applications/Game.exe.zip"] = Zip("Game.exe", "application");
        // The local executable name differs from the published one, so a package is expected under
        // updated_applications.
        InstallLocally(1, "Old.exe");
        File.Copy(launcherExe, "launcher.exe");

        RunMain();

        Assert.Equal(new[] { "/updater/update.json", "/updater/data/updated_applications/Game.exe.zip" }, Requests());
        Assert.Equal("application", File.ReadAllText("Game.exe"));
        Assert.True(LauncherStarted());
    }

    [Fact]
    public void UpToDateStopsRunningLaunchersAndStartsLauncherExe()
    {
        Publish(1, "Game.exe");
        InstallLocally(1, "Game.exe");
        File.WriteAllText("Game.exe", "installed");
        File.Copy(launcherExe, "launcher.exe");
        string running = Path.Combine(folder, "launcher");
        // /bin/sleep is copied under the name "launcher" and run for 60 s; the test expects Main
        // to end it within 5 s. This requires a Unix-like system.
        File.Copy("/bin/sleep", running);
        Process.Start("chmod", "+x " + running).WaitForExit();
        Process old = Process.Start(running, "60");

        RunMain();

        Assert.True(old.WaitForExit(5000));
        Assert.True(LauncherStarted());
        Assert.Equal(new[] { "/updater/update.json" }, Requests());
    }

    [Fact]
    public void ServerErrors()
    {
        // JSON that doesn't parse: the message is printed, and nothing is started or downloaded.
        File.Copy(launcherExe, "launcher.exe");
        files["/updater/update.json"] = Encoding.UTF8.GetBytes("not json {");
        Assert.Contains("Unexpected character", RunMainReadingConsole());
        Assert.Equal(new[] { "/updater/update.json" }, Requests());
        // Gives a launcher that was wrongly started time to write its log before the log's absence
        // is asserted.
        Thread.Sleep(1000);
        Assert.False(File.Exists("launcher.log"));

        // Unreachable: the empty answer gives no update, and the code falls through to the launcher.
        listener.Close();
        RunMain();
        Assert.True(LauncherStarted());
    }

    [Fact]
    public void TimerShowsDownloadProgress()
    {
        string text = null;
        int value = 0, maximum = 0, capped = 0;
        OnUiThread(() =>
        {
            using (var window = new InformationGUI(new Update { Version = 2 }, null))
            {
                // The expected values are bytes divided by 1000 for the bar and by 1,000,000 for
                // the text: 2,500,000 of 10,000,000 gives 2500 of 10000 and "(2.5/10) MB".
                window.getDownloadProgress(2500000, 10000000);
                Pump();
                text = window.descriptionBox.Text;
                value = window.progressBar1.Value;
                maximum = window.progressBar1.Maximum;
                // 12,000,000 is more than the total, and the bar is expected to stop at its
                // maximum of 10000.
                window.getDownloadProgress(12000000, 10000000);
                Pump();
                capped = window.progressBar1.Value;
            }
        });

        Assert.Equal("Downloaded (2.5/10) MB", text);
        Assert.Equal(2500, value);
        Assert.Equal(10000, maximum);
        Assert.Equal(10000, capped);
    }

    private static void Pump()
    {
        // Processes pending window messages for about 10 × 30 ms = 300 ms, so queued updates reach
        // the controls before they are read.
        for (int i = 0; i < 10; i++)
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }
    }

    [Fact]
    public void DownloadHttpReturnsTheBodyOrFails()
    {
        Publish(3, "Game.exe");
        // Runs on the test thread; the result carries a completion flag, the body as text and a
        // status string.
        networkUpdater ok = UpdaterNetworkLib.downloadHTTP(server + "update.json");
        Assert.True(ok.complete);
        Assert.Equal(UpdateJson(3, "Game.exe"), ok.data);

        listener.Close();
        // With the listener closed, the call is expected to return an incomplete result with empty
        // data and the status "FAILED" rather than throw.
        networkUpdater failed = UpdaterNetworkLib.downloadHTTP(server + "update.json");
        Assert.False(failed.complete);
        Assert.Equal("", failed.data);
        Assert.Equal("FAILED", failed.responseStatus);
    }
}
