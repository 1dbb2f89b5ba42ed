/*
 * These xUnit tests drive the FileChabok form against a local HttpListener, using the WebView2
 * stub. The static constructor picks a free port, points FILECHABOK_ORIGIN at it and starts the
 * server before any test runs. Open resets the shared paths queue and creates the form. Each
 * request to the server adds its path to that queue and saves its user agent, so a test can tell
 * exactly which navigations reached the network. Private fields of the form are read by
 * reflection. Until pumps window messages so that the stub's async navigations and the form's
 * handlers can run on the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Each test opens the program's own window against pages served on this machine.
public class FileChabokTests {
    /// <summary>
    /// A free port is found once and shared by every test and by each restart of the server.
    /// </summary>
    private static readonly int Port = FreePort();
    /// <summary>
    /// Open replaces this queue for each form, so a test sees only its own requests.
    /// </summary>
    private static ConcurrentQueue<string> paths;
    private static string agent;
    private static HttpListener server;

    // Origin is read when the form's class is first touched.
    static FileChabokTests() { Environment.SetEnvironmentVariable("FILECHABOK_ORIGIN", "http://127.0.0.1:" + Port); Serve(); }

    /// <summary>
    /// Port 0 makes the OS pick an unused port. The probe is then stopped so the HttpListener can
    /// bind that port.
    /// </summary>
    private static int FreePort() {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    // A link to "localhost" that leaks past the host rule is seen here.
    private static void Serve() {
        var listener = server = new HttpListener { Prefixes = { "http://127.0.0.1:" + Port + "/", "http://localhost:" + Port + "/" } };
        listener.Start();
        Task.Run(() => {
            // Each iteration closes the response it wrote. GetContext throws once the listener is
            // stopped, which ends this background loop.
            for (HttpListenerContext c; ; c.Response.Close()) {
                try { c = listener.GetContext(); } catch (Exception) { return; }
                paths.Enqueue(c.Request.Url.AbsolutePath);
                agent = c.Request.UserAgent;
                // Every path gets the same page: three plain links, one mailto link and one
                // target='_blank' link, whose labels the tests click by text.
                var body = Encoding.UTF8.GetBytes("<a href='/register-office'>register</a><a href='/other'>other</a><a href='mailto:a@example.com'>"
                    + "mail</a><a href='http://localhost:" + Port + "/register-office'>external</a><a href='/' target='_blank'>popup</a>");
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
        });
    }

    private static Form Open() {
        // The awaits in the stub's navigation resume through this context on the test thread, so
        // they run only while Until calls Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        paths = new ConcurrentQueue<string>();
        // Passing true lets Activator use a non-public parameterless constructor of the form.
        var form = (Form)Activator.CreateInstance(Type.GetType("FileChabok, FileChabok"), true);
        form.Show();
        return form;
    }

    private static T Field<T>(Form form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    /// <summary>
    /// Polls every 10 ms while pumping messages, and fails the test once 20 seconds pass without
    /// the condition holding.
    /// </summary>
    private static void Until(Func<bool> done) {
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(10)) {
            Assert.True(clock.Elapsed.TotalSeconds < 20);
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Raising the protected OnLinkClicked by reflection fires LinkClicked the way a mouse click
    /// would, without needing a visible window.
    /// </summary>
    private static void Click(Form form, string text) {
        var link = Field<Control>(form, "browser").Controls.OfType<LinkLabel>().First(l => l.Text == text);
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }

    // Of the links, only the register-office one, clicked last, is fetched; the others and the popup
    // are cancelled, and that leaves the bar hidden.
    [Fact]
    public void OnlyPanelPagesAreFetchedAndPopupsOpenNoWindow() {
        using (var form = Open()) {
            var status = Field<Control>(form, "status");
            Until(() => !status.Visible);
            // None of these clicks adds a path, and the status bar stays hidden.
            foreach (var link in new[] { "other", "external", "mail", "popup" }) Click(form, link);
            Assert.False(status.Visible);
            Click(form, "register");
            // Waits until the start page and the register-office page have both been requested.
            Until(() => paths.Count == 2);
            Assert.Equal(new[] { "/", "/register-office" }, paths);
        }
    }

    [Fact]
    public void StartLoadsThePanelWithTheUserAgentAndHidesTheBar() {
        using (var form = Open()) {
            Until(() => !Field<Control>(form, "status").Visible);
            Assert.Equal("/", paths.Single());
            Assert.EndsWith(" FileChabokWindows", agent);
        }
    }

    [Fact]
    public void RetryLoadsTheLastAllowedPageAfterAFailure() {
        using (var form = Open()) {
            var status = Field<Control>(form, "status");
            Until(() => !status.Visible);
            // With the listener stopped, the next request fails to connect. The stub reports this
            // as CannotConnect, and the form then shows its message.
            server.Stop();
            Click(form, "register");
            Until(() => status.Visible && Field<Label>(form, "message").Text == "اتصال به پنل برقرار نشد (CannotConnect).");
            // Starts a new listener on the same port. The failed request never reached a server,
            // so it added no path.
            Serve();
            Field<Button>(form, "retry").PerformClick();
            Until(() => !status.Visible);
            Assert.Equal(new[] { "/", "/register-office" }, paths);
        }
    }

    [Fact]
    public void SetupFailureShowsItsCauseAndLeavesRetryEnabled() {
        // Under Mono local app data follows XDG_DATA_HOME; below a plain file no folder can be made.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", typeof(FileChabokTests).Assembly.Location + "/data");
        try {
            using (var form = Open()) {
                // The form's message ends with the exception's type name in brackets.
                Until(() => Field<Label>(form, "message").Text == "پنجرهٔ برنامه آماده نشد (IOException).");
                Assert.True(Field<Button>(form, "retry").Enabled);
            }
        } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
    }
}
