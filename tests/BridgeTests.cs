/*
 * Tests the Bridge calls that the portal page makes (SetEnv, UpdateToken, AttachConfig, RunItemGo,
 * NewAlert, CaptureScreenshot and Logout) against a running main form. Each test checks the
 * visible effects: the view menu, tray menu and toolbar, registry values, the message list, the
 * browser's URL, and the ticket records the portal API returns. SetEnv and Messages are shared
 * helpers, and WindowTests also calls SetEnv. Tests that change form settings, such as
 * MessageStyle or IsDiagnostics, put them back in finally so that later tests start from the
 * defaults.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PelnoMex.Common;
using PelnoMex.TrayIcon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static PelnoMex.Tests.App;

namespace PelnoMex.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// Registry key holding the program's per-user values; the tests read UserEmail,
        /// UserDisplay and DesktopVersion after SetEnv, and expect Cache to be an empty string
        /// after Logout.
        /// </summary>
        private const string Key = @"HKEY_CURRENT_USER\SOFTWARE\Tortalia\PelnoMex";

        /// <summary>
        /// The page's SetEnv call: a view link to a portal page, a tray link to a local program and
        /// a tool link to a downloadable file of the portal, with an image.
        /// </summary>
        internal static void SetEnv()
        {
            // Setting Temp lets "%Temp%" in the Report link expand to the tests' Temp folder, so
            // the started command reads Temp + "/report.sh --daily", with the quotes dropped and
            // the argument kept.
            Environment.SetEnvironmentVariable("Temp", Temp);
            // Prepares report.sh, the program named by the Report tray link.
            Recorder("report.sh");
            // Settings reach the bridge as the same JSON the page sends; each link's Text becomes
            // its item name, so tests look items up as DropDownItems["Tickets"] or
            // Items["Report"].
            Bridge.SetEnv(JsonConvert.SerializeObject(new AppEnvironmentSettingsDto
            {
                Token = "token-1",
                CompanyId = 1,
                UserEmail = "user@example.com",
                UserName = "User One",
                DesktopAppLinks = new List<DesktopAppLinkDto>
                {
                    new DesktopAppLinkDto { Text = "Tickets", URL = "/tickets", IsViewLink = true },
                    new DesktopAppLinkDto { Text = "Report", URL = "\"%Temp%/report.sh\" --daily", IsTrayLink = true },
                    new DesktopAppLinkDto { Text = "Release notes", URL = "/downloads/release-notes.txt", ImageUrl = Portal + "/icon.png", IsToolLink = true }
                }
            }));
        }

        /// <summary>
        /// Returns the message list as "level: subject" strings in list order; for example, a
        /// priority-20 alert with subject Disk reads "Error: Disk".
        /// </summary>
        internal static string[] Messages()
        {
            // lstMessages is a private field, so it is fetched by name.
            var list = (ListView)Field(App.Form.messageForm, "lstMessages");
            return Ui(() => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + ": " + i.SubItems[1].Text).ToArray());
        }

        [Fact]
        public void UpdateToken_IsTheBearerOfLaterCalls_AttachConfigPostsEndpointInfo()
        {
            var form = Start();
            // With the token cleared, the first AttachConfig has no bearer, and the portal then
            // holds no endpoint for ticket "refused".
            form._environment.Token = null;
            Bridge.AttachConfig("{ticketId: 'refused', companyId: '1'}");
            Assert.Null(Api("/api/catalog/tickets/refused")["endpoint"]);

            // The new token is used by the next call, so ticket "accepted" gets the machine's
            // endpoint info and the company id as a string.
            Bridge.UpdateToken("token-2");
            Bridge.AttachConfig("{ticketId: 'accepted', companyId: '1'}");
            var ticket = Api("/api/catalog/tickets/accepted");
            Assert.Equal(Environment.MachineName, ticket["endpoint"].ToObject<EndpointBasicInfoDto>().MachineName);
            Assert.Equal("1", (string)ticket["companyId"]);
        }

        [Fact]
        public void SetEnv_FillsMenusAndToolbar_WritesUser_ShowsRecentMessages()
        {
            var form = Start(fresh: true);
            SetEnv();
            // The view link comes first, then "-" for the separator, then the fixed items that are
            // always listed.
            Assert.Equal(new[] { "Tickets", "-", "Downloads", "Back", "Forward", "Notifications", "Refresh" }, Texts(MenuItem("viewToolStripMenuItem").DropDownItems));
            Assert.Equal(new[] { "Report", "-", "Open", "Exit" }, Texts(((ContextMenuStrip)Field(form, "contextMenuStrip1")).Items));
            var tools = (ToolStrip)Field(form, "toolStrip1");
            Assert.Equal(new[] { "Release notes" }, Texts(tools.Items));
            // The tool link's ImageUrl gives its toolbar button an image, and having a tool link
            // makes the toolbar visible.
            Assert.True(Ui(() => tools.Visible && tools.Items[0].Image != null && MenuItem("aboutToolStripMenuItem1").Enabled));
            // A single history entry shows that SetEnv fills the menus without navigating the
            // browser.
            Assert.Equal(1, form.browser.Navigation.EntryCount);
            Assert.Equal("user@example.com", Registry.GetValue(Key, "UserEmail", null));
            Assert.Equal("User One", Registry.GetValue(Key, "UserDisplay", null));
            Assert.Equal(Application.ProductVersion, Registry.GetValue(Key, "DesktopVersion", null));
            // These two messages come from the portal's recent broadcasts and are listed Warning
            // before Info.
            Assert.Equal(new[] { "Warning: Maintenance", "Info: Welcome" }, Messages());

            // ClearMessages runs on the message form's thread through Invoke; the second SetEnv
            // then lists nothing, so cleared messages are not shown again.
            App.Form.messageForm.Invoke(new Action(App.Form.messageForm.ClearMessages));
            SetEnv();
            Assert.Empty(Messages());
        }

        [Fact]
        public void MenuLinks_LoadPortalPages_StartLocalPrograms()
        {
            var form = Start();
            SetEnv();
            // The link's relative URL "/tickets" is loaded against Portal.
            Ui(() => MenuItem("viewToolStripMenuItem").DropDownItems["Tickets"].PerformClick());
            WaitFor(() => form.browser.Url == Portal + "/tickets");
            Ui(() => ((ContextMenuStrip)Field(form, "contextMenuStrip1")).Items["Report"].PerformClick());
            WaitFor(() => Started().Contains(Temp + "/report.sh --daily"));
        }

        [Fact]
        public void RunItemGo_MissingProgramIsReported_PortalLinkWithTokenLeavesTheView()
        {
            var form = Start();
            // RunItemGo shows a modal message box, so it runs on a pool thread while Answer reads
            // the text and closes the box.
            Task.Run(() => Bridge.RunItemGo("\"/nowhere/tool\" -x", true));
            // The quoted path is split from its -x argument, and the message names only the path,
            // without quotes.
            Assert.Equal("Cannot find the application '/nowhere/tool'", Answer(DialogResult.OK));
            // A portal link that carries a token is the system browser's (Mono can't start one here).
            var page = form.browser.Url;
            Task.Run(() => Bridge.RunItemGo(Portal + "/tickets?id=1&token=t"));
            Assert.Equal("Cannot find the application '" + Portal + "/tickets?id=1&token=t'", Answer(DialogResult.OK));
            // A portal URL that carries token= goes to the system browser, so the view keeps its
            // page.
            Assert.Equal(page, form.browser.Url);
        }

        [Fact]
        public void NewAlert_ListStyle_ShowsMessageWithPriority_ClickOpensItsUrl()
        {
            var form = Start();
            // Priority sets the level: 20 gives Error and 10 gives Warning; the newer alert is
            // listed first, so Backup comes before Disk.
            Bridge.NewAlert("{Subject: 'Disk', Body: 'Disk almost full', Url: '/tickets', Priority: 20}");
            Bridge.NewAlert("{Subject: 'Backup', Body: 'Backup late', Priority: 10}");
            Assert.Equal(new[] { "Warning: Backup", "Error: Disk" }, Messages().Take(2));
            Assert.True(Ui(() => form.messageForm.Visible));
            var list = (ListView)Field(form.messageForm, "lstMessages");
            Ui(() =>
            {
                // Item 1 is the Disk alert; activating it as a double-click would loads its
                // relative Url in the browser.
                list.Items[1].Selected = true;
                Call(list, "OnItemActivate", EventArgs.Empty);
            });
            WaitFor(() => form.browser.Url == Portal + "/tickets");
        }

        [Fact]
        public void NewAlert_ToastStyle_ShowsBalloonInsteadOfList()
        {
            var form = Start();
            var count = Messages().Length;
            // In toast style the alert goes to the tray balloon, so the tray text changes and the
            // list keeps the length counted before.
            form.MessageStyle = "toast";
            try
            {
                Bridge.NewAlert("{Subject: 'Toast', Body: 'As a balloon', Priority: 30}");
                Assert.Equal("Notification", Ui(() => form.notifyIcon1.Text));
                Assert.Equal(count, Messages().Length);
            }
            finally
            {
                // Null restores list style for later tests that use the same form.
                form.MessageStyle = null;
            }
        }

        [Fact]
        public void MessageFormClear_PurgesPortalMessages()
        {
            var form = Start(fresh: true);
            Bridge.UpdateToken("token-1");
            SetEnv();
            // A fresh start followed by SetEnv lists exactly the portal's two recent messages.
            Assert.Equal(2, Messages().Length);
            // The message form's only button clears the list and also empties the portal's recent
            // broadcasts, so a later SetEnv brings nothing back.
            Ui(() => form.messageForm.Controls.OfType<Button>().Single().PerformClick());
            Assert.Empty(Messages());
            Assert.Empty(Api("/api/marketing/broadcast/recent"));
        }

        [Fact]
        public void CaptureScreenshot_UploadsSelectedRegionAndDiagnostics()
        {
            var form = Start();
            Bridge.UpdateToken("token-1");
            Bridge.CaptureScreenshot("{isScreenshot: true, ticketId: '7', companyId: '1'}");
            // The main form stays hidden while the capture window is open.
            var capture = Window<CaptureForm>();
            Assert.False(Ui(() => form.Visible));
            Drag(capture);
            Assert.Equal("Screenshot has been added to the ticket.", Answer(DialogResult.OK));
            // Once the upload finishes, the form shows again and ticket 7 holds two files, both
            // named after the ticket id.
            WaitFor(() => Ui(() => form.Visible) && Api("/api/catalog/tickets/7")["files"].Count() == 2);
            var files = Api("/api/catalog/tickets/7")["files"].ToDictionary(f => (string)f["fileName"]);
            Assert.False((bool)files["Screenshot-Ticket-7.jpg"]["private"]);
            // 0xFF 0xD8 is the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, ((byte[])files["Screenshot-Ticket-7.jpg"]["content"]).Take(2));
            // Diagnostics go up as a private file containing the machine name, while the
            // screenshot is public.
            Assert.True((bool)files["Diagnostics-Ticket-7.html"]["private"]);
            Assert.Contains(Environment.MachineName, System.Text.Encoding.UTF8.GetString((byte[])files["Diagnostics-Ticket-7.html"]["content"]));
        }

        [Fact]
        public void CaptureScreenshot_Cancelled_UploadsNothing()
        {
            var form = Start();
            Bridge.UpdateToken("token-1");
            // Diagnostics are switched off for this run and switched back on in finally.
            form._environment.IsDiagnostics = false;
            try
            {
                Bridge.CaptureScreenshot("{isScreenshot: true, ticketId: '8', companyId: '1'}");
                var capture = Window<CaptureForm>();
                // Escape ends the capture with no region selected: the form returns and ticket 8
                // gets no files.
                Ui(() => Call(capture, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
                WaitFor(() => Ui(() => form.Visible));
                Assert.Empty(Api("/api/catalog/tickets/8")["files"]);
            }
            finally
            {
                form._environment.IsDiagnostics = true;
            }
        }

        [Fact]
        public void Logout_ClearsCacheCookiesLinksAndMessages()
        {
            var form = Start();
            SetEnv();
            // An alert ensures the list has something for Logout to clear.
            Bridge.NewAlert("{Subject: 'Before logout', Priority: 0}");
            var profile = form.engine.Profiles.Default;
            // Cookies are checked to be present first, so the zero after Logout proves they were
            // removed.
            Assert.NotEqual(0, profile.CookieStore.Cookies.Count);
            Bridge.Logout();
            Assert.Equal("", Registry.GetValue(Key, "Cache", null));
            Assert.Equal(0, profile.CookieStore.Cookies.Count);
            // The HTTP cache empties after Logout returns, so it is polled.
            WaitFor(() => profile.HttpCache.Count == 0);
            // Only the fixed items remain once the links are removed.
            Assert.Equal(new[] { "Downloads", "Back", "Forward", "Notifications", "Refresh" }, Texts(MenuItem("viewToolStripMenuItem").DropDownItems));
            Assert.Equal(new[] { "Open", "Exit" }, Texts(((ContextMenuStrip)Field(form, "contextMenuStrip1")).Items));
            Assert.Empty(Texts(((ToolStrip)Field(form, "toolStrip1")).Items));
            Assert.Empty(Messages());
            Assert.False(Ui(() => form.messageForm.Visible));
        }
    }
}
