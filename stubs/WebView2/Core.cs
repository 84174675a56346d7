// Stand-in for the Edge WebView2 runtime, which Linux lacks: only the members that Form1 calls.
// It fetches pages for real (file: from disk, http and https through HttpWebRequest), keeps a
// back/forward list and raises the events as Form1's handlers expect, but runs no script.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown, Timeout, ConnectionAborted, ConnectionReset, CannotConnect, HostNameNotResolved,
        Disconnected, ServerUnreachable, ErrorHttpInvalidServerResponse, OperationCanceled
    }

    /// <summary>
    /// An environment is one profile: every CoreWebView2 made with it shares its cookies, and no
    /// other environment sees them.
    /// </summary>
    public class CoreWebView2Environment
    {
        internal CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();

        /// <summary>
        /// Ignores browserExecutableFolder, and userDataFolder is only created. Cookies live in
        /// memory and start empty for each environment, whereas WebView2 keeps a profile's data in
        /// that folder across runs.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Profile
    {
        internal CookieContainer Cookies { get; private set; } = new CookieContainer();

        /// <summary>
        /// Only swaps in an empty cookie jar, whereas WebView2 clears all of the profile's browsing
        /// data, its cache and history among it.
        /// </summary>
        public Task ClearBrowsingDataAsync()
        {
            Cookies = new CookieContainer();
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// Nothing in this stub reads these flags; in WebView2 they switch the status bar, the default
    /// context menus and DevTools.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
    }

    /// <summary>
    /// A link of the shown page; one with target="_blank" asks for a new window.
    /// </summary>
    internal class CoreWebView2Link
    {
        public string Uri, Text;
        public bool NewWindow;
        public override string ToString() => Text + "  <" + Uri + ">" + (NewWindow ? " (new window)" : "");
    }

    public class CoreWebView2
    {
        /// <summary>What a fetch brought back: Body is null when no answer came.</summary>
        private class Answer
        {
            public string Url, FileName;
            public byte[] Body;
            public int Status;
            public CoreWebView2WebErrorStatus Error;
        }

        private const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly SynchronizationContext ui;
        private readonly List<string> history = new List<string>();
        private int current = -1, latest;

        internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui)
        {
            Profile = environment.Profile;
            this.ui = ui;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; }
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => current > 0;
        public bool CanGoForward => current < history.Count - 1;
        internal string PageText { get; private set; } = "";
        internal List<CoreWebView2Link> Links { get; } = new List<CoreWebView2Link>();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> SourceChanged;
        public event EventHandler<object> DocumentTitleChanged;

        public void Navigate(string uri) => Start(uri, -1);
        public void GoBack() { if (CanGoBack) Start(history[current - 1], current - 1); }
        public void GoForward() { if (CanGoForward) Start(history[current + 1], current + 1); }
        public void Reload() { if (current >= 0) Start(history[current], current); }

        internal void Follow(CoreWebView2Link link)
        {
            if (link.NewWindow) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = link.Uri });
            else Navigate(link.Uri);
        }

        /// <summary>
        /// entry is the history index that the navigation moves to, or -1 for a new entry. The
        /// fetch runs off the UI thread; only the newest navigation is finished on it. One that
        /// NavigationStarting cancels, or that a newer one replaces, completes as cancelled.
        /// </summary>
        private void Start(string uri, int entry)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Canceled(); return; }
            int id = ++latest;
            Task.Run(() => Fetch(uri)).ContinueWith(t => ui.Post(_ => { if (id == latest) Finish(t.Result, entry); else Canceled(); }, null));
        }

        private void Canceled() =>
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });

        private Answer Fetch(string uri)
        {
            var answer = new Answer { Url = uri };
            try
            {
                if (uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    // "file:///" + a full Unix path gives four slashes: the path is what follows them.
                    string path = Uri.UnescapeDataString(uri.Substring(5).TrimStart('/'));
                    if (Path.DirectorySeparatorChar == '/') path = "/" + path;
                    answer.Url = new Uri(path).AbsoluteUri;
                    answer.Body = File.ReadAllBytes(path);
                    answer.Status = 200;
                    return answer;
                }
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.CookieContainer = Profile.Cookies;
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e) when (e.Response is HttpWebResponse errorResponse) { response = errorResponse; }
                using (response)
                using (var body = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(body);
                    answer.Url = response.ResponseUri.AbsoluteUri;
                    answer.Status = (int)response.StatusCode;
                    string disposition = response.Headers["Content-Disposition"] ?? "";
                    if (disposition.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
                    {
                        string name = Regex.Match(disposition, @"filename\s*=\s*""?([^"";]+)", Html).Groups[1].Value.Trim();
                        answer.FileName = Path.GetFileName(name != "" ? name : response.ResponseUri.LocalPath);
                    }
                    answer.Body = body.ToArray();
                }
            }
            catch (Exception e) { answer.Error = ErrorStatus(e); }
            return answer;
        }

        private static CoreWebView2WebErrorStatus ErrorStatus(Exception error)
        {
            for (var e = error; e != null; e = e.InnerException)
            {
                switch ((e as SocketException)?.SocketErrorCode)
                {
                    case SocketError.HostNotFound: case SocketError.NoData: case SocketError.TryAgain: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                    case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                    case SocketError.NetworkUnreachable: case SocketError.NetworkDown: return CoreWebView2WebErrorStatus.Disconnected;
                    case SocketError.HostUnreachable: return CoreWebView2WebErrorStatus.ServerUnreachable;
                    case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                    case SocketError.ConnectionReset: return CoreWebView2WebErrorStatus.ConnectionReset;
                    case SocketError.ConnectionAborted: case SocketError.Shutdown: return CoreWebView2WebErrorStatus.ConnectionAborted;
                }
            }
            switch ((error as WebException)?.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ServerProtocolViolation: return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        /// <summary>
        /// Runs on the UI thread. A download commits nothing; any other answer becomes the
        /// history entry, the source and the shown page.
        /// </summary>
        private void Finish(Answer answer, int entry)
        {
            if (answer.Body == null)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = answer.Error });
                return;
            }
            if (answer.FileName != null)
            {
                // The whole body is fetched before DownloadStarting is raised and is then written
                // to the chosen path in one go. WebView2 raises the event as the download begins,
                // and its arguments also offer Cancel, which this stub lacks.
                var download = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", answer.FileName) };
                DownloadStarting?.Invoke(this, download);
                Directory.CreateDirectory(Path.GetDirectoryName(download.ResultFilePath));
                File.WriteAllBytes(download.ResultFilePath, answer.Body);
                return;
            }
            if (entry < 0)
            {
                history.RemoveRange(current + 1, history.Count - current - 1);
                history.Add(answer.Url);
                current = history.Count - 1;
            }
            else history[current = entry] = answer.Url;

            // Always decodes as UTF-8 and ignores any charset the answer declares, which WebView2
            // honours.
            string html = Encoding.UTF8.GetString(answer.Body);
            Source = answer.Url;
            DocumentTitle = Plain(Regex.Match(html, @"<title[^>]*>(.*?)</title>", Html).Groups[1].Value);
            PageText = Plain(Regex.Replace(html, @"<(script|style|title)\b.*?</\1>|<[^>]*>", "\n", Html));
            Links.Clear();
            foreach (Match link in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a>", Html))
            {
                string href = WebUtility.HtmlDecode(Regex.Match(link.Groups[1].Value, @"href\s*=\s*[""']([^""']*)", Html).Groups[1].Value);
                if (href == "" || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) continue;
                Links.Add(new CoreWebView2Link
                {
                    Uri = new Uri(new Uri(Source), href).AbsoluteUri,
                    Text = Plain(Regex.Replace(link.Groups[2].Value, "<[^>]*>", " ")),
                    NewWindow = Regex.IsMatch(link.Groups[1].Value, @"target\s*=\s*[""']?_blank", Html)
                });
            }
            SourceChanged?.Invoke(this, EventArgs.Empty);
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = answer.Status < 400, HttpStatusCode = answer.Status });
        }

        /// <summary>Markup-free text: entities decoded, blank runs folded, one line a block.</summary>
        private static string Plain(string text) =>
            WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, @"[ \t]+", " "), @"\s*\n\s*", Environment.NewLine)).Trim();
    }
}
