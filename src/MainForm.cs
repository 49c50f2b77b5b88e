/*
 * Hosts a Chromium browser from DotNetBrowser inside a WinForms window with a tray icon. The
 * window loads portalPage + "/desktop" and lets portal pages drive the desktop side through a
 * ShellHandler object that is injected into their JavaScript. The constructor reads registry
 * settings, resolves the downloads folder and builds the engine and browser. It then assigns the
 * browser handlers on a thread-pool task, and a continuation on the UI context shows a progress
 * panel and loads the portal. Nested classes and callbacks reach the form through the static
 * mainForm field, and they switch to the UI thread with Invoke or BeginInvoke before touching
 * controls. Closing the window only hides it, unless isExiting is set or Windows is shutting down.
 * Another process can pass in a URL one byte per WM_SHOWPELNOMEX message.
 */
using PelnoMex.Common;
using PelnoMex.Methods.Windows;
using DotNetBrowser;
using DotNetBrowser.Browser;
using DotNetBrowser.Browser.Dialogs.Handlers;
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
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Navigation.Handlers;
using DotNetBrowser.Passwords.Handlers;
using DotNetBrowser.Permissions.Handlers;
using DotNetBrowser.SpellCheck;
using DotNetBrowser.WinForms;
using Microsoft.ApplicationInsights;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelnoMex.TrayIcon
{
    public class MainForm : Form
    {

        /// <summary>
        /// Opens each browser popup in its own top-level Form. Handle only queues ShowPopup with
        /// BeginInvoke, so the Form and BrowserView are created on the thread that owns parent,
        /// whatever thread the browser calls Handle from.
        /// </summary>
        internal class OpenPopupHandler : IHandler<OpenPopupParameters>
        {
            private readonly Control parent;

            public OpenPopupHandler(Form parent)
            {
                this.parent = parent;
            }

            public void Handle(OpenPopupParameters parameters)
            {
                parent.BeginInvoke(new Action(() =>
                {
                    ShowPopup(parameters.PopupBrowser, parameters.Rectangle);
                }));
            }

            /// <summary>
            /// Wraps popupBrowser in a docked BrowserView and ties the lifetimes of window and
            /// browser together: closing the window disposes the browser, and disposing the browser
            /// closes the window. Example: a rectangle at origin (100, 50) with size 640x480 gives
            /// a manually placed form at (100, 50) with a 640x480 client area.
            /// </summary>
            private void ShowPopup(IBrowser popupBrowser, DotNetBrowser.Geometry.Rectangle rectangle)
            {
                BrowserView browserView = new BrowserView
                {
                    Dock = DockStyle.Fill
                };
                browserView.InitializeFrom(popupBrowser);
                // Reads the icon through the static mainForm, so a MainForm must already be
                // constructed before any popup opens.
                var form = new Form()
                {
                    Icon = MainForm.mainForm.Icon
                };
                // An empty rectangle means the page gave no geometry, so the window falls back to
                // a 1280x800 size at the default start position.
                if (!rectangle.IsEmpty)
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(rectangle.Origin.X, rectangle.Origin.Y);
                    form.ClientSize = new Size((int)rectangle.Size.Width, (int)rectangle.Size.Height);
                    browserView.Width = (int)rectangle.Size.Width;
                    browserView.Height = (int)rectangle.Size.Height;
                }
                else
                {
                    form.Width = 1280;
                    form.Height = 800;
                }
                // The view is removed from the form before the browser is disposed. The IsDisposed
                // check covers the case where this Closed event was itself caused by the Disposed
                // handler below.
                form.Closed += (a, b) =>
                {
                    form.Controls.Clear();
                    if (!popupBrowser.IsDisposed)
                    {
                        popupBrowser.Dispose();
                    }
                };
                // The title is applied through form.BeginInvoke, so Text is only changed on the
                // form's own thread.
                popupBrowser.TitleChanged += delegate (object sender, DotNetBrowser.Browser.Events.TitleChangedEventArgs e)
                {
                    form.BeginInvoke(new Action(() =>
                    {
                        form.Text = e.Title;
                    }));
                };
                // When the page closes its own popup, the browser is disposed and this tears the
                // window down. Its Close call raises Closed, which then sees IsDisposed and skips
                // a second Dispose.
                popupBrowser.Disposed += (a, b) =>
                {
                    form.Controls.Clear();
                    form.Hide();
                    form.Close();
                    form.Dispose();
                };

                form.Controls.Add(browserView);
                form.Show();
            }
        }

        /// <summary>
        /// The JSON shape that page scripts pass to CaptureScreenshot and AttachConfig. The
        /// lower-case property names still bind to differently cased keys, because Newtonsoft
        /// matches property names case-insensitively by default.
        /// </summary>
        public class TicketSendDto
        {
            public bool isScreenshot { get; set; }
            public string ticketId { get; set; }
            public string companyId { get; set; }
        }

        /// <summary>
        /// An instance is set as window.PelnoMexShellHandler on portal-origin frames by the
        /// InjectJsHandler, and page scripts call its public methods. Every method that touches
        /// controls or the browser wraps that work in mainForm.Invoke so it runs on the UI thread.
        /// </summary>
        public class ShellHandler
        {
            /// <summary>
            /// Logout from portal.
            /// </summary>
            public void Logout()
            {
                // Blanks the Cache value under the application's current-user registry key before
                // the UI is reset.
                RegistryMethods.WriteStringValue(RegistryHive.CurrentUser, @"SOFTWARE\Tortalia\PelnoMex", "Cache", "");
                mainForm.Invoke((MethodInvoker)delegate ()
                {
                    mainForm.Log("Logout started");
                    // Arms a one-shot flag. The next NavigationStarted event calls
                    // ClearBrowserStorage, which resets the flag.
                    mainForm.isClearStorage = true;
                    mainForm.toolStrip1.Visible = false;
                    mainForm.engine.Profiles.Default.HttpCache.Clear();
                    mainForm.engine.Profiles.Default.CookieStore.DeleteAllCookies();
                    mainForm.viewToolStripMenuItem.DropDownItems.Clear();
                    mainForm.contextMenuStrip1.Items.Clear();
                    mainForm.toolStrip1.Items.Clear();
                    mainForm.openWebAppToolStripMenuItem.Visible = false;
                    mainForm.messageForm.Hide();
                    mainForm.messageForm.ClearMessages();
                    mainForm.Log("Logout finished");
                    // The three menus were just emptied, so this re-adds the fixed View items
                    // (Downloads, Back, Forward, Notifications, Refresh) and the tray items Open
                    // and Exit.
                    SetMenuDefaults();
                });
            }

            /// <summary>
            /// isLocal is not read. Both overloads end in NavigateURL on the UI thread.
            /// </summary>
            public void RunItemGo(string cmd, bool isLocal)
            {
                RunItemGo(cmd);
            }

            /// <summary>
            /// NavigateURL decides whether cmd starts a local program or loads a page inside the
            /// embedded browser.
            /// </summary>
            public void RunItemGo(string cmd)
            {
                mainForm.Invoke((MethodInvoker)delegate () {
                    mainForm.NavigateURL(cmd);
                });
            }

            /// <summary>
            /// Applies the settings a portal page sends after sign-in. It may show an update
            /// balloon, logs a redacted copy, wipes navigation history, rebuilds the View, tray and
            /// toolbar menus from DesktopAppLinks, stores user details in the registry and finally
            /// fetches broadcast messages once. Everything after deserialization runs inside one
            /// Invoke on the UI thread.
            /// </summary>
            public void SetEnv(string jsonObject)
            {
                var environment = JsonConvert.DeserializeObject<AppEnvironmentSettingsDto>(jsonObject);
                mainForm.Invoke((MethodInvoker)delegate () {
                    if (mainForm.checkForUpdatesToolStripMenuItem.Visible && !string.IsNullOrEmpty(mainForm._environment.DownloadLink) && !string.IsNullOrEmpty(mainForm._environment.CurrentVersion) && Application.ProductVersion != mainForm._environment.CurrentVersion)
                    {
                        NotifyIcon notifyIcon = mainForm.GetNotify();
                        notifyIcon.Visible = true;
                        // balloonTipClicked holds the one handler currently attached to the tray
                        // icon, shared with NewWindows10Toast. Detaching it before replacing it
                        // stops one balloon click from firing several old actions.
                        notifyIcon.BalloonTipClicked -= mainForm.balloonTipClicked;
                        mainForm.balloonTipClicked = (sender, e) =>
                        {
                            mainForm.checkForUpdatesToolStripMenuItem_Click(sender, e);
                        };
                        notifyIcon.BalloonTipClicked += mainForm.balloonTipClicked;
                        notifyIcon.ShowBalloonTip(10000, mainForm._environment.PortalName, "A new version is available. Please click on Help > Check for Updates to download.", ToolTipIcon.Info);
                    }
                    // A second deserialization gives a separate copy whose Token and LoginToken
                    // are masked before logging, so environment keeps the real token.
                    if (mainForm.IsLogging)
                    {
                        var fixEnv = JsonConvert.DeserializeObject<AppEnvironmentSettingsDto>(jsonObject);
                        fixEnv.Token = "{not shown}";
                        fixEnv.LoginToken = fixEnv.Token;
                        mainForm.Log("Setting environment: " + JsonConvert.SerializeObject(fixEnv));
                    }
                    // Only CompanyId is copied into the shared _environment. The token passed to
                    // CheckForMessages comes from the local environment, and UpdateToken is what
                    // replaces _environment.Token.
                    mainForm._environment.CompanyId = environment.CompanyId;
                    // Entries are removed from the last index down so the remaining indices stay
                    // valid. With an EntryCount of 3 it removes 2, 1 and then 0, leaving Back with
                    // nothing to return to.
                    for (int idx = mainForm.browser.Navigation.EntryCount - 1; idx >= 0; idx--)
                    {
                        mainForm.browser.Navigation.RemoveEntryAt(idx);
                    }
                    var hasToolLinks = false;
                    mainForm.openWebAppToolStripMenuItem.Visible = true;
                    mainForm.viewToolStripMenuItem.DropDownItems.Clear();
                    mainForm.contextMenuStrip1.Items.Clear();
                    mainForm.toolStrip1.Items.Clear();
                    // A link can appear in any mix of the three menus. Links with none of the
                    // flags are skipped before their image is fetched, and one bitmap is shared by
                    // all the items made for a link.
                    if (environment.DesktopAppLinks != null)
                    {
                        foreach (var menuItem in environment.DesktopAppLinks)
                        {
                            if (menuItem.IsViewLink || menuItem.IsTrayLink || menuItem.IsToolLink)
                            {
                                Bitmap img = Helpers.BitmapFromUrl(menuItem.ImageUrl);
                                if (menuItem.IsViewLink)
                                {
                                    // Name is the text with spaces turned into underscores, so "My
                                    // Apps" becomes "My_Apps". Tag carries the URL that
                                    // MenuItemClickHandler reads when the item is clicked.
                                    ToolStripMenuItem newMenu = new ToolStripMenuItem
                                    {
                                        Text = menuItem.Text,
                                        Name = menuItem.Text.Replace(" ", "_"),
                                        Tag = menuItem.URL,
                                        ToolTipText = menuItem.Tooltip
                                    };
                                    newMenu.Click += MenuItemClickHandler;
                                    if (img != null)
                                    {
                                        newMenu.Image = img;
                                    }
                                    mainForm.viewToolStripMenuItem.DropDownItems.Add(newMenu);
                                }
                                if (menuItem.IsTrayLink)
                                {
                                    ToolStripMenuItem newMenu = new ToolStripMenuItem
                                    {
                                        Text = menuItem.Text,
                                        Name = menuItem.Text.Replace(" ", "_"),
                                        Tag = menuItem.URL,
                                        ToolTipText = menuItem.Tooltip
                                    };
                                    newMenu.Click += MenuItemClickHandler;
                                    if (img != null)
                                    {
                                        newMenu.Image = img;
                                    }
                                    mainForm.contextMenuStrip1.Items.Add(newMenu);
                                }
                                if (menuItem.IsToolLink)
                                {
                                    // Toolbar items get white text because toolStrip1 has a dark
                                    // background of RGB 51,51,51 in InitializeComponent.
                                    ToolStripMenuItem newMenu = new ToolStripMenuItem
                                    {
                                        Text = menuItem.Text,
                                        Name = menuItem.Text.Replace(" ", "_"),
                                        Tag = menuItem.URL,
                                        ToolTipText = menuItem.Tooltip,
                                        ForeColor = Color.FromName("white")
                                    };                                
                                    newMenu.Click += MenuItemClickHandler;
                                    if (img != null)
                                    {
                                        newMenu.Image = img;
                                    }
                                    newMenu.Margin = new Padding(5);
                                    mainForm.toolStrip1.Items.Add(newMenu);
                                    // The toolbar is shown only if at least one link was added to
                                    // it. An empty DesktopAppLinks hides it.
                                    hasToolLinks = true;
                                }
                            }
                        }
                    }
                    // SetMenuDefaults adds a separator before the fixed items only when portal
                    // items already exist, so the separator never leads an otherwise empty menu.
                    SetMenuDefaults();
                    mainForm.aboutToolStripMenuItem1.Enabled = true;
                    mainForm.toolStrip1.Visible = hasToolLinks;
                    // UserEmail and UserDisplay are written only when an email was sent.
                    // DesktopVersion is written on every SetEnv.
                    if (!string.IsNullOrEmpty(environment.UserEmail))
                    {
                        RegistryMethods.WriteStringValue(RegistryHive.CurrentUser, @"SOFTWARE\Tortalia\PelnoMex", "UserEmail", environment.UserEmail);
                        RegistryMethods.WriteStringValue(RegistryHive.CurrentUser, @"SOFTWARE\Tortalia\PelnoMex", "UserDisplay", environment.UserName);
                    }
                    RegistryMethods.WriteStringValue(RegistryHive.CurrentUser, @"SOFTWARE\Tortalia\PelnoMex", "DesktopVersion", Application.ProductVersion);
                    // Runs synchronously inside this Invoke, so the HTTP request for messages
                    // happens on the UI thread.
                    CheckForMessages(environment.Token);
                });
            }

            /// <summary>
            /// Replaces the bearer token that later calls read from _environment, such as
            /// AttachConfig, SendScreenshot, SendDiagnostics and ClearMessages. It does not marshal
            /// to the UI thread.
            /// </summary>
            public void UpdateToken(string accessToken)
            {
                mainForm.Log("Starting token update");
                mainForm._environment.Token = accessToken;
                mainForm.Log("Token updated!");
            }

            /// <summary>
            /// Fetches recent broadcasts only on the first SetEnv after startup. isFirstLoad is
            /// cleared whether or not the request succeeded, so it is not retried. The response
            /// body is an envelope whose data field is serialized again and then parsed as the
            /// message list. The loop walks the list from the end: with three messages it calls
            /// NewAlert for index 2, then 1, then 0. NewAlert's own Invoke runs inline here because
            /// this code is already on the UI thread.
            /// </summary>
            private void CheckForMessages(string token)
            {
                if (mainForm.isFirstLoad)
                {
                    var client = new RestClient(mainForm.portalPage);
                    var request = new RestRequest("/api/marketing/broadcast/recent", Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    var response = client.Execute(request);
                    if (response.IsSuccessful)
                    {
                        List<PartnerBroadcastMessageDto> messages = JsonConvert.DeserializeObject<List<PartnerBroadcastMessageDto>>(JsonConvert.DeserializeObject<DataApiReturnResult>(response.Content).data.ToString());
                        if (messages != null)
                        {
                            for (int m = messages.Count; m > 0; m--)
                            {
                                NewAlert(JsonConvert.SerializeObject(messages[m - 1]));
                            }
                        }
                    }
                    mainForm.isFirstLoad = false;
                }
            }

            /// <summary>
            /// The Tag values set here ("downloads", "back", "forward", "messages", "refresh",
            /// "open", "exit") are reserved command words in MenuItemClickHandler. A portal link
            /// whose URL equals one of them is handled as that command rather than navigated.
            /// </summary>
            private void SetMenuDefaults()
            {
                if (mainForm.viewToolStripMenuItem.DropDownItems.Count > 0)
                {
                    mainForm.viewToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
                }
                ToolStripMenuItem downloadsMenu = new ToolStripMenuItem
                {
                    Text = "Downloads",
                    Name = "__downloads",
                    Tag = "downloads"
                };
                downloadsMenu.Click += MenuItemClickHandler;
                mainForm.viewToolStripMenuItem.DropDownItems.Add(downloadsMenu);

                // The Alt+Left and Alt+Right shortcuts fire through the menu strip only while this
                // item is in the View drop-down, so they exist only after SetMenuDefaults has run.
                ToolStripMenuItem backMenu = new ToolStripMenuItem
                {
                    Text = "Back",
                    Name = "__back",
                    Tag = "back",
                    ShowShortcutKeys = true,
                    ShortcutKeys = Keys.Alt | Keys.Left
                };
                backMenu.Click += MenuItemClickHandler;
                mainForm.viewToolStripMenuItem.DropDownItems.Add(backMenu);

                ToolStripMenuItem forwardMenu = new ToolStripMenuItem
                {
                    Text = "Forward",
                    Name = "__forward",
                    Tag = "forward",
                    ShowShortcutKeys = true,
                    ShortcutKeys = Keys.Alt | Keys.Right
                };
                forwardMenu.Click += MenuItemClickHandler;
                mainForm.viewToolStripMenuItem.DropDownItems.Add(forwardMenu);

                // ShowShortcutKeys is set but no ShortcutKeys are assigned, so no shortcut text
                // appears. The "messages" tag toggles messageForm.
                ToolStripMenuItem showAlertsMenu = new ToolStripMenuItem
                {
                    Text = "Notifications",
                    Name = "__messages",
                    Tag = "messages",
                    ShowShortcutKeys = true
                };
                showAlertsMenu.Click += MenuItemClickHandler;
                mainForm.viewToolStripMenuItem.DropDownItems.Add(showAlertsMenu);

                ToolStripMenuItem refreshMenu = new ToolStripMenuItem
                {
                    Text = "Refresh",
                    Name = "__refresh",
                    Tag = "refresh",
                    ShowShortcutKeys = true,
                    ShortcutKeys = Keys.F5
                };
                refreshMenu.Click += MenuItemClickHandler;
                mainForm.viewToolStripMenuItem.DropDownItems.Add(refreshMenu);

                // Same separator rule as the View menu, applied to the tray menu before Open and
                // Exit are appended.
                if (mainForm.contextMenuStrip1.Items.Count > 0)
                {
                    mainForm.contextMenuStrip1.Items.Add(new ToolStripSeparator());
                }
                ToolStripMenuItem openMenu = new ToolStripMenuItem
                {
                    Text = "Open",
                    Name = "__open",
                    Tag = "open"
                };
                openMenu.Click += MenuItemClickHandler;
                mainForm.contextMenuStrip1.Items.Add(openMenu);

                ToolStripMenuItem exitMenu = new ToolStripMenuItem
                {
                    Text = "Exit",
                    Name = "__exit",
                    Tag = "exit"
                };
                exitMenu.Click += MenuItemClickHandler;
                mainForm.contextMenuStrip1.Items.Add(exitMenu);
            }

            /// <summary>
            /// Dispatches every dynamic menu item by its Tag string. Items with a null or empty Tag
            /// do nothing. Reserved words run their commands, and any other value goes to
            /// NavigateURL. Each branch runs through mainForm.Invoke on the UI thread.
            /// </summary>
            private void MenuItemClickHandler(object sender, EventArgs e)
            {
                var clickedItem = (ToolStripMenuItem)sender;
                if (clickedItem.Tag != null)
                {
                    string link = clickedItem.Tag.ToString();
                    if (!string.IsNullOrEmpty(link))
                    {
                        if (link == "refresh")
                        {
                            mainForm.Invoke((MethodInvoker)delegate () {
                                mainForm.refreshToolStripMenuItem_Click(null, null);
                            });
                        }
                        else if (link == "downloads")
                        {
                            mainForm.Invoke((MethodInvoker)delegate () {
                                mainForm.NavigateURL(mainForm.downloadsPath);
                            });
                        }
                        else if (link == "back")
                        {
                            mainForm.Invoke((MethodInvoker)delegate () {
                                mainForm.NavigateBack();
                            });
                        }
                        else if (link == "forward")
                        {
                            mainForm.Invoke((MethodInvoker)delegate () {
                                mainForm.NavigateForward();
                            });
                        }
                        else if (link == "open")
                        {
                            mainForm.Invoke((MethodInvoker)delegate () {
                                ShowMe(mainForm);
                            });
                        }
                        else if (link == "exit")
                        {
                            // The form is shown first so the confirmation box in
                            // exitToolStripMenuItem_Click has a visible owner. Answering No leaves
                            // the application running.
                            mainForm.Invoke((MethodInvoker)delegate () {
                                ShowMe(mainForm);
                                mainForm.exitToolStripMenuItem_Click(null, null);
                            });
                        }
                        else if (link == "screenshot")
                        {
                            mainForm.Invoke((MethodInvoker)delegate () {
                                mainForm.screenCaptureToolStripMenuItem_Click(null, null);
                            });
                        }
                        else if (link == "messages")
                        {
                            mainForm.Invoke((MethodInvoker)delegate () {
                                if (mainForm.messageForm.Visible)
                                {
                                    mainForm.messageForm.Hide();
                                }
                                else
                                {
                                    mainForm.messageForm.ShowMe();
                                }
                            });
                        }
                        else
                        {
                            mainForm.Invoke((MethodInvoker)delegate () {
                                mainForm.NavigateURL(link);
                            });
                        }
                    }
                }
            }

            /// <summary>
            /// Capture screenshot of the screen and send to ticket.
            /// </summary>
            public void CaptureScreenshot(string jsonObject)
            {
                // Parses the ticket info on the UI thread, then starts up to two independent
                // background threads: CaptureNow for a screenshot when isScreenshot is true, and
                // SendDiagnostics when the environment enables diagnostics. They are background
                // threads, so they do not keep the process alive at exit.
                mainForm.Invoke((MethodInvoker)delegate () {
                    var ticketInfo = JsonConvert.DeserializeObject<TicketSendDto>(jsonObject);
                    if (ticketInfo.isScreenshot)
                    {
                        var screenshotThread = new Thread(delegate ()
                         {
                             mainForm.CaptureNow(ticketInfo);
                         })
                        {
                            IsBackground = true
                        };
                        screenshotThread.Start();
                    }
                    if (mainForm._environment.IsDiagnostics)
                    {
                        var diagnosticsThread = new Thread(delegate ()
                         {
                             mainForm.SendDiagnostics(ticketInfo);
                         })
                        {
                            IsBackground = true
                        };
                        diagnosticsThread.Start();
                    }
                });
            }

            /// <summary>
            /// Attach endpoint config to ticket.
            /// </summary>
            public void AttachConfig(string jsonObject)
            {
                // Does nothing when no endpoint info was supplied at construction. Otherwise it
                // posts _info as JSON to the ticket, synchronously on the calling thread, and does
                // not read the response.
                if (mainForm._info != null)
                {
                    var ticketInfo = JsonConvert.DeserializeObject<TicketSendDto>(jsonObject);
                    var client = new RestClient(mainForm.portalPage);
                    var request = new RestRequest("/api/catalog/tickets/endpoint", Method.Post);
                    // The third argument asks RestSharp to URL-encode the value.
                    request.AddQueryParameter("ticketId", ticketInfo.ticketId, true);
                    request.AddQueryParameter("companyId", ticketInfo.companyId, true);
                    request.AddHeader("Authorization", $"Bearer {mainForm._environment.Token}");
                    request.AddJsonBody(mainForm._info);
                    client.Execute(request);
                }
            }

            /// <summary>
            /// Show an alert
            /// </summary>
            public void NewAlert(string jsonObject)
            {
                // The JSON is parsed before the Invoke, so a malformed message throws on the
                // caller's thread and not inside the UI delegate.
                var message = JsonConvert.DeserializeObject<PartnerBroadcastMessageDto>(jsonObject);
                mainForm.Invoke((MethodInvoker)delegate () {
                    mainForm.messageForm.NewMessage(message);
                });
            }


            private void Notify_BalloonTipClicked(object sender, EventArgs e)
            {
                ShowMe(mainForm);
            }
        }

        /// <summary>
        /// Overriding OnRenderToolStripBorder with an empty body stops the system renderer from
        /// drawing its border line around toolStrip1.
        /// </summary>
        public class BorderlessToolStripRenderer : ToolStripSystemRenderer
        {
            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
            }
        }

        /// <summary>
        /// Passed to SHGetKnownFolderPath in the constructor to fill downloadsPath.
        /// </summary>
        public static readonly Guid DownloadsFolder = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Called with flags 0 and a zero token handle, which asks for the path of the current
        /// user. The out string receives the folder path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

        /// <summary>
        /// Registers the global hotkey configured in environment.HotKeys. KeyPressed is routed to
        /// hook_KeyPressed.
        /// </summary>
        private KeyboardHook hook = new KeyboardHook();

        /// <summary>
        /// Set by the constructor. The nested classes and lambdas reach form state only through
        /// this field, so it refers to the most recently constructed MainForm.
        /// </summary>
        public static MainForm mainForm = null;
        private EndpointBasicInfoDto _info;
        public IBrowser browser;
        public IEngine engine;
        public IDownloads downloads;
        /// <summary>
        /// Filled by SHGetKnownFolderPath before the first Log call. It is also the folder for log
        /// files, browser downloads and the update installer.
        /// </summary>
        public string downloadsPath = "";
        public AppEnvironmentSettingsDto _environment;
        /// <summary>
        /// The lower-cased PreferredUrl. It is the base for every REST call, the /desktop start
        /// page, origin checks and relative navigation.
        /// </summary>
        private string portalPage = "";
        public MessageForm messageForm;
        public bool isExiting = false;
        public bool isClearStorage = false;
        /// <summary>
        /// The path of the last screenshot JPEG, or empty. FormClosing deletes the file if it is
        /// set, and SendScreenshot clears it after upload.
        /// </summary>
        private string screenshotFile = "";
        /// <summary>
        /// true until CheckForMessages runs once, which limits the broadcast fetch to a single call
        /// per process.
        /// </summary>
        private bool isFirstLoad = true;
        private string parameter = "";
        /// <summary>
        /// Collects one byte per WM_SHOWPELNOMEX message until a terminating message arrives.
        /// parameter then holds the decoded, lower-cased text.
        /// </summary>
        private ArrayList parameterBytes = new ArrayList();
        private CaptureForm captureForm;
        /// <summary>
        /// The single click handler currently attached to the tray balloon. Both the update notice
        /// and NewWindows10Toast replace it.
        /// </summary>
        private EventHandler balloonTipClicked;
        /// <summary>
        /// Serializes appends to the client log, because Log is reached from the UI thread and from
        /// thread-pool callbacks.
        /// </summary>
        private readonly object logLock = new object();
        public string MessageStyle {get; set; } = "list";
        public string RenderingMethod { get; set; } = "hardware";

        private System.ComponentModel.IContainer components;
        public NotifyIcon notifyIcon1;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem viewToolStripMenuItem;
        private ToolStripMenuItem aboutToolStripMenuItem1;
        private ToolStripMenuItem checkForUpdatesToolStripMenuItem;
        private Panel pnlFill;
        private Panel pnlBrowser;
        private ToolStrip toolStrip1;
        private ToolStripMenuItem exitToolStripMenuItem1;
        private ToolStripMenuItem refreshToolStripMenuItem;
        private ToolStripMenuItem screenCaptureToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem openWebAppToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem1;
        private Panel pnlInit;
        private Label lblInit;
        private ProgressBar progressBar1;

        /// <summary>
        /// Appends the message plus ".\r\n" to clientlogging.log in downloadsPath, but only while
        /// IsLogging is set. Log("Component initialized") writes the line "Component initialized.".
        /// </summary>
        private void Log(string message)
        {
            if (IsLogging)
            {
                lock (logLock)
                {
                    File.AppendAllText(downloadsPath + @"\clientlogging.log", message + ".\r\n");
                }
            }
        }

        /// <summary>
        /// Called once at startup so each run begins with empty client and browser logs.
        /// File.Delete does not throw when a file is already missing.
        /// </summary>
        private void LogClear() 
        {
            if (IsLogging)
            {
                File.Delete(downloadsPath + @"\clientlogging.log");
                File.Delete(downloadsPath + @"\clientbrowser.log");
            }
        }

        /// <summary>
        /// Set from the registry value "Logging" in the constructor. It gates Log, LogClear and the
        /// browser's own file logging.
        /// </summary>
        public bool IsLogging { get; set; }

        public MainForm(AppEnvironmentSettingsDto environment, EndpointBasicInfoDto info)
        {
            // Assigned first, because the handlers and nested classes set up below read the form
            // through the static field.
            mainForm = this;
            _info = info;
            _environment = environment;

            // The window icon is built from a bitmap downloaded from IconUrl. If no bitmap is
            // returned, the existing Icon is kept.
            var bmp = Helpers.BitmapFromUrl(environment.IconUrl);
            if (bmp != null)
            {
                Icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
            }
            // Sends a trace to Application Insights with the preferred URL, machine name and
            // serial number.
            LogTrace("Desktop checkin " + environment.PreferredUrl + " " + info.MachineName + " " + info.SerialNumber);
            // Both settings come from the registry and replace the property defaults "list" and
            // "hardware".
            MessageStyle = RegistryMethods.GetString3264Value(@"SOFTWARE\Tortalia\PelnoMex", "MessageStyle");
            RenderingMethod = RegistryMethods.GetString3264Value(@"SOFTWARE\Tortalia\PelnoMex", "RenderingMethod");
            IsLogging = Utility.ConvertToBool(RegistryMethods.GetString3264Value(@"SOFTWARE\Tortalia\PelnoMex", "Logging"));
            messageForm = new MessageForm(this);

            // Must run before LogClear and Log, which build their file paths from downloadsPath.
            SHGetKnownFolderPath(DownloadsFolder, 0, IntPtr.Zero, out downloadsPath);

            LogClear();
            Log("PelnoMex Desktop Application start: " + DateTime.Now.ToString("G"));

            // Stores the constructor thread's SynchronizationContext in WinFormsUIContext before
            // any BrowserView is created.
            WinFormsUIContext.Instance.Value = SynchronizationContext.Current;

            // Set page
            portalPage = environment.PreferredUrl.ToLower();
            if (!isExiting)
            {
                // With logging on, the browser library writes all trace levels to
                // clientbrowser.log in the downloads folder.
                if (IsLogging)
                {
                    LoggerProvider.Instance.Level = SourceLevels.All;
                    LoggerProvider.Instance.FileLoggingEnabled = true;
                    LoggerProvider.Instance.OutputFile = downloadsPath + @"\clientbrowser.log";
                }
                InitializeComponent();
                Log("Component initialized");
                Log("Message style: " + MessageStyle);
                Text = environment.PortalName.ToUpper();
                notifyIcon1.Text = environment.PortalName;

                openWebAppToolStripMenuItem.Visible = false;
                string userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoMex", "BrowserData");
                var license = "YOUR_DOTNETBROWSER_LICENSE_KEY";
                // RenderingMethod equal to "offscreen", compared case-insensitively, selects
                // off-screen rendering. Any other value, including null, gives hardware
                // acceleration, because string.Compare with null is nonzero. UserDataDirectory
                // under LocalApplicationData keeps the browser profile between runs.
                var builder = new EngineOptions.Builder()
                {
                    RenderingMode = string.Compare(RenderingMethod, "offscreen", true) == 0 ? RenderingMode.OffScreen : RenderingMode.HardwareAccelerated,
                    ProprietaryFeatures = ProprietaryFeatures.H264 | ProprietaryFeatures.Aac,
                    LicenseKey = license,
                    ChromiumSwitches = {"--disable-extensions", "--enable-com-in-drag-drop"},
                    SandboxDisabled = true,
                    UserDataDirectory = userDataDir
                };
                engine = EngineFactory.Create(builder.Build());
                // The browser exists and its view is attached synchronously. The handlers are
                // assigned later on the background task, so they are not yet in place while the
                // constructor runs.
                browser = engine.CreateBrowser();
                Log($"Rendering mode: {engine.Options.RenderingMode.ToString()}");
                // Obtain a BrowserView instance.
                var view = new BrowserView
                {
                    Dock = DockStyle.Fill
                };
                // Attach BrowserView to IBrowser instance.
                view.InitializeFrom(browser);
                // Add BrowserView to the UI tree.
                pnlBrowser.Controls.Add(view);
                Log("Initialize browser");
                browser.Settings.LocalStorageEnabled = true;
                browser.Settings.JavaScriptEnabled = true;
                browser.Settings.AllowJavaScriptAccessClipboard = true;
                // Client-certificate prompts are cancelled without showing UI, and offers to save
                // passwords are declined.
                browser.SelectCertificateHandler = new Handler<SelectCertificateParameters, SelectCertificateResponse>(_ => SelectCertificateResponse.Cancel());
                browser.Passwords.SavePasswordHandler = new Handler<SavePasswordParameters, SavePasswordResponse>(p => SavePasswordResponse.NeverSave);
                // The handlers are assigned on the thread pool. The ContinueWith below uses the UI
                // scheduler, so the first navigation starts only after every handler and the
                // spell-check setup are in place.
                Task.Run(() =>
                {
                    // When a portal page opens a popup whose target IsLocalApp accepts, the target
                    // is started as a process and no popup is created. A leading "blob:" is
                    // stripped first. Because IsLocalApp also accepts non-portal absolute URLs,
                    // such a target goes to Process.Start, which opens it through the shell.
                    browser.CreatePopupHandler = new Handler<CreatePopupParameters, CreatePopupResponse>(p =>
                    {
                        if (p.TargetUrl != null)
                        {
                            var TargetUrl = p.TargetUrl;
                            if (TargetUrl.StartsWith("blob:"))
                            {
                                TargetUrl = TargetUrl.Replace("blob:", "");
                            }
                            // The opener must currently be on the portal origin. Popups from any
                            // other page always go to the normal popup path.
                            if (mainForm.IsPortalOrigin(p.Browser.Url) && mainForm.IsLocalApp(TargetUrl))
                            {
                                string program = RealProgramPath(TargetUrl);
                                program = Helpers.ReplaceEnvironmentVariables(program);
                                try
                                {
                                    Process.Start(program);
                                }
                                catch
                                {
                                    mainForm.Invoke((MethodInvoker)(() =>
                                    {
                                        MessageBox.Show(mainForm, "Cannot find the application '" + program + "'", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }));
                                }
                                // Suppress stops the browser from creating a popup window after
                                // the program was started or failed to start.
                                return CreatePopupResponse.Suppress();
                            }
                        }                        
                        // Create lets the popup proceed, and the OpenPopupHandler below then shows
                        // it in its own window.
                        return CreatePopupResponse.Create();
                    });
                    browser.OpenPopupHandler = new OpenPopupHandler(this);
                    browser.Navigation.StartNavigationHandler = new Handler<StartNavigationParameters, StartNavigationResponse>(OnStartNavigation);
                    // If the window is already maximized, it is first set to Normal and the UI
                    // thread sleeps one second before maximizing again, so WindowState really
                    // changes when the page enters full screen.
                    browser.FullScreen.Entered += (s, e) => {
                        mainForm.Invoke((MethodInvoker)(() =>
                        {
                            if (mainForm.WindowState == FormWindowState.Maximized)
                            {
                                mainForm.WindowState = FormWindowState.Normal;
                                System.Threading.Thread.Sleep(1000);
                            }
                            mainForm.WindowState = FormWindowState.Maximized;
                        }));
                    };
                    // Mirror image of the full-screen entry: a Normal window is maximized for one
                    // second and then set back to Normal.
                    browser.FullScreen.Exited += (s, e) => {
                        mainForm.Invoke((MethodInvoker)(() =>
                        {
                            if (mainForm.WindowState == FormWindowState.Normal)
                            {
                                mainForm.WindowState = FormWindowState.Maximized;
                                System.Threading.Thread.Sleep(1000);
                            }
                            mainForm.WindowState = FormWindowState.Normal;
                        }));
                    };
                    // Runs ClearBrowserStorage only on the first navigation after Logout set
                    // isClearStorage.
                    browser.Navigation.NavigationStarted += (s, e) => {
                        if (isClearStorage)
                        {
                            ClearBrowserStorage(e.Browser.MainFrame);
                        }
                    };
                    browser.ShowContextMenuHandler = new AsyncHandler<ShowContextMenuParameters, ShowContextMenuResponse>(ShowMenu);
                    // Every download is saved into the downloads folder under its suggested name
                    // without asking. When it finishes, the user is asked whether to open it, and
                    // OK opens the file through its shell association with Process.Start.
                    browser.StartDownloadHandler = new Handler<StartDownloadParameters, StartDownloadResponse>(p =>
                    {
                        p.Download.Finished += (s,e) => {
                            // Download finished, do something with it.
                            var filePath = downloadsPath + @"\\" + e.Download.Info.SuggestedFileName;
                            mainForm.Invoke((MethodInvoker)(() =>
                            {
                                var result = MessageBox.Show(mainForm, "Download complete for \"" + e.Download.Info.SuggestedFileName + "\". Click OK to open, or Cancel to skip.", "Success", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                                if (result == DialogResult.OK)
                                {
                                    Process.Start(filePath);
                                }
                            }));
                        };
                        return StartDownloadResponse.DownloadTo(Path.Combine(downloadsPath, p.Download.Info.SuggestedFileName));
                    });
                    // Runs for each frame as scripts are injected. It first writes the source and
                    // device keys into the main frame's localStorage. It then exposes a
                    // ShellHandler as window.PelnoMexShellHandler only in frames whose origin
                    // matches the portal, and only if the property is not already set. Script
                    // errors are swallowed so a failing frame does not break loading.
                    browser.InjectJsHandler = new Handler<InjectJsParameters>(args =>
                    {
                        SetBrowserStorage(browser.MainFrame);
                        try
                        {
                            var origin = args.Frame.ExecuteJavaScript<string>("window.location.origin").Result;
                            var win = IsPortalOrigin(origin) ? args.Frame.ExecuteJavaScript<IJsObject>("window").Result : null;
                            if (win != null)
                            {
                                if (win.Properties["PelnoMexShellHandler"] == null)
                                {
                                    win.Properties["PelnoMexShellHandler"] = new ShellHandler();
                                }
                            }
                        }
                        catch {}
                    });
                    // Permission requests are granted only for URLs on the portal origin and
                    // denied for every other origin.
                    engine.Profiles.Default.Permissions.RequestPermissionHandler = new Handler<RequestPermissionParameters, RequestPermissionResponse>(p => IsPortalOrigin(p.Url) ? RequestPermissionResponse.Grant() : RequestPermissionResponse.Deny());                    
                    // The spell checker uses environment.Language when it is set and falls back to
                    // "en-US" otherwise.
                    if (string.IsNullOrEmpty(environment.Language))
                    {
                        engine.Profiles.Default.SpellChecker.DictionaryNames = new List<string>() { "en-US" };
                        Log("Spell checker: en-us");
                    }
                    else
                    {
                        engine.Profiles.Default.SpellChecker.DictionaryNames = new List<string>() { environment.Language };
                        Log("Spell checker: " + environment.Language);
                    }
                    downloads = engine.Profiles.Default.Downloads;
                })
                .ContinueWith((t) =>
                {
                    // Runs on the UI thread after the handler setup. It resets and shows the
                    // initialization panel before the first page load.
                    Log("Initializing portal");
                    progressBar1.Value = 0;
                    lblInit.Text = "Initializing portal...";
                    pnlInit.Visible = true;
                    pnlInit.Update();
                    // Advances the bar by 10 once a second for up to ten seconds, so it reads 30
                    // after three seconds. It stops early once pnlInit is hidden or the form has
                    // no handle, and otherwise ends by showing "Almost there...".
                    Thread progressThread = new Thread(() => 
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            Thread.Sleep(1000);
                            if (!pnlInit.Visible || !mainForm.IsHandleCreated)
                            {
                                return;
                            }
                            mainForm.Invoke((MethodInvoker)(() =>
                            {
                                if (pnlInit.Visible)
                                {
                                    progressBar1.Value = progressBar1.Value + 10;
                                }
                            }));
                        }
                        mainForm.Invoke((MethodInvoker)(() =>
                        {
                            if (pnlInit.Visible)
                            {
                                lblInit.Text = "Almost there...";
                                pnlInit.Update();
                            }
                        }));
                    });
                    progressThread.Start();
                    // The first page load waits for the HTTP cache clear to complete. Hiding
                    // pnlInit also ends the progress thread at its next check.
                    mainForm.engine.Profiles.Default.HttpCache.Clear().ContinueWith((clr) =>
                    {
                        pnlInit.Visible = false;
                        browser.Navigation.LoadUrl(portalPage + "/desktop");
                    });
                }, TaskScheduler.FromCurrentSynchronizationContext());

                FormClosing += MainForm_FormClosing;
                // Hiding Check for Updates also suppresses the update balloon in SetEnv, which
                // requires this item to be visible.
                if (environment.IsUserAutoUpdate == false)
                {
                    checkForUpdatesToolStripMenuItem.Visible = false;
                }
                // Example: "Ctrl+Alt+P" gives fixHotkeys "ctrl+alt+p" and key 'P', which casts to
                // Keys.P because WinForms letter keys share the upper-case character codes. The
                // modifiers become Alt and Control. Modifier names are matched with Contains, and
                // the key is always the last character.
                var hotkeys = environment.HotKeys;
                if (!string.IsNullOrEmpty(hotkeys))
                {
                    Log("Set hotkey: " + hotkeys);
                    var fixHotkeys = hotkeys.Trim().ToLower();
                    var key = Convert.ToChar(hotkeys.ToUpper().Trim().Substring(fixHotkeys.Length - 1, 1));
                    PelnoMex.TrayIcon.ModifierKeys mk = PelnoMex.TrayIcon.ModifierKeys.None;
                    if (fixHotkeys.Contains("alt")) { mk = mk | PelnoMex.TrayIcon.ModifierKeys.Alt; }
                    if (fixHotkeys.Contains("ctrl")) { mk = mk | PelnoMex.TrayIcon.ModifierKeys.Control; }
                    if (fixHotkeys.Contains("shift")) { mk = mk | PelnoMex.TrayIcon.ModifierKeys.Shift; }
                    if (fixHotkeys.Contains("win")) { mk = mk | PelnoMex.TrayIcon.ModifierKeys.Win; }
                    hook.RegisterHotKey(mk, (Keys)key);
                    hook.KeyPressed += new EventHandler<KeyHookPressedEventArgs>(hook_KeyPressed);
                }
                
                MainForm_Resize(null, null);
                toolStrip1.Renderer = new BorderlessToolStripRenderer();
            }
        }

        /// <summary>
        /// Shows a tray balloon for a broadcast message. Priority 20 or 30 gives an error icon, 10
        /// a warning icon, and any other value an info icon. The previous click handler is always
        /// removed, and a new one is attached only when the message has a Url, so clicking a
        /// balloon without one triggers no navigation.
        /// </summary>
        public void NewWindows10Toast(PartnerBroadcastMessageDto message)
        {
            NotifyIcon notifyIcon = GetNotify();
            // This replaces the tray tooltip, which the constructor set to the portal name.
            notifyIcon.Text = "Notification";
            notifyIcon.Visible = true;
            ToolTipIcon icon = ToolTipIcon.Info;
            if (message.Priority == 20 || message.Priority == 30)
            {
                icon = ToolTipIcon.Error;
            }
            else if (message.Priority == 10)
            {
                icon = ToolTipIcon.Warning;
            }
            notifyIcon.BalloonTipClicked -= balloonTipClicked;
            if (!string.IsNullOrEmpty(message.Url))
            {
                balloonTipClicked = (sender, e) => notifyIcon_BalloonTipClicked(sender, e, message.Url);
                notifyIcon.BalloonTipClicked += balloonTipClicked;
            }
            notifyIcon.ShowBalloonTip(10000, message.Subject, message.Body, icon);            
        }

        /// <summary>
        /// Brings the window forward and routes the message URL through NavigateURL, so it may load
        /// in the browser or start a program.
        /// </summary>
        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e, string url)
        {
            mainForm.Invoke((MethodInvoker)delegate ()
            {
                ShowMe(mainForm);
                NavigateURL(url);
            });
        }

        private void hook_KeyPressed(object sender, KeyHookPressedEventArgs e)
        {
            ShowMe(mainForm);
            var keyboard = browser.Keyboard;
            var key = DotNetBrowser.Input.Keyboard.Events.KeyCode.F1;
            var keyPressed = new DotNetBrowser.Input.Keyboard.Events.KeyPressedEventArgs { VirtualKey = key };
            var keyTyped = new DotNetBrowser.Input.Keyboard.Events.KeyTypedEventArgs { VirtualKey = key };
            var keyReleased = new DotNetBrowser.Input.Keyboard.Events.KeyReleasedEventArgs { VirtualKey = key };
            keyboard.KeyPressed.Raise(keyPressed);
            keyboard.KeyTyped.Raise(keyTyped);
            keyboard.KeyReleased.Raise(keyReleased);
        }

        /// <summary>
        /// mailto links are handed to the shell's mail handler and the in-browser navigation is
        /// ignored. Every other URL proceeds.
        /// </summary>
        private StartNavigationResponse OnStartNavigation(StartNavigationParameters parameters)
        {
            var url = parameters.Url;
            if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(url);
                return StartNavigationResponse.Ignore();
            }
            return StartNavigationResponse.Start();
        }

        /// <summary>
        /// A menu is shown only for a right-click on selected text that comes with spell-check
        /// data. In every other case the task completes with Close at once and no menu appears. The
        /// menu offers the dictionary suggestions and "Add to Dictionary". TrySetResult lets
        /// whichever event comes first complete the task, and later calls do nothing. All of them
        /// answer Close.
        /// </summary>
        private Task<ShowContextMenuResponse> ShowMenu(ShowContextMenuParameters parameters)
        {
            TaskCompletionSource<ShowContextMenuResponse> tcs = new TaskCompletionSource<ShowContextMenuResponse>();
            SpellCheckMenu spellCheckMenu = null;
            if (parameters != null && !string.IsNullOrEmpty(parameters.SelectedText))
            {
                spellCheckMenu = parameters.SpellCheckMenu;
            }
            if (spellCheckMenu != null)
            {
                this.BeginInvoke(new Action(() =>
                {
                    ContextMenu menu = new ContextMenu();
                    var suggestions = spellCheckMenu.DictionarySuggestions;
                    if (suggestions != null)
                    {
                        foreach (var suggestion in suggestions)
                        {
                            menu.MenuItems.Add(BuildMenuItem(suggestion, true, (a, b) =>
                            {
                                // Choosing a suggestion replaces the misspelled word in the page.
                                browser.ReplaceMisspelledWord(suggestion);
                                tcs.TrySetResult(ShowContextMenuResponse.Close());
                            }));
                        }
                    }
                    string addToDictionary = spellCheckMenu.AddToDictionaryMenuItemText ?? "Add to Dictionary";
                    menu.MenuItems.Add(BuildMenuItem(addToDictionary, true, (a, b) =>
                    {
                        var spellChecker = engine.Profiles.Default.SpellChecker;
                        // The null-conditional chain skips the add if no spell checker or custom
                        // dictionary is present.
                        spellChecker?.CustomDictionary?.Add(spellCheckMenu.MisspelledWord);
                        tcs.TrySetResult(ShowContextMenuResponse.Close());
                    }));
                    menu.Collapse += (sender, args) => tcs.TrySetResult(ShowContextMenuResponse.Close());
                    var menuLocation = new System.Drawing.Point(parameters.Location.X, parameters.Location.Y);
                    menu.Show(this, menuLocation);
                    tcs.TrySetResult(ShowContextMenuResponse.Close());
                }));
            }
            else
            {
                tcs.TrySetResult(ShowContextMenuResponse.Close());
            }

            return tcs.Task;
        }

        private MenuItem BuildMenuItem(string item, bool isEnabled, EventHandler clickHandler)
        {
            var menuItem = new MenuItem
            {
                Text = item,
                Enabled = isEnabled
            };
            menuItem.Click += clickHandler;
            return menuItem;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == SingleInstance.WM_SHOWPELNOMEX)
            {
                if (m.LParam == IntPtr.Zero)
                {
                    var data = (byte[])parameterBytes.ToArray(typeof(byte));
                    if (data.Length > 0)
                    {
                        parameter = Encoding.UTF8.GetString(data).ToLower();
                        if (parameter.StartsWith("clientportal://"))
                        {
                            if (parameter.StartsWith("clientportal://fastpath"))
                            {
                                hook_KeyPressed(null, null);
                            }
                            else
                            {
                                browser.MainFrame.LoadUrl(parameter.Replace("clientportal://", portalPage + @"/"));
                            }
                        }
                    }
                    ShowMe(this);
                    parameterBytes.Clear();
                    return;
                }
                // The double cast keeps only the low 8 bits of LParam as the byte.
                parameterBytes.Add((byte)(int)m.LParam);
            }
        }

        /// <summary>
        /// A close request from the user, from the title bar or Alt+F4, only hides the window and
        /// cancels the close. The real shutdown runs only when isExiting is set or Windows is
        /// shutting down. It clears the screenshot key and file, unsubscribes itself so the Close
        /// at the end does not re-enter, and disposes the browser before the engine. Errors during
        /// teardown are swallowed.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!mainForm.isExiting)
            {
                if (e.CloseReason != CloseReason.WindowsShutDown)
                {
                    HideMe(mainForm);
                    e.Cancel = true;
                    return;
                }
            }

            try
            {
                if (!string.IsNullOrEmpty(screenshotFile))
                {
                    if (!mainForm.browser.MainFrame.IsDisposed)
                    {
                        mainForm.browser.MainFrame.LocalStorage["screenshot"] = "";
                        File.Delete(screenshotFile);
                    }
                }
                FormClosing -= MainForm_FormClosing;
                browser?.Dispose();
                engine?.Dispose();
            }
            catch { }
            Close();
        }

        public NotifyIcon GetNotify()
        {
            return notifyIcon1;
        }

        /// <summary>
        /// Both navigation helpers check the history first, so they do nothing at either end of the
        /// history.
        /// </summary>
        public void NavigateBack()
        {
            if (browser.Navigation.CanGoBack())
            {
                browser.Navigation.GoBack();
            }
        }

        public void NavigateForward()
        {
            if (browser.Navigation.CanGoForward())
            {
                browser.Navigation.GoForward();
            }
        }

        /// <summary>
        /// Two URLs share an origin when scheme, host and port match, ignoring case. A null,
        /// relative or unparsable value on either side returns false.
        /// </summary>
        private bool IsPortalOrigin(string origin)
        {
            Uri portal;
            Uri target;
            return Uri.TryCreate(portalPage, UriKind.Absolute, out portal)
                && Uri.TryCreate(origin, UriKind.Absolute, out target)
                && Uri.Compare(portal, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Decides whether a string should be launched as a program. Strings of length 2 or less
        /// are rejected. Under portalPage, only "/access" paths or URLs containing "&amp;token="
        /// count as local. Other portal URLs and paths starting with "/" do not. Anything else,
        /// such as "%ProgramFiles%\\App\\app.exe" or an external https URL, counts as local.
        /// </summary>
        private bool IsLocalApp(string urlTest)
        {
            if (!string.IsNullOrEmpty(urlTest))
            {
                var check = urlTest.ToLower().Trim();
                if (check.Length > 2)
                {
                    if (check.StartsWith(portalPage.ToLower() + "/access"))
                    {
                        return true;
                    }
                    else if (check.StartsWith(portalPage.ToLower()))
                    {
                        if (check.Contains("&token="))
                        {
                            return true;
                        }
                        return false;
                    }
                    else if (check.StartsWith("/"))
                    {
                        return false;
                    }
                    return true;
                }
            }            
            return false;
        }

        /// <summary>
        /// Local targets get their variables expanded and are started as processes. A quoted
        /// program is split from its arguments, so "\"C:\\Tools\\app.exe\" -x" starts
        /// C:\\Tools\\app.exe with options " -x". Non-local relative paths load under portalPage,
        /// absolute portal URLs load as given, and any other input is dropped without a message.
        /// </summary>
        public void NavigateURL(string program)
        {
            if (IsLocalApp(program))
            {
                string start = RealProgramPath(program);
                start = Helpers.ReplaceEnvironmentVariables(start);
                try
                {
                    string options = "";
                    if (start.StartsWith("\""))
                    {
                        int last = start.IndexOf("\"", 1);
                        if (last > 0)
                        {
                            options = start.Substring(last + 1, start.Length - last - 1);
                            start = start.Substring(1, last - 1);
                        }
                    }
                    Process.Start(start, options);
                }
                catch
                {
                    // The catch can run on the UI thread, where Invoke executes inline, or on
                    // another thread, where it marshals the error box to the form.
                    mainForm.Invoke((MethodInvoker)(() =>
                    {
                        MessageBox.Show(mainForm, "Cannot find the application '" + start + "'", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            }
            else 
            {
                if (program.StartsWith(@"/"))
                {
                    ShowMe(mainForm);
                    mainForm.browser.Navigation.LoadUrl(mainForm.portalPage + program);
                }
                else if (program.StartsWith(mainForm.portalPage, StringComparison.OrdinalIgnoreCase))
                {
                    ShowMe(mainForm);
                    mainForm.browser.Navigation.LoadUrl(program);
                }                             
            }
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowMe(this);
        }

        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowMe(this);
            }
        }

        /// <summary>
        /// Setting isExiting before Close lets FormClosing run the real teardown instead of only
        /// hiding the window.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Are you sure you want to exit?", "Closing", MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }
            isExiting = true;
            mainForm.Close();
        }

        /// <summary>
        /// Replaces only these six tokens, and only with this exact casing. Other variables are
        /// left for Helpers.ReplaceEnvironmentVariables. "%ProgramFiles%" does not match inside
        /// "%ProgramFiles(x86)%" because a "(" follows the name, so the order of the calls does not
        /// matter.
        /// </summary>
        private static string RealProgramPath(string path)
        {
            path = path.Replace("%ProgramData%", Environment.GetEnvironmentVariable("ProgramData"));
            path = path.Replace("%ProgramFiles%", Environment.GetEnvironmentVariable("ProgramFiles"));
            path = path.Replace("%ProgramFiles(x86)%", Environment.GetEnvironmentVariable("ProgramFiles(x86)"));
            path = path.Replace("%SystemDrive%", Environment.GetEnvironmentVariable("SystemDrive"));
            path = path.Replace("%Temp%", Environment.GetEnvironmentVariable("Temp"));
            path = path.Replace("%UserProfile%", Environment.GetEnvironmentVariable("UserProfile"));
            return path;
        }

        private void aboutToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // If the About dialog returns Cancel, the application closes. The cache clear and the
            // hiding of the toolbar are queued first, and isExiting makes the Close a full
            // teardown rather than a hide.
            AboutForm aboutForm = new AboutForm(_info, _environment);
            if (aboutForm.ShowDialog() == DialogResult.Cancel)
            {
                mainForm.engine.Profiles.Default.HttpCache.Clear().ContinueWith((t) =>
                {
                    this.BeginInvoke((MethodInvoker)delegate ()
                    {
                        mainForm.toolStrip1.Visible = false;
                        mainForm.toolStrip1.Items.Clear();
                    });
                });                
                isExiting = true;
                Close();
            }            
        }

        /// <summary>
        /// Called on a background thread, but the capture work is marshalled to the UI thread. The
        /// timestamp in "s" format has its colons replaced with hyphens so it can appear in a
        /// Windows file name. The main window is hidden during capture. If an image was taken, it
        /// is saved as JPEG, its path is put in the page's localStorage, and it is uploaded
        /// synchronously under a wait cursor. The window is shown again in either case.
        /// </summary>
        private void CaptureNow(TicketSendDto ticketInfo)
        {
            screenshotFile = Path.GetTempPath() + "Screenshot" + DateTime.Now.ToString("s").Replace(":", "-") + ".jpg";
            mainForm.Invoke(new Action(() =>
            {
                this.Hide();
                if (captureForm == null)
                {
                    captureForm = new CaptureForm();
                }
                captureForm.InvokeDialog();
                Image image = captureForm.GetCurrentImage();
                if (image != null)
                {
                    image.Save(screenshotFile, ImageFormat.Jpeg);
                    mainForm.browser.MainFrame.LocalStorage["screenshot"] = screenshotFile;
                    mainForm.Cursor = Cursors.WaitCursor;
                    SendScreenshot(ticketInfo);
                    mainForm.Cursor = Cursors.Default;
                    MessageBox.Show(mainForm, "Screenshot has been added to the ticket.", "Done!", MessageBoxButtons.OK);
                }
                ShowMe(this);
            }));
        }

        /// <summary>
        /// Hiding also clears the default profile's HTTP cache and forces a garbage collection.
        /// </summary>
        public static void HideMe(MainForm form)
        {
            form.Hide();
            if (form.browser != null)
            {
                form.browser.Engine.Profiles.Default.HttpCache.Clear();
            }
            GC.Collect();
        }

        /// <summary>
        /// Makes both the tray icon and the taskbar entry visible. Setting WindowState to Normal
        /// restores a minimized window, and also un-maximizes a maximized one.
        /// </summary>
        public static void ShowMe(MainForm form)
        {
            form.notifyIcon1.Visible = true;
            form.ShowInTaskbar = true;
            form.Visible = true;
            form.Show();
            form.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// The data payload returned by the /api/user/accounts call in
        /// openWebAppToolStripMenuItem_Click, used to build the web access link.
        /// </summary>
        public class ImpersonateDto
        {
            [JsonProperty("host")]
            public string Host { get; set; }
            [JsonProperty("email")]
            public string Email { get; set; }
            [JsonProperty("token")]
            public string Token { get; set; }
            [JsonProperty("companyId")]
            public int CompanyId { get; set; }            
            [JsonProperty("userType")]
            public int UserType { get; set; }
            [JsonProperty("isAllFeatures")]
            public bool IsAllFeatures { get; set; }
        }

        /// <summary>
        /// The request body for /api/user/accounts. Only CompanyId is filled in before it is sent.
        /// </summary>
        public class SwitchAccountDto
        {
            [JsonProperty("companyId")]
            public int CompanyId { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("role")]
            public int Role { get; set; }
            [JsonProperty("isCurrent")]
            public bool IsCurrent { get; set; }
        }

        /// <summary>
        /// Sets a 1400x800 client area centred in the primary screen's working area. Toolbar icons
        /// are scaled from 16 px by DPI rounded down to 25% steps: 144 DPI gives 1.5 and 24 px, 120
        /// DPI gives 1.25 and 20 px, and 110 DPI gives 1.0, so the icons stay 16 px.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            messageForm.Icon = mainForm.Icon;
            notifyIcon1.Icon = mainForm.Icon;
            var rect = Screen.PrimaryScreen.WorkingArea;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ClientSize = new Size(1400, 800);
            PerformLayout();
            Location = new Point(rect.X + (rect.Width - Width) / 2, rect.Y + (rect.Height - Height) / 2);
            using (var graf = CreateGraphics())
            {
                toolStrip1.ImageScalingSize = new Size(16, 16);
                var scale = (int)Math.Floor(Math.Max(graf.DpiX, graf.DpiY) / 96d * 100d) / 25 * 25 / 100d;
                if (scale > 1)
                {
                    var width = (int)(toolStrip1.ImageScalingSize.Width * scale);
                    var height = (int)(toolStrip1.ImageScalingSize.Height * scale);
                    toolStrip1.ImageScalingSize = new Size(width, height);
                    toolStrip1.AutoSize = false;
                }
            }
        }

        /// <summary>
        /// Refresh reloads the portal's /desktop start page after clearing the HTTP cache. It does
        /// not reload the current page, so any in-page location is lost.
        /// </summary>
        private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (mainForm.browser != null)
            {
                mainForm.engine.Profiles.Default.HttpCache.Clear().ContinueWith((clr) =>
                {
                    mainForm.browser.Navigation.LoadUrl(mainForm.portalPage + "/desktop");
                });
            }
        }

        /// <summary>
        /// Recomputes the enabled state of the Back and Forward items every time the View menu
        /// opens. Back also requires more than one history entry.
        /// </summary>
        private void viewToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            for (int i = 0; i < viewToolStripMenuItem.DropDownItems.Count; i++)
            {
                if (viewToolStripMenuItem.DropDownItems[i].Tag != null)
                {
                    if (viewToolStripMenuItem.DropDownItems[i].Tag.ToString() == "messages")
                    {
                        if (messageForm.Visible)
                        {
                            viewToolStripMenuItem.DropDownItems[i].Image = null;
                        }
                        else
                        {
                            viewToolStripMenuItem.DropDownItems[i].Image = null;
                        }
                    } else if (viewToolStripMenuItem.DropDownItems[i].Tag.ToString() == "back")
                    {
                        if (browser.Navigation.CanGoBack() && browser.Navigation.EntryCount > 1)
                        {
                            viewToolStripMenuItem.DropDownItems[i].Enabled = true;
                        }
                        else
                        {
                            viewToolStripMenuItem.DropDownItems[i].Enabled = false;
                        }
                    }
                    else if (viewToolStripMenuItem.DropDownItems[i].Tag.ToString() == "forward")
                    {
                        if (browser.Navigation.CanGoForward())
                        {
                            viewToolStripMenuItem.DropDownItems[i].Enabled = true;
                        }
                        else
                        {
                            viewToolStripMenuItem.DropDownItems[i].Enabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One CaptureForm instance is created lazily and shared with CaptureNow.
        /// </summary>
        private void screenCaptureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (captureForm == null)
            {
                captureForm = new CaptureForm();
            }
            captureForm.Invoke();
        }

        private void ClearBrowserStorage(IFrame frame)
        {
            try
            {
                // Clears the one-shot flag set by Logout before anything else, so this body runs
                // once per logout.
                isClearStorage = false;
                var localStorage = frame.LocalStorage;
            }
            catch {}
        }

        /// <summary>
        /// Stamps the main frame's localStorage with a source marker, the product version and
        /// formatted device info, plus user info decoded from LoginToken when that is non-empty.
        /// Any failure, for example an unavailable frame, is swallowed.
        /// </summary>
        private void SetBrowserStorage(IFrame frame)
        {
            try
            {
                var localStorage = frame.LocalStorage;
                localStorage["source"] = "pcapplication";
                localStorage["source_version"] = Application.ProductVersion;
                localStorage["deviceInfo"] = Helpers.FormatDeviceInfo(_info);
                var user = Helpers.GetUserInfo(_environment.LoginToken);
                if (!string.IsNullOrEmpty(user))
                {
                    localStorage["userInfo"] = user;
                }
            }
            catch { }
        }

        /// <summary>
        /// Requires a CompanyId from SetEnv. It posts that company to /api/user/accounts and builds
        /// an "/access" link from the reply, with the email and current page URL escaped. Because
        /// the link contains "&amp;token=", IsLocalApp treats it as local whether or not Host
        /// equals portalPage, so NavigateURL opens it through Process.Start and not in the embedded
        /// browser. A failed response shows nothing.
        /// </summary>
        private void openWebAppToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (mainForm._environment.CompanyId > 0)
            {
                var client = new RestClient(mainForm.portalPage);
                client.AddDefaultHeader("Content-Type", "application/json");
                var request = new RestRequest("/api/user/accounts", Method.Post);
                request.AddHeader("Authorization", $"Bearer {mainForm._environment.Token}");
                request.AddJsonBody(new SwitchAccountDto() { CompanyId = mainForm._environment.CompanyId });
                var response = client.Execute(request);
                if (response.IsSuccessful)
                {
                    ImpersonateDto dataObject = JsonConvert.DeserializeObject<ImpersonateDto>(JsonConvert.DeserializeObject<DataApiReturnResult>(response.Content).data.ToString());
                    string nextLink = dataObject.Host + "/access?email=" + Uri.EscapeDataString(dataObject.Email) + "&url=" + Uri.EscapeDataString(mainForm.browser.Url) + "&token=" + dataObject.Token + "&usertype=" + dataObject.UserType.ToString() + "&company=" + dataObject.CompanyId.ToString();
                    NavigateURL(nextLink);
                }
            }
            else
            {
                MessageBox.Show(this, "Unable to open website.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void helpToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            hook_KeyPressed(null, null);
        }

        /// <summary>
        /// Uploads the saved screenshot as a public multipart attachment named "Screenshot-Ticket-"
        /// + ticketId + ".jpg", so ticket 42 gives "Screenshot-Ticket-42.jpg". The file is deleted
        /// whatever the response was. The field reset runs through Invoke, which executes inline
        /// when the caller is CaptureNow's UI delegate.
        /// </summary>
        public void SendScreenshot(TicketSendDto ticketInfo)
        {
            if (!string.IsNullOrEmpty(mainForm.screenshotFile))
            {
                var client = new RestClient(mainForm.portalPage);
                var request = new RestRequest("/api/catalog/tickets/upload", Method.Post);
                request.AddFile("file", File.ReadAllBytes(mainForm.screenshotFile), "Screenshot-Ticket-" + ticketInfo.ticketId + ".jpg", "image/jpg");
                request.AddParameter("fileName", "Screenshot-Ticket-" + ticketInfo.ticketId + ".jpg", true);
                request.AddParameter("ticketId", ticketInfo.ticketId, true);
                request.AddParameter("private", "false", true);
                request.AddHeader("Authorization", $"Bearer {mainForm._environment.Token}");
                request.AlwaysMultipartFormData = true;
                client.Execute(request);
                File.Delete(mainForm.screenshotFile);
                mainForm.Invoke((MethodInvoker)delegate ()
                {
                    mainForm.screenshotFile = "";
                    mainForm.browser.MainFrame.LocalStorage["screenshot"] = "";
                });
            }
        }

        /// <summary>
        /// Runs on a background thread and uploads the diagnostics HTML as a private attachment,
        /// "Diagnostics-Ticket-&lt;id&gt;.html". Nothing is sent when the report is empty.
        /// </summary>
        public void SendDiagnostics(TicketSendDto ticketInfo)
        {
            var diagnostic = Diagnostics.GetDiagnosticHTML(false);
            if (!string.IsNullOrEmpty(diagnostic))
            {
                var client = new RestClient(mainForm.portalPage);
                var request = new RestRequest("/api/catalog/tickets/upload", Method.Post);
                request.AddFile("file", Encoding.UTF8.GetBytes(diagnostic), "Diagnostics-Ticket-" + ticketInfo.ticketId + ".html", "text/html");
                request.AddParameter("fileName", "Diagnostics-Ticket-" + ticketInfo.ticketId + ".html", true);
                request.AddParameter("ticketId", ticketInfo.ticketId, true);
                request.AddParameter("private", "true", true);
                request.AddHeader("Authorization", $"Bearer {mainForm._environment.Token}");
                request.AlwaysMultipartFormData = true;
                client.Execute(request);
            }
        }

        /// <summary>
        /// Posts a purge request for broadcast messages with the current token. It runs
        /// synchronously and ignores the response.
        /// </summary>
        public void ClearMessages()
        {
            var client = new RestClient(mainForm.portalPage);
            client.AddDefaultHeader("Content-Type", "application/json");
            var request = new RestRequest("/api/marketing/broadcast/purge", Method.Post);
            request.AddHeader("Authorization", $"Bearer {mainForm._environment.Token}");
            client.Execute(request);
        }

        /// <summary>
        /// Uses the same version test as SetEnv. On confirmation, a separate thread fetches "/"
        /// relative to DownloadLink and writes ClientPortalUpdate.exe into the downloads folder. A
        /// download error shows a message and stops. Otherwise the user is asked on the UI thread
        /// whether to start the installer.
        /// </summary>
        private void checkForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowMe(mainForm);
            if (_environment != null && !string.IsNullOrEmpty(_environment.DownloadLink) && !string.IsNullOrEmpty(mainForm._environment.CurrentVersion) && _environment.CurrentVersion != Application.ProductVersion)
            {
                var confirm = MessageBox.Show(this, "A new version is available. Click OK to download. You'll be notified when it's ready to install.", "Update", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (confirm == DialogResult.OK)
                {
                    Thread t = new Thread(new ThreadStart(delegate ()
                    {
                        string savePath = downloadsPath + @"\\ClientPortalUpdate.exe";
                        try
                        {
                            var client = new RestClient(_environment.DownloadLink);
                            var request = new RestRequest("/", Method.Get);
                            byte[] data = client.DownloadData(request);
                            File.WriteAllBytes(savePath, data);
                        }
                        catch
                        {
                            mainForm.Invoke((MethodInvoker)(() =>
                            {
                                MessageBox.Show(this, "Unable to download the update.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }));
                            return;
                        }
                        mainForm.Invoke((MethodInvoker)delegate ()
                        {
                            confirm = MessageBox.Show(this, "Download complete. Click OK to install, or Cancel to skip.", "Update", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                            if (confirm == DialogResult.OK)
                            {
                                try
                                {
                                    Process.Start(savePath);
                                }
                                catch
                                {
                                    MessageBox.Show(this, "Cannot find the application '" + savePath + "'", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                        });
                    }));
                    t.Start();
                }
            }
            else
            {
                MessageBox.Show(this, "The application is up-to-date.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Creates a new TelemetryClient for every trace.
        /// </summary>
        private void LogTrace(string message)
        {
            TelemetryClient telemetryClient = new TelemetryClient();
            telemetryClient.TrackTrace(message);
        }

        /// <summary>
        /// Disposes only the designer container. The browser and engine are disposed in
        /// MainForm_FormClosing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout. The dark toolbar and the initialization panel start hidden,
        /// the tray icon starts visible with a context menu holding only Exit until SetEnv or
        /// Logout rebuilds it, and the View menu initially holds just Refresh (F5).
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.exitToolStripMenuItem1 = new ToolStripMenuItem();
            this.menuStrip1 = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem();
            this.screenCaptureToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem1 = new ToolStripSeparator();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.viewToolStripMenuItem = new ToolStripMenuItem();
            this.refreshToolStripMenuItem = new ToolStripMenuItem();
            this.helpToolStripMenuItem = new ToolStripMenuItem();
            this.helpToolStripMenuItem1 = new ToolStripMenuItem();
            this.checkForUpdatesToolStripMenuItem = new ToolStripMenuItem();
            this.aboutToolStripMenuItem1 = new ToolStripMenuItem();
            this.openWebAppToolStripMenuItem = new ToolStripMenuItem();
            this.pnlFill = new Panel();
            this.pnlBrowser = new Panel();
            this.pnlInit = new Panel();
            this.lblInit = new Label();
            this.progressBar1 = new ProgressBar();
            this.toolStrip1 = new ToolStrip();
            this.contextMenuStrip1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.pnlFill.SuspendLayout();
            this.pnlBrowser.SuspendLayout();
            this.pnlInit.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Text = "Client Portal";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseClick += new MouseEventHandler(this.notifyIcon1_MouseClick);
            this.notifyIcon1.MouseDoubleClick += new MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new Size(24, 24);
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
            this.exitToolStripMenuItem1});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(120, 40);
            // 
            // exitToolStripMenuItem1
            // 
            this.exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
            this.exitToolStripMenuItem1.Size = new Size(119, 36);
            this.exitToolStripMenuItem1.Text = "Exit";
            this.exitToolStripMenuItem1.Click += new EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.BackColor = Color.White;
            this.menuStrip1.Font = new Font("Segoe UI", 9F);
            this.menuStrip1.GripMargin = new Padding(0);
            this.menuStrip1.ImageScalingSize = new Size(24, 24);
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.viewToolStripMenuItem,
            this.helpToolStripMenuItem,
            this.openWebAppToolStripMenuItem});
            this.menuStrip1.Location = new Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new Padding(11, 0, 11, 6);
            this.menuStrip1.Size = new Size(1773, 50);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.screenCaptureToolStripMenuItem,
            this.toolStripMenuItem1,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.fileToolStripMenuItem.ForeColor = Color.FromArgb(0, 120, 215);
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Padding = new Padding(6, 3, 6, 3);
            this.fileToolStripMenuItem.Size = new Size(60, 44);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // screenCaptureToolStripMenuItem
            // 
            this.screenCaptureToolStripMenuItem.Name = "screenCaptureToolStripMenuItem";
            this.screenCaptureToolStripMenuItem.ShortcutKeyDisplayString = "";
            this.screenCaptureToolStripMenuItem.Size = new Size(272, 40);
            this.screenCaptureToolStripMenuItem.Text = "Screen Capture";
            this.screenCaptureToolStripMenuItem.Click += new EventHandler(this.screenCaptureToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new Size(269, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
            this.exitToolStripMenuItem.ShowShortcutKeys = false;
            this.exitToolStripMenuItem.Size = new Size(272, 40);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.refreshToolStripMenuItem});
            this.viewToolStripMenuItem.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.viewToolStripMenuItem.ForeColor = Color.FromArgb(0, 120, 215);
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            this.viewToolStripMenuItem.Padding = new Padding(6, 5, 6, 5);
            this.viewToolStripMenuItem.Size = new Size(73, 44);
            this.viewToolStripMenuItem.Text = "View";
            this.viewToolStripMenuItem.DropDownOpening += new EventHandler(this.viewToolStripMenuItem_DropDownOpening);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.ShortcutKeys = Keys.F5;
            this.refreshToolStripMenuItem.Size = new Size(234, 40);
            this.refreshToolStripMenuItem.Text = "Refresh";
            this.refreshToolStripMenuItem.Click += new EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.helpToolStripMenuItem1,
            this.checkForUpdatesToolStripMenuItem,
            this.aboutToolStripMenuItem1});
            this.helpToolStripMenuItem.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.helpToolStripMenuItem.ForeColor = Color.FromArgb(0, 120, 215);
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new Size(74, 44);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // helpToolStripMenuItem1
            // 
            this.helpToolStripMenuItem1.Name = "helpToolStripMenuItem1";
            this.helpToolStripMenuItem1.ShortcutKeys = Keys.F1;
            this.helpToolStripMenuItem1.Size = new Size(314, 40);
            this.helpToolStripMenuItem1.Text = "Help";
            this.helpToolStripMenuItem1.Click += new EventHandler(this.helpToolStripMenuItem1_Click);
            // 
            // checkForUpdatesToolStripMenuItem
            // 
            this.checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
            this.checkForUpdatesToolStripMenuItem.Size = new Size(314, 40);
            this.checkForUpdatesToolStripMenuItem.Text = "Check for Updates";
            this.checkForUpdatesToolStripMenuItem.Click += new EventHandler(this.checkForUpdatesToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem1
            // 
            this.aboutToolStripMenuItem1.Name = "aboutToolStripMenuItem1";
            this.aboutToolStripMenuItem1.Size = new Size(314, 40);
            this.aboutToolStripMenuItem1.Text = "About";
            this.aboutToolStripMenuItem1.Click += new EventHandler(this.aboutToolStripMenuItem1_Click);
            // 
            // openWebAppToolStripMenuItem
            // 
            this.openWebAppToolStripMenuItem.ForeColor = Color.FromArgb(0, 120, 215);
            this.openWebAppToolStripMenuItem.Margin = new Padding(50, 0, 0, 0);
            this.openWebAppToolStripMenuItem.Name = "openWebAppToolStripMenuItem";
            this.openWebAppToolStripMenuItem.Size = new Size(189, 44);
            this.openWebAppToolStripMenuItem.Text = "Open Web App...";
            this.openWebAppToolStripMenuItem.Click += new EventHandler(this.openWebAppToolStripMenuItem_Click);
            // 
            // pnlFill
            // 
            this.pnlFill.Controls.Add(this.pnlBrowser);
            this.pnlFill.Controls.Add(this.toolStrip1);
            this.pnlFill.Dock = DockStyle.Fill;
            this.pnlFill.Location = new Point(0, 50);
            this.pnlFill.Margin = new Padding(0);
            this.pnlFill.Name = "pnlFill";
            this.pnlFill.Size = new Size(1773, 1130);
            this.pnlFill.TabIndex = 3;
            // 
            // pnlBrowser
            // 
            this.pnlBrowser.BackColor = SystemColors.Window;
            this.pnlBrowser.BackgroundImageLayout = ImageLayout.None;
            this.pnlBrowser.Controls.Add(this.pnlInit);
            this.pnlBrowser.Dock = DockStyle.Fill;
            this.pnlBrowser.Location = new Point(0, 0);
            this.pnlBrowser.Margin = new Padding(0);
            this.pnlBrowser.Name = "pnlBrowser";
            this.pnlBrowser.Size = new Size(1773, 1130);
            this.pnlBrowser.TabIndex = 3;
            // 
            // pnlInit
            // 
            this.pnlInit.BackColor = Color.Transparent;
            this.pnlInit.Controls.Add(this.lblInit);
            this.pnlInit.Controls.Add(this.progressBar1);
            this.pnlInit.Location = new Point(49, 56);
            this.pnlInit.Margin = new Padding(4, 4, 4, 4);
            this.pnlInit.Name = "pnlInit";
            this.pnlInit.Size = new Size(560, 186);
            this.pnlInit.TabIndex = 2;
            this.pnlInit.Visible = false;
            // 
            // lblInit
            // 
            this.lblInit.AutoSize = true;
            this.lblInit.Location = new Point(38, 59);
            this.lblInit.Margin = new Padding(4, 0, 4, 0);
            this.lblInit.Name = "lblInit";
            this.lblInit.Size = new Size(164, 25);
            this.lblInit.TabIndex = 1;
            this.lblInit.Text = "Initializing portal...";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(43, 98);
            this.progressBar1.Margin = new Padding(4, 4, 4, 4);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(411, 12);
            this.progressBar1.TabIndex = 0;
            // 
            // toolStrip1
            // 
            this.toolStrip1.BackColor = Color.FromArgb(51, 51, 51);
            this.toolStrip1.GripMargin = new Padding(0);
            this.toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            this.toolStrip1.ImageScalingSize = new Size(24, 24);
            this.toolStrip1.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolStrip1.Location = new Point(0, 0);
            this.toolStrip1.MinimumSize = new Size(0, 58);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Padding = new Padding(12, 0, 0, 0);
            this.toolStrip1.RenderMode = ToolStripRenderMode.System;
            this.toolStrip1.Size = new Size(1773, 58);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            this.toolStrip1.Visible = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(11F, 24F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = SystemColors.MenuBar;
            this.BackgroundImageLayout = ImageLayout.None;
            this.ClientSize = new Size(1773, 1180);
            this.Controls.Add(this.pnlFill);
            this.Controls.Add(this.menuStrip1);
            this.DoubleBuffered = true;
            this.MainMenuStrip = this.menuStrip1;
            this.Margin = new Padding(4, 4, 4, 4);
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.Load += new EventHandler(this.MainForm_Load);
            this.Resize += new EventHandler(this.MainForm_Resize);
            this.contextMenuStrip1.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.pnlFill.ResumeLayout(false);
            this.pnlFill.PerformLayout();
            this.pnlBrowser.ResumeLayout(false);
            this.pnlInit.ResumeLayout(false);
            this.pnlInit.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
