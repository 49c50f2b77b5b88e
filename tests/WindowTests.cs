/*
 * Drives the main form's window features: help and hot keys, deep links passed from a second
 * start, update checks, the About box, the web-app link, screen capture, popups, downloads, mailto
 * links, the spell-check menu, full screen, the view menu and the tray. Private event handlers are
 * reached by name through Call, and Handler defers them through Later so the test thread can
 * answer the modal dialogs they open with Answer. Values changed on _environment are set back by
 * the end of each test.
 */
using DotNetBrowser.Browser.Handlers;
using DotNetBrowser.Geometry;
using DotNetBrowser.SpellCheck;
using DotNetBrowser.WinForms;
using PelnoMex.TrayIcon;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static PelnoMex.Tests.App;

namespace PelnoMex.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// The handler gets a null sender and EventArgs.Empty unless other args are given; running
        /// it through Later leaves the test free to call Answer for any dialog it shows.
        /// </summary>
        private static void Handler(MainForm form, string name, object args = null)
        {
            Later(() => Call(form, name, null, args ?? EventArgs.Empty));
        }

        [Fact]
        public void HelpMenuAndGlobalHotKey_ShowWindowAndPressF1InPage()
        {
            var form = Start();
            int presses = 0;
            // Weights of 1, 10 and 100 make the total show how many times each key event arrived:
            // 111 means F1 was pressed, typed and released once each.
            form.browser.Keyboard.KeyPressed.Received += (s, e) => presses += e.VirtualKey == DotNetBrowser.Input.Keyboard.Events.KeyCode.F1 ? 1 : 0;
            form.browser.Keyboard.KeyTyped.Received += (s, e) => presses += 10;
            form.browser.Keyboard.KeyReleased.Received += (s, e) => presses += 100;
            Ui(() => MenuItem("helpToolStripMenuItem1").PerformClick());
            Assert.Equal(111, presses);

            Ui(() => form.Hide());
            var window = Field(Field(form, "hook"), "window");
            // Same WM_HOTKEY layout with key H and modifiers 3 (Alt 1 + Control 2); it shows the
            // hidden form and sends F1 again, so the total becomes 222.
            var hotKey = Message.Create(IntPtr.Zero, 0x0312, (IntPtr)1, (IntPtr)(((int)Keys.H << 16) | 3));
            Ui(() => Call(window, "WndProc", hotKey));
            Assert.Equal(222, presses);
            Assert.True(Ui(() => form.Visible));
        }

        [Fact]
        public void DeepLinks_LoadPortalPathAndShow_FastpathActsAsHelp()
        {
            var form = Start();
            int presses = 0;
            form.browser.Keyboard.KeyPressed.Received += (s, e) => presses++;
            // The argument is passed as one WM_SHOWPELNOMEX message per UTF-8 byte in lParam,
            // followed by a 0 byte that ends it, the way a second start hands over its argument.
            Action<string> secondStart = argument => Ui(() =>
            {
                foreach (var b in Encoding.UTF8.GetBytes(argument).Concat(new byte[] { 0 }))
                {
                    Call(form, "WndProc", Message.Create(form.Handle, SingleInstance.WM_SHOWPELNOMEX, IntPtr.Zero, (IntPtr)b));
                }
            });
            Ui(() => form.Hide());
            // The deep link's path loads as Portal + "/tickets" and shows the hidden window.
            secondStart("clientportal://Tickets");
            WaitFor(() => form.browser.Url == Portal + "/tickets");
            Assert.True(Ui(() => form.Visible));
            // The fastpath link acts like help; only KeyPressed is counted here, so one F1 gives
            // 1.
            secondStart("clientportal://fastpath");
            Assert.Equal(1, presses);
        }

        [Fact]
        public void CheckForUpdates_DownloadsNewerInstaller_ElseUpToDate()
        {
            var form = Start();
            var update = Path.Combine(Downloads, "ClientPortalUpdate.exe");
            // The old file is removed, so the byte comparison checks this download.
            File.Delete(update);
            Handler(form, "checkForUpdatesToolStripMenuItem_Click");
            Assert.StartsWith("A new version is available.", Answer(DialogResult.OK));
            Assert.StartsWith("Download complete.", Answer(DialogResult.OK));
            // The saved update must match the setup file the test server serves from www/downloads
            // next to the test assembly.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "www", "downloads", "ClientPortalSetup.exe")), File.ReadAllBytes(update));
            // The stand-in installer can't run here: the program reports the installer it started.
            Assert.Equal("Cannot find the application '" + form.downloadsPath + @"\\ClientPortalUpdate.exe'", Answer(DialogResult.OK));

            // A link to a missing file still offers the update, but then reports that the download
            // failed.
            var link = form._environment.DownloadLink;
            form._environment.DownloadLink = Portal + "/downloads/missing.exe";
            Handler(form, "checkForUpdatesToolStripMenuItem_Click");
            Assert.StartsWith("A new version is available.", Answer(DialogResult.OK));
            Assert.Equal("Unable to download the update.", Answer(DialogResult.OK));
            form._environment.DownloadLink = link;

            var version = form._environment.CurrentVersion;
            // When CurrentVersion equals the running ProductVersion, no update is offered.
            form._environment.CurrentVersion = Application.ProductVersion;
            Handler(form, "checkForUpdatesToolStripMenuItem_Click");
            Assert.Equal("The application is up-to-date.", Answer(DialogResult.OK));
            form._environment.CurrentVersion = version;
        }

        [Fact]
        public void About_ShowsDetails_ClosingKeepsRunning_ExitQuits()
        {
            var form = Start();
            Handler(form, "aboutToolStripMenuItem1_Click");
            var about = Window<AboutForm>();
            // The details show the product name, version and machine name.
            var details = Ui(() => about.Controls["lblDetails"].Text);
            Assert.Contains("Client Portal", details);
            Assert.Contains("Version " + Application.ProductVersion, details);
            Assert.Contains(Environment.MachineName, details);
            Ui(() => about.Close());
            WaitFor(() => !Ui(() => about.Visible));
            // Closing the About box leaves the program running; only its Exit button quits it.
            Assert.True(Running);

            Handler(form, "aboutToolStripMenuItem1_Click");
            about = Window<AboutForm>();
            Ui(() => about.Controls.OfType<Button>().Single(b => b.Text == "Exit").PerformClick());
            WaitFor(() => form.browser.IsDisposed && form.isExiting);
        }

        [Fact]
        public void OpenWebApp_StartsAccessLinkOfCompany_NoCompanyIsReported()
        {
            var form = Start();
            Bridge.UpdateToken("token-1");
            form._environment.CompanyId = 1;
            Handler(form, "openWebAppToolStripMenuItem_Click");
            // Mono can't hand a URL to the desktop's browser: the program reports the link it started.
            var started = Answer(DialogResult.OK);
            // The email is escaped (@ becomes %40) and the portal address is passed escaped as
            // url; the link ends with the user type and company id.
            Assert.StartsWith("Cannot find the application '" + Portal + "/access?email=admin%40example.com&url=" + Uri.EscapeDataString(Portal), started);
            Assert.EndsWith("&usertype=2&company=1'", started);

            // A company id of 0 gives no link and a failure message instead.
            form._environment.CompanyId = 0;
            Handler(form, "openWebAppToolStripMenuItem_Click");
            Assert.Equal("Unable to open website.", Answer(DialogResult.OK));
            form._environment.CompanyId = 1;
        }

        [Fact]
        public void ScreenCapture_PutsSelectedRegionOnClipboard()
        {
            var form = Start();
            // The clipboard is emptied first, so a later image can only come from the capture.
            Ui(() => Clipboard.Clear());
            Handler(form, "screenCaptureToolStripMenuItem_Click");
            Drag(Window<CaptureForm>());
            // Mono's clipboard gives no image back to its owner: it can only tell that it holds one.
            WaitFor(() => Ui(() => Clipboard.ContainsImage()));
        }

        [Fact]
        public void Popups_LocalProgramStartsSuppressed_PortalPageOpensSizedWindow()
        {
            var form = Start();
            Environment.SetEnvironmentVariable("Temp", Temp);
            Recorder("popup.sh");
            Recorder("other-site.sh");
            // Started() is read as text; only the part recorded after this point is searched for
            // other-site.sh.
            var startedBefore = Started().Length;
            var otherSite = form.engine.CreateBrowser();
            var otherPage = Portal.Replace("127.0.0.1", "localhost") + "/tickets";
            otherSite.Navigation.LoadUrl(otherPage);
            // The handler is called only after the other browser is on the localhost origin.
            WaitFor(() => otherSite.Url == otherPage);
            // A local program asked for by a page of another origin is neither suppressed nor
            // started.
            Assert.False(form.browser.CreatePopupHandler.Handle(new CreatePopupParameters { Browser = otherSite, TargetUrl = "%Temp%/other-site.sh" }).IsSuppressed);
            otherSite.Dispose();
            // From the portal's own browser, a %Temp% target is started as a local program and the
            // popup is suppressed.
            Assert.True(form.browser.CreatePopupHandler.Handle(new CreatePopupParameters { Browser = form.browser, TargetUrl = "%Temp%/popup.sh" }).IsSuppressed);
            WaitFor(() => Started().Contains(Temp + "/popup.sh"));
            Assert.DoesNotContain("other-site.sh", Started().Substring(startedBefore));
            // A portal page may open as a real popup.
            Assert.False(form.browser.CreatePopupHandler.Handle(new CreatePopupParameters { Browser = form.browser, TargetUrl = Portal + "/tickets" }).IsSuppressed);

            var popup = form.engine.CreateBrowser();
            // The popup opens in a window that holds a BrowserView, with its client area sized to
            // the requested 400 by 300.
            form.browser.OpenPopupHandler.Handle(new OpenPopupParameters { PopupBrowser = popup, Rectangle = new Rectangle(new Point(50, 60), new Size(400, 300)) });
            Form window = null;
            WaitFor(() => (window = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<BrowserView>().Any()))) != null);
            popup.Navigation.LoadUrl(Portal + "/tickets");
            // The window title is "Client Portal - " followed by the page's title.
            WaitFor(() => Ui(() => window.Text) == "Client Portal - Tickets");
            Assert.Equal(new System.Drawing.Size(400, 300), Ui(() => window.ClientSize));
            Ui(() => window.Close());
            // Closing the popup window disposes its browser.
            Assert.True(popup.IsDisposed);
        }

        [Fact]
        public void Download_SavedInDownloadsUnderSuggestedName()
        {
            var form = Start();
            var file = Path.Combine(Downloads, "release-notes.txt");
            File.Delete(file);
            form.browser.Navigation.LoadUrl(Portal + "/downloads/release-notes.txt");
            // The file is saved under its suggested name in Downloads; Cancel only skips opening
            // it.
            Assert.Equal("Download complete for \"release-notes.txt\". Click OK to open, or Cancel to skip.", Answer(DialogResult.Cancel));
            Assert.StartsWith("Client Portal release notes", File.ReadAllText(file));
        }

        [Fact]
        public void Mailto_StartsMailProgram_PageStays()
        {
            var form = Start();
            var url = "mailto:support@example.com";
            Recorder(url);
            // Temp goes first on PATH, next to the recorder prepared for the URL, so the mailto
            // start can be seen in Started().
            Environment.SetEnvironmentVariable("PATH", Temp + ":" + Environment.GetEnvironmentVariable("PATH"));
            var page = form.browser.Url;
            form.browser.MainFrame.LoadUrl(url);
            WaitFor(() => Started().Contains(url));
            // Handing the mailto link to a program leaves the page where it was.
            Assert.Equal(page, form.browser.Url);
        }

        [Fact]
        public void SpellCheckMenu_SuggestionReplacesWord_AddToDictionary()
        {
            var form = Start();
            // Opens the spell-check menu for the selected misspelled word, checks its items, and
            // picks the one whose text is given as a click would; it returns the handler's result.
            Func<string, ShowContextMenuResponse> choose = text =>
            {
                form.browser.SelectedText = "teh";
                var shown = form.browser.ShowContextMenuHandler.Handle(new ShowContextMenuParameters
                {
                    SelectedText = "teh",
                    Location = new Point(100, 100),
                    SpellCheckMenu = new SpellCheckMenu { MisspelledWord = "teh", DictionarySuggestions = new[] { "the", "ten" } }
                });
                // The open menu's tracker, which Mono gives the form, picks the item as a click does.
                object tracker = null;
                Menu menu = null;
                // The open menu is found through the form's non-public ActiveTracker and its
                // TopMenu, whose window must be visible before an item is picked.
                WaitFor(() => Ui(() => (tracker = typeof(Control).GetProperty("ActiveTracker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)) != null
                    && ((Control)Field(menu = (Menu)Field(tracker, "TopMenu"), "Wnd"))?.Visible == true));
                Assert.Equal(new[] { "the", "ten", "Add to Dictionary" }, Ui(() => menu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray()));
                // The final true makes the tracker carry out the item, not just highlight it.
                Ui(() => Call(tracker, "SelectItem", menu, menu.MenuItems.Cast<MenuItem>().Single(m => m.Text == text), true));
                return shown.Result;
            };
            Assert.NotNull(choose("the"));
            // Picking a suggestion replaces the selected word.
            Assert.Equal("the", form.browser.SelectedText);
            Assert.NotNull(choose("Add to Dictionary"));
            // "Add to Dictionary" puts the word in the profile's custom dictionary.
            Assert.Contains("teh", form.engine.Profiles.Default.SpellChecker.CustomDictionary);

            // With no selection no menu opens: the answer comes at once.
            var none = form.browser.ShowContextMenuHandler.Handle(new ShowContextMenuParameters { SelectedText = "", SpellCheckMenu = new SpellCheckMenu { MisspelledWord = "teh" } });
            // With an empty selection no menu opens, so the handler's task completes within the
            // five seconds.
            Assert.True(none.Wait(5000));
        }

        [Fact]
        public void FullScreen_MaximizesWindow_LeavingRestores()
        {
            // Xvfb has no window manager to keep a window's state: read the state the program asked for.
            var form = Start();
            form.browser.FullScreen.Request(true);
            // The private window_state field holds the state the program asked for: Maximized on
            // entering full screen and Normal on leaving it.
            WaitFor(() => (FormWindowState)Field(form, "window_state") == FormWindowState.Maximized);
            form.browser.FullScreen.Request(false);
            WaitFor(() => (FormWindowState)Field(form, "window_state") == FormWindowState.Normal);
        }

        [Fact]
        public void ViewMenu_BackForwardEnabledWhenPossible_RefreshReloadsDesktop_NotificationsToggle()
        {
            var form = Start();
            BridgeTests.SetEnv();
            var view = MenuItem("viewToolStripMenuItem");
            Func<string, bool> enabled = tag =>
            {
                // DropDownOpening sets Back and Forward enabled from the history, so it is raised
                // before each read; items are found by Tag.
                Ui(() => Call(form, "viewToolStripMenuItem_DropDownOpening", null, EventArgs.Empty));
                return Ui(() => view.DropDownItems.Cast<ToolStripItem>().Single(i => (string)i.Tag == tag).Enabled);
            };
            Action<string> click = name => Ui(() => view.DropDownItems[name].PerformClick());
            Assert.False(enabled("back"));
            // Loading a page through the bridge adds a second history entry, which enables Back.
            Bridge.RunItemGo("/tickets");
            WaitFor(() => form.browser.Url == Portal + "/tickets" && form.browser.Navigation.EntryCount == 2);
            Assert.True(enabled("back"));
            Assert.False(enabled("forward"));
            click("__back");
            WaitFor(() => form.browser.Url == Portal + "/desktop");
            Assert.True(enabled("forward"));
            click("__forward");
            WaitFor(() => form.browser.Url == Portal + "/tickets");
            // Refresh loads the desktop page, not the page currently shown.
            click("__refresh");
            WaitFor(() => form.browser.Url == Portal + "/desktop");

            var shown = Ui(() => form.messageForm.Visible);
            // Notifications toggles the message form, so two clicks restore its first state.
            click("__messages");
            Assert.NotEqual(shown, Ui(() => form.messageForm.Visible));
            click("__messages");
            Assert.Equal(shown, Ui(() => form.messageForm.Visible));
        }

        [Fact]
        public void Tray_ClickShows_ClosingHides_ExitAsksThenQuits()
        {
            var form = Start();
            // Closing the main window hides it and keeps the program running.
            Ui(() => form.Close());
            Assert.False(Ui(() => form.Visible));
            // A left click on the tray icon shows the window again.
            Ui(() => Call(form, "notifyIcon1_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.True(Ui(() => form.Visible));

            Handler(form, "exitToolStripMenuItem_Click");
            // Answering No to the exit question keeps the program running; Yes disposes the
            // browser and marks the form as exiting.
            Assert.Equal("Are you sure you want to exit?", Answer(DialogResult.No));
            Assert.True(Running);
            Handler(form, "exitToolStripMenuItem_Click");
            Answer(DialogResult.Yes);
            WaitFor(() => form.browser.IsDisposed && form.isExiting);
        }
    }
}
