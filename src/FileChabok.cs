/*
 * Hosts a web panel in a WinForms window through WebView2 and keeps the embedded browser on two
 * paths of one configured origin. When the form is first shown, OpenPanel builds the WebView2
 * environment once, attaches the navigation and new-window handlers, and navigates to the last
 * accepted address. OnNavigationStarting records in-panel addresses in current and sends other
 * user-clicked links to the system browser. OnNavigationCompleted shows the status bar with its
 * retry button only after a failed load.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed class FileChabok : Form {
    /// <summary>
    /// Read once when the type initializes, so a change to the environment variable only takes
    /// effect after a restart.
    /// </summary>
    private static readonly Uri Origin = new Uri(Environment.GetEnvironmentVariable("FILECHABOK_ORIGIN") ?? "https://203.0.113.10/");
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 browser;
    private readonly FlowLayoutPanel status;
    private readonly Label message;
    private readonly Button retry;
    /// <summary>
    /// Updated by OnNavigationStarting on each allowed navigation, so a retry reloads the last
    /// in-panel page rather than the root.
    /// </summary>
    private Uri current;
    private bool starting;

    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new FileChabok());
    }

    private FileChabok() {
        Text = "فایل‌چابک | پنل دفتر";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new System.Drawing.Size(820, 570);
        Size = new System.Drawing.Size(1320, 870);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(8, 12, 24);
        browser = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        status = new FlowLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10),
            FlowDirection = FlowDirection.RightToLeft, BackColor = System.Drawing.Color.FromArgb(24, 33, 58)
        };
        message = new Label { AutoSize = true, ForeColor = System.Drawing.Color.White, Padding = new Padding(6) };
        retry = new Button { Text = "تلاش دوباره", AutoSize = true };
        retry.Click += (_, __) => OpenPanel();
        status.Controls.Add(message);
        status.Controls.Add(retry);
        Controls.Add(browser);
        Controls.Add(status);
        current = Origin;
        Shown += (_, __) => OpenPanel();
    }

    private async void OpenPanel() {
        // OpenPanel is async void and can be reached from both Shown and the retry button, so this
        // flag drops calls made while one is still awaiting.
        if (starting) return;
        starting = true;
        retry.Enabled = false;
        status.Visible = true;
        message.Text = "در حال اتصال به فایل‌چابک…";
        try {
            // Environment creation and handler wiring happen only on the first call that gets this
            // far; later calls only navigate.
            if (browser.CoreWebView2 == null) {
                var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileChabok", "WebView");
                var env = await CoreWebView2Environment.CreateAsync(null, profile);
                await browser.EnsureCoreWebView2Async(env);
                var core = browser.CoreWebView2;
                core.Settings.UserAgent += " FileChabokWindows";
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsWebMessageEnabled = false;
                // The script acts only in the top-level frame and runs once per document, when its
                // DOM is parsed.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window===window.top){document.addEventListener('DOMContentLoaded',function(){document.documentElement.classList.add('filechabok-windows');document.querySelector('.web-introduction-link')?.remove();},{once:true});}");
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.NewWindowRequested += OnNewWindowRequested;
            }
            browser.CoreWebView2.Navigate(current.AbsoluteUri);
        } catch (WebView2RuntimeNotFoundException) {
            message.Text = "Microsoft Edge WebView2 نصب نیست. بعد از نصب، دوباره تلاش کنید.";
        } catch (Exception ex) {
            // The finally clause re-enables retry on every path, so the user can try again after
            // either error.
            message.Text = "پنجرهٔ برنامه آماده نشد (" + ex.GetType().Name + ").";
        } finally { starting = false; retry.Enabled = true; }
    }

    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args) {
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) { args.Cancel = true; return; }
        // AbsolutePath excludes the query, so "/register-office?a=1" is allowed, while
        // "/register-office/" or any other path is cancelled.
        bool same = uri.Scheme == Origin.Scheme && uri.Host == Origin.Host && uri.Port == Origin.Port
                    && (uri.AbsolutePath == "/" || uri.AbsolutePath == "/register-office");
        if (same) { current = uri; return; }
        args.Cancel = true;
        // Navigations that the user did not start, such as redirects or script-driven loads, are
        // cancelled without opening anything.
        if (args.IsUserInitiated) OpenInBrowser(uri);
    }

    private static void OpenInBrowser(Uri uri) {
        // Only http and https go to the shell, so schemes such as mailto or file are ignored.
        if (uri.Scheme != "https" && uri.Scheme != "http") return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception) { }
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args) {
        // Cancelled navigations, including those cancelled by OnNavigationStarting, leave the
        // status bar unchanged.
        if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
        status.Visible = !args.IsSuccess;
        if (!args.IsSuccess) message.Text = "اتصال به پنل برقرار نشد (" + args.WebErrorStatus + ").";
    }

    private static void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args) {
        // No popup window is ever created; a user-initiated request, even to the panel's own
        // origin, goes to the system browser instead.
        args.Handled = true;
        if (args.IsUserInitiated && Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) OpenInBrowser(uri);
    }
}
