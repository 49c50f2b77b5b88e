// Stand-in for the DotNetBrowser Chromium engine (not served here; see README): handlers, their
// parameters and responses, geometry and keyboard types, written from the program's calls.
using DotNetBrowser.Browser;
using DotNetBrowser.Downloads;
using DotNetBrowser.Frames;
using DotNetBrowser.Geometry;
using DotNetBrowser.SpellCheck;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DotNetBrowser.Handlers
{
    public interface IHandler<TParameters>
    {
        void Handle(TParameters parameters);
    }

    public interface IHandler<TParameters, TResponse>
    {
        TResponse Handle(TParameters parameters);
    }

    public class Handler<TParameters> : IHandler<TParameters>
    {
        private readonly Action<TParameters> handle;

        public Handler(Action<TParameters> handle)
        {
            this.handle = handle;
        }

        public void Handle(TParameters parameters)
        {
            handle(parameters);
        }
    }

    public class Handler<TParameters, TResponse> : IHandler<TParameters, TResponse>
    {
        private readonly Func<TParameters, TResponse> handle;

        public Handler(Func<TParameters, TResponse> handle)
        {
            this.handle = handle;
        }

        public TResponse Handle(TParameters parameters)
        {
            return handle(parameters);
        }
    }

    public class AsyncHandler<TParameters, TResponse> : Handler<TParameters, Task<TResponse>>
    {
        public AsyncHandler(Func<TParameters, Task<TResponse>> handle) : base(handle)
        {
        }
    }
}

namespace DotNetBrowser.Geometry
{
    public struct Point
    {
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }
    }

    public struct Size
    {
        public Size(uint width, uint height)
        {
            Width = width;
            Height = height;
        }

        public uint Width { get; }
        public uint Height { get; }
    }

    public struct Rectangle
    {
        public Rectangle(Point origin, Size size)
        {
            Origin = origin;
            Size = size;
        }

        public Point Origin { get; }
        public Size Size { get; }
        public bool IsEmpty => Size.Width == 0 || Size.Height == 0;
    }
}

namespace DotNetBrowser.Browser.Dialogs.Handlers
{
    public class SelectCertificateParameters
    {
    }

    public class SelectCertificateResponse
    {
        public bool IsCancelled { get; private set; }

        public static SelectCertificateResponse Cancel()
        {
            return new SelectCertificateResponse { IsCancelled = true };
        }
    }
}

namespace DotNetBrowser.Passwords.Handlers
{
    public class SavePasswordParameters
    {
    }

    public enum SavePasswordResponse
    {
        Save,
        NeverSave
    }
}

namespace DotNetBrowser.Permissions.Handlers
{
    public class RequestPermissionParameters
    {
        public string Url { get; set; }
    }

    public class RequestPermissionResponse
    {
        public bool IsGranted { get; private set; }

        public static RequestPermissionResponse Grant()
        {
            return new RequestPermissionResponse { IsGranted = true };
        }

        public static RequestPermissionResponse Deny()
        {
            return new RequestPermissionResponse();
        }
    }
}

namespace DotNetBrowser.Navigation.Handlers
{
    public class StartNavigationParameters
    {
        public string Url { get; set; }
    }

    public class StartNavigationResponse
    {
        public bool IsIgnored { get; private set; }

        public static StartNavigationResponse Start()
        {
            return new StartNavigationResponse();
        }

        public static StartNavigationResponse Ignore()
        {
            return new StartNavigationResponse { IsIgnored = true };
        }
    }
}

namespace DotNetBrowser.Navigation.Events
{
    public class NavigationStartedEventArgs : EventArgs
    {
        public IBrowser Browser { get; set; }
        public string Url { get; set; }
    }
}

namespace DotNetBrowser.Browser.Events
{
    public class TitleChangedEventArgs : EventArgs
    {
        public string Title { get; set; }
    }
}

namespace DotNetBrowser.Browser.FullScreen.Events
{
    public class FullScreenEventArgs : EventArgs
    {
    }
}

namespace DotNetBrowser.Browser.Handlers
{
    public class CreatePopupParameters
    {
        public IBrowser Browser { get; set; }
        public string TargetUrl { get; set; }
    }

    public class CreatePopupResponse
    {
        public bool IsSuppressed { get; private set; }

        public static CreatePopupResponse Create()
        {
            return new CreatePopupResponse();
        }

        public static CreatePopupResponse Suppress()
        {
            return new CreatePopupResponse { IsSuppressed = true };
        }
    }

    public class OpenPopupParameters
    {
        public IBrowser PopupBrowser { get; set; }
        public Rectangle Rectangle { get; set; }
    }

    public class ShowContextMenuParameters
    {
        public string SelectedText { get; set; }
        public SpellCheckMenu SpellCheckMenu { get; set; }
        public Point Location { get; set; }
    }

    public class ShowContextMenuResponse
    {
        public static ShowContextMenuResponse Close()
        {
            return new ShowContextMenuResponse();
        }
    }

    public class InjectJsParameters
    {
        public IFrame Frame { get; set; }
    }
}

namespace DotNetBrowser.SpellCheck
{
    public class SpellCheckMenu
    {
        public string MisspelledWord { get; set; }
        public IEnumerable<string> DictionarySuggestions { get; set; }
        public string AddToDictionaryMenuItemText { get; set; }
    }

    public class SpellChecker
    {
        public IEnumerable<string> DictionaryNames { get; set; } = new List<string>();
        public ISet<string> CustomDictionary { get; } = new HashSet<string>();
    }
}

namespace DotNetBrowser.Downloads.Handlers
{
    public class StartDownloadParameters
    {
        public IDownload Download { get; set; }
    }

    public class StartDownloadResponse
    {
        public string TargetPath { get; private set; }

        public static StartDownloadResponse DownloadTo(string path)
        {
            return new StartDownloadResponse { TargetPath = path };
        }
    }
}

namespace DotNetBrowser.Input.Keyboard.Events
{
    public enum KeyCode
    {
        F1 = 0x70
    }

    public class KeyboardEventArgs : EventArgs
    {
        public KeyCode VirtualKey { get; set; }
    }

    public class KeyPressedEventArgs : KeyboardEventArgs
    {
    }

    public class KeyTypedEventArgs : KeyboardEventArgs
    {
    }

    public class KeyReleasedEventArgs : KeyboardEventArgs
    {
    }
}

namespace DotNetBrowser.Input.Keyboard
{
    /// <summary>
    /// A key event sent into the page; the page's listeners get it.
    /// </summary>
    public class KeyboardEvent<TEventArgs>
    {
        public event EventHandler<TEventArgs> Received;

        /// <summary>
        /// Only calls the handlers subscribed to Received in this process and dispatches nothing to
        /// a page, unlike DotNetBrowser, which forwards a raised key event to Chromium.
        /// </summary>
        public void Raise(TEventArgs args)
        {
            Received?.Invoke(this, args);
        }
    }

    public class Keyboard
    {
        public KeyboardEvent<Events.KeyPressedEventArgs> KeyPressed { get; } = new KeyboardEvent<Events.KeyPressedEventArgs>();
        public KeyboardEvent<Events.KeyTypedEventArgs> KeyTyped { get; } = new KeyboardEvent<Events.KeyTypedEventArgs>();
        public KeyboardEvent<Events.KeyReleasedEventArgs> KeyReleased { get; } = new KeyboardEvent<Events.KeyReleasedEventArgs>();
    }
}
