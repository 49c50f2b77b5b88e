// Stand-in for the DotNetBrowser Chromium engine (not served here; see README): a browser that fetches
// pages over HTTP, keeps their history, titles, local storage and window object, hands attachments to
// the download handler and injects the page's JavaScript objects. It renders nothing and runs no scripts.
using DotNetBrowser.Browser;
using DotNetBrowser.Browser.Dialogs.Handlers;
using DotNetBrowser.Browser.Events;
using DotNetBrowser.Browser.FullScreen;
using DotNetBrowser.Browser.FullScreen.Events;
using DotNetBrowser.Browser.Handlers;
using DotNetBrowser.Downloads;
using DotNetBrowser.Downloads.Handlers;
using DotNetBrowser.Engine;
using DotNetBrowser.Frames;
using DotNetBrowser.Handlers;
using DotNetBrowser.Input.Keyboard;
using DotNetBrowser.Js;
using DotNetBrowser.Logging;
using DotNetBrowser.Navigation;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Navigation.Handlers;
using DotNetBrowser.Passwords.Handlers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DotNetBrowser.Browser
{
    public class BrowserSettings
    {
        public bool LocalStorageEnabled { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool AllowJavaScriptAccessClipboard { get; set; }
    }

    public class Passwords
    {
        public IHandler<SavePasswordParameters, SavePasswordResponse> SavePasswordHandler { get; set; }
    }

    public interface IBrowser : IDisposable
    {
        BrowserSettings Settings { get; }
        Passwords Passwords { get; }
        FullScreenState FullScreen { get; }
        Keyboard Keyboard { get; }
        Navigation.Navigation Navigation { get; }
        IFrame MainFrame { get; }
        IEngine Engine { get; }
        string Url { get; }
        string Title { get; }
        string SelectedText { get; set; }
        bool IsDisposed { get; }
        IHandler<SelectCertificateParameters, SelectCertificateResponse> SelectCertificateHandler { get; set; }
        IHandler<CreatePopupParameters, CreatePopupResponse> CreatePopupHandler { get; set; }
        IHandler<OpenPopupParameters> OpenPopupHandler { get; set; }
        IHandler<ShowContextMenuParameters, Task<ShowContextMenuResponse>> ShowContextMenuHandler { get; set; }
        IHandler<StartDownloadParameters, StartDownloadResponse> StartDownloadHandler { get; set; }
        IHandler<InjectJsParameters> InjectJsHandler { get; set; }
        event EventHandler<TitleChangedEventArgs> TitleChanged;
        event EventHandler Disposed;
        void ReplaceMisspelledWord(string word);
    }

    internal class ChromiumBrowser : IBrowser
    {
        private readonly Engine.Engine engine;
        private readonly Frame frame;

        public ChromiumBrowser(Engine.Engine engine)
        {
            this.engine = engine;
            frame = new Frame(this);
            Navigation = new Navigation.Navigation(this);
        }

        public BrowserSettings Settings { get; } = new BrowserSettings();
        public Passwords Passwords { get; } = new Passwords();
        public FullScreenState FullScreen { get; } = new FullScreenState();
        public Keyboard Keyboard { get; } = new Keyboard();
        public Navigation.Navigation Navigation { get; }
        public IFrame MainFrame => frame;
        public IEngine Engine => engine;
        public string Url { get; private set; } = "about:blank";
        public string Title { get; private set; } = "";
        public string SelectedText { get; set; }
        public bool IsDisposed { get; private set; }
        public IHandler<SelectCertificateParameters, SelectCertificateResponse> SelectCertificateHandler { get; set; }
        public IHandler<CreatePopupParameters, CreatePopupResponse> CreatePopupHandler { get; set; }
        public IHandler<OpenPopupParameters> OpenPopupHandler { get; set; }
        public IHandler<ShowContextMenuParameters, Task<ShowContextMenuResponse>> ShowContextMenuHandler { get; set; }
        public IHandler<StartDownloadParameters, StartDownloadResponse> StartDownloadHandler { get; set; }
        public IHandler<InjectJsParameters> InjectJsHandler { get; set; }
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        public event EventHandler Disposed;

        public void ReplaceMisspelledWord(string word)
        {
            SelectedText = word;
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                Disposed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Fetches a URL: an attachment becomes a download, anything else the page shown in the main frame.
        /// </summary>
        internal bool Fetch(string url, bool fromCache)
        {
            var profile = engine.Profiles.Default;
            string html = fromCache ? profile.HttpCache.Find(url) : null;
            if (html == null)
            {
                HttpWebResponse response = null;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.CookieContainer = profile.CookieStore.Cookies;
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    response = (HttpWebResponse)e.Response;
                }
                catch (Exception e)
                {
                    html = "<title>" + WebUtility.HtmlEncode(e.Message) + "</title>";
                }
                if (response != null)
                {
                    using (response)
                    using (var body = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(body);
                        var disposition = response.Headers["Content-Disposition"];
                        if (disposition != null && disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
                        {
                            StartDownload(url, new ContentDisposition(disposition).FileName, body.ToArray());
                            return false;
                        }
                        html = Encoding.UTF8.GetString(body.ToArray());
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            profile.HttpCache.Store(url, html);
                        }
                    }
                }
            }
            var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Url = url;
            Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : url;
            frame.NewPage(url);
            LoggerProvider.Instance.Write("Page loaded: " + url);
            TitleChanged?.Invoke(this, new TitleChangedEventArgs { Title = Title });
            InjectJsHandler?.Handle(new InjectJsParameters { Frame = frame });
            return true;
        }

        private void StartDownload(string url, string fileName, byte[] data)
        {
            var download = new Download(new DownloadInfo { SuggestedFileName = fileName, Url = url });
            var response = StartDownloadHandler?.Handle(new StartDownloadParameters { Download = download });
            if (!string.IsNullOrEmpty(response?.TargetPath))
            {
                File.WriteAllBytes(response.TargetPath, data);
                ((DownloadList)engine.Profiles.Default.Downloads).Add(download);
                LoggerProvider.Instance.Write("Download finished: " + url + " -> " + response.TargetPath);
                download.Finish();
            }
        }
    }
}

namespace DotNetBrowser.Browser.FullScreen
{
    public class FullScreenState
    {
        public event EventHandler<FullScreenEventArgs> Entered;
        public event EventHandler<FullScreenEventArgs> Exited;

        /// <summary>
        /// The page asks for full screen (true) or leaves it (false).
        /// </summary>
        public void Request(bool enter)
        {
            (enter ? Entered : Exited)?.Invoke(this, new FullScreenEventArgs());
        }
    }
}

namespace DotNetBrowser.Navigation
{
    public class Navigation
    {
        private readonly ChromiumBrowser browser;
        private readonly List<string> entries = new List<string>();
        private int current = -1;

        internal Navigation(ChromiumBrowser browser)
        {
            this.browser = browser;
        }

        public IHandler<StartNavigationParameters, StartNavigationResponse> StartNavigationHandler { get; set; }
        public event EventHandler<NavigationStartedEventArgs> NavigationStarted;

        public int EntryCount
        {
            get { lock (entries) return entries.Count; }
        }

        public bool CanGoBack()
        {
            lock (entries) return current > 0;
        }

        public bool CanGoForward()
        {
            lock (entries) return current < entries.Count - 1;
        }

        public void GoBack()
        {
            Move(-1);
        }

        public void GoForward()
        {
            Move(1);
        }

        /// <summary>
        /// Removes a history entry; the current one can't be removed.
        /// </summary>
        public void RemoveEntryAt(int index)
        {
            lock (entries)
            {
                if (index != current && index >= 0 && index < entries.Count)
                {
                    entries.RemoveAt(index);
                    if (index < current)
                    {
                        current--;
                    }
                }
            }
        }

        /// <summary>
        /// Starts loading a URL off the calling thread, as the engine does.
        /// </summary>
        public void LoadUrl(string url)
        {
            Task.Run(() => Load(url, null));
        }

        private void Move(int step)
        {
            string url;
            lock (entries)
            {
                int target = current + step;
                if (target < 0 || target >= entries.Count)
                {
                    return;
                }
                url = entries[target];
            }
            Task.Run(() => Load(url, step));
        }

        private void Load(string url, int? step)
        {
            if (browser.IsDisposed || StartNavigationHandler?.Handle(new StartNavigationParameters { Url = url }).IsIgnored == true)
            {
                return;
            }
            NavigationStarted?.Invoke(this, new NavigationStartedEventArgs { Browser = browser, Url = url });
            LoggerProvider.Instance.Write("Navigation started: " + url);
            lock (entries)
            {
                if (step.HasValue)
                {
                    current += step.Value;
                }
            }
            if (browser.Fetch(url, step.HasValue) && !step.HasValue)
            {
                lock (entries)
                {
                    entries.RemoveRange(current + 1, entries.Count - current - 1);
                    entries.Add(url);
                    current = entries.Count - 1;
                }
            }
        }
    }
}

namespace DotNetBrowser.Frames
{
    public interface IFrame
    {
        IDictionary<string, string> LocalStorage { get; }
        bool IsDisposed { get; }
        Task<T> ExecuteJavaScript<T>(string code);
        void LoadUrl(string url);
    }

    internal class Frame : IFrame
    {
        private readonly ChromiumBrowser browser;
        private string url = "about:blank";
        private IJsObject window = new JsObject();

        public Frame(ChromiumBrowser browser)
        {
            this.browser = browser;
        }

        public IDictionary<string, string> LocalStorage { get; } = new Dictionary<string, string>();
        public bool IsDisposed => browser.IsDisposed;

        internal void NewPage(string pageUrl)
        {
            url = pageUrl;
            window = new JsObject();
        }

        /// <summary>
        /// Answers the two scripts that the program runs; the stand-in runs no other script.
        /// </summary>
        public Task<T> ExecuteJavaScript<T>(string code)
        {
            switch (code)
            {
                case "window.location.origin":
                    var uri = new Uri(url);
                    return Task.FromResult((T)(object)(uri.IsFile ? "null" : uri.GetLeftPart(UriPartial.Authority)));
                case "window":
                    return Task.FromResult((T)window);
                default:
                    throw new NotSupportedException("The stand-in renderer runs no scripts: " + code);
            }
        }

        public void LoadUrl(string pageUrl)
        {
            browser.Navigation.LoadUrl(pageUrl);
        }
    }
}

namespace DotNetBrowser.Js
{
    public interface IJsObject
    {
        JsObjectProperties Properties { get; }
    }

    internal class JsObject : IJsObject
    {
        public JsObjectProperties Properties { get; } = new JsObjectProperties();
    }

    public class JsObjectProperties
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string name]
        {
            get
            {
                lock (values) return values.TryGetValue(name, out var value) ? value : null;
            }
            set
            {
                lock (values) values[name] = value;
            }
        }
    }
}

namespace DotNetBrowser.Downloads
{
    public class DownloadInfo
    {
        public string SuggestedFileName { get; set; }
        public string Url { get; set; }
    }

    public class DownloadFinishedEventArgs : EventArgs
    {
        public IDownload Download { get; set; }
    }

    public interface IDownload
    {
        DownloadInfo Info { get; }
        event EventHandler<DownloadFinishedEventArgs> Finished;
    }

    public interface IDownloads : IEnumerable<IDownload>
    {
    }

    internal class Download : IDownload
    {
        public Download(DownloadInfo info)
        {
            Info = info;
        }

        public DownloadInfo Info { get; }
        public event EventHandler<DownloadFinishedEventArgs> Finished;

        internal void Finish()
        {
            Finished?.Invoke(this, new DownloadFinishedEventArgs { Download = this });
        }
    }

    internal class DownloadList : List<IDownload>, IDownloads
    {
    }
}
