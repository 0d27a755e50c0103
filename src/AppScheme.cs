/*
 * Serves the embedded page over a private scheme by intercepting every WebView2 request to the app
 * origin in process. Registration describes the scheme for environment creation, and Attach then
 * installs one filter and one handler on the CoreWebView2. Paths under /api/ go to Forward, which
 * rebuilds the request against the study service with an allow-listed set of headers and streams
 * the reply back under a deferral. All other paths go to Respond, which maps them to bundle files
 * or downloaded modules, and Send or Text wraps the bytes as a WebView2 response.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace Norbevio.Windows;

/// How the WebView gets its page, and how it reaches the studio.
///
/// There is no HTTP listener. Every request is intercepted in process and answered
/// from the page bundle, so no other program on the machine can ask this application
/// for a page.
///
/// /api/ is different: those calls are the signed-in person's own data and must reach
/// the studio, so the intercept forwards them. The forwarded address comes from this
/// code, never from the page; the studio's response headers that matter pass through.
internal static class AppScheme
{
  /// One client for the app's whole life. HttpClient is the thing that is expensive to
  /// create per request, not cheap — new client, new socket, new TLS handshake, on the
  /// path of every API call.
  private static readonly HttpClient Gateway = new(new HttpClientHandler
  {
    // Chat completions are streamed, and a full answer can run for minutes.
    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
  }) { Timeout = TimeSpan.FromMinutes(5) };

  /// What the app may say TO the studio: the signed-in person's bearer token,
  /// Content-Type, Accept, and X-Norbevio-Token.
  private static readonly string[] ForwardedRequestHeaders =
    ["Authorization", "Content-Type", "Accept", "X-Norbevio-Token"];

  /// What comes back. Retry-After lets a rate-limited caller know how long to wait.
  private static readonly string[] ForwardedResponseHeaders =
    ["Content-Type", "Cache-Control", "Retry-After", "X-Norbevio-Allowance"];

  /// <summary>
  /// Must be in the environment options when the environment is created. TreatAsSecure gives the
  /// page a secure context, HasAuthorityComponent makes "app" parse as the host Respond checks, and
  /// AllowedOrigins lets the app's own origin use the scheme.
  /// </summary>
  public static CoreWebView2CustomSchemeRegistration Registration() =>
    new(AppInfo.Scheme)
    {
      TreatAsSecure = true,
      HasAuthorityComponent = true,
      AllowedOrigins = { AppInfo.Origin },
    };

  public static void Attach(CoreWebView2 core, CoreWebView2Environment env)
  {
    // Matches every request under the app origin in all resource contexts, so each one reaches the
    // handler below.
    core.AddWebResourceRequestedFilter($"{AppInfo.Origin}/*", CoreWebView2WebResourceContext.All);
    core.WebResourceRequested += (_, e) =>
    {
      // Unparsable addresses also fall through to Respond, which answers them with a 404; a file
      // request that throws still gets a 500 whose body is the exception message.
      if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var u)
        || !u.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal))
      {
        try { e.Response = Respond(env, e.Request.Uri); }
        catch (Exception ex) { e.Response = Text(env, 500, "Internal Server Error", ex.Message); }
        return;
      }

      // A response cannot be answered when the handler returns. The deferral keeps
      // the request open while it is fetched, which is what an async API is for.
      var deferral = e.GetDeferral();
      // Forward catches its own exceptions, so the continuation runs once, after e.Response is
      // set. It is posted back to the synchronization context the handler runs on.
      _ = Forward(env, e, u).ContinueWith(_ => deferral.Complete(), TaskScheduler.FromCurrentSynchronizationContext());
    };
  }

  private static async Task Forward(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e, Uri from)
  {
    try
    {
      // The studio's address, never the host the app was asked for: what this
      // reaches is written in this class and nowhere else.
      var target = new Uri(AppInfo.WebBase + from.PathAndQuery);
      using var req = new HttpRequestMessage(new HttpMethod(e.Request.Method), target);
      // GET requests are forwarded without a body even when the WebView supplies a content stream.
      if (e.Request.Content is { } body && e.Request.Method != "GET")
      {
        // The request body is a stream handed over by the WebView and is not
        // guaranteed to survive this method returning; read it here.
        var copy = new MemoryStream();
        await body.CopyToAsync(copy);
        copy.Position = 0;
        req.Content = new StreamContent(copy);
      }
      // Only the four listed headers cross; every other page header, cookies included, is dropped.
      foreach (var name in ForwardedRequestHeaders)
      {
        if (!e.Request.Headers.Contains(name)) continue;
        var value = e.Request.Headers.GetHeader(name);
        // TryAddWithoutValidation: re-parsing what the page sent is how a header
        // becomes an exception, and the gateway's rules are the page's to meet,
        // not ours. Content-Type belongs to the content, not the request.
        if (name == "Content-Type")
        {
          // A request without a body, such as a GET, loses its Content-Type instead of sending one
          // that describes nothing.
          if (req.Content is not null) req.Content.Headers.TryAddWithoutValidation(name, value);
        }
        else
        {
          req.Headers.TryAddWithoutValidation(name, value);
        }
      }
      // User-Agent is not among the forwarded names, so the service sees this agent string with
      // the display version and never the page's.
      req.Headers.UserAgent.ParseAdd($"BrownBibleStudy/{AppInfo.Version} (Windows)");

      // ResponseHeadersRead, or a streamed reply is buffered whole before it is
      // handed to the WebView.
      var res = await Gateway.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
      var headers = new StringBuilder();
      foreach (var name in ForwardedResponseHeaders)
      {
        // HttpClient keeps Content-Type on the content, so each name is looked up on the response
        // headers first and then on the content headers; several values are joined with a comma.
        if (res.Headers.TryGetValues(name, out var v) || res.Content.Headers.TryGetValues(name, out v))
          headers.Append(name).Append(": ").Append(string.Join(", ", v)).Append("\r\n");
      }
      var content = await res.Content.ReadAsStreamAsync();
      // Status and reason pass through unchanged, 4xx and 5xx included, because SendAsync does not
      // throw on an unsuccessful status. When the reply carries no reason, the enum name, such as
      // TooManyRequests, is used. TrimEnd drops the final CRLF.
      e.Response = env.CreateWebResourceResponse(
        content, (int)res.StatusCode, res.ReasonPhrase ?? res.StatusCode.ToString(),
        headers.ToString().TrimEnd());
    }
    catch (Exception ex)
    {
      // Not a bare 502 page: the body carries a reason, so a caller gets more than
      // "server error".
      e.Response = Text(env, 502, "Bad Gateway",
        "{\"error\":\"unreachable\",\"message\":\"Norbevio's AI could not be reached (" + ex.Message.Replace("\"", "'") + ").\"}");
    }
  }

  /// Everything served from the page bundle, and downloaded modules, under norbevio://app/.
  private static CoreWebView2WebResourceResponse Respond(CoreWebView2Environment env, string address)
  {
    if (!Uri.TryCreate(address, UriKind.Absolute, out var u)
      || !string.Equals(u.Host, AppInfo.Host, StringComparison.OrdinalIgnoreCase))
    {
      return Text(env, 404, "Not Found", "Not found");
    }

    // norbevio://app/index.html → index.html. Query strings are not read here.
    var path = Uri.UnescapeDataString(u.AbsolutePath);
    if (path is "" or "/") path = "/index.html";

    if (path.StartsWith("/downloads/", StringComparison.Ordinal))
    {
      // Downloaded modules come off disk. ModuleFiles decides what may be
      // answered with; a module that is not there is a plain 404.
      var on = ModuleFiles.FilePath(path["/downloads/".Length..]);
      // The prefix is cut off, so /downloads/a/b.bin passes a/b.bin, already percent-decoded, to
      // ModuleFiles.FilePath; modules are always sent as octet-stream.
      if (on is null || !File.Exists(on)) return Text(env, 404, "Not Found", "Not found: " + path);
      return Send(env, on, "application/octet-stream");
    }

    var root = Path.GetFullPath(AppInfo.WebRoot) + Path.DirectorySeparatorChar;
    // Decoding has already happened, so an encoded ..%2F..%2Fx becomes ../../x here; GetFullPath
    // resolves it outside the root, and the check below rejects it with 403.
    var file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));

    // The resolved path must stay inside the bundle; the root ends in a separator,
    // so a sibling folder with the same prefix does not pass.
    if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase))
      return Text(env, 403, "Forbidden", "Forbidden");

    if (!File.Exists(file)) return Text(env, 404, "Not Found", "Not found: " + path);

    return Send(env, file, MimeType(file));
  }

  private static CoreWebView2WebResourceResponse Send(CoreWebView2Environment env, string file, string type)
  {
    // FileShare.Delete lets the file be replaced or deleted while the WebView still reads it;
    // SequentialScan with a 64 KB buffer suits one front-to-back read.
    var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
      FileShare.Read | FileShare.Delete, 65536, FileOptions.SequentialScan);
    // Content-Length tells the WebView the length up front. "no-cache" keeps a cached
    // app shell from surviving a release.
    var headers =
      $"Content-Type: {type}\r\n" +
      $"Content-Length: {stream.Length}\r\n" +
      "Cache-Control: no-cache\r\n" +
      $"Access-Control-Allow-Origin: {AppInfo.Origin}";
    return env.CreateWebResourceResponse(stream, 200, "OK", headers);
  }

  private static CoreWebView2WebResourceResponse Text(CoreWebView2Environment env, int status, string reason, string message)
  {
    // Error bodies are encoded as UTF-8 and labelled text/plain with that charset.
    var stream = new MemoryStream(Encoding.UTF8.GetBytes(message));
    return env.CreateWebResourceResponse(stream, status, reason,
      "Content-Type: text/plain; charset=utf-8");
  }

  /// <summary>
  /// Chooses by lower-cased extension alone, so INDEX.HTML is text/html; an unknown or missing
  /// extension falls back to application/octet-stream.
  /// </summary>
  public static string MimeType(string file) =>
    Path.GetExtension(file).ToLowerInvariant() switch
    {
      ".html" or ".htm" => "text/html; charset=utf-8",
      ".mjs" or ".js" => "text/javascript; charset=utf-8",
      ".css" => "text/css; charset=utf-8",
      ".json" or ".webmanifest" => "application/json; charset=utf-8",
      ".wasm" => "application/wasm",
      ".woff2" => "font/woff2",
      ".woff" => "font/woff",
      ".svg" => "image/svg+xml",
      ".png" => "image/png",
      ".jpeg" or ".jpg" => "image/jpeg",
      ".ico" => "image/x-icon",
      ".txt" or ".md" => "text/plain; charset=utf-8",
      _ => "application/octet-stream",
    };
}
