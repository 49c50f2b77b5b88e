// The README's example: starts the program as its Program does and, once the portal page has loaded,
// plays the page's part (the stand-in renderer runs no page scripts): it calls the bridge that the
// program injected as window.PelnoMexShellHandler, so that a person can then use the menus.
// Usage: mono PageExample.exe PATH_OF_A_LOCAL_PROGRAM (run like the program itself, see README)
using DotNetBrowser.Js;
using PelnoMex.TrayIcon;
using System;
using System.Threading;

namespace PelnoMex.Example
{
    public static class PageExample
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var program = new Thread(() => Program.Main(new string[0]));
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            MainForm.ShellHandler bridge = null;
            while (bridge == null)
            {
                Thread.Sleep(200);
                var frame = MainForm.mainForm?.browser?.MainFrame;
                if (frame != null && MainForm.mainForm.browser.Url.EndsWith("/desktop"))
                {
                    bridge = frame.ExecuteJavaScript<IJsObject>("window").Result.Properties["PelnoMexShellHandler"] as MainForm.ShellHandler;
                }
            }
            var portal = MainForm.mainForm._environment.PreferredUrl;
            bridge.UpdateToken("example-token");
            bridge.SetEnv(@"{
                Token: 'example-token', CompanyId: 1, UserEmail: 'user@example.com', UserName: 'Example User',
                DesktopAppLinks: [
                    { Text: 'Tickets', URL: '/tickets', IsViewLink: true },
                    { Text: 'Local program', URL: '""" + (args.Length > 0 ? args[0] : "/usr/bin/xterm") + @"""', IsTrayLink: true },
                    { Text: 'Release notes', URL: '/downloads/release-notes.txt', ImageUrl: '" + portal + @"/icon.png', IsToolLink: true }
                ]
            }");
            bridge.NewAlert("{ Subject: 'Example', Body: 'A message from the page', Url: '/tickets', Priority: 10 }");
            program.Join();
        }
    }
}
