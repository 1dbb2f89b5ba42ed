// Stand-in for the Edge WebView2 runtime, which runs on Windows alone: it fetches pages and shows their links.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Status = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment {
        /// <summary>
        /// The real CreateAsync throws WebView2RuntimeNotFoundException when no WebView2 runtime is
        /// installed; this stub never throws it and always completes with a new environment.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            // A profile folder that can't be made fails the setup.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        /// <summary>
        /// The user agent starts as this fixed string, where the real runtime reports the user
        /// agent of the installed browser.
        /// </summary>
        public string UserAgent = "Mozilla/5.0 (Windows NT 10.0) Chrome/120.0 Edg/120.0";
        public bool AreDevToolsEnabled = true, IsStatusBarEnabled = true, IsWebMessageEnabled = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool IsUserInitiated, Cancel; }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; public Status WebErrorStatus; }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool IsUserInitiated, Handled; }

    public class CoreWebView2 {
        private readonly Control view;
        internal CoreWebView2(Control view) { this.view = view; }

        public readonly CoreWebView2Settings Settings = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        // There is no script engine: the script never runs.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult("");

        public void Navigate(string uri) => Go(new Uri(uri), false);

        private async void Go(Uri uri, bool user) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri, IsUserInitiated = user };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Complete(Status.OperationCanceled); return; }
            string html;
            try {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.UserAgent = Settings.UserAgent;
                request.AllowAutoRedirect = false;
                using (var response = (HttpWebResponse)await request.GetResponseAsync()) {
                    var location = response.Headers["Location"];
                    // A redirect is a navigation of its own, which the handlers may cancel.
                    if ((int)response.StatusCode / 100 == 3 && location != null) { Go(new Uri(uri, location), false); return; }
                    html = await new StreamReader(response.GetResponseStream()).ReadToEndAsync();
                }
            } catch (Exception ex) {
                Complete((ex as WebException)?.Status == WebExceptionStatus.ConnectFailure ? Status.CannotConnect : Status.Unknown);
                return;
            }
            // The page's links stand in for it: a click is the user's navigation, or a popup
            // request for target="_blank", which opens nothing when left unhandled.
            view.Controls.Clear();
            foreach (Match a in Regex.Matches(html, "<a ([^>]*)>(.*?)</a>")) {
                var target = new Uri(uri, Regex.Match(a.Groups[1].Value, "href=.([^\"']*)").Groups[1].Value);
                var popup = a.Groups[1].Value.Contains("_blank");
                var link = new LinkLabel { Text = a.Groups[2].Value, AutoSize = true };
                link.LinkClicked += (_, __) => {
                    if (popup) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target.AbsoluteUri, IsUserInitiated = true });
                    else Go(target, true);
                };
                view.Controls.Add(link);
            }
            Complete(null);
        }

        private void Complete(Status? failure) =>
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = failure == null, WebErrorStatus = failure ?? 0 });
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : FlowLayoutPanel {
        public CoreWebView2 CoreWebView2;

        /// <summary>
        /// The environment argument is ignored here. The real control initializes its CoreWebView2
        /// from the given environment, or from a default one when it is null.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) => Task.FromResult(CoreWebView2 = new CoreWebView2(this));
    }
}
