using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelnoMex.TrayIcon
{
    [Flags]
    public enum ModifierKeys : uint
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }

    public class KeyHookPressedEventArgs : EventArgs
    {
        public KeyHookPressedEventArgs(ModifierKeys modifier, Keys key)
        {
            Modifier = modifier;
            Key = key;
        }

        public ModifierKeys Modifier { get; }
        public Keys Key { get; }
    }

    /// <summary>
    /// A global hotkey: registered for a hidden window, whose WM_HOTKEY raises KeyPressed.
    /// </summary>
    public sealed class KeyboardHook : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private readonly HotKeyWindow window = new HotKeyWindow();
        private int currentId;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        public KeyboardHook()
        {
            window.HotKey += (sender, e) => KeyPressed?.Invoke(this, e);
        }

        public event EventHandler<KeyHookPressedEventArgs> KeyPressed;

        public void RegisterHotKey(ModifierKeys modifier, Keys key)
        {
            currentId++;
            RegisterHotKey(window.Handle, currentId, (uint)modifier, (uint)key);
        }

        public void Dispose()
        {
            for (int id = currentId; id > 0; id--)
            {
                UnregisterHotKey(window.Handle, id);
            }
            window.DestroyHandle();
        }

        private class HotKeyWindow : NativeWindow
        {
            public HotKeyWindow()
            {
                CreateHandle(new CreateParams { Caption = "" });
            }

            public event EventHandler<KeyHookPressedEventArgs> HotKey;

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == WM_HOTKEY)
                {
                    var lParam = (long)m.LParam;
                    HotKey?.Invoke(this, new KeyHookPressedEventArgs((ModifierKeys)(lParam & 0xFFFF), (Keys)((lParam >> 16) & 0xFFFF)));
                }
            }
        }
    }
}
