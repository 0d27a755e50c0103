/*
 * Downloads study modules from a base address into a Modules folder under the app's data
 * folder. Each module is streamed into a hidden partial file, which is renamed into place only
 * when its length and SHA-256 match. Running fetches are kept in a shared dictionary keyed by
 * versioned name, together with the cancellation source that Cancel triggers. Each entry removes
 * itself when its fetch ends. FetchList reads the module list as text, and List and Remove work on
 * the files already stored.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Norbevio.Windows;

/// <summary>
/// Get modules from our own server. The page asks the app to fetch, and the app downloads
/// outside the browser, reporting progress as it goes and keeping a file only when it
/// matches the checksum given for it.
/// </summary>
internal sealed class ModuleFiles
{
    public static string Directory { get; } = Path.Combine(AppInfo.DataDir, "Modules");

    /// NORBEVIO_MODULES_BASE points it elsewhere; it ends in a slash.
    private static readonly Uri Base = new(Environment.GetEnvironmentVariable("NORBEVIO_MODULES_BASE") ?? "https://modules.example/");
    private static readonly Regex SafeName = new(@"^[a-z0-9][a-z0-9-]{0,40}(@[0-9]{1,9})?\.cbm\.gz$");

    public static bool IsSafeName(string name) => SafeName.IsMatch(name);

    /// <summary>
    /// Returns null for a name that fails the pattern, so no path is built from an unchecked name.
    /// </summary>
    public static string? FilePath(string name) => IsSafeName(name) ? Path.Combine(Directory, name) : null;

    private readonly HttpClient http;
    private readonly ConcurrentDictionary<string, (Task<string> Task, CancellationTokenSource Stop)> running = new();

    public ModuleFiles()
    {
        // Automatic decompression is off, so the bytes counted and hashed are exactly the bytes
        // sent. The infinite timeout leaves long downloads to cancellation tokens, and text
        // requests set their own 60-second limit.
        http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"BrownBibleStudy/{AppInfo.Version} (Windows)");
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
    }

    /// <summary>The list of downloadable modules, with its signature.</summary>
    public async Task<Dictionary<string, string>> FetchList()
    {
        // Both requests start before either is awaited, so the two downloads run in parallel.
        var list = Text("modules.json", optional: false);
        // The signature is optional.
        var sig = Text("modules.json.sig", optional: true);
        return new Dictionary<string, string> { ["list"] = await list, ["sig"] = await sig };
    }

    /// <summary>
    /// A 404 on an optional file yields an empty string, and any other status but 200 throws. The
    /// 60-second limit covers both the response and reading its body.
    /// </summary>
    private async Task<string> Text(string name, bool optional)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var r = await http.GetAsync(new Uri(Base, name), cts.Token);

        if (optional && r.StatusCode == System.Net.HttpStatusCode.NotFound) return "";
        if (r.StatusCode != System.Net.HttpStatusCode.OK)
            throw new ModuleError($"The download failed (HTTP {(int)r.StatusCode}).");
        return await r.Content.ReadAsStringAsync(cts.Token);
    }

    /// <summary>
    /// Fetch one module. Progress is reported as bytes received against the expected size.
    /// When what arrives is not gzipped, the content's size and checksum are the ones it
    /// is checked against.
    /// </summary>
    public Task<string> Download(string file, int build, string? sha256,
        long size, string? contentSha256, long? contentSize,
        Action<long, long> progress)
    {
        // The caller passes the unversioned name. A name already carrying @, or a build of zero or
        // less, is rejected before anything starts.
        if (!IsSafeName(file) || file.Contains('@') || build <= 0) throw new ModuleError("Not a module file name: " + file);

        // The versioned file is what is stored, and only one fetch runs per name at a time.
        var name = file.Replace(".cbm.gz", $"@{build}.cbm.gz");
        // The lock lets one factory run per name, and holds the removal back until the entry is stored.
        lock (running) return running.GetOrAdd(name, key =>
        {
            var stop = new CancellationTokenSource();
            var task = Task.Run(() => Fetch(file, name, sha256, size, contentSha256, contentSize, progress, stop.Token));
            // Runs however the fetch ends. It frees the name for a later fetch and disposes the
            // cancellation source.
            _ = task.ContinueWith(t => { lock (running) running.TryRemove(key, out _); stop.Dispose(); }, TaskScheduler.Default);
            return (task, stop);
        }).Task;
    }

    private async Task<string> Fetch(string file, string name, string? sha256,
        long size, string? contentSha256, long? contentSize, Action<long, long> progress, CancellationToken stop)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var partial = Path.Combine(Directory, "." + name + ".part");

        try
        {
            // The server is asked for the unversioned file, and only the local copy carries the
            // build. ResponseHeadersRead lets the body stream rather than buffer in memory.
            using var r = await http.GetAsync(new Uri(Base, file), HttpCompletionOption.ResponseHeadersRead, stop);
            if (r.StatusCode != System.Net.HttpStatusCode.OK)
                throw new ModuleError($"The download failed (HTTP {(int)r.StatusCode}).");

            using var input = await r.Content.ReadAsStreamAsync(stop);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long got = 0, expected = size;
            // Stays null unless the first read brings at least two bytes. Null is then treated
            // like gzipped when the checksum is chosen.
            bool? packed = null;
            var lastReport = DateTime.MinValue;

            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                while (true)
                {
                    var n = await input.ReadAsync(buffer, stop);
                    if (n <= 0) break;

                    // The leading bytes say whether the stream is gzipped, so the expected
                    // size can be chosen before the overrun check sees the first run of bytes.
                    if (packed == null && got == 0 && n >= 2)
                    {
                        // 1f 8b is the gzip magic number. When the stream is not gzipped and a
                        // content size was given, that size becomes the limit.
                        packed = buffer[0] == 0x1f && buffer[1] == 0x8b;
                        if (packed == false && contentSize != null) expected = contentSize.Value;
                    }

                    hash.AppendData(buffer, 0, n);
                    await output.WriteAsync(buffer.AsMemory(0, n), stop);
                    got += n;
                    // Checked after every write, so an oversized stream stops as soon as it passes
                    // the limit.
                    if (got > expected) throw new ModuleError($"The download was more than {expected} bytes.");
                    // Reports at most about every 200 ms. The first chunk always reports, because
                    // lastReport starts at MinValue.
                    if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 200)
                    {
                        lastReport = DateTime.UtcNow;
                        progress(got, expected);
                    }
                }
            }

            // Catches a short stream; an overrun has already thrown inside the loop.
            if (got != expected) throw new ModuleError($"The download was {got} bytes, not {expected}.");
            var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // An uncompressed stream is checked against contentSha256, otherwise sha256 is used,
            // and a missing one is refused. Lowercasing both sides makes hex case irrelevant.
            var want = packed == false ? contentSha256?.ToLowerInvariant() : sha256?.ToLowerInvariant();
            if (want == null || digest != want)
                throw new ModuleError("The download did not match its checksum, so it was not kept.");

            var final = Path.Combine(Directory, name);
            // Replaces any earlier copy of the same build. The last progress call reports the full
            // total even if the throttle skipped the final chunk.
            File.Move(partial, final, overwrite: true);
            progress(got, expected);
            return name;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Only cancellation through this fetch's own token becomes Stopped.
            TryDelete(partial);
            throw new ModuleError("Stopped.");
        }
        catch
        {
            // Every other failure, including the checks above, removes the partial file and
            // rethrows unchanged.
            TryDelete(partial);
            throw;
        }
    }

    public void Cancel(string file)
    {
        var prefix = file.Replace(".cbm.gz", "@");
        foreach (var (key, (_, stop)) in running)
            if (key.StartsWith(prefix, StringComparison.Ordinal)) stop.Cancel();
    }

    /// <summary>Every module file on this machine, with its size.</summary>
    public List<Dictionary<string, object>> List()
    {
        if (!System.IO.Directory.Exists(Directory)) return new List<Dictionary<string, object>>();

        // Lists only pattern-matching names, in ordinal order, each with its size in bytes.
        return System.IO.Directory.EnumerateFiles(Directory)
            .Select(Path.GetFileName)
            .Where(n => n != null && IsSafeName(n!))
            .Order(StringComparer.Ordinal)
            .Select(n => new Dictionary<string, object>
            {
                ["name"] = n!,
                ["size"] = new FileInfo(Path.Combine(Directory, n!)).Length,
            })
            .ToList();
    }

    public void Remove(string name)
    {
        var path = FilePath(name) ?? throw new ModuleError("Not a module file name: " + name);
        // A file that is already gone is not an error.
        if (File.Exists(path)) File.Delete(path);
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}

internal sealed class ModuleError : Exception
{
    public ModuleError(string message) : base(message) { }
}
