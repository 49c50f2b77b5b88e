/*
 * Checks what startup sets up: the desktop page and window and tray titles, the hidden init panel,
 * the browser handlers for certificates, passwords and permissions, the spell checker's
 * dictionary, and the local-storage marker. It also checks start settings for the hot key and
 * auto-update, and that both log files are written to Downloads and cleared at each start.
 */
using DotNetBrowser.Browser.Dialogs.Handlers;
using DotNetBrowser.Passwords.Handlers;
using DotNetBrowser.Permissions.Handlers;
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static PelnoMex.Tests.App;

namespace PelnoMex.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_LoadsDesktopPage_TitlesWindowAndTray_SetsUpEngine()
        {
            var form = Start(fresh: true);
            Assert.Equal("Client Portal - Desktop", form.browser.Title);
            Assert.Equal("CLIENT PORTAL", Ui(() => form.Text));
            Assert.Equal("Client Portal", form.notifyIcon1.Text);
            Assert.False(Ui(() => ((System.Windows.Forms.Control)Field(form, "pnlInit")).Visible));
            // Certificate requests are cancelled and passwords are never saved.
            Assert.True(form.browser.SelectCertificateHandler.Handle(new SelectCertificateParameters()).IsCancelled);
            Assert.Equal(SavePasswordResponse.NeverSave, form.browser.Passwords.SavePasswordHandler.Handle(new SavePasswordParameters()));
            var permissions = form.engine.Profiles.Default.Permissions.RequestPermissionHandler;
            Assert.True(permissions.Handle(new RequestPermissionParameters { Url = Portal + "/desktop" }).IsGranted);
            // Permissions are granted only to the portal's own origin; the same server reached as
            // localhost is a different origin and is refused.
            Assert.False(permissions.Handle(new RequestPermissionParameters { Url = Portal.Replace("127.0.0.1", "localhost") + "/desktop" }).IsGranted);
            Assert.Equal(new[] { "en-US" }, form.engine.Profiles.Default.SpellChecker.DictionaryNames);
            // The page's local storage marks it as opened from the desktop program.
            Assert.Equal("pcapplication", form.browser.MainFrame.LocalStorage["source"]);
        }

        [Fact]
        public void StartSettings_HotKeyTextIsTrimmed_NoAutoUpdateHidesCheckForUpdates()
        {
            var form = Start(hotKeys: " Shift+Win+K ", autoUpdate: "false");
            Assert.False(Ui(() => MenuItem("checkForUpdatesToolStripMenuItem").Available));
            Ui(() => form.Hide());
            // 0x0312 is the Win32 WM_HOTKEY message; lParam carries the key K in the high word and
            // modifiers 12 (Shift 4 + Win 8) in the low word, matching the trimmed " Shift+Win+K
            // ".
            var hotKey = Message.Create(IntPtr.Zero, 0x0312, (IntPtr)1, (IntPtr)(((int)Keys.K << 16) | 12));
            // The message goes straight to the hook's private window, and the hidden form shows.
            Ui(() => Call(Field(Field(form, "hook"), "window"), "WndProc", hotKey));
            Assert.True(Ui(() => form.Visible));
        }

        [Fact]
        public void Logging_WritesBothLogsInDownloads_ClearedAtStart()
        {
            // The old-run contents are written with the program stopped, so the start under test
            // must replace them.
            Quit();
            Directory.CreateDirectory(Downloads);
            File.WriteAllText(Path.Combine(Downloads, "clientlogging.log"), "old run");
            File.WriteAllText(Path.Combine(Downloads, "clientbrowser.log"), "old run");
            Start(fresh: true);
            var log = File.ReadAllText(Path.Combine(Downloads, "clientlogging.log"));
            Assert.StartsWith("PelnoMex Desktop Application start", log);
            Assert.Contains("Initializing portal", log);
            WaitFor(() => File.ReadAllText(Path.Combine(Downloads, "clientbrowser.log")).Contains(Portal + "/desktop"));
            Assert.DoesNotContain("old run", File.ReadAllText(Path.Combine(Downloads, "clientbrowser.log")));

            Start(fresh: true, logging: "false");
            // With logging off, clientlogging.log is either absent or has no line about the
            // portal.
            Assert.False(File.Exists(Path.Combine(Downloads, "clientlogging.log")) && File.ReadAllText(Path.Combine(Downloads, "clientlogging.log")).Contains(Portal));
        }
    }
}
