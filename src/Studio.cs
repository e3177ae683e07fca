/*
 * Hosts bundled pages in a fixed-size WebView2 window and serves every request from a ZIP embedded
 * in the executable, under one virtual origin. Open builds the WebView2 once the window is shown,
 * sends all requests to Serve, and limits navigation, popups, permissions and downloads to the
 * start page. Pages send JSON messages with n, action and args. HandleRequest runs each one on the
 * UI thread and answers with n, result and error, so the page can match each reply to its request.
 * Features beyond dialogs and notices are gated by Edition.Id through Can, and the busy flag set
 * by the page stops the user from closing the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Applicazione autonoma Windows: le pagine sono embedded nell’eseguibile e la
// WebView2 usa solo l’host virtuale.
internal class Studio : Form
{
    const string Origin = "https://tools.vendor.example";
    const string Website = "https://www.vendor.example/";
    /// <summary>
    /// Windows uses the low four bits of a system command's WParam internally, so they are masked
    /// off before comparing. Resize and maximize commands, and a double-click on the caption, are
    /// swallowed so the window keeps the size set in the constructor.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == WM_SYSCOMMAND)
        {
            var command = message.WParam.ToInt64() & 0xFFF0;
            if (command == SC_SIZE || command == SC_MAXIMIZE) return;
        }
        if (message.Msg == WM_NCLBUTTONDBLCLK && message.WParam.ToInt64() == HTCAPTION) return;
        base.WndProc(ref message);
    }
    const int WM_SYSCOMMAND = 0x0112;     // Comandi di sistema della finestra
    const int SC_SIZE = 0xF000;           // Ridimensionamento con i bordi
    const int SC_MAXIMIZE = 0xF030;       // Massimizza dai comandi standard
    const int WM_NCLBUTTONDBLCLK = 0x00A3;// Doppio clic sulla barra del titolo
    const int HTCAPTION = 2;              // Area effettivamente sulla barra
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();
    [STAThread]
    static void Main()
    {
        SetProcessDPIAware();             // Evita ridimensionamenti DPI impliciti
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Studio());
    }
    /// <summary>
    /// Full start URL including the edition query; Local compares page URLs against it exactly.
    /// </summary>
    readonly string start;
    readonly WebView2 web = new WebView2();
    readonly Bridge bridge = new Bridge();
    /// <summary>
    /// Opened once for the form's lifetime. If the resource is absent, the ZipArchive constructor
    /// throws and the form is never created.
    /// </summary>
    readonly ZipArchive resources = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("resources.zip"));
    /// <summary>
    /// Set by the page through the busy action; while true, closing by the user is refused.
    /// </summary>
    bool busy;

    public Studio()
    {
        start = Origin + "/index.html?app=" + Edition.Id;
        Text = "Ixvedor " + Edition.Name;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.None;   // Niente layout fornitore
        FormBorderStyle = FormBorderStyle.FixedSingle; // Dimensione prevedibile
        MaximizeBox = false;                  // Assenza del comando massimizza
        MinimizeBox = true;
        StartPosition = FormStartPosition.Manual;
        // The screen under the mouse pointer decides where the window opens and how large it may
        // be.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea; // Area utile senza barra
        using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
        {
            var scale = graphics.DpiX / 96f;   // Dimensioni note anziché ridimensionamento WinForms
            // Converting an empty client area gives the size of the border and caption alone.
            var frame = SizeFromClientSize(Size.Empty);
            // 1100x720 is scaled by DPI and capped to the work area minus the frame and a 16-pixel
            // margin. For example, at 144 DPI the scale is 1.5, giving 1650x1080; on a
            // 1040-pixel-high work area with a 39-pixel frame, the height becomes 1040-39-16 =
            // 985. Math.Max keeps each side at least 1.
            ClientSize = new Size(
                Math.Min((int)Math.Round(1100 * scale), Math.Max(1, area.Width - frame.Width - 16)),
                Math.Min((int)Math.Round(720 * scale), Math.Max(1, area.Height - frame.Height - 16))
            );
        }
        // Equal minimum and maximum sizes lock the outer size, so dragging a border can't change
        // it.
        MinimumSize = MaximumSize = Size;
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        web.Dock = DockStyle.Fill;
        web.AllowExternalDrop = true;
        Controls.Add(web);
        Shown += Open;
        FormClosing += (s, e) =>
        {
            // Only closes with the UserClosing reason are held back while busy; closes for other
            // reasons, such as a Windows shutdown, proceed.
            if (busy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Attendi il completamento o interrompi l’operazione prima di chiudere.", Text);
            }
        };
        // The archive stays open until the window is gone, because Serve reads entries from it for
        // every request.
        FormClosed += (s, e) => resources.Dispose();
    }

    /// <summary>
    /// Matches the extension exactly and case-sensitively, so unlisted or upper-case extensions
    /// such as .HTML get application/octet-stream.
    /// </summary>
    static string Mime(string path)
    {
        switch (Path.GetExtension(path))
        {
            case ".html": return "text/html; charset=utf-8";
            case ".js":
            case ".mjs": return "text/javascript; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".png": return "image/png";
            case ".webp": return "image/webp";
            case ".svg": return "image/svg+xml";
            case ".woff2": return "font/woff2";
            case ".wasm": return "application/wasm";
            default: return "application/octet-stream";
        }
    }

    // Il dominio non è reale: ogni richiesta viene soddisfatta solo dallo ZIP embedded.
    void Serve(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = new Uri(e.Request.Uri);
        // Returning without setting Response leaves blob and data URLs to WebView2 itself.
        if (uri.Scheme == "blob" || uri.Scheme == "data") return;
        // AbsolutePath omits the query, so /index.html?app=impara-pc looks up the entry
        // index.html.
        var name = uri.AbsolutePath.TrimStart('/');
        // Any other host or scheme gets no entry and therefore a 404 instead of a network fetch.
        var entry = uri.GetLeftPart(UriPartial.Authority) == Origin ? resources.GetEntry(name) : null;
        var environment = web.CoreWebView2.Environment;
        if (entry == null)
        {
            e.Response = environment.CreateWebResourceResponse(null, 404, "Not found", "");
            return;
        }
        // The entry stream is closed right after copying, so the response reads its own in-memory
        // copy; rewinding makes it start at byte 0.
        var stream = new MemoryStream();
        using (var source = entry.Open()) source.CopyTo(stream);
        stream.Position = 0;
        // Content may come only from this origin, plus blob and data URLs where listed;
        // WebAssembly compilation is allowed, but script eval is not.
        const string policy = "default-src 'none'; script-src 'self' 'wasm-unsafe-eval'; style-src 'self' 'unsafe-inline'; font-src 'self' blob: data:; worker-src 'self' blob:; connect-src 'self' blob: data:; img-src 'self' blob: data:; media-src 'self' blob: data:; base-uri 'none'; frame-ancestors 'none'; form-action 'none'";
        // no-store keeps responses out of the profile cache, and nosniff makes the browser use the
        // type chosen by Mime.
        var headers = "Content-Type: " + Mime(name) + "\r\nCache-Control: no-store" + "\r\nX-Content-Type-Options: nosniff" + "\r\nPermissions-Policy: fullscreen=(), picture-in-picture=()" + "\r\nContent-Security-Policy: " + policy;
        e.Response = environment.CreateWebResourceResponse(stream, 200, "OK", headers);
    }

    /// <summary>
    /// True only for the start URL itself or the start URL plus a fragment. For example, start +
    /// "#quiz" passes, while another path or query does not.
    /// </summary>
    bool Local(string url) { return url == start || url.StartsWith(start + "#", StringComparison.Ordinal); }
    /// <summary>
    /// The toolbox edition unlocks every feature; any other edition unlocks only the feature whose
    /// id equals its own. With Id impara-pc, this refuses pin, capture and hardware-test.
    /// </summary>
    bool Can(string id) { return Edition.Id == "toolbox" || Edition.Id == id; }

    /// <summary>
    /// Runs on Shown, after the window exists; any failure during setup shows a message and closes
    /// the form.
    /// </summary>
    async void Open(object sender, EventArgs e)
    {
        // Profilo utente e processo restano locali; non viene condiviso nulla.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixvedor Tech", "Free Tools", "Profilo");
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, folder);
            await web.EnsureCoreWebView2Async(environment);
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            web.ZoomFactor = 1;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // The * filter sends every request of every kind through Serve.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Serve;
            // Blocks navigation away from the start page, including to other pages in the ZIP.
            core.NavigationStarting += (s, a) => { if (!Local(a.Uri)) a.Cancel = true; };
            core.NewWindowRequested += (s, a) =>
            {
                // Marking the request handled means no popup window ever opens; only a user click
                // on the exact Website URL launches the default browser.
                a.Handled = true;
                if (a.IsUserInitiated && a.Uri == Website) try { Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true }); }
                    catch { MessageBox.Show(this, "Apri www.vendor.example nel browser.", Text); }
            };
            core.PermissionRequested += (s, a) =>
            {
                // Requests are denied by default and not saved, so each one is asked again and
                // anything but camera or microphone stays denied.
                a.State = CoreWebView2PermissionState.Deny;
                a.SavesInProfile = false;
                var mic = a.PermissionKind == CoreWebView2PermissionKind.Microphone;
                if (!mic && a.PermissionKind != CoreWebView2PermissionKind.Camera) return;
                // Access also needs the edition feature, the start page on screen and a requester
                // under Origin.
                if (!Can("hardware-test") || !Local(core.Source) || !a.Uri.StartsWith(Origin + "/", StringComparison.Ordinal)) return;
                // The deferral keeps WebView2 waiting while the question is queued onto the UI
                // thread. finally completes it even if the dialog fails, leaving Deny in place.
                var wait = a.GetDeferral();
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (MessageBox.Show(this, "Consentire l’accesso " + (mic ? "al microfono" : "alla webcam") +
                            " per questa prova?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            a.State = CoreWebView2PermissionState.Allow;
                    }
                    finally { wait.Complete(); }
                }));
            };
            core.DownloadStarting += (s, a) =>
            {
                // Only blob URLs created by the bundled pages, while the start page is shown, may
                // download; anything else is cancelled.
                if (!Local(core.Source) || !a.DownloadOperation.Uri.StartsWith("blob:" + Origin + "/")) { a.Cancel = true; return; }
                var wait = a.GetDeferral();
                // Handled hides WebView2's own download UI and a save dialog picks the path
                // instead; dismissing the dialog or an error cancels the download.
                a.Handled = true;
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        using (var dialog = new SaveFileDialog
                        {
                            FileName = Path.GetFileName(a.ResultFilePath), OverwritePrompt = true,
                            RestoreDirectory = true
                        })
                        {
                            if (dialog.ShowDialog(this) != DialogResult.OK) a.Cancel = true;
                            else a.ResultFilePath = dialog.FileName;
                        }
                    }
                    catch { a.Cancel = true; }
                    finally { wait.Complete(); }
                }));
            };
            core.WebMessageReceived += (s, a) =>
            {
                if (!Local(a.Source)) return;
                // The JSON is read here and passed on as a string, because HandleRequest runs
                // later on the UI thread.
                var json = a.WebMessageAsJson;
                BeginInvoke(new Action(() => HandleRequest(json)));
            };
            core.Navigate(start);
        }
        catch (Exception error)
        {
            MessageBox.Show("Avvio non riuscito. Estrai tutti i file dello ZIP in una cartella e controlla che Microsoft Edge WebView2 Runtime sia installato.\n" + error.Message, Text);
            Close();
        }
    }

    // Valori ricevuti anche da una pagina non attendibile sono trattati come dati,
    // non comandi.
    async void HandleRequest(string json)
    {
        // The raised limit lets large messages such as screenshot data URLs through; beyond it,
        // Deserialize or Serialize throws.
        var serializer = new JavaScriptSerializer { MaxJsonLength = 134217728 };
        int id = 0;
        object result = null;
        string error = null;
        try
        {
            var request = serializer.Deserialize<Dictionary<string, object>>(json);
            // n is read first so that later failures still answer with the right id; if parsing
            // fails, the reply carries n = 0.
            id = (int)request["n"];
            var action = (string)request["action"];
            // The args key must be present for every action, or the indexer throws and the reply
            // carries an error.
            var args = (Dictionary<string, object>)request["args"];
            if (action == "folder")
            {
                // The result stays null when the dialog is cancelled.
                using (var dialog = new FolderBrowserDialog { Description = "Seleziona una cartella", ShowNewFolderButton = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) result = dialog.SelectedPath;
            }
            else if (action == "file")
            {
                using (var dialog = new OpenFileDialog { CheckFileExists = true, RestoreDirectory = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) result = dialog.FileName;
            }
            else if (action == "busy")
            {
                // Throws if value is not a boolean; the flag stays set until the page changes it.
                busy = (bool)args["value"];
            }
            else if (action == "notice")
            {
                SystemSounds.Asterisk.Play();
                MessageBox.Show(this, (string)args["body"], (string)args["title"], MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (action == "pin" && Can("post-it"))
            {
                TopMost = (bool)args["on"];
            }
            else if (action == "capture" && Can("screenshot"))
            {
                // Hiding the window keeps it out of the picture, and the wait lets it disappear
                // before the copy.
                Hide();
                try
                {
                    await Task.Delay(480);
                    // Schermo virtuale completo: non sostituisce o ritaglia lo screenshot dell’utente.
                    var bounds = SystemInformation.VirtualScreen;
                    using (var image = new Bitmap(bounds.Width, bounds.Height))
                    {
                        using (var graphics = Graphics.FromImage(image))
                        {
                            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                        }
                        using (var stream = new MemoryStream())
                        {
                            image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            // The PNG goes back to the page as a base64 data URL string.
                            result = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
                        }
                    }
                }
                finally { Show(); Activate(); }
            }
            else
            {
                // Unknown actions, and pin or capture in editions that lack them, end up here.
                // Dispatch runs on the thread pool, and its exception becomes the reply's error.
                result = await Task.Run(() => bridge.Dispatch(action, args));
            }
        }
        catch (Exception exception) { error = exception.Message; }
        // After the awaits the form may already be closed; then no reply is sent.
        if (IsDisposed || web.CoreWebView2 == null) return;
        // If serializing fails, for example when the result exceeds MaxJsonLength, a short error
        // reply with the same n is sent instead.
        try { web.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new { n = id, result = result, error = error })); }
        catch { if (!IsDisposed) web.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new { n = id, error = "Risultato troppo grande." })); }
    }
}
