using System.Threading;

namespace PelnoMex.TrayIcon
{
    /// <summary>
    /// Holds the UI thread's SynchronizationContext (set by MainForm).
    /// </summary>
    public class WinFormsUIContext
    {
        public static WinFormsUIContext Instance { get; } = new WinFormsUIContext();

        public SynchronizationContext Value { get; set; }
    }
}
