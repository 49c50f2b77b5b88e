// Stand-in for the DotNetBrowser Chromium engine (not served here; see README): the engine, its
// options and its default profile. It keeps the options it is given and checks no licence key.
using DotNetBrowser.Browser;
using DotNetBrowser.Downloads;
using DotNetBrowser.Handlers;
using DotNetBrowser.Permissions.Handlers;
using DotNetBrowser.SpellCheck;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace DotNetBrowser.Engine
{
    public enum RenderingMode
    {
        HardwareAccelerated,
        OffScreen
    }

    [Flags]
    public enum ProprietaryFeatures
    {
        None = 0,
        H264 = 1,
        Aac = 2
    }

    public class EngineOptions
    {
        public RenderingMode RenderingMode { get; private set; }
        public ProprietaryFeatures ProprietaryFeatures { get; private set; }
        public string LicenseKey { get; private set; }
        public IReadOnlyList<string> ChromiumSwitches { get; private set; }
        public bool SandboxDisabled { get; private set; }
        public string UserDataDirectory { get; private set; }

        public class Builder
        {
            public RenderingMode RenderingMode { get; set; }
            public ProprietaryFeatures ProprietaryFeatures { get; set; }
            public string LicenseKey { get; set; }
            public List<string> ChromiumSwitches { get; } = new List<string>();
            public bool SandboxDisabled { get; set; }
            public string UserDataDirectory { get; set; }

            public EngineOptions Build()
            {
                return new EngineOptions
                {
                    RenderingMode = RenderingMode,
                    ProprietaryFeatures = ProprietaryFeatures,
                    LicenseKey = LicenseKey,
                    ChromiumSwitches = ChromiumSwitches.ToArray(),
                    SandboxDisabled = SandboxDisabled,
                    UserDataDirectory = UserDataDirectory
                };
            }
        }
    }

    public interface IEngine : IDisposable
    {
        EngineOptions Options { get; }
        Profiles Profiles { get; }
        IBrowser CreateBrowser();
    }

    public static class EngineFactory
    {
        /// <summary>
        /// Only creates the user data directory when one is given and wraps the options, starting
        /// no Chromium process, unlike DotNetBrowser, whose factory launches the engine's Chromium
        /// process here.
        /// </summary>
        public static IEngine Create(EngineOptions options)
        {
            if (!string.IsNullOrEmpty(options.UserDataDirectory))
            {
                Directory.CreateDirectory(options.UserDataDirectory);
            }
            return new Engine(options);
        }
    }

    internal class Engine : IEngine
    {
        private readonly List<IBrowser> browsers = new List<IBrowser>();

        public Engine(EngineOptions options)
        {
            Options = options;
        }

        public EngineOptions Options { get; }
        public Profiles Profiles { get; } = new Profiles();

        public IBrowser CreateBrowser()
        {
            var browser = new ChromiumBrowser(this);
            lock (browsers)
            {
                browsers.Add(browser);
            }
            return browser;
        }

        public void Dispose()
        {
            lock (browsers)
            {
                browsers.ForEach(b => b.Dispose());
                browsers.Clear();
            }
        }
    }

    public class Profiles
    {
        public Profile Default { get; } = new Profile();
    }

    public class Profile
    {
        public HttpCache HttpCache { get; } = new HttpCache();
        public CookieStore CookieStore { get; } = new CookieStore();
        public Permissions Permissions { get; } = new Permissions();
        public SpellChecker SpellChecker { get; } = new SpellChecker();
        public IDownloads Downloads { get; } = new DownloadList();
    }

    /// <summary>
    /// The pages fetched by this profile, by URL; history moves read them from here.
    /// </summary>
    public class HttpCache
    {
        private readonly Dictionary<string, string> pages = new Dictionary<string, string>();

        public int Count
        {
            get { lock (pages) return pages.Count; }
        }

        public Task Clear()
        {
            return Task.Run(() =>
            {
                lock (pages)
                {
                    pages.Clear();
                }
            });
        }

        internal void Store(string url, string html)
        {
            lock (pages)
            {
                pages[url] = html;
            }
        }

        internal string Find(string url)
        {
            lock (pages)
            {
                return pages.TryGetValue(url, out var html) ? html : null;
            }
        }
    }

    public class CookieStore
    {
        public CookieContainer Cookies { get; private set; } = new CookieContainer();

        public void DeleteAllCookies()
        {
            Cookies = new CookieContainer();
        }
    }

    public class Permissions
    {
        public IHandler<RequestPermissionParameters, RequestPermissionResponse> RequestPermissionHandler { get; set; }
    }
}

namespace DotNetBrowser.Logging
{
    public class LoggerProvider
    {
        public static LoggerProvider Instance { get; } = new LoggerProvider();

        public SourceLevels Level { get; set; } = SourceLevels.Off;
        public bool FileLoggingEnabled { get; set; }
        public string OutputFile { get; set; }

        internal void Write(string message)
        {
            if (FileLoggingEnabled && !string.IsNullOrEmpty(OutputFile) && Level != SourceLevels.Off)
            {
                lock (this)
                {
                    File.AppendAllText(OutputFile, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
                }
            }
        }
    }
}
