/*
 * Keeps one copy per user session. A named mutex decides whether this launch is the first. The
 * first launch opens the main window and listens on a named pipe, and later launches send their
 * link, or an empty line, through that pipe and exit. A --self-test argument skips all of this and
 * runs the self-test instead.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Norbevio.Windows;

internal static class Program
{
    /// <summary>One copy per windows user, so that a second launch hands on rather than piling up windows.</summary>
    private static readonly string InstanceName = "NorbevioBibleStudy." + Environment.UserName;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The argument after --self-test is the report path unless it is missing or starts with
        // --. So --self-test out.txt gives out.txt, and --self-test --x gives null.
        var self = Array.IndexOf(args, "--self-test");
        if (self >= 0)
            return SelfTest.Run(self + 1 < args.Length && !args[self + 1].StartsWith("--") ? args[self + 1] : null);

        var link = args.FirstOrDefault(a => a.StartsWith(AppInfo.LinkScheme + ":", StringComparison.OrdinalIgnoreCase));

        // Because of using, the mutex is held until Main returns, so it marks the running copy for
        // its whole life. Local\ scopes it to the current session.
        using var mutex = new Mutex(initiallyOwned: true, "Local\\" + InstanceName, out var first);
        if (!first)
        {
            // Ship the request to the copy that is already open and bring it forward, so
            // a second launch brings a note up rather than opening another window.
            HandOver(link ?? "");
            return 0;
        }

        var form = new MainForm(link, false);
        ListenForOtherLaunches(form);

        Application.Run(form);
        return 0;
    }

    private static void HandOver(string link)
    {
        // Off Windows there is no user32, and the link is still sent.
        try { AllowSetForegroundWindow(-1); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
        try
        {
            using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            // Waits up to three seconds. If the first copy has not opened its pipe yet, the
            // failure is swallowed and this launch exits anyway.
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            writer.WriteLine(link);
        }
        catch { /* the running copy could not be reached */ }
    }

    private static void ListenForOtherLaunches(MainForm form)
    {
        // Runs as a background thread, so it does not keep the process alive. Each pass serves one
        // connection through a fresh single-instance pipe named for the user.
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(
                        InstanceName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe);
                    var line = (reader.ReadLine() ?? "").Trim();
                    if (form.IsDisposed) break;

                    // BeginInvoke moves the work onto the UI thread. A link is opened, and
                    // anything else only restores and activates the window.
                    form.BeginInvoke(() =>
                    {
                        if (line.StartsWith(AppInfo.LinkScheme + ":", StringComparison.OrdinalIgnoreCase)) form.OpenLink(line);
                        else
                        {
                            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                            form.Activate();
                        }
                    });
                }
                catch (ObjectDisposedException) { break; }
                catch (InvalidOperationException) when (form.IsDisposed) { break; }
                // Before the window has its handle, that launch is dropped and the next is served.
                catch (InvalidOperationException) { }
                catch (IOException) { Thread.Sleep(200); }
            }
        }) { IsBackground = true, Name = "other launches" }.Start();
    }
}
