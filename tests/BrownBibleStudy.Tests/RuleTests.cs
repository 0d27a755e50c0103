// The rules and error paths the jobs rest on.
using System.Security.Cryptography;
using System.Text;

namespace Norbevio.Windows.Tests;

[NonParallelizable]
public class RuleTests
{
    /// <summary>
    /// Starts the fetch on the form's core, asserts that pumping with a completion check returns
    /// true, and only then reads the result's status code, so a fetch that never finishes fails
    /// here instead of blocking.
    /// </summary>
    static int Status(MainForm form, string uri)
    {
        var response = App.Core(form).Fetch(uri);
        Assert.That(App.Pump(() => response.IsCompleted));
        return response.Result.StatusCode;
    }

    [Test]
    public void AppSchemeAnswersOnlyFromTheBundle()
    {
        using var form = App.Open();
        Assert.That(Status(form, "norbevio://app/"), Is.EqualTo(200));
        // An encoded path that climbs above the bundle answers 403. An encoded climb below the
        // downloads folder answers 404, so the test tells these two refusals apart.
        Assert.That(Status(form, "norbevio://app/%2E%2E%2F%2E%2E%2Fetc%2Fpasswd"), Is.EqualTo(403));
        Assert.That(Status(form, "norbevio://app/missing.css"), Is.EqualTo(404));
        Assert.That(Status(form, "norbevio://app/downloads/..%2Fwindow.json"), Is.EqualTo(404));
        // The extension lookup ignores case. A name with no extension falls back to the generic
        // binary type.
        Assert.That(AppScheme.MimeType("A.WOFF2"), Is.EqualTo("font/woff2"));
        Assert.That(AppScheme.MimeType("notes"), Is.EqualTo("application/octet-stream"));
    }

    [Test]
    public void ApiForwardAnswers502WhenTheStudioIsDown()
    {
        using var form = App.Open();
        // The finally block restarts the studio on its usual port, so later tests find it running
        // even when an assertion here fails.
        Harness.StopStudio();
        try
        {
            var api = App.Core(form).Fetch("norbevio://app/api/ai/status");
            Assert.That(App.Pump(() => api.IsCompleted));
            Assert.That(api.Result.StatusCode, Is.EqualTo(502));
            Assert.That(new StreamReader(api.Result.Content).ReadToEnd(), Does.StartWith("{\"error\":\"unreachable\",\"message\":\"Norbevio's AI could not be reached ("));
        }
        finally { Harness.StartStudio(Harness.StudioPort); }
    }

    /// <summary>
    /// Awaits the download, asserts that it faults with a ModuleError, and returns that error's
    /// message for comparison.
    /// </summary>
    static string Fails(Task<string> download) => Assert.ThrowsAsync<ModuleError>(async () => await download)!.Message;

    [Test]
    public void ModulesAreKeptOnlyWhenTheyMatch()
    {
        var modules = new ModuleFiles();
        const string sha = "0e4b06e1b4938499c8149256aaf9b7a7ebca48ba13c2855f0d6ec6332aef79e1";
        void Never(long got, long total) { }
        // These three are refused at call time, before any task is returned: an uppercase name, a
        // name that already carries an @ build, and build 0.
        Assert.Throws<ModuleError>(() => modules.Download("KJV.cbm.gz", 1, sha, 107, null, null, Never));
        Assert.Throws<ModuleError>(() => modules.Download("kjv-sample@2.cbm.gz", 1, sha, 107, null, null, Never));
        Assert.Throws<ModuleError>(() => modules.Download("kjv-sample.cbm.gz", 0, sha, 107, null, null, Never));
        // Each try takes its own build, since a finished fetch frees its name only afterwards.
        Assert.That(Fails(modules.Download("kjv-sample.cbm.gz", 1, sha, 50, null, null, Never)), Is.EqualTo("The download was more than 50 bytes."));
        // The fetched file is 107 bytes, so a declared size of 200 fails the exact-size check
        // after the download.
        Assert.That(Fails(modules.Download("kjv-sample.cbm.gz", 2, sha, 200, null, null, Never)), Is.EqualTo("The download was 107 bytes, not 200."));
        Assert.That(Fails(modules.Download("kjv-sample.cbm.gz", 3, sha.Replace('0', '1'), 107, null, null, Never)), Does.Contain("did not match its checksum"));
        // A name with no file behind it reports the server's 404 status.
        Assert.That(Fails(modules.Download("none.cbm.gz", 1, sha, 107, null, null, Never)), Is.EqualTo("The download failed (HTTP 404)."));

        // What arrives unpacked is checked against the content's size and checksum, and refused without one.
        var plain = Encoding.UTF8.GetBytes("Gen 1:1 In the beginning");
        // Writes raw, unpacked bytes where the harness serves modules, so this download arrives
        // with no compression.
        File.WriteAllBytes(Path.Combine(Harness.Modules, "plain.cbm.gz"), plain);
        // Gives the content's SHA-256 as uppercase hex with the dashes removed.
        var plainSha = BitConverter.ToString(SHA256.Create().ComputeHash(plain)).Replace("-", "");
        // With no content checksum supplied, the unpacked bytes are held to the given checksum,
        // which they do not match.
        Assert.That(Fails(modules.Download("plain.cbm.gz", 1, sha, 107, null, plain.Length, Never)), Does.Contain("did not match its checksum"));
        // With the content's own checksum and length, the file is kept and stored under its name
        // with @ and the build added.
        Assert.That(modules.Download("plain.cbm.gz", 2, sha, 107, plainSha, plain.Length, Never).Result, Is.EqualTo("plain@2.cbm.gz"));

        // A stray file in the module folder must not show up in the list.
        File.WriteAllText(Path.Combine(ModuleFiles.Directory, "notes.txt"), "");
        Assert.That(modules.List().Select(m => m["name"]), Is.EqualTo(new[] { "plain@2.cbm.gz" }));
        // A name that climbs out of the folder is refused.
        Assert.Throws<ModuleError>(() => modules.Remove("../notes.txt"));
        modules.Remove("plain@2.cbm.gz");
        Assert.That(modules.FetchList().Result["sig"], Is.Empty);
    }

    /// <summary>
    /// The link is mapped by a private static method reached by reflection. A ref query moves into
    /// the fragment, the scheme and host match without regard to case, and an unknown host or a
    /// foreign scheme yields null.
    /// </summary>
    [TestCase("charisbiblestudy://auth?code=1#state", ExpectedResult = App.Page + "?code=1#state")]
    [TestCase("charisbiblestudy://open#Rom%208.28", ExpectedResult = App.Page + "#Rom%208.28")]
    [TestCase("CharisBibleStudy://OPEN?ref=Gen%201.1", ExpectedResult = App.Page + "#Gen%201.1")]
    [TestCase("charisbiblestudy://open", ExpectedResult = App.Page)]
    [TestCase("charisbiblestudy://delete?ref=Gen", ExpectedResult = null)]
    [TestCase("norbevio://app/index.html", ExpectedResult = null)]
    public string? LinkTargets(string link) => (string?)App.Call(typeof(MainForm), "LinkTarget", link);

    /// <summary>
    /// Both comma and space syntax are read, and a trailing slash alpha is dropped. Here rgba and
    /// hex forms give no colour.
    /// </summary>
    [TestCase("rgb(250, 248, 240)", ExpectedResult = "250,248,240")]
    [TestCase("rgb(250 248 240 / 0.8)", ExpectedResult = "250,248,240")]
    [TestCase("rgba(30, 30, 30, 0.3)", ExpectedResult = null)]
    [TestCase("#fff", ExpectedResult = null)]
    public string? CssColors(string css) => App.Call(typeof(MainForm), "CssColor", css) is Color c ? $"{c.R},{c.G},{c.B}" : null;

    /// <summary>
    /// The extension is lowercased for the label and pattern. An empty one leaves only the
    /// all-files entry.
    /// </summary>
    [TestCase(".DOCX", ExpectedResult = "Word document (*.docx)|*.docx|All files (*.*)|*.*")]
    [TestCase(".csv", ExpectedResult = "CSV file (*.csv)|*.csv|All files (*.*)|*.*")]
    [TestCase("", ExpectedResult = "All files (*.*)|*.*")]
    public string? DownloadFilters(string extension) => (string?)App.Call(typeof(MainForm), "Filter", extension);

    [Test]
    public void PlacementFallsBackWhenTheRecordDoesNotFit()
    {
        var file = Path.Combine(AppInfo.DataDir, "window.json");
        Directory.CreateDirectory(AppInfo.DataDir);
        Size Restored(string json)
        {
            File.WriteAllText(file, json);
            using var form = new Form { Size = new Size(500, 400) };
            WindowPlace.Restore(form);
            return form.Size;
        }
        try
        {
            // A saved size of 300 by 200 is refused and the form keeps its own 500 by 400. An
            // off-screen position still keeps the saved 800 by 600. Unreadable text gives 1280 by
            // 820.
            Assert.That(Restored("""{"X":0,"Y":0,"Width":300,"Height":200,"Maximized":false}"""), Is.EqualTo(new Size(500, 400)));
            Assert.That(Restored("""{"X":-9000,"Y":-9000,"Width":800,"Height":600,"Maximized":false}"""), Is.EqualTo(new Size(800, 600)));
            Assert.That(Restored("not json"), Is.EqualTo(new Size(1280, 820)));
        }
        finally { File.Delete(file); }
    }
}
