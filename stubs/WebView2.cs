// Stand-in for the Microsoft Edge WebView2 control and its browser runtime (Microsoft.Web.WebView2),
// which cannot run on this machine. It renders no page: the control shows the address of the page it
// holds. Navigations raise the control's events in order on the UI thread, history backs Back and
// Forward, cookies are kept in memory and downloads fetch their bytes for real. ClickLink, OpenWindow,
// PostMessageFromPage and StartDownload play the page's part for tests and examples.
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private double zoomFactor = 1;

        public WebView2() => SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2? CoreWebView2 { get; private set; }
        public event EventHandler<EventArgs>? ZoomFactorChanged;

        public double ZoomFactor
        {
            get => zoomFactor;
            set
            {
                if (value == zoomFactor) return;
                zoomFactor = value;
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null, CoreWebView2ControllerOptions? options = null)
        {
            // The environment and options are ignored and the task is already complete. The real
            // control starts the browser runtime and completes the task later.
            CoreWebView2 ??= new CoreWebView2(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext(), Invalidate);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, Color.FromArgb(91, 106, 126),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// These enums hold only a few of the library's members.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2DownloadInterruptReason { None, NetworkFailed, UserCanceled, UserPaused }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Returns a fixed string, where the library returns the version of the installed runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "stand-in";
        /// <summary>
        /// Both folders are ignored and nothing is written to disk, unlike the library, which keeps
        /// its profile in the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) => Task.FromResult(new CoreWebView2Environment());
        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();
    }

    public sealed class CoreWebView2ControllerOptions
    {
        public bool AllowHostInputProcessing { get; set; }
    }

    /// <summary>
    /// These are plain flags with no effect here. For example, PostMessageFromPage still raises
    /// WebMessageReceived when IsWebMessageEnabled is false, which the real control would not do.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId, bool isUserInitiated) : EventArgs
    {
        public string Uri { get; } = uri;
        public ulong NavigationId { get; } = navigationId;
        public bool IsUserInitiated { get; } = isUserInitiated;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2ContentLoadingEventArgs : EventArgs { }
    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public sealed class CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
    {
        public ulong NavigationId { get; } = navigationId;
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool IsUserInitiated { get; } = isUserInitiated;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
    }

    public sealed class CoreWebView2Deferral(TaskCompletionSource<bool> done)
    {
        public void Complete() => done.TrySetResult(true);
    }

    public sealed class CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath) : EventArgs
    {
        internal TaskCompletionSource<bool>? Deferred;
        public CoreWebView2DownloadOperation DownloadOperation { get; } = operation;
        public string ResultFilePath { get; set; } = resultFilePath;
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() => new(Deferred ??= new TaskCompletionSource<bool>());
    }

    public sealed class CoreWebView2Cookie(string name, string value, string domain, string path)
    {
        public string Name { get; } = name;
        public string Value { get; set; } = value;
        public string Domain { get; } = domain;
        public string Path { get; } = path;
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; }
        public DateTime Expires { get; set; }
    }

    public sealed class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> cookies = [];

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) => new(name, value, domain, path);

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            cookies.RemoveAll(known => known.Name == cookie.Name && known.Domain == cookie.Domain && known.Path == cookie.Path);
            cookies.Add(cookie);
        }

        public void DeleteCookies(string name, string uri) => cookies.RemoveAll(cookie => cookie.Name == name && Matches(cookie, new Uri(uri)));

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) => Task.FromResult(cookies.Where(cookie => Matches(cookie, new Uri(uri))).ToList());

        // A cookie belongs to its domain and its subdomains, below its path, and a secure one to https only.
        private static bool Matches(CoreWebView2Cookie cookie, Uri uri) =>
            (uri.Host.Equals(cookie.Domain, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + cookie.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
            && uri.AbsolutePath.StartsWith(cookie.Path, StringComparison.Ordinal) && (!cookie.IsSecure || uri.Scheme == Uri.UriSchemeHttps);
    }

    public sealed class CoreWebView2DownloadOperation(string uri)
    {
        private readonly CancellationTokenSource cancellation = new();
        private TaskCompletionSource<bool>? resumed;

        public string Uri { get; } = uri;
        public CoreWebView2DownloadState State { get; private set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
        public bool CanResume => State == CoreWebView2DownloadState.Interrupted && InterruptReason == CoreWebView2DownloadInterruptReason.UserPaused;
        public long? TotalBytesToReceive { get; private set; }
        public long BytesReceived { get; private set; }
        public event EventHandler<object?>? BytesReceivedChanged;
        public event EventHandler<object?>? StateChanged;

        public void Pause()
        {
            if (State != CoreWebView2DownloadState.InProgress) return;
            resumed = new TaskCompletionSource<bool>();
            Change(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.UserPaused);
        }

        public void Resume()
        {
            if (!CanResume) return;
            Change(CoreWebView2DownloadState.InProgress, CoreWebView2DownloadInterruptReason.None);
            resumed?.TrySetResult(true);
        }

        public void Cancel()
        {
            if (State == CoreWebView2DownloadState.Completed) return;
            cancellation.Cancel();
            resumed?.TrySetCanceled();
        }

        private void Change(CoreWebView2DownloadState state, CoreWebView2DownloadInterruptReason reason)
        {
            State = state;
            InterruptReason = reason;
            StateChanged?.Invoke(this, null);
        }

        /// <summary>Fetches the bytes into the file; awaits resume on the caller's context, so events reach the UI thread.</summary>
        internal async Task Run(string path)
        {
            try
            {
                using var client = new HttpClient();
                using var response = await client.GetAsync(Uri, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
                response.EnsureSuccessStatusCode();
                TotalBytesToReceive = response.Content.Headers.ContentLength;
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = File.Create(path))
                {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation.Token)) > 0)
                    {
                        if (resumed is { Task.IsCompleted: false }) await resumed.Task;
                        await output.WriteAsync(buffer, 0, read);
                        BytesReceived += read;
                        BytesReceivedChanged?.Invoke(this, null);
                    }
                }
                Change(CoreWebView2DownloadState.Completed, CoreWebView2DownloadInterruptReason.None);
            }
            catch (Exception)
            {
                var canceled = cancellation.IsCancellationRequested;
                if (canceled) try { File.Delete(path); } catch (Exception) { }
                Change(CoreWebView2DownloadState.Interrupted, canceled ? CoreWebView2DownloadInterruptReason.UserCanceled : CoreWebView2DownloadInterruptReason.NetworkFailed);
            }
        }
    }

    public sealed class CoreWebView2
    {
        private readonly SynchronizationContext context;
        private readonly Action repaint;
        private readonly List<string> history = [];
        private readonly List<string> posted = [];
        private int index = -1;
        private ulong lastNavigation;

        internal CoreWebView2(SynchronizationContext context, Action repaint)
        {
            this.context = context;
            this.repaint = repaint;
        }

        public string Source { get; private set; } = "about:blank";
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        public bool CanGoBack => index > 0;
        public bool CanGoForward => index < history.Count - 1;
        /// <summary>The messages the app posted to the page, oldest first.</summary>
        public IReadOnlyList<string> PostedWebMessages => posted;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
#pragma warning disable CS0067 // the stand-in has no external schemes and no browser process to fail
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

        public void Navigate(string uri) => Open(uri, false);

        /// <summary>The page's part: the person follows a link on the shown page.</summary>
        public void ClickLink(string uri) => Open(uri, true);

        private void Open(string uri, bool userInitiated)
        {
            var address = new Uri(uri, UriKind.Absolute).AbsoluteUri;
            context.Post(_ => Load(address, userInitiated, () =>
            {
                history.RemoveRange(index + 1, history.Count - index - 1);
                history.Add(address);
                index = history.Count - 1;
            }), null);
        }

        public void GoBack() => Go(index - 1);
        public void GoForward() => Go(index + 1);
        public void Reload() => Go(index);

        private void Go(int target)
        {
            if (target < 0 || target >= history.Count) return;
            context.Post(_ => Load(history[target], false, () => index = target), null);
        }

        private void Load(string uri, bool userInitiated, Action commit)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, ++lastNavigation, userInitiated);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new(starting.NavigationId, false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            commit();
            Source = uri;
            repaint();
            SourceChanged?.Invoke(this, new());
            ContentLoading?.Invoke(this, new());
            NavigationCompleted?.Invoke(this, new(starting.NavigationId, true, CoreWebView2WebErrorStatus.Unknown));
        }

        /// <summary>The page's part: the person opens a link in a new window.</summary>
        public void OpenWindow(string uri) => context.Post(_ => NewWindowRequested?.Invoke(this, new(uri, true)), null);

        /// <summary>The page it shows has no focused element, so a script asking about focus gets false.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("false");

        /// <summary>
        /// Only records the message for PostedWebMessages. The real control delivers it to the
        /// page's message listeners.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) => posted.Add(webMessageAsJson);

        /// <summary>The page's part: the shown document posts a message to the app.</summary>
        public void PostMessageFromPage(string webMessageAsJson) =>
            context.Post(_ => WebMessageReceived?.Invoke(this, new(Source, webMessageAsJson)), null);

        /// <summary>
        /// The page's part: a link starts a download. DownloadStarting runs first; unless its handler
        /// cancels, the bytes are fetched into ResultFilePath once any deferral is complete.
        /// </summary>
        public async Task<CoreWebView2DownloadOperation> StartDownload(string uri)
        {
            var operation = new CoreWebView2DownloadOperation(uri);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var starting = new CoreWebView2DownloadStartingEventArgs(operation, Path.Combine(folder, Path.GetFileName(new Uri(uri).LocalPath)));
            DownloadStarting?.Invoke(this, starting);
            if (starting.Deferred is not null) await starting.Deferred.Task;
            if (starting.Cancel) return operation;
            _ = operation.Run(starting.ResultFilePath);
            return operation;
        }
    }
}
