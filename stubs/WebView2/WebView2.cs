// Stand-in for the managed face of the WebView2 package, for systems where its browser runtime
// does not exist; on Windows the real package is used. Navigate loads pages for real over HTTP and
// raises the navigation events on the UI thread, but nothing is rendered and no page script runs:
// NewWindowRequested is never raised and WebView2RuntimeNotFoundException is never thrown.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        // As the runtime does, the user data folder is made here, so a folder that can't be made fails here.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly Control host;
        internal CoreWebView2(Control host) { this.host = host; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable 67 // no page script runs here to ask for a window
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            // As a browser does, the handlers see the URL in its normal form: http://h:p becomes http://h:p/.
            uri = new Uri(uri).AbsoluteUri;
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) Completed(false);
            else ThreadPool.QueueUserWorkItem(_ => Load(uri));
        }

        void Load(string uri)
        {
            int status = 0;
            string location = null, page = null;
            try
            {
                var request = (HttpWebRequest) WebRequest.Create(uri);
                // A redirect is a navigation of its own, which the handlers may cancel.
                request.AllowAutoRedirect = false;
                HttpWebResponse response;
                try { response = (HttpWebResponse) request.GetResponse(); }
                catch (WebException e) when (e.Response != null) { response = (HttpWebResponse) e.Response; }
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    status = (int) response.StatusCode;
                    location = response.Headers["Location"];
                    page = reader.ReadToEnd();
                }
            }
            catch (Exception) { } // no answer, or a broken one: the navigation fails
            host.BeginInvoke((Action) (() =>
            {
                if (status >= 300 && status < 400 && location != null)
                {
                    Navigate(new Uri(new Uri(uri), location).AbsoluteUri);
                    return;
                }
                if (page != null)
                {
                    var title = Regex.Match(page, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : uri;
                }
                Completed(status > 0 && status < 400);
            }));
        }

        void Completed(bool success)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        // With nothing rendered, the page's place shows this colour.
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
