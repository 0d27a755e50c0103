// A second way in: the application boots to a state where it can demonstrate itself.
//
// The expected result is not the window appearing, but what the page reports after
// loading. Running that inside the app witnesses it under the app's own identity and
// security policy.

using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Norbevio.Windows;

internal static class SelfTest
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// AttachConsole(-1) attaches to the parent process's console. The return value is ignored, so
    /// a launch without one still runs.
    /// </summary>
    public static int Run(string? reportPath)
    {
        // The output console is attached first so the report reaches the invoking terminal; off
        // Windows there is no kernel32 and the output already goes to the terminal.
        try { AttachConsole(-1); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }

        var report = new StringBuilder();
        int failures = 0;
        void WriteLog(string line)
        {
            report.AppendLine(line);
            // Console errors are ignored, so the text report is still built when no console is
            // attached.
            try { Console.WriteLine(line); } catch { }
        }
        void Check(bool ok, string what)
        {
            WriteLog((ok ? "ok   " : "FAIL ") + what);
            if (!ok) failures++;
        }

        WriteLog("Brown Bible Study " + AppInfo.Display);
        Check(AppInfo.FeedUrl.StartsWith("https://"), "update feed is https: " + AppInfo.FeedUrl);
        Check(AppInfo.Version != "0.0.0", "version set by scripts/version.sh");
        // These checks run only when NORBEVIO_RELEASE is exactly 1.
        if (Environment.GetEnvironmentVariable("NORBEVIO_RELEASE") == "1")
        {
            Check(AppInfo.UpdatesKey.Length >= 40, "the updater's public key is built in (platforms/windows/updates-key.pub)");
            Check(File.Exists(Path.Combine(AppContext.BaseDirectory, "WinSparkle.dll")), "the updater (WinSparkle.dll) is carried");
        }
        Check(AppInfo.PageBundled, "the page is bundled (Web\\index.html)");

        // Application.Run below shows this window and blocks until one of the check paths closes
        // it.
        var form = new MainForm(null, true);
        bool started = false;

        async Task<bool> WaitForFormReady()
        {
            // Polls every 250 ms for up to two minutes and stops early on a load error. It returns
            // false on error or timeout.
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (!form.Ready && form.LoadError == null && DateTime.UtcNow < deadline)
                await Task.Delay(250);
            return form.Ready;
        }

        async void OnFormShown(object? sender, EventArgs e)
        {
            // Guards against a repeated Shown event starting the checks a second time.
            if (started) return; started = true;

            if (!await WaitForFormReady())
            {
                WriteLog("FAIL page loaded: " + (form.LoadError ?? "timed out"));
                failures++;
                form.Close();
                return;
            }

            Check(true, "page loaded into WebView2");

            // The page is loaded afresh, then asked for its checks; no answer within a minute fails
            // the run.
            var r = form.ReloadForSelfTest() && await WaitForFormReady()
                ? await form.RunPageSelfTest(TimeSpan.FromMinutes(1)) : null;
            if (r is null)
            {
                WriteLog("FAIL page self-test: " + (form.LoadError ?? "no answer in time"));
                failures++;
                form.Close();
                return;
            }

            // Each key read below is one flag in the page's JSON reply.
            // A check passes only when its key holds the JSON value true. A missing key, a string
            // or a number fails it.
            bool ok(string key) => Bool(r, key);
            string? text(string key) => Str(r, key);

            Check(ok("version"), $"API EpubVersion = {Cut(text("epubVersion"), 48)}");
            Check(ok("verses"), "API Verses answers");
            Check(ok("reference"), $"API Reference = {Cut(text("reference"), 60)}");
            Check(ok("bookInfo"), "API BookInfo answers");
            Check(ok("locPatterns"), "signals: locPatterns");
            Check(ok("locBack"), "signals: locBack");
            Check(ok("locKey"), "signals: locKey");
            Check(ok("locMenu"), "signals: locMenu");
            Check(ok("locBeforeLoad"), "signals: locBeforeLoad");
            Check(ok("locLoad"), "signals: locLoad");
            Check(ok("pathBehavior"), "signals: pathBehavior");
            Check(ok("prefetch"), "signals: prefetch (intercepted scriptResource served from cache)");
            Check(ok("trap"), "signals: trap (base href stripped)");
            Check(ok("linkTrap"), "signals: linkTrap (href attribute rewritten to root)");
            Check(ok("wild"), "signals: wild (filters match only their filter)");
            Check(ok("frameReached"), "signals: frameReached (no JS shim code resolved under the virtual host)");
            Check(ok("webuiVisual"), "signals: webuiVisual (root is clear of the signals server)");
            Check(ok("versionsList"), "source list unavailable to the updates sheet");
            Check(ok("bibleSyncField"), "Bible Sync field present in the base App code");
            Check(ok("beSelectable"), "Bible Sync field can take focus and selection");

            // Closing the form ends Application.Run, after which Run writes the summary.
            form.Close();
        }

        form.Shown += OnFormShown;

        Application.Run(form);

        WriteLog(failures == 0 ? "self-test passed" : $"self-test: {failures} failed");
        if (reportPath != null)
        {
            // Written as UTF-8 without a byte-order mark. A failed write is logged and counted, so
            // it changes the exit code.
            try { File.WriteAllText(reportPath, report.ToString(), new UTF8Encoding(false)); }
            catch (Exception ex) { WriteLog("could not write " + reportPath + ": " + ex.Message); failures++; }
        }
        // Exit code 1 when any check or the report write failed, otherwise 0.
        return failures != 0 ? 1 : 0;
    }

    private static bool Bool(JsonNode r, string key) => r[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    /// <summary>
    /// Returns null unless the key holds a JSON string, and Cut then prints missing.
    /// </summary>
    private static string? Str(JsonNode r, string key) => r[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Example: a 70-character reference with n = 60 keeps its first 60 characters, and a shorter
    /// string is kept whole.
    /// </summary>
    private static string Cut(string? s, int n) => s == null ? "missing" : (s.Length > n ? s[..n] : s);
}
