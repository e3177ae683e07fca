/*
 * Stand-in for the WebView2 control and its core, which need Windows and the Edge runtime: only the
 * types and members that Studio calls. It runs no HTML or script; it plays both the browser and the
 * page. Every line it shows goes to a read-only view and to standard output; the one-line input
 * under the view plays the page:
 *   {...}                     posts the line as a web message from the current Source
 *   go URL                    navigates
 *   get URL                   fetches without navigating
 *   open URL                  asks for a popup, as a user's click
 *   ask KIND URL              asks for a permission (camera, microphone or any other kind)
 *   download URL NAME TEXT    starts a download of TEXT into NAME
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly RichTextBox view = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill };
        readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(view);
            Controls.Add(input);
            input.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                try { Play(input.Text); }
                catch (Exception error) { Print(error.Message); }
                input.Clear();
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; }
        public bool AllowExternalDrop { get; set; }

        /// <summary>
        /// Unlike the real control, which starts its browser process and completes the task later,
        /// this stub builds the core at once and returns a task that has already completed.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(environment, Print);
            return Task.FromResult(0);
        }

        /// <summary>Plays the page with one line, as if typed into the input.</summary>
        public void Play(string line) { CoreWebView2.Play(line); }

        void Print(string line)
        {
            Console.WriteLine(line);
            view.AppendText(line + "\r\n");
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// The browserExecutableFolder argument is ignored here, while the real environment uses it
        /// to locate the runtime; no browser process starts either.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2Deferral
    {
        Action then;
        bool done;

        internal void Then(Action action)
        {
            then = action;
            if (done) action();
        }

        public void Complete()
        {
            done = true;
            if (then != null) then();
        }
    }

    /// <summary>Event arguments whose outcome waits for a deferral, once one is taken.</summary>
    public class CoreWebView2DeferrableEventArgs : EventArgs
    {
        CoreWebView2Deferral deferral;
        public CoreWebView2Deferral GetDeferral() { return deferral = new CoreWebView2Deferral(); }
        internal void Then(Action action) { if (deferral == null) action(); else deferral.Then(action); }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; } = true;
    }

    public class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : CoreWebView2DeferrableEventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly Action<string> print;
        bool filtered;

        internal CoreWebView2(CoreWebView2Environment environment, Action<string> print)
        {
            Environment = environment;
            this.print = print;
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The real filter raises WebResourceRequested only for requests whose URI matches the
        /// pattern and context; this stub ignores both, so after any one call every fetch raises
        /// the event.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filtered = true; }

        /// <summary>
        /// The real Navigate returns at once and raises NavigationStarting later; here the event,
        /// the cancel check and the fetch of the page all run before Navigate returns.
        /// </summary>
        public void Navigate(string uri)
        {
            var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, navigation);
            if (navigation.Cancel) { print("navigation to " + uri + " cancelled"); return; }
            Source = uri;
            Fetch(uri);
        }

        /// <summary>
        /// The real method delivers the JSON to the page's script; this stub only prints it, since
        /// no page runs.
        /// </summary>
        public void PostWebMessageAsJson(string json) { print("reply: " + json); }

        void Fetch(string uri)
        {
            var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (filtered) WebResourceRequested?.Invoke(this, request);
            var response = request.Response;
            if (response == null) { print(uri + ": no response; the browser loads it itself"); return; }
            var body = response.Content == null ? "" : new StreamReader(response.Content).ReadToEnd();
            print(uri + ": " + response.StatusCode + " " + response.ReasonPhrase + "\r\n" + response.Headers + "\r\n\r\n" + body);
        }

        internal void Play(string line)
        {
            var word = line.Split(new[] { ' ' }, 4);
            switch (line.StartsWith("{") ? "{" : word[0])
            {
                case "{":
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = line });
                    break;
                case "go": Navigate(word[1]); break;
                case "get": Fetch(word[1]); break;
                case "open":
                    var popup = new CoreWebView2NewWindowRequestedEventArgs { Uri = word[1], IsUserInitiated = true };
                    NewWindowRequested?.Invoke(this, popup);
                    print("popup " + word[1] + (popup.Handled ? ": handled, no window" : ": opens a window"));
                    break;
                case "ask":
                    CoreWebView2PermissionKind kind;
                    Enum.TryParse(word[1], true, out kind);
                    var ask = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = kind, Uri = word[2] };
                    PermissionRequested?.Invoke(this, ask);
                    ask.Then(() => print("permission " + kind + " from " + word[2] + ": " + ask.State + (ask.SavesInProfile ? ", saved in profile" : ", not saved")));
                    break;
                case "download":
                    var download = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation { Uri = word[1] }, ResultFilePath = word[2] };
                    DownloadStarting?.Invoke(this, download);
                    download.Then(() =>
                    {
                        if (download.Cancel) { print("download of " + word[1] + " cancelled"); return; }
                        File.WriteAllText(download.ResultFilePath, word[3]);
                        print("downloaded to " + download.ResultFilePath);
                    });
                    break;
                default: print("unknown: " + line); break;
            }
        }
    }
}
