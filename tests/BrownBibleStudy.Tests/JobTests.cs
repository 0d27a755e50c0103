// One test for each job the window does, through MainForm over the WebView2 stand-in.
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Norbevio.Windows.Tests;

/// <summary>
/// The tests share the harness's servers and environment, and AnswerNextDialog takes any visible
/// form other than a MainForm, so tests run at once could answer each other's dialogs.
/// </summary>
[NonParallelizable]
public class JobTests
{
    [Test]
    public void WindowStartsWithThePageAndShowsANoticeWithoutIt()
    {
        // Open pumps until the page's address starts with norbevio: or a load error is set, for up
        // to ten seconds.
        using (var form = App.Open())
        {
            Assert.That(form.LoadError, Is.Null);
            Assert.That(App.Core(form).Source, Is.EqualTo(App.Page));
            // A page that fails to load before the page is ready replaces the view with the notice.
            App.Core(form).Navigate("norbevio://app/missing.html");
            // Checked without pumping: the stub's Navigate reaches NavigationCompleted before it
            // returns when no request handler holds a deferral, so this check relies on that.
            Assert.That(form.LoadError, Does.StartWith("The page could not load"));
            // The page reporting ready afterwards brings it back in place of the notice.
            App.Post(form, "{\"type\":\"ready\"}");
            // After ready the view is shown and the notice hidden, so a late load failure does not
            // leave the notice up.
            Assert.That(((Control)App.Field(form, "web")).Visible && !((Control)App.Field(form, "notice")).Visible);
        }

        var page = Path.Combine(AppInfo.WebRoot, "index.html");
        // Moving the page away makes the next Open find no pages; the finally puts it back so
        // later tests can load it.
        File.Move(page, page + ".away");
        try
        {
            using var form = App.Open();
            Assert.That(form.LoadError, Does.Contain("built without its pages"));
            // With no pages the form makes no core view at all, so Core gives null.
            Assert.That(App.Core(form), Is.Null);
        }
        finally { File.Move(page + ".away", page); }
    }

    [Test]
    public void PageIsServedAndApiCallsReachTheStudio()
    {
        using var form = App.Open();
        // The page is read with Result straight away, while the API call below is pumped first: it
        // goes to the studio server, and pumping lets queued work on the window's thread run until
        // it completes.
        var page = App.Core(form).Fetch(App.Page).Result;
        Assert.That(page.StatusCode, Is.EqualTo(200));
        Assert.That(page.Headers, Does.Contain("Content-Type: text/html"));

        // The header text is split on CRLF into "Name: value" lines by the stub's request-header
        // parser, the way the page's request would carry them.
        var api = App.Core(form).Fetch("norbevio://app/api/notes?x=1", "POST", new MemoryStream("{\"n\":1}"u8.ToArray()),
            "Content-Type: application/json\r\nAuthorization: Bearer t\r\nCookie: page=1");
        Assert.That(App.Pump(() => api.IsCompleted));
        var echo = JsonNode.Parse(new StreamReader(api.Result.Content).ReadToEnd())!;
        Assert.That((string?)echo["method"], Is.EqualTo("POST"));
        Assert.That((string?)echo["path"], Is.EqualTo("/api/notes?x=1"));
        Assert.That((string?)echo["body"], Is.EqualTo("{\"n\":1}"));
        Assert.That((string?)echo["headers"]!["Authorization"], Is.EqualTo("Bearer t"));
        // The studio echoes the headers it got; the page's cookie must not reach it, while the
        // bearer token does.
        Assert.That(echo["headers"]!["Cookie"], Is.Null);
        // The reply keeps the studio's allowance header but no cookie is set back into the page.
        Assert.That(api.Result.Headers, Does.Contain("X-Norbevio-Allowance: 100").And.Not.Contain("Set-Cookie"));
    }

    [Test]
    public void ReadyEnablesThePageCommands()
    {
        using var form = App.Open();
        // The ampersand marks the menu's access key; MenuItem matches the text exactly, so it must
        // be kept.
        var back = App.MenuItem(form, "&Back");
        Assert.That(back.Enabled, Is.False);
        // Only the app's own pages speak to the app.
        App.Core(form).PostFromPage("{\"type\":\"ready\"}", "https://elsewhere.example/");
        // A ready message whose source is not the app's page leaves Ready false and the commands
        // disabled.
        Assert.That(form.Ready, Is.False);

        App.Post(form, "{\"type\":\"ready\"}");
        Assert.That(form.Ready && back.Enabled);
        back.PerformClick();
        Assert.That(App.LastScript(form), Is.EqualTo("window.norbevioCommand && window.norbevioCommand(\"back\")"));
    }

    [Test]
    public void MenuShowsAboutAndUpdatesAndExits()
    {
        using var form = App.Open();
        // The answering timer is started before the click, since the click opens a modal dialog
        // and returns only after the timer has closed it; the task then gives that dialog's
        // caption.
        var about = App.AnswerNextDialog(DialogResult.OK);
        App.MenuItem(form, "&About Brown Bible Study").PerformClick();
        Assert.That(App.Pump(() => about.IsCompleted) && about.Result == "About Brown Bible Study");
        // A development build says why it does not update, in place of a check.
        var updates = App.AnswerNextDialog(DialogResult.OK);
        // The item's text ends in the single ellipsis character, not three dots, and must match
        // it.
        App.MenuItem(form, "Check for &Updates…").PerformClick();
        Assert.That(App.Pump(() => updates.IsCompleted) && updates.Result == "Updates");
        App.MenuItem(form, "E&xit").PerformClick();
        // Exit is taken to have worked whether it closes the form for good or only hides it.
        Assert.That(App.Pump(() => form.IsDisposed || !form.Visible));
    }

    [Test]
    public void ModulesAreListedDownloadedAndRemoved()
    {
        using var form = App.Open();
        // Each request has its own id because Request picks out the reply by the id in the reply
        // script; reusing an id would match an earlier reply.
        var list = App.Request(form, 1, "modules.fetchList");
        Assert.That(list, Does.StartWith("window.__norbevioReply && window.__norbevioReply(1, true, ").And.Contain("kjv-sample.cbm.gz"));
        // The first module listed in the copied modules.json is sent whole as the download
        // arguments.
        var kjv = JsonNode.Parse(File.ReadAllText(Path.Combine(Harness.Modules, "modules.json")))!["modules"]![0]!.ToJsonString();
        // The saved name carries the module's build, here 3, before the extension.
        Assert.That(App.Request(form, 2, "modules.download", kjv), Does.EndWith("(2, true, \"kjv-sample@3.cbm.gz\")"));
        // The last progress event reports got equal to total, 107 bytes, so the whole file
        // arrived.
        Assert.That(App.Pump(() => App.Core(form).ExecutedScripts.Any(s => s.Contains("\"modules.progress\", {\"file\":\"kjv-sample.cbm.gz\",\"got\":107,\"total\":107}"))));
        Assert.That(App.Request(form, 3, "modules.list"), Does.Contain("{\"name\":\"kjv-sample@3.cbm.gz\",\"size\":107}"));
        // The page reads a downloaded module through the app's scheme.
        Assert.That(App.Core(form).Fetch("norbevio://app/downloads/kjv-sample@3.cbm.gz").Result.StatusCode, Is.EqualTo(200));
        // After removal the module is gone from the list, which the next request shows as an empty
        // array.
        Assert.That(App.Request(form, 4, "modules.remove", "{\"name\":\"kjv-sample@3.cbm.gz\"}"), Does.EndWith("(4, true, true)"));
        Assert.That(App.Request(form, 5, "modules.list"), Does.EndWith("(5, true, [])"));
    }

    [Test]
    public void ModuleDownloadStopsWhenCancelled()
    {
        using var form = App.Open();
        // Posted directly rather than through Request: slow.cbm.gz is a FIFO the server never
        // finishes sending, so this request only replies once cancelled, and Request would wait
        // out its ten seconds.
        App.Post(form, """{"type":"request","data":{"id":1,"op":"modules.download","args":{"file":"slow.cbm.gz","build":1,"sha256":"","size":10}}}""");
        Assert.That(App.Request(form, 2, "modules.cancel", "{\"file\":\"slow.cbm.gz\"}"), Does.EndWith("(2, true, true)"));
        // The pending download with id 1 ends with a failure reply carrying "Stopped.".
        Assert.That(App.Pump(() => App.Core(form).ExecutedScripts.Any(s => s.EndsWith("(1, false, \"Stopped.\")"))));
        // No dot-named partial file of the stopped download is left behind.
        Assert.That(Directory.GetFiles(ModuleFiles.Directory, ".slow*"), Is.Empty);
    }

    [Test]
    public void UpdatesReportADevelopmentBuild()
    {
        using var form = App.Open();
        var status = App.Request(form, 1, "updates.status");
        Assert.That(status, Does.Contain("\"available\":false,\"reason\":\"This is a development build; it does not update itself.\",\"auto\":false,\"lastCheck\":0,\"version\":\"1.0.0 (1)\""));
        Assert.That(App.Request(form, 2, "updates.check"), Does.EndWith("(2, false, \"This is a development build; it does not update itself.\")"));
        // Turning automatic updates on is acknowledged, yet the next status still reports auto
        // false in a development build.
        Assert.That(App.Request(form, 3, "updates.setAuto", "{\"on\":true}"), Does.EndWith("(3, true, true)"));
        Assert.That(App.Request(form, 4, "updates.status"), Does.Contain("\"auto\":false"));
    }

    [Test]
    public void UnknownRequestIsRefused()
    {
        using var form = App.Open();
        // The reply script calls the reply function only when the page has defined it, which is
        // why it starts with that guard.
        Assert.That(App.Request(form, 9, "nope"), Is.EqualTo("window.__norbevioReply && window.__norbevioReply(9, false, \"unknown request nope\")"));
    }

    [Test]
    public void FrameMessagesColourTheCaptionAndOpenTheMenu()
    {
        // Maximising needs a window manager, and drag and resize need Windows' user32, so only
        // the colours and the menu are seen here.
        using var form = App.Open();
        // The background is written with commas and the foreground with spaces; both forms are
        // read.
        App.Post(form, """{"type":"frame","data":{"op":"chrome","bg":"rgb(237, 230, 214)","fg":"rgb(40 40 40)"}}""");
        Assert.That(form.TopBarColor, Is.EqualTo(Color.FromArgb(237, 230, 214)));
        // Both colours must parse, or the old ones stay.
        App.Post(form, """{"type":"frame","data":{"op":"chrome","bg":"rgb(1, 2, 3)","fg":"black"}}""");
        // The foreground "black" does not parse, so the background from the first message stays on
        // BackColor.
        Assert.That(form.BackColor, Is.EqualTo(Color.FromArgb(237, 230, 214)));

        var menu = (ContextMenuStrip)App.Field(form, "menu");
        App.Post(form, """{"type":"frame","data":{"op":"menu"}}""");
        Assert.That(menu.Visible && menu.Items[0].Selected);
        // The menu is closed so it is not left open while the form is disposed.
        menu.Close();
    }

    [Test]
    public void NavigationKeepsTheAppInsideAndEverythingElseOutside()
    {
        using var form = App.Open();
        var core = App.Core(form);
        App.Post(form, "{\"type\":\"ready\"}");
        // Neither the https nor the ftp address loads in the view, so Source stays on the app's
        // page and the page stays ready.
        core.Navigate("https://example.org/", isUserInitiated: true);
        core.Navigate("ftp://example.org/");
        Assert.That(core.Source, Is.EqualTo(App.Page));
        Assert.That(form.Ready, "only app pages load the app afresh");
        // An app deep link in the page opens through OpenLink.
        core.Navigate("charisbiblestudy://open?ref=John%203.16");
        Assert.That(core.Source, Is.EqualTo(App.Page + "#John%203.16"));
        Assert.That(form.LoadError, Is.Null, "the cancelled navigation is no load error");
        // No popup window ever opens.
        Assert.That(core.OpenWindow("https://example.org/") && core.OpenWindow(App.Page));
    }

    [Test]
    public void DeepLinksOpenAtStartAndFromASecondLaunch()
    {
        // A link given at start loads the page with its reference after the hash.
        using var form = App.Open("charisbiblestudy://open?ref=Gen%201.1");
        Assert.That(App.Core(form).Source, Is.EqualTo(App.Page + "#Gen%201.1"));
        // A second launch hands its link over the pipe; named mutexes are per process under Mono,
        // so both ends run here.
        App.Call(typeof(Program), "ListenForOtherLaunches", form);
        App.Call(typeof(Program), "HandOver", "charisbiblestudy://auth?code=7");
        // The link arrives over the pipe after the call returns, so the test pumps until the page
        // shows the code as a query.
        Assert.That(App.Pump(() => App.Core(form).Source == App.Page + "?code=7"));
    }

    [Test]
    public void StartRegistersTheLinkScheme()
    {
        using var form = App.Open();
        Assert.That(LinkScheme.Registered(), Is.EqualTo(LinkScheme.Command));
    }

    [Test]
    public void DownloadsAskWhereToSave()
    {
        using var form = App.Open();
        // DownloadStarting is awaited until any deferral completes, so the download task finishes
        // only once the save dialog has been answered.
        var saved = App.AnswerNextDialog(DialogResult.OK);
        var download = App.Core(form).Download(Path.Combine(Harness.Temp, "notes.docx"));
        Assert.That(App.Pump(() => download.IsCompleted));
        Assert.That(download.Result.Handled && download.Result.ResultFilePath.EndsWith("notes.docx"));

        App.AnswerNextDialog(DialogResult.Cancel);
        download = App.Core(form).Download(Path.Combine(Harness.Temp, "notes.docx"));
        // Cancelling the save dialog cancels the download.
        Assert.That(App.Pump(() => download.IsCompleted) && download.Result.Cancel);
    }

    [Test]
    public void ScriptDialogsBecomeNativeDialogs()
    {
        using var form = App.Open();
        var core = App.Core(form);
        var shown = App.AnswerNextDialog(DialogResult.OK);
        var alert = core.Dialog(CoreWebView2ScriptDialogKind.Alert, "Saved.");
        // The caption is set on the task before the dialog is closed, so once the alert completes
        // the caption can be read without waiting.
        Assert.That(App.Pump(() => alert.IsCompleted) && shown.Result == "Brown Bible Study");

        App.AnswerNextDialog(DialogResult.Cancel);
        var confirm = core.Dialog(CoreWebView2ScriptDialogKind.Confirm, "Leave?");
        Assert.That(App.Pump(() => confirm.IsCompleted) && !confirm.Result.Accepted);

        App.AnswerNextDialog(DialogResult.OK, "John 3");
        // The typed text replaces the default Gen 1 in the first text box found, searched through
        // nested controls.
        var prompt = core.Dialog(CoreWebView2ScriptDialogKind.Prompt, "Go to", "Gen 1");
        Assert.That(App.Pump(() => prompt.IsCompleted) && prompt.Result.Accepted);
        Assert.That(prompt.Result.ResultText, Is.EqualTo("John 3"));

        // A cancelled prompt gives no text, even with text typed.
        App.AnswerNextDialog(DialogResult.Cancel, "typed");
        // Prompt.Ask is called directly here and gives null on Cancel, whatever was typed.
        Assert.That(Prompt.Ask(form, "Go to", ""), Is.Null);
    }

    [Test]
    public void PageRecoversFromARendererCrashButNotFromLosingTheBrowser()
    {
        using var form = App.Open();
        var core = App.Core(form);
        App.Post(form, "{\"type\":\"ready\"}");
        core.Navigate("charisbiblestudy://open?ref=Ps%2023");
        App.Post(form, "{\"type\":\"ready\"}");
        // A renderer crash reloads the page plain, dropping the earlier reference, clears Ready
        // and sets no load error.
        core.Fail(CoreWebView2ProcessFailedKind.RenderProcessExited);
        Assert.That(!form.Ready && core.Source == App.Page && form.LoadError == null);

        core.Fail(CoreWebView2ProcessFailedKind.BrowserProcessExited);
        // Losing the browser process is shown as a load error instead.
        Assert.That(form.LoadError, Does.StartWith("The app's window stopped"));
    }

    [Test]
    public void WindowReopensWhereItWasClosed()
    {
        var place = Path.Combine(AppInfo.DataDir, "window.json");
        try
        {
            using (var form = App.Open())
            {
                // The bounds set before closing are what the next window must come back with.
                form.Bounds = new Rectangle(30, 40, 900, 600);
                form.Close();
            }
            // The second window is only built, not shown, and already has the saved bounds.
            using var again = new MainForm(null, false);
            Assert.That(again.Bounds, Is.EqualTo(new Rectangle(30, 40, 900, 600)));
        }
        finally { File.Delete(place); }
    }

    [Test]
    public void SelfTestWritesItsReportAndFailsOnAFailedCheck()
    {
        // The page answers as the full reader would, with one check failed.
        var keys = "version verses reference bookInfo locPatterns locBack locKey locMenu locBeforeLoad locLoad pathBehavior prefetch trap linkTrap wild frameReached webuiVisual versionsList bibleSyncField beSelectable";
        var answer = new JsonObject { ["epubVersion"] = "3.3" };
        // Every check passes except trap, so exactly one check fails.
        foreach (var key in keys.Split(' ')) answer[key] = key != "trap";
        var page = new System.Windows.Forms.Timer { Interval = 50 };
        page.Tick += (_, _) =>
        {
            // SelfTest.Run makes its own window, so the timer finds it among the open forms and
            // waits until it has a core view.
            if (Application.OpenForms.OfType<MainForm>().FirstOrDefault() is not { } form || App.Core(form) is null) return;
            // The timer plays the page: it reports ready until Ready holds, then answers once the
            // last script asks for the self-test.
            if (!form.Ready) App.Post(form, "{\"type\":\"ready\"}");
            else if (App.Core(form).ExecutedScripts.LastOrDefault()?.Contains("norbevioCommand('selfTest')") == true)
                App.Post(form, new JsonObject { ["type"] = "selfTest", ["data"] = answer.DeepClone() }.ToJsonString());
        };
        page.Start();
        var report = Path.Combine(Harness.Temp, "self-test.txt");

        // With one failed check Run returns 1.
        Assert.That(SelfTest.Run(report), Is.EqualTo(1));
        page.Dispose();
        var lines = File.ReadAllLines(report);
        Assert.That(lines, Does.Contain("ok   page loaded into WebView2").And.Contain("ok   API EpubVersion = 3.3"));
        // The failed trap check is written as a FAIL line that names it.
        Assert.That(lines, Does.Contain("FAIL signals: trap (base href stripped)"));
        Assert.That(lines.Last(), Is.EqualTo("self-test: 1 failed"));
    }
}
