// One test for each job the window does, through MainForm over the WebView2 stand-in.
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Norbevio.Windows.Tests;

[NonParallelizable]
public class JobTests
{
    [Test]
    public void WindowStartsWithThePageAndShowsANoticeWithoutIt()
    {
        using (var form = App.Open())
        {
            Assert.That(form.LoadError, Is.Null);
            Assert.That(App.Core(form).Source, Is.EqualTo(App.Page));
            // A page that fails to load before the page is ready replaces the view with the notice.
            App.Core(form).Navigate("norbevio://app/missing.html");
            Assert.That(form.LoadError, Does.StartWith("The page could not load"));
        }

        var page = Path.Combine(AppInfo.WebRoot, "index.html");
        File.Move(page, page + ".away");
        try
        {
            using var form = App.Open();
            Assert.That(form.LoadError, Does.Contain("built without its pages"));
            Assert.That(App.Core(form), Is.Null);
        }
        finally { File.Move(page + ".away", page); }
    }

    [Test]
    public void PageIsServedAndApiCallsReachTheStudio()
    {
        using var form = App.Open();
        var page = App.Core(form).Fetch(App.Page).Result;
        Assert.That(page.StatusCode, Is.EqualTo(200));
        Assert.That(page.Headers, Does.Contain("Content-Type: text/html"));

        var api = App.Core(form).Fetch("norbevio://app/api/notes?x=1", "POST", new MemoryStream("{\"n\":1}"u8.ToArray()),
            "Content-Type: application/json\r\nAuthorization: Bearer t\r\nCookie: page=1");
        Assert.That(App.Pump(() => api.IsCompleted));
        var echo = JsonNode.Parse(new StreamReader(api.Result.Content).ReadToEnd())!;
        Assert.That((string?)echo["method"], Is.EqualTo("POST"));
        Assert.That((string?)echo["path"], Is.EqualTo("/api/notes?x=1"));
        Assert.That((string?)echo["body"], Is.EqualTo("{\"n\":1}"));
        Assert.That((string?)echo["headers"]!["Authorization"], Is.EqualTo("Bearer t"));
        Assert.That(echo["headers"]!["Cookie"], Is.Null);
        Assert.That(api.Result.Headers, Does.Contain("X-Norbevio-Allowance: 100").And.Not.Contain("Set-Cookie"));
    }

    [Test]
    public void ReadyEnablesThePageCommands()
    {
        using var form = App.Open();
        var back = App.MenuItem(form, "&Back");
        Assert.That(back.Enabled, Is.False);
        // Only the app's own pages speak to the app.
        App.Core(form).PostFromPage("{\"type\":\"ready\"}", "https://elsewhere.example/");
        Assert.That(form.Ready, Is.False);

        App.Post(form, "{\"type\":\"ready\"}");
        Assert.That(form.Ready && back.Enabled);
        back.PerformClick();
        Assert.That(App.LastScript(form), Is.EqualTo("window.norbevioCommand && window.norbevioCommand(\"back\")"));
    }
}
