using DotNetBrowser.Js;
using Newtonsoft.Json.Linq;
using PelnoMex.TrayIcon;
using RestSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelnoMex.Tests
{
    /// <summary>
    /// Runs the stand-in portal and the program, started as Program.Main starts it, and plays the
    /// user's, the page's and the engine's part.
    /// </summary>
    public static class App
    {
        public static readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelnomex-tests")).FullName;
        public static readonly string Downloads = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Downloads");
        private static readonly string Bin = Path.GetDirectoryName(typeof(App).Assembly.Location);
        private static Process portal;
        private static Thread ui;
        private static string settings;

        public static string Portal { get; private set; }
        public static MainForm Form => MainForm.mainForm;
        public static bool Running => ui.IsAlive;

        /// <summary>
        /// The bridge object that the program injected into the portal page's window.
        /// </summary>
        public static MainForm.ShellHandler Bridge => (MainForm.ShellHandler)Form.browser.MainFrame.ExecuteJavaScript<IJsObject>("window").Result.Properties["PelnoMexShellHandler"];

        /// <summary>
        /// The running program with these settings; fresh: a new portal (messages as seeded) and a new start.
        /// </summary>
        public static MainForm Start(bool fresh = false, string logging = "true", string hotKeys = "ctrl+alt+h", string autoUpdate = "true")
        {
            var arguments = logging + " list \"" + hotKeys + "\" " + autoUpdate;
            if (fresh || arguments != settings || ui == null || !ui.IsAlive || !Form.IsHandleCreated)
            {
                settings = arguments;
                Quit();
                StartPortal();
                var root = Bin;
                while (!File.Exists(Path.Combine(root, "stubs", "install-settings.sh")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd('/'));
                }
                Process.Start("bash", Path.Combine(root, "stubs", "install-settings.sh") + " " + Portal + " " + settings).WaitForExit();
                MainForm.mainForm = null;
                ui = new Thread(() =>
                {
                    // Mono posts every WinForms SynchronizationContext to one control, made on the
                    // first UI thread: each new start in this process gets one of its own.
                    var marshaling = new Control();
                    marshaling.CreateControl();
                    typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, marshaling);
                    Program.Main(new string[0]);
                    // Mono's NotifyIcon(IContainer) does not join the container, so closing the form leaves
                    // the icon to its finalizer, which fails at exit once X is closed: dispose it here.
                    MainForm.mainForm?.notifyIcon1.Dispose();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                WaitFor(() => Form.IsHandleCreated && Form.browser.Url == Portal + "/desktop" && Bridge != null);
            }
            return Form;
        }

        static App()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Quit();
        }

        public static void Quit()
        {
            if (ui != null && ui.IsAlive)
            {
                if (Form.IsHandleCreated)
                {
                    Ui(() =>
                    {
                        Form.isExiting = true;
                        Form.Close();
                    });
                }
                if (!ui.Join(20000))
                {
                    // Mono now and then keeps the message loop of a closed program running: end it,
                    // so that the next start can take the single-instance mutex.
                    ui.Abort();
                    ui.Join(5000);
                }
            }
            if (portal != null && !portal.HasExited)
            {
                portal.Kill();
            }
        }

        private static void StartPortal()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Portal = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            portal = Process.Start(new ProcessStartInfo("mono", Path.Combine(Bin, "Portal.exe") + " " + Portal.Split(':')[2])
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            portal.OutputDataReceived += (sender, e) => { };
            portal.ErrorDataReceived += (sender, e) => { };
            portal.BeginOutputReadLine();
            portal.BeginErrorReadLine();
            WaitFor(() => new WebClient().DownloadString(Portal + "/desktop").Length > 0);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            Exception last = null;
            while (true)
            {
                try
                {
                    if (condition())
                    {
                        return;
                    }
                }
                catch (Exception e)
                {
                    last = e;
                }
                Assert(DateTime.Now < end, "timed out waiting: " + last);
                Thread.Sleep(50);
            }
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new TimeoutException(message);
            }
        }

        public static T Ui<T>(Func<T> action)
        {
            return (T)Form.Invoke(action);
        }

        public static void Ui(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>
        /// Runs an action that opens a modal window, without waiting for it.
        /// </summary>
        public static void Later(Action action)
        {
            Form.BeginInvoke(action);
        }

        /// <summary>
        /// Waits for a message box, answers it and returns its text.
        /// </summary>
        public static string Answer(DialogResult answer)
        {
            string text = null;
            WaitFor(() => Ui(() =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box != null)
                {
                    text = (string)Field(box, "msgbox_text");
                    box.DialogResult = answer;
                }
                return box != null;
            }));
            return text;
        }

        /// <summary>
        /// Waits for an open form of type T.
        /// </summary>
        public static T Window<T>() where T : Form
        {
            T form = null;
            WaitFor(() => (form = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible))) != null);
            return form;
        }

        /// <summary>
        /// The user drags a region on the capture form.
        /// </summary>
        public static void Drag(CaptureForm capture)
        {
            Ui(() =>
            {
                Call(capture, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                Call(capture, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 50, 30, 0));
                Call(capture, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 50, 30, 0));
            });
        }

        public static object Field(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        public static object Call(object target, string name, params object[] args)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(target, args);
        }

        public static ToolStripMenuItem MenuItem(string field)
        {
            return (ToolStripMenuItem)Field(Form, field);
        }

        public static string[] Texts(ToolStripItemCollection items)
        {
            return Ui(() => items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text).ToArray());
        }

        /// <summary>
        /// A portal API call as the page makes it, with a Bearer token.
        /// </summary>
        public static JToken Api(string path)
        {
            var request = new RestRequest(path, Method.Get);
            request.AddHeader("Authorization", "Bearer test");
            return JObject.Parse(new RestClient(Portal).Execute(request).Content)["data"];
        }

        /// <summary>
        /// A local program (a script) that records each start with its arguments in Temp/started.txt.
        /// </summary>
        public static string Recorder(string name)
        {
            var path = Path.Combine(Temp, name);
            File.WriteAllText(path, "#!/bin/sh\necho \"$0 $*\" >> " + Path.Combine(Temp, "started.txt") + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        public static string Started()
        {
            var file = Path.Combine(Temp, "started.txt");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
