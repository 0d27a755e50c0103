/*
 * Hosts the app's bundled page in a WebView2 control and connects that page to the desktop.
 * Startup creates a browser environment with the app's custom scheme, injects a bootstrap script
 * that runs before each document, and then navigates. Messages the page posts arrive in OnMessage
 * and are sent on to readiness, request and reply calls, frame operations on the window, or
 * self-test answers. Answers and events go back as script that calls functions the page defines.
 * Menu items that run page commands stay disabled until the page reports ready, and each
 * navigation to an app page disables them again.
 */
using System.Diagnostics;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Norbevio.Windows;

/// <summary>
/// The window holding the app: the page, the app's menu, and where the links
/// and commands the page sends back are handled.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>Set once the page has loaded and its interface is usable.</summary>
    public bool Ready { get; private set; }

    /// <summary>The colour of the app's top bar, so the window's buttons can match it — null before the page has sent one.</summary>
    public Color? TopBarColor { get; private set; }

    /// <summary>Why the page did not load, once it has not.</summary>
    public string? LoadError { get; private set; }

    /// <summary>
    /// Fills the client area; Fail hides it so the notice label can take its place.
    /// </summary>
    private readonly WebView2 web;
    /// <summary>
    /// Kept so AppScheme.Attach can receive it after the control's core exists; null until
    /// StartAsync gets past creation.
    /// </summary>
    private CoreWebView2Environment? env;
    /// <summary>
    /// Fills the window with an error message; only Fail shows it.
    /// </summary>
    private readonly Label notice;
    /// <summary>
    /// Opened by the caption bar's button and by the page's Alt or F10 'menu' frame message.
    /// </summary>
    private readonly ContextMenuStrip menu;
    private readonly CaptionBar caption;
    /// <summary>
    /// Items that run page commands; SetReady enables or disables all of them together.
    /// </summary>
    private readonly List<ToolStripMenuItem> pageItems = new();
    /// <summary>
    /// Serves the page's 'modules.*' requests in HandleRequest.
    /// </summary>
    private readonly ModuleFiles modules = new();
    /// <summary>A link the window opened with, waiting for the page to be ready.</summary>
    private string? pendingLink;

    /// <summary>
    /// Self-test mode: no update checks run, and the page can be reloaded and
    /// asked for its own checks.
    /// </summary>
    private readonly bool selfTestMode;
    /// <summary>
    /// The awaited answer to RunPageSelfTest; the 'selfTest' message completes it, and each call
    /// replaces it.
    /// </summary>
    private TaskCompletionSource<JsonNode?>? pageSelfTest;

    public MainForm(string? link, bool selfTest)
    {
        selfTestMode = selfTest;
        Text = "Brown Bible Study";
        // The embedded icon resource is used when it is present; otherwise the icon is taken from
        // the executable's associated icon.
        using (Stream? stream = typeof(MainForm).Assembly.GetManifestResourceStream("Norbevio.Windows.app.ico"))
        {
            Icon = stream is not null ? new Icon(stream) : Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        }
        MinimumSize = new Size(760, 480);
        // Manual placement keeps the position that WindowPlace.Restore sets, instead of a default
        // position chosen by Windows.
        StartPosition = FormStartPosition.Manual;
        WindowPlace.Restore(this);
        // Held until StartAsync can navigate, because no page can open before the view exists.
        pendingLink = link;

        web = new WebView2 { Dock = DockStyle.Fill };
        notice = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Visible = false,
            Font = new Font("Segoe UI", 11F),
            Padding = new Padding(24),
        };
        menu = new ContextMenuStrip { ShowImageMargin = false, Font = new Font("Segoe UI", 9.75F) };
        BuildMenu();

        caption = new CaptionBar(this);
        // The menu opens at caption.MenuPoint, which is given relative to the caption bar.
        caption.MenuClicked += () => menu.Show(caption, caption.MenuPoint);
        Controls.Add(web);
        Controls.Add(notice);
        Controls.Add(caption);
        // Placed at the client width less its own width, which puts it in the top-right corner.
        // BringToFront keeps it above the docked web view and notice, so the page cannot cover it.
        caption.Location = new Point(ClientSize.Width - caption.Width, 0);
        caption.BringToFront();
        HandleCreated += (_, _) => Frame.RoundCorners(this);
        // Adds or removes the 'norbevio-max' class on the page's root element. The bootstrap CSS
        // uses that class to hide the top-edge resize strip while the window is maximized. The ?.
        // skips this before the view has started.
        Resize += (_, _) =>
        {
            web.CoreWebView2?.ExecuteScriptAsync(
                "document.documentElement.classList.toggle('norbevio-max', "
                + (WindowState == FormWindowState.Maximized ? "true" : "false") + ")");
        };

        // StartAsync catches its own startup failures and reports them through Fail instead of
        // throwing.
        Load += async (_, _) => await StartAsync();
        FormClosing += (_, _) =>
        {
            // Placement is saved while the window still has its final bounds, before closing goes
            // any further.
            WindowPlace.Save(this);
            Updater.Stop();
        };
    }

    /// <summary>Starts the page's view, wires it to the app and opens the page, or the link the window opened with.</summary>
    private async Task StartAsync()
    {
        // Without the bundled page there is nothing to show, so the notice is shown at once and no
        // browser is created.
        if (!AppInfo.PageBundled)
        {
            Fail("This copy of the app was built without its pages (Web\\index.html).");
            return;
        }

        try
        {
            Directory.CreateDirectory(AppInfo.DataDir);
            // Custom schemes can only be registered through the environment options, so the app
            // scheme must be in place before the environment is created.
            CoreWebView2EnvironmentOptions options = new(null, null, null, false,
                new List<CoreWebView2CustomSchemeRegistration> { AppScheme.Registration() });
            // The browser's user data lives under the app's data folder; the CreateDirectory call
            // above makes sure its parent exists.
            env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppInfo.DataDir, "WebView2"), options);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing runtime gets its own message with an install hint; any other startup
            // failure shows the exception's message.
            Fail("Brown Bible Study needs Microsoft Edge WebView2, which is missing from this computer.\n\n"
                + "Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and open the app again.");
            return;
        }
        catch (Exception ex)
        {
            Fail("The app's window could not start: " + ex.Message);
            return;
        }

        CoreWebView2 core = web.CoreWebView2;
        CoreWebView2Settings settings = core.Settings;
        // With built-in script dialogs off, ScriptDialogOpening shows native message boxes in
        // their place. With browser accelerator keys off, the browser's own shortcuts do nothing,
        // and keys are left to the page and the bootstrap script's handlers.
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.AreDevToolsEnabled = false;
        web.DefaultBackgroundColor = SystemColors.Window;
        // Attached before the first Navigate, so the first app URL can already be served.
        AppScheme.Attach(core, env);
        // Awaited before any navigation, so the script also runs for the very first document.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(BootstrapScript());
        core.WebMessageReceived += OnMessage;
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += (_, e) =>
        {
            // A failed navigation counts as a load error only while the page has not reported
            // ready; a later failure leaves the working page in place. A navigation cancelled
            // here, such as an app deep link handed to OpenLink, is no load error.
            if (!e.IsSuccess && !Ready && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                Fail($"The page could not load ({e.WebErrorStatus}).");
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Every new-window request is marked handled, so no popup window ever opens. Outside
            // links go to the shell, and anything else is dropped.
            e.Handled = true;
            if (IsOutsideLink(e.Uri))
            {
                OpenOutside(e.Uri);
            }
        };
        core.DownloadStarting += OnDownloadStarting;
        core.ScriptDialogOpening += OnScriptDialog;
        core.ProcessFailed += (_, e) =>
        {
            CoreWebView2ProcessFailedKind kind = e.ProcessFailedKind;
            // After a renderer crash or hang, the page-command items are disabled and the start
            // page reloads; the new page's 'ready' message enables them again. Other kinds of
            // failure are ignored.
            if (kind is CoreWebView2ProcessFailedKind.RenderProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                or CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
            {
                SetReady(false);
                core.Navigate(AppInfo.StartUrl);
                return;
            }

            if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // Losing the browser process cannot be recovered within this view, so the notice
                // replaces it.
                Fail("The app's window stopped. Please close and open Brown Bible Study again.");
            }
        };

        LinkScheme.Register();
        // Self-test runs never check for updates. Check results are forwarded to the page as
        // 'updates.result' events on the window's thread, and the Start callback closes the window
        // through Ui.
        if (!selfTestMode)
        {
            Updater.CheckFinished += result => Ui(() => Event("updates.result", new JsonObject { ["result"] = result }));
            Updater.Start(() => Ui(Close));
        }

        // A link the window opened with, or one OpenLink received before the view existed, is
        // mapped by LinkTarget; an unknown link falls back to the start page. Clearing pendingLink
        // lets later OpenLink calls navigate directly.
        string? target = pendingLink is not null ? LinkTarget(pendingLink) : null;
        pendingLink = null;
        core.Navigate(target ?? AppInfo.StartUrl);
    }

    /// <summary>Self-test: loads the page afresh; false outside self-test mode or before the view has started.</summary>
    public bool ReloadForSelfTest()
    {
        // The pattern both checks that the view has started and captures its core.
        if (!selfTestMode || web.CoreWebView2 is not { } core)
        {
            return false;
        }

        // Disables page commands until the reloaded page reports ready again.
        SetReady(false);
        core.Navigate(AppInfo.StartUrl);
        return true;
    }

    /// <summary>Runs the action on the window's thread, once the window has a handle and is not yet disposed.</summary>
    private void Ui(Action action)
    {
        // BeginInvoke queues the action and returns at once. Before the handle exists, or after
        // disposal, the action is dropped and never runs.
        if (IsHandleCreated && !IsDisposed)
        {
            BeginInvoke(action);
        }
    }

    /// <summary>
    /// Sets LoadError; only a later 'ready' message from the page clears it.
    /// </summary>
    private void Fail(string message)
    {
        LoadError = message;
        notice.Text = message;
        notice.Visible = true;
        web.Visible = false;
    }

    /// <summary>Runs before every page: identifies the app, exposes the one Norbevio interface, and catches the keys the page leaves to the app's menu.</summary>
    private static string BootstrapScript()
    {
        // The page reads these values as window.NORBEVIO_DESKTOP. apiBase is the root the
        // self-test's fetch builds on, and version has the form 'version (build)', the same form
        // that updates.status returns.
        JsonObject desktop = new()
        {
            ["platform"] = "windows",
            ["device"] = "computer",
            ["features"] = new JsonArray("updates"),
            ["version"] = AppInfo.Version + " (" + AppInfo.Build + ")",
            ["apiBase"] = AppInfo.Origin,
            ["authRedirect"] = AppInfo.LinkScheme + "://auth",
        };
        // In the raw string, $$ keeps single braces as plain JavaScript and interpolates only
        // {{…}}. The script does nothing in child frames. It freezes the info object and adds
        // post(type, data), which sends {type, data} to OnMessage. Its listeners run in the
        // capture phase, so they see events before the page's own handlers. The top strip reports
        // 'topleft' within 8px of the left edge. Colour reports are throttled to one per animation
        // frame.
        return $$"""
            (function () {
              if (window.top !== window) return;
              var info = {{desktop.ToJsonString()}};
              info.post = function (type, data) {
                window.chrome.webview.postMessage({ type: String(type), data: data || {} });
              };
              Object.defineProperty(window, 'NORBEVIO_DESKTOP', { value: Object.freeze(info) });
              // The View and File menus' keys that the page itself does not take
              // (it takes Ctrl+K, Ctrl+[ and ], Alt+arrows and Ctrl+Alt+arrows).
              var keys = { ',': 'settings', '=': 'textBigger', '+': 'textBigger', '-': 'textSmaller', '_': 'textSmaller', '0': 'textNormal' };
              window.addEventListener('keydown', function (e) {
                if (!e.ctrlKey || e.altKey || e.metaKey) return;
                var cmd = keys[e.key];
                if (!cmd || !window.norbevioCommand) return;
                e.preventDefault();
                e.stopPropagation();
                window.norbevioCommand(cmd);
              }, true);

              // The top bar is the window's title bar.
              var CAPTION_W = 184;
              var frame = function (op, more) { var d = more || {}; d.op = op; info.post('frame', d); };
              var interactive = 'button,a,input,select,textarea,label,summary,form,[role],[contenteditable],.pick,kbd';
              var onBar = function (e) {
                var t = e.target;
                return t && t.closest && t.closest('.topbar') && !t.closest(interactive);
              };
              window.addEventListener('mousedown', function (e) {
                if (e.button === 0 && e.detail === 1 && onBar(e)) { e.preventDefault(); frame('drag'); }
              }, true);
              window.addEventListener('dblclick', function (e) { if (onBar(e)) frame('max'); }, true);
              // Alt alone, or F10, opens the app's menu, as a menu bar would.
              var altAlone = false;
              window.addEventListener('keydown', function (e) {
                altAlone = e.key === 'Alt' && !e.ctrlKey && !e.shiftKey && !e.metaKey;
                if (e.key === 'F10' && !e.shiftKey) { e.preventDefault(); frame('menu'); }
              }, true);
              window.addEventListener('keyup', function (e) {
                if (e.key === 'Alt' && altAlone) { e.preventDefault(); frame('menu'); }
                altAlone = false;
              }, true);
              window.addEventListener('mousedown', function () { altAlone = false; }, true);

              // Room for the window's buttons, the top edge for resizing, and the
              // top bar's colours for the buttons to match (light, paper, dark…).
              var report = function () {
                var t = document.querySelector('.topbar');
                if (!t) return;
                var cs = getComputedStyle(t);
                frame('chrome', { bg: cs.backgroundColor, fg: cs.color });
              };
              var queued = false;
              var later = function () { if (!queued) { queued = true; requestAnimationFrame(function () { queued = false; report(); }); } };
              document.addEventListener('DOMContentLoaded', function () {
                var css = document.createElement('style');
                css.textContent =
                  '.topbar{padding-right:calc(var(--gutter-r,16px) + ' + CAPTION_W + 'px)!important}' +
                  '#norbevio-top-edge{position:fixed;top:0;left:0;right:' + CAPTION_W + 'px;height:4px;cursor:ns-resize;z-index:2147483647}' +
                  '.norbevio-max #norbevio-top-edge{display:none}';
                document.head.appendChild(css);
                var edge = document.createElement('div');
                edge.id = 'norbevio-top-edge';
                edge.addEventListener('mousedown', function (e) {
                  if (e.button !== 0) return;
                  e.preventDefault(); e.stopPropagation();
                  frame('resize', { edge: e.clientX < 8 ? 'topleft' : 'top' });
                });
                document.body.appendChild(edge);
                report();
                new MutationObserver(later).observe(document.documentElement, { attributes: true, subtree: false });
                new MutationObserver(later).observe(document.body, { attributes: true, subtree: false });
                matchMedia('(prefers-color-scheme: dark)').addEventListener('change', later);
              });
            })();
            """;
    }

    // --- the window's menu: what the page does not do itself --------------

    /// <summary>Every item that needs the page's commands; switched on once the page is ready, so nothing is pressed too early.</summary>
    private void BuildMenu()
    {
        // ShortcutKeyDisplayString only shows the key text. The keys themselves are caught by the
        // page or by the bootstrap script, which turns them into the same commands.
        ToolStripMenuItem view = new("&View") { DropDownItems =
        {
            Item("&Larger Text", "Ctrl+=", () => Command("textBigger"), true),
            Item("&Smaller Text", "Ctrl+-", () => Command("textSmaller"), true),
            Item("&Normal Size Text", "Ctrl+0", () => Command("textNormal"), true),
            new ToolStripSeparator(),
            Item("Show or Hide &Left Pane", "Ctrl+Alt+Left", () => Command("foldLeft"), true),
            Item("Show or Hide &Right Pane", "Ctrl+Alt+Right", () => Command("foldRight"), true),
        } };
        // Items passing true wait for the page; items passing needsPage: false work even while the
        // page is down or failed to load.
        menu.Items.AddRange(new ToolStripItem[]
        {
            Item("&Go to Reference or Search…", "Ctrl+K", () => Command("find"), true),
            Item("&Back", "Alt+Left", () => Command("back"), true),
            Item("&Forward", "Alt+Right", () => Command("forward"), true),
            new ToolStripSeparator(),
            view,
            new ToolStripSeparator(),
            Item("&Settings…", "Ctrl+,", () => Command("settings"), true),
            Item("Norbevio &Account…", null, () => Command("account"), true),
            new ToolStripSeparator(),
            Item("&Texts and Credits", null, () => Command("credits"), true),
            Item("Send &Feedback…", null, () => Command("feedback"), true),
            Item("Brown Bible Study on the &Web", null, () => OpenOutside("https://read.app-maker.example"), needsPage: false),
            Item("Check for &Updates…", null, CheckForUpdates, needsPage: false),
            Item("&About Brown Bible Study", null, ShowAbout, needsPage: false),
            new ToolStripSeparator(),
            Item("E&xit", "Alt+F4", Close, needsPage: false),
        });
        menu.Renderer = new ToolStripProfessionalRenderer(new FlatMenuColors());
    }

    private ToolStripMenuItem Item(string text, string? keys, Action run, bool needsPage = true)
    {
        // Click runs the given action directly, on the window's thread.
        ToolStripMenuItem item = new(text) { ShortcutKeyDisplayString = keys };
        item.Click += (_, _) => run();
        // Items that need the page start disabled and are recorded, so that SetReady can switch
        // them on and off together.
        if (needsPage)
        {
            item.Enabled = false;
            pageItems.Add(item);
        }
        return item;
    }

    private void SetReady(bool ready)
    {
        // Ready and the page items' enabled state always change together, so the menu never offers
        // a command the page cannot take yet.
        Ready = ready;
        foreach (ToolStripMenuItem item in pageItems)
        {
            item.Enabled = ready;
        }
    }

    // --- the app's own actions, run where the page cannot reach ------------

    private void CheckForUpdates()
    {
        // When updates are unavailable, the reason is shown in place of a check.
        string? blocked = Updater.UnavailableReason;
        if (blocked is not null)
        {
            MessageBox.Show(this, blocked, "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            Updater.CheckWithUi();
        }
    }

    private void ShowAbout() => MessageBox.Show(this,
        "Brown Bible Study\n" + AppInfo.Display
        + "\n\nInspired by John Brown of Haddington's love of the Scriptures.\n\n"
        + "Norbevio Development · app-maker.example\n"
        + "The texts and data are credited under Help › Texts and Credits.",
        "About Brown Bible Study", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Runs a page command, as the page's own menu bar would.</summary>
    public void Command(string name)
    {
        // Ignored until the page is ready. The name is JSON-serialised into a quoted script
        // literal, and the && guard turns the call into a no-op if the page defines no
        // norbevioCommand. For example, Command("textBigger") runs window.norbevioCommand &&
        // window.norbevioCommand("textBigger").
        if (Ready)
        {
            web.CoreWebView2.ExecuteScriptAsync(
                "window.norbevioCommand && window.norbevioCommand(" + JsonSerializer.Serialize(name) + ")");
        }
    }

    /// <summary>
    /// Self-test: asks the loaded page for its own checks, and for the AI's
    /// status reached the way the page reaches it; null if no answer comes in time.
    /// </summary>
    public async Task<JsonNode?> RunPageSelfTest(TimeSpan timeout)
    {
        // RunContinuationsAsynchronously stops TrySetResult in OnMessage from running the rest of
        // this method inline inside the message handler.
        pageSelfTest = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Runs the page's own checks and the AI status fetch together and adds the status to the
        // page's result as 'ai'. HTTP and network failures become fields in the result, not
        // rejections. Any rejection is still posted as { error }, so an answer comes back in every
        // one of these cases.
        await web.CoreWebView2.ExecuteScriptAsync("""
            // The page's checks, and Norbevio's AI reached the way the page reaches it.
            Promise.all([
              Promise.resolve(window.norbevioCommand('selfTest')),
              fetch(window.NORBEVIO_DESKTOP.apiBase + '/api/ai/status', { cache: 'no-store' })
                .then(function (r) { return r.ok ? r.json() : { httpError: r.status }; })
                .catch(function (e) { return { fetchError: String(e) }; }),
            ])
              .then(function (both) { var r = both[0] || {}; r.ai = both[1]; window.chrome.webview.postMessage({ type: 'selfTest', data: r }); },
                    function (e) { window.chrome.webview.postMessage({ type: 'selfTest', data: { error: String(e) } }); });
            """);
        // Races the answer against the timeout. For a 5-second timeout, an answer after 5 seconds
        // gives null, and the answer that arrives later completes a source nobody is waiting on.
        return await Task.WhenAny(pageSelfTest.Task, Task.Delay(timeout)) == pageSelfTest.Task
            ? pageSelfTest.Task.Result
            : null;
    }

    /// <summary>
    /// Answers each request once, by its id. A result is JSON-serialised with ok set to true. Any
    /// exception, including an unknown op or an unavailable update check, sends its message as a
    /// JSON string with ok set to false.
    /// </summary>
    private async Task HandleRequest(int id, string op, JsonObject args)
    {
        try
        {
            object? result;
            switch (op)
            {
                case "modules.fetchList":
                    result = await modules.FetchList();
                    break;
                case "modules.download":
                    // Missing or wrongly typed arguments fall back to defaults: file "", build 0,
                    // sha256 "", size -1. The content checksum and content size stay null.
                    string file = Str(args, "file") ?? "";
                    result = await modules.Download(
                        file,
                        (int)(Num(args, "build") ?? 0),
                        Str(args, "sha256") ?? "",
                        Num(args, "size") ?? -1,
                        Str(args, "content_sha256"),
                        Num(args, "content_size"),
                        (got, total) =>
                        {
                            // Each progress report becomes a 'modules.progress' event. It is sent
                            // through Ui because Event does no thread check.
                            Ui(() => Event("modules.progress",
                                new JsonObject { ["file"] = file, ["got"] = got, ["total"] = total }));
                        });
                    break;
                case "modules.cancel":
                    modules.Cancel(Str(args, "file") ?? "");
                    result = true;
                    break;
                case "modules.list":
                    result = modules.List();
                    break;
                case "updates.status":
                    result = new Dictionary<string, object?>
                    {
                        ["available"] = Updater.UnavailableReason is null,
                        ["reason"] = Updater.UnavailableReason,
                        ["auto"] = Updater.AutomaticChecks,
                        ["lastCheck"] = Updater.LastCheck,
                        ["version"] = AppInfo.Version + " (" + AppInfo.Build + ")",
                    };
                    break;
                case "updates.check":
                    // Refusing with the reason turns an unavailable update check into a failed
                    // reply carrying that reason.
                    if (Updater.UnavailableReason is { } reason)
                    {
                        throw new InvalidOperationException(reason);
                    }

                    Updater.CheckQuietly();
                    result = true;
                    break;
                case "updates.setAuto":
                    // Only a JSON true turns automatic checks on; a missing value, a non-boolean
                    // or false turns them off.
                    Updater.AutomaticChecks = args["on"] is JsonValue v && v.TryGetValue(out bool on) && on;
                    result = true;
                    break;
                case "modules.remove":
                    modules.Remove(Str(args, "name") ?? "");
                    result = true;
                    break;
                default:
                    throw new InvalidOperationException("unknown request " + op);
            }
            Reply(id, true, JsonSerializer.Serialize(result));
        }
        catch (Exception ex)
        {
            Reply(id, false, JsonSerializer.Serialize(ex.Message));
        }
    }

    private void Reply(int id, bool ok, string json)
    {
        // Replies that come from another thread are re-queued onto the window's thread before they
        // touch the view.
        if (InvokeRequired)
        {
            Ui(() => Reply(id, ok, json));
            return;
        }

        CoreWebView2? core = web.CoreWebView2;
        // The id goes in as an integer, and json is already serialised, so it is pasted in as a
        // script literal. For example, Reply(7, false, "\"unknown request x\"") runs
        // window.__norbevioReply(7, false, "unknown request x").
        core?.ExecuteScriptAsync($"window.__norbevioReply && window.__norbevioReply({id}, {(ok ? "true" : "false")}, {json})");
    }

    /// <summary>Tells the page something it is watching for, such as a download's progress.</summary>
    private void Event(string type, JsonObject data)
    {
        // Does nothing before the view exists. The type is serialised into a quoted string, and
        // the data object is pasted in as a JSON literal.
        web.CoreWebView2?.ExecuteScriptAsync(
            $"window.__norbevioEvent && window.__norbevioEvent({JsonSerializer.Serialize(type)}, {data.ToJsonString()})");
    }

    /// <summary>
    /// Only JSON strings are read; numbers, booleans, objects and missing keys give null.
    /// </summary>
    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

    /// <summary>
    /// Accepts integer values and finite fractional ones; any other value gives null.
    /// </summary>
    private static long? Num(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v)
        {
            return null;
        }

        if (v.TryGetValue(out long n))
        {
            return n;
        }

        if (v.TryGetValue(out double d) && !double.IsNaN(d) && !double.IsInfinity(d))
        {
            // A fractional value is cut toward zero, so 12.9 becomes 12 and -1.5 becomes -1.
            return (long)d;
        }

        return null;
    }

    // --- messages from the page --------------------------------------------

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode? message;
        try
        {
            // A message that cannot be parsed is dropped silently.
            message = JsonNode.Parse(e.WebMessageAsJson);
        }
        catch
        {
            return;
        }

        if (e.Source is null || !IsAppUrl(e.Source))
        {
            return; // only the app's own pages speak to this app
        }

        string? type = (string?)message?["type"];
        switch (type)
        {
            case "ready":
                LoadError = null;
                notice.Visible = false;
                web.Visible = true;
                SetReady(true);
                break;
            case "request":
                JsonNode? data = message?["data"];
                // A request needs an integer id and a string op. When args is not an object, an
                // empty object takes its place, so every argument lookup gives null.
                if (data?["id"] is JsonValue idValue && idValue.TryGetValue(out int id)
                    && (string?)data["op"] is string op)
                {
                    // Not awaited, because HandleRequest catches its own exceptions and always
                    // replies.
                    _ = HandleRequest(id, op, data["args"] as JsonObject ?? new JsonObject());
                }
                break;
            case "frame":
                HandleFrame(message?["data"] as JsonObject);
                break;
            case "selfTest":
                // DeepClone detaches the data from the parsed message, so the caller gets a tree
                // of its own.
                pageSelfTest?.TrySetResult(message?["data"]?.DeepClone());
                break;
        }
    }

    /// <summary>What the top bar's window buttons need to know.</summary>
    private void HandleFrame(JsonObject? d)
    {
        // Null data is treated as empty, so its op is null and matches no case.
        d ??= new JsonObject();
        switch (Str(d, "op"))
        {
            case "drag":
                // The same hit-test codes Windows uses for a title bar and its edges are passed on.
                Frame.Begin(this, Frame.HTCAPTION);
                break;
            case "max":
                CaptionBar.ToggleMaximize(this);
                break;
            case "resize":
                // Resizing from the top edge only happens in the normal state; the bootstrap CSS
                // also hides the strip while the window is maximized.
                if (WindowState == FormWindowState.Normal)
                {
                    Frame.Begin(this, Str(d, "edge") == "topleft" ? Frame.HTTOPLEFT : Frame.HTTOP);
                }
                break;
            case "menu":
                menu.Show(caption, caption.MenuPoint);
                if (menu.Items.Count > 0)
                {
                    // Selecting the first item makes arrow keys move through the menu at once, as
                    // they would in a menu bar.
                    menu.Items[0].Select(); // highlights, so the arrows work at once
                }
                break;
            case "chrome":
                // Both colours must parse; otherwise the previous colours stay as they were.
                if (CssColor(Str(d, "bg")) is { } bg && CssColor(Str(d, "fg")) is { } fg)
                {
                    caption.SetColors(bg, fg);
                    BackColor = bg; // the edges match the bar
                    TopBarColor = bg; // for the window's own buttons
                }
                break;
        }
    }

    /// <summary>rgb()/rgba() to a colour; a mostly transparent one is refused.</summary>
    private static Color? CssColor(string? css)
    {
        if (css is null)
        {
            return null;
        }

        // Takes comma- or space-separated channels, with an optional alpha after a comma, space or
        // slash. For example, 'rgb(250 248 240)' gives that opaque colour, and 'rgba(30, 30, 30,
        // 0.3)' is refused because 0.3 is below 0.5.
        Match m = Regex.Match(css, @"rgba?\(\s*(\d+)[,\s]+(\d+)[,\s]+(\d+)(?:[,\s/]+([\d.]+))?");
        if (!m.Success)
        {
            return null;
        }

        if (m.Groups[4].Success && double.TryParse(m.Groups[4].Value, CultureInfo.InvariantCulture, out double alpha) && alpha < 0.5)
        {
            return null;
        }

        // Any alpha of 0.5 or more is dropped, so the colour returned is always fully opaque.
        return Color.FromArgb(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
    }

    /// <summary>
    /// Takes the title bar into the client area: the client's top stays at the
    /// window's top, less what a maximized window hangs past the screen's edge.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // A non-zero WParam means LParam points to the proposed client rectangle. The default
        // handling insets it for the frame. Its left, right and bottom edges are kept, but the top
        // is moved back to the window's own top, so no title bar is drawn above the page.
        // Only Windows draws the frame this way; elsewhere the window manager keeps the title bar
        // outside the client, so moving the top would push the page above the window.
        if (m.Msg == Frame.WM_NCCALCSIZE && m.WParam != IntPtr.Zero && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            Frame.RECT before = Marshal.PtrToStructure<Frame.RECT>(m.LParam);
            base.WndProc(ref m);
            Frame.RECT proposed = Marshal.PtrToStructure<Frame.RECT>(m.LParam);
            // A maximized window hangs past the screen edge, so its top moves down by
            // Frame.MaximizedInset to keep the page's top bar on screen.
            proposed.Top = before.Top + (WindowState == FormWindowState.Maximized ? Frame.MaximizedInset(this) : 0);
            Marshal.StructureToPtr(proposed, m.LParam, false);
            m.Result = IntPtr.Zero; // the whole client area is ours
        }
        else
        {
            base.WndProc(ref m);
        }
    }

    // --- links, downloads and the page's dialogs -----------------------------

    private static bool IsAppUrl(string url) => url.StartsWith(AppInfo.Origin + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Web and mail links, which open outside the app.</summary>
    private static bool IsOutsideLink(string url)
    {
        // Relative or malformed URLs are never outside links. Uri reports schemes in lower case,
        // so the lower-case comparison below matches any casing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        return uri.Scheme is "http" or "https" or "mailto";
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        string uri = e.Uri;
        // App pages and about:, data: and blob: URLs load inside the view. Only app pages reset
        // readiness, because they load the app afresh.
        if (IsAppUrl(uri)
            || uri.StartsWith("about:", StringComparison.Ordinal)
            || uri.StartsWith("data:", StringComparison.Ordinal)
            || uri.StartsWith("blob:", StringComparison.Ordinal))
        {
            if (IsAppUrl(uri))
            {
                SetReady(false);
            }
            return;
        }

        // Everything else is cancelled in the view. App deep links go through OpenLink, and
        // outside links open only when the user started the navigation, so script redirects open
        // nothing. Any other scheme is dropped.
        e.Cancel = true;
        if (uri.StartsWith(AppInfo.LinkScheme + ":", StringComparison.OrdinalIgnoreCase))
        {
            OpenLink(uri);
            return;
        }

        if (e.IsUserInitiated && IsOutsideLink(uri))
        {
            OpenOutside(uri);
        }
    }

    /// <summary>Opens a link in the computer's own browser or mail app.</summary>
    public static void OpenOutside(string url)
    {
        // Failures to start the shell, such as having no handler for the scheme, are swallowed,
        // and the link simply does not open.
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Brings the window forward and opens one of the app's own links in it.</summary>
    public void OpenLink(string link)
    {
        // The window comes forward even when the link turns out to be unknown.
        BringToFront();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();

        // Before the view exists, the link waits for StartAsync; a second early link replaces the
        // first.
        if (web.CoreWebView2 is null)
        {
            pendingLink = link;
            return;
        }

        string? target = LinkTarget(link);
        // An unknown link leaves the current page as it is.
        if (target is not null)
        {
            SetReady(false);
            web.CoreWebView2.Navigate(target);
        }
    }

    /// <summary>The app's page an app link leads to, or null for a link the app does not know.</summary>
    private static string? LinkTarget(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Scheme, AppInfo.LinkScheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        switch (uri.Host.ToLowerInvariant())
        {
            case "auth":
                return AppInfo.StartUrl + uri.Query + uri.Fragment;
            case "open":
                if (uri.Fragment.Length > 1)
                {
                    return AppInfo.StartUrl + uri.Fragment;
                }
                break;
            default:
                return null;
        }

        // ParseQueryString decodes the value, and EscapeDataString encodes it again for the
        // fragment. For example, '?ref=Gen%201.1' gives 'index.html#Gen%201.1'; with no ref, the
        // start page opens.
        string? reference = HttpUtility.ParseQueryString(uri.Query)["ref"];
        return !string.IsNullOrEmpty(reference)
            ? AppInfo.StartUrl + "#" + Uri.EscapeDataString(reference).Replace("%2E", ".")
            : AppInfo.StartUrl;
    }

    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // The deferral holds the download while the save dialog is shown later through
        // BeginInvoke. The finally block completes it even if the dialog throws.
        CoreWebView2Deferral deferral = e.GetDeferral();
        Ui(() =>
        {
            try
            {
                string name = Path.GetFileName(e.ResultFilePath);
                using SaveFileDialog dialog = new()
                {
                    FileName = name,
                    InitialDirectory = KnownFolders.Downloads,
                    Filter = Filter(Path.GetExtension(name)),
                    OverwritePrompt = true,
                };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Handled saves the file at the chosen path without the browser's own download
                    // interface.
                    e.ResultFilePath = dialog.FileName;
                    e.Handled = true;
                }
                else
                {
                    // Closing the dialog without choosing a file cancels the download.
                    e.Cancel = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        });
    }

    /// <summary>
    /// Known extensions are matched in any case. Anything else builds a filter from the extension
    /// as given, so '.csv' gives 'CSV file (*.csv)|*.csv|All files (*.*)|*.*'.
    /// </summary>
    private static string Filter(string ext) => ext.ToLowerInvariant() switch
    {
        ".docx" => "Word document (*.docx)|*.docx|All files (*.*)|*.*",
        ".json" => "JSON (*.json)|*.json|All files (*.*)|*.*",
        ".tsv" => "Tab-separated text (*.tsv)|*.tsv|All files (*.*)|*.*",
        ".txt" => "Text (*.txt)|*.txt|All files (*.*)|*.*",
        "" => "All files (*.*)|*.*",
        _ => $"{ext.TrimStart('.').ToUpperInvariant()} file (*{ext})|*{ext}|All files (*.*)|*.*",
    };

    private void OnScriptDialog(object? sender, CoreWebView2ScriptDialogOpeningEventArgs e)
    {
        // The same deferral pattern as downloads: the page's dialog waits until the native one
        // closes, and the finally block always releases it.
        CoreWebView2Deferral deferral = e.GetDeferral();
        Ui(() =>
        {
            try
            {
                switch (e.Kind)
                {
                    case CoreWebView2ScriptDialogKind.Alert:
                        MessageBox.Show(this, e.Message, "Brown Bible Study", MessageBoxButtons.OK);
                        break;
                    case CoreWebView2ScriptDialogKind.Confirm:
                    case CoreWebView2ScriptDialogKind.Beforeunload:
                        // For a confirm or a beforeunload dialog, only OK accepts. Cancel leaves
                        // it unaccepted, so confirm returns false and the page stays.
                        if (MessageBox.Show(this, e.Message, "Brown Bible Study", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        {
                            e.Accept();
                        }
                        break;
                    case CoreWebView2ScriptDialogKind.Prompt:
                        string? answer = Prompt.Ask(this, e.Message, e.DefaultText);
                        // A null answer means the prompt was cancelled, so the dialog is left
                        // unaccepted.
                        if (answer is not null)
                        {
                            e.ResultText = answer;
                            e.Accept();
                        }
                        break;
                }
            }
            finally
            {
                deferral.Complete();
            }
        });
    }
}
