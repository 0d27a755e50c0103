// A stand-in for the WebView2 SDK's Core namespace, for machines without the Edge WebView2 runtime.
// It renders nothing and runs no script. Navigate and Fetch answer through the registered
// WebResourceRequested handlers, scripts handed to ExecuteScriptAsync are kept in order, and the
// members after "as the page would" raise the events a page or the browser would raise.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : System.Exception { }

    public class CoreWebView2CustomSchemeRegistration
    {
        public CoreWebView2CustomSchemeRegistration(string schemeName) { SchemeName = schemeName; }
        public string SchemeName { get; }
        public bool TreatAsSecure { get; set; }
        public bool HasAuthorityComponent { get; set; }
        public List<string> AllowedOrigins { get; } = new List<string>();
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Only the scheme registrations are kept; the SDK keeps the other arguments as properties,
        /// which this stub drops.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language,
            string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations)
        { CustomSchemeRegistrations = customSchemeRegistrations; }
        public List<CoreWebView2CustomSchemeRegistration> CustomSchemeRegistrations { get; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Unlike the SDK's CreateAsync, which fails when no WebView2 runtime is installed, this
        /// one always succeeds; it ignores the browser folder and the options, so no custom scheme
        /// is registered anywhere.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// The headers stay one string here, where the SDK gives the response a headers object.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }

    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }
    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public class CoreWebView2Settings
    {
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2Deferral
    {
        private readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal Task Done => done.Task;
        public void Complete() => done.TrySetResult(true);
    }

    /// Event-args a handler may hold open with a deferral.
    public abstract class DeferrableEventArgs : System.EventArgs
    {
        private CoreWebView2Deferral deferral;
        public CoreWebView2Deferral GetDeferral() => deferral ?? (deferral = new CoreWebView2Deferral());
        internal Task Done => deferral?.Done ?? Task.CompletedTask;
    }

    public class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        internal CoreWebView2HttpRequestHeaders(string headers)
        {
            foreach (var line in (headers ?? "").Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries))
                values[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
        }
        public bool Contains(string name) => values.ContainsKey(name);
        public string GetHeader(string name) => values[name];
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, Stream content, string headers)
        { Uri = uri; Method = method; Content = content; Headers = new CoreWebView2HttpRequestHeaders(headers); }
        public string Uri { get; }
        public string Method { get; }
        public Stream Content { get; }
        public CoreWebView2HttpRequestHeaders Headers { get; }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        /// The headers as given, one "Name: value" a line.
        public string Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : DeferrableEventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : System.EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
        public string Source { get; internal set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : System.EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : System.EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : System.EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : DeferrableEventArgs
    {
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : DeferrableEventArgs
    {
        public CoreWebView2ScriptDialogKind Kind { get; internal set; }
        public string Message { get; internal set; }
        public string DefaultText { get; internal set; }
        public string ResultText { get; set; }
        /// Whether Accept was called: OK rather than Cancel.
        public bool Accepted { get; private set; }
        public void Accept() => Accepted = true;
    }

    public class CoreWebView2ProcessFailedEventArgs : System.EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly List<Regex> filters = new List<Regex>();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// The address of the last document that loaded.
        public string Source { get; private set; } = "about:blank";
        /// Every script handed to ExecuteScriptAsync, in order.
        public List<string> ExecutedScripts { get; } = new List<string>();

        public event System.EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event System.EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event System.EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event System.EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event System.EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event System.EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event System.EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event System.EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// The context argument is ignored, so every filter matches any kind of resource, where the
        /// SDK also narrows by context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
            => filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));

        /// <summary>
        /// The script never runs and the answer is always "1", where the SDK gives a separate id
        /// for each added script.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult("1");

        /// <summary>
        /// Nothing runs: the script is only recorded and the result is always the JSON text null,
        /// where the SDK gives the script's own result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        /// Raises NavigationStarting and, unless a handler cancels, loads the document through
        /// the request handlers; NavigationCompleted gives the outcome, a cancel included.
        public async void Navigate(string uri, bool isUserInitiated = false)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = isUserInitiated };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                return;
            }
            var response = await Fetch(uri);
            var ok = response != null && response.StatusCode < 400;
            if (ok) Source = uri;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
            {
                IsSuccess = ok,
                WebErrorStatus = response == null ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown,
            });
        }

        // --- as the page would ---

        /// A request from the page: answered by the WebResourceRequested handlers when a filter
        /// matches it (once any deferral completes), or null when none does.
        public async Task<CoreWebView2WebResourceResponse> Fetch(string uri, string method = "GET", Stream content = null, string headers = "")
        {
            if (!filters.Any(f => f.IsMatch(uri))) return null;
            var e = await Raise(WebResourceRequested, new CoreWebView2WebResourceRequestedEventArgs(
                new CoreWebView2WebResourceRequest(uri, method, content, headers)));
            return e.Response;
        }

        /// What window.chrome.webview.postMessage(message) does in a document at source.
        public void PostFromPage(string json, string source)
            => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json, Source = source });

        /// window.open(uri); true when a handler took it.
        public bool OpenWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        public Task<CoreWebView2DownloadStartingEventArgs> Download(string resultFilePath)
            => Raise(DownloadStarting, new CoreWebView2DownloadStartingEventArgs { ResultFilePath = resultFilePath });

        public Task<CoreWebView2ScriptDialogOpeningEventArgs> Dialog(CoreWebView2ScriptDialogKind kind, string message, string defaultText = "")
            => Raise(ScriptDialogOpening, new CoreWebView2ScriptDialogOpeningEventArgs { Kind = kind, Message = message, DefaultText = defaultText });

        public void Fail(CoreWebView2ProcessFailedKind kind)
            => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });

        private async Task<T> Raise<T>(System.EventHandler<T> handler, T e) where T : DeferrableEventArgs
        {
            handler?.Invoke(this, e);
            await e.Done;
            return e;
        }
    }
}
