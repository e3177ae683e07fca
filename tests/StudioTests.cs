/*
 * Drives Studio as Main creates it: shown, its Open run through the WebView2 stand-in, and the page
 * played through the stand-in as a user would. A timer answers every dialog and message box the
 * jobs open, so no test waits for a person.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class StudioTests : IDisposable
{
    const string Start = "https://tools.vendor.example/index.html?app=impara-pc";
    const string Refused = "\"error\":\"Azione non disponibile.\"}";
    readonly Studio studio = new Studio();
    readonly WebView2 web;
    /// <summary>
    /// Ticks every 50 ms, and its handler runs only while the thread pumps messages, which Wait
    /// does through DoEvents.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
    /// <summary>
    /// Forms already passed to answer, so a dialog still open on a later tick is neither answered
    /// nor logged twice.
    /// </summary>
    readonly List<Form> answered = new List<Form>();
    /// <summary>Title and, for message boxes, body of each dialog, in the order they opened.</summary>
    readonly List<string> shown = new List<string>();
    /// <summary>
    /// By default each dialog is closed, which cancels it; a test replaces this before the Play
    /// that opens the dialog it wants to fill.
    /// </summary>
    Action<Form> answer = form => form.Close();

    public StudioTests()
    {
        // Installs the Windows Forms context so continuations after awaits in Studio return to
        // this thread and run when Wait pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Relies on the WebView2 being the first control added to Studio.
        web = (WebView2)studio.Controls[0];
        timer.Tick += (s, e) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != studio).Except(answered).ToList())
            {
                answered.Add(form);
                // Only forms that have a non-public msgbox_text field add a body to their entry; a
                // file or folder dialog logs its title alone.
                var body = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                shown.Add(form.Text + (body == null ? "" : ": " + body.GetValue(form)));
                answer(form);
            }
        };
        timer.Start();
        studio.Show();
        // The constructor returns once the start page appears in the view, or after the ten
        // seconds of Wait pass without it.
        Wait(() => Output.Contains(Start));
    }

    public void Dispose()
    {
        timer.Dispose();
        studio.Dispose();
    }

    string Output { get { return web.Controls[0].Text; } }

    void Wait(Func<bool> done, int seconds = 10)
    {
        // Polls every 10 ms while pumping messages; on timeout it simply returns, and the
        // assertion that follows reports the failure.
        for (var until = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < until; Thread.Sleep(10)) Application.DoEvents();
    }

    /// <summary>Plays one line of the page and returns what the stand-in showed for it.</summary>
    string Play(string line)
    {
        // Wait ends at the first growth of the view, so the result holds what was printed up to
        // then, such as one reply or one download line.
        var before = Output.Length;
        web.Play(line);
        Wait(() => Output.Length > before);
        return Output.Substring(before);
    }

    static string Message(int n, string action, string args)
    {
        // For example, Message(3, "folder", "{}") gives {"n":3,"action":"folder","args":{}}.
        return "{\"n\":" + n + ",\"action\":\"" + action + "\",\"args\":" + args + "}";
    }

    [Fact]
    public void LaunchOpensFixedWindowOnStartPage()
    {
        Assert.Equal("Ixvedor PC Basics", studio.Text);
        Assert.Equal(studio.MinimumSize, studio.MaximumSize);
        Assert.Equal(Start, web.CoreWebView2.Source);
        Assert.Contains(Start + ": 200 OK", Output);
        Assert.Contains("Content-Type: text/html; charset=utf-8", Output);
    }

    [Fact]
    public void ServingAnswersFromTheZipUnderTheOriginAlone()
    {
        var script = Play("get https://tools.vendor.example/app.js");
        Assert.Contains(": 200 OK", script);
        Assert.Contains("Content-Type: text/javascript; charset=utf-8", script);
        Assert.Contains("Cache-Control: no-store", script);
        Assert.Contains("X-Content-Type-Options: nosniff", script);
        Assert.Contains("Content-Security-Policy: default-src 'none';", script);
        Assert.Contains("window.chrome.webview.postMessage", script);
        Assert.Contains("404 Not found", Play("get https://tools.vendor.example/nothing.js"));
        Assert.Contains("404 Not found", Play("get https://other.example/app.js"));
        Assert.Contains("no response", Play("get blob:https://tools.vendor.example/1"));
        Assert.Contains("no response", Play("get data:text/plain,hi"));
    }

    [Fact]
    public void NavigationStaysOnTheStartPage()
    {
        Assert.DoesNotContain("cancelled", Play("go " + Start + "#quiz"));
        Assert.Contains("cancelled", Play("go https://tools.vendor.example/app.js"));
        Assert.Contains("cancelled", Play("go https://tools.vendor.example/index.html?app=toolbox"));
        Assert.Equal(Start + "#quiz", web.CoreWebView2.Source);
    }

    [Fact]
    public void PopupsAreHandled()
    {
        Assert.Contains("handled, no window", Play("open https://other.example/"));
    }

    [Fact]
    public void CameraIsDeniedAndNotSavedWithoutAsking()
    {
        Assert.Contains("Camera from " + Start + ": Deny, not saved", Play("ask camera " + Start));
        Assert.Empty(shown);
    }

    [Fact]
    public void DownloadOfTheOriginsBlobAsksForThePath()
    {
        // A download from an ordinary URL is cancelled without a dialog; a blob under the origin
        // opens one save dialog, which the default answer closes, so it is cancelled too.
        Assert.Contains("cancelled", Play("download https://tools.vendor.example/app.js a.txt x"));
        Assert.Empty(shown);
        Assert.Contains("cancelled", Play("download blob:https://tools.vendor.example/1 risposte.txt x"));
        Assert.Single(shown);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        answer = form =>
        {
            form.Controls.OfType<ComboBox>().First(box => box.Text == "risposte.txt").Text = path;
            form.Controls.OfType<Button>().First(button => button.Text == "Save").PerformClick();
        };
        Assert.Contains("downloaded to " + path, Play("download blob:https://tools.vendor.example/2 risposte.txt ciao"));
        Assert.Equal("ciao", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void FolderAndFileDialogsCancelledAnswerNull()
    {
        Assert.Contains("{\"n\":3,\"result\":null,\"error\":null}", Play(Message(3, "folder", "{}")));
        Assert.Contains("{\"n\":4,\"result\":null,\"error\":null}", Play(Message(4, "file", "{}")));
        // Each action opened one dialog, and closing it gave the null results above.
        Assert.Equal(2, shown.Count);
    }

    [Fact]
    public void BusyRefusesTheUsersCloseUntilCleared()
    {
        Play(Message(1, "busy", "{\"value\":true}"));
        // While busy is true, the close is refused and a message box appears instead, which shown
        // records with its title and body.
        studio.Close();
        Assert.Equal(new[] { "Ixvedor PC Basics: Attendi il completamento o interrompi l’operazione prima di chiudere." }, shown);
        Assert.True(studio.Visible);
        Play(Message(2, "busy", "{\"value\":false}"));
        studio.Close();
        Assert.True(studio.IsDisposed);
    }

    [Fact]
    public void NoticeShowsTitleAndBodyThenReplies()
    {
        Assert.Contains("{\"n\":1,\"result\":null,\"error\":null}", Play(Message(1, "notice", "{\"title\":\"T\",\"body\":\"B\"}")));
        Assert.Equal(new[] { "T: B" }, shown);
    }

    [Fact]
    public void PinAndCaptureAreRefusedInThisEdition()
    {
        Assert.Contains("{\"n\":5,\"result\":null," + Refused, Play(Message(5, "pin", "{\"on\":true}")));
        Assert.Contains("{\"n\":6,\"result\":null," + Refused, Play(Message(6, "capture", "{}")));
        Assert.False(studio.TopMost);
        Assert.True(studio.Visible);
    }

    [Fact]
    public void OtherActionsAnswerBridgesError()
    {
        Assert.Contains("{\"n\":7,\"result\":null," + Refused, Play(Message(7, "quiz", "{}")));
    }

    [Fact]
    public void MimeMatchesTheExtensionExactly()
    {
        var mime = typeof(Studio).GetMethod("Mime", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal("text/html; charset=utf-8", mime.Invoke(null, new object[] { "a.html" }));
        // Extensions are matched case-sensitively, so an uppercase HTML falls back to the generic
        // type.
        Assert.Equal("application/octet-stream", mime.Invoke(null, new object[] { "a.HTML" }));
    }

    [Fact]
    public void BadMessagesAnswerErrorsAndOtherPagesNothing()
    {
        // A message without args, one whose args have the wrong type, and text that is not JSON
        // each get an error reply; the unparsable one is answered with n 0.
        Assert.Contains("{\"n\":8,\"result\":null,\"error\":\"", Play("{\"n\":8,\"action\":\"folder\"}"));
        Assert.Contains("{\"n\":9,\"result\":null,\"error\":\"", Play(Message(9, "busy", "{\"value\":\"yes\"}")));
        Assert.Contains("{\"n\":0,\"result\":null,\"error\":\"", Play("{not json"));
        Assert.Empty(shown);
        // Multicast handlers run in the order they were added, so this one runs after Studio's and
        // clears its cancel, leaving the page on app.js.
        web.CoreWebView2.NavigationStarting += (s, a) => a.Cancel = false;
        Play("go https://tools.vendor.example/app.js");
        var before = Output.Length;
        web.Play(Message(10, "notice", "{\"title\":\"T\",\"body\":\"B\"}"));
        // Waits the whole second, because no output is expected from a message posted by a page
        // other than the start page.
        Wait(() => false, 1);
        Assert.Equal(before, Output.Length);
        Assert.Empty(shown);
    }
}
