// Starts the module server and studio website stand-ins and points the app at them before any
// test touches AppInfo, and drives a MainForm over the WebView2 stand-in as the page would.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Norbevio.Windows.Tests;

[SetUpFixture]
public class Harness
{
    public static string Temp = "", Modules = "";
    public static int StudioPort;
    static string root = "";
    static readonly List<Process> servers = new();

    [OneTimeSetUp]
    public void Start()
    {
        root = TestContext.CurrentContext.TestDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        Temp = Path.Combine(Path.GetTempPath(), "bbs-tests-" + Guid.NewGuid().ToString("N"));
        Modules = Path.Combine(Temp, "modules");
        Directory.CreateDirectory(Modules);
        foreach (var f in Directory.GetFiles(Path.Combine(root, "stubs", "modules"))) File.Copy(f, Path.Combine(Modules, Path.GetFileName(f)));
        // A module the server never finishes sending: opening a FIFO blocks until a writer comes.
        Process.Start("mkfifo", Path.Combine(Modules, "slow.cbm.gz")).WaitForExit();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        Environment.SetEnvironmentVariable("NORBEVIO_MODULES_BASE", $"http://127.0.0.1:{Serve("-m http.server {0} --bind 127.0.0.1 -d " + Modules)}/");
        StudioPort = StartStudio();
        Environment.SetEnvironmentVariable("NORBEVIO_WEB_BASE", $"http://127.0.0.1:{StudioPort}");
    }

    [OneTimeTearDown]
    public void Stop()
    {
        foreach (var p in servers) p.Kill();
        Directory.Delete(Temp, true);
    }

    /// Starts python3 with the arguments on a free port, and waits until the port answers.
    public static int Serve(string args, int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        servers.Add(Process.Start(new ProcessStartInfo("python3", string.Format(args, port)) { UseShellExecute = false, RedirectStandardError = true })!);
        Assert.That(App.Pump(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }));
        return port;
    }

    public static int StartStudio(int port = 0) => Serve(Path.Combine(root, "stubs", "studio", "server.py") + " {0}", port);

    public static void StopStudio()
    {
        foreach (var p in servers.Where(p => p.StartInfo.Arguments.Contains("server.py")).ToList()) { p.Kill(); p.WaitForExit(); servers.Remove(p); }
    }
}

internal static class App
{
    public const string Page = "norbevio://app/index.html";

    /// Handles the window's messages until the condition holds, for up to ten seconds.
    public static bool Pump(Func<bool> until, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!until() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return until();
    }

    /// A main window, shown and started as Program starts it.
    public static MainForm Open(string? link = null)
    {
        var form = new MainForm(link, false);
        form.Show();
        Pump(() => form.LoadError != null || Core(form)?.Source.StartsWith("norbevio:") == true);
        return form;
    }

    public static CoreWebView2 Core(MainForm form) => ((WebView2)Field(form, "web")).CoreWebView2;

    public static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);

    public static object? Call(Type type, string name, params object?[] args) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    /// Posts a message as the app's page would.
    public static void Post(MainForm form, string json) => Core(form).PostFromPage(json, Page);

    public static string LastScript(MainForm form) => Core(form).ExecutedScripts.Last();

    /// Sends a desktop request as the page would, and waits for its reply script.
    public static string Request(MainForm form, int id, string op, string args = "{}", int seconds = 10)
    {
        Post(form, $$$"""{"type":"request","data":{"id":{{{id}}},"op":"{{{op}}}","args":{{{args}}}}}""");
        var reply = $"window.__norbevioReply({id},";
        Pump(() => Core(form).ExecutedScripts.Any(s => s.Contains(reply)), seconds);
        return Core(form).ExecutedScripts.LastOrDefault(s => s.Contains(reply)) ?? "no reply";
    }

    public static ToolStripMenuItem MenuItem(MainForm form, string text) =>
        ((ContextMenuStrip)Field(form, "menu")).Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);

    /// Answers the next dialog that opens with the result, typing the text into its box first;
    /// the task gives the dialog's caption.
    public static Task<string> AnswerNextDialog(DialogResult result, string? typed = null)
    {
        var shown = new TaskCompletionSource<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not MainForm && f.Visible);
            if (dialog is null) return;
            timer.Dispose();
            if (typed != null) Boxes(dialog).First().Text = typed;
            shown.SetResult(dialog.Text);
            if (result == DialogResult.OK && dialog.AcceptButton is { } ok) ok.PerformClick();
            else dialog.DialogResult = result;
        };
        timer.Start();
        return shown.Task;
    }

    static IEnumerable<TextBox> Boxes(Control c) => c.Controls.OfType<TextBox>().Concat(c.Controls.Cast<Control>().SelectMany(Boxes));
}
