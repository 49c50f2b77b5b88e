using Newtonsoft.Json;
using PelnoMex.Common;
using PelnoMex.Methods.Windows;
using System;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace PelnoMex.TrayIcon
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            using (var mutex = new Mutex(true, "PelnoMex.TrayIcon", out bool isFirst))
            {
                if (!isFirst)
                {
                    SingleInstance.HandOver(args.Length > 0 ? args[0] : "");
                    return;
                }
                var environment = JsonConvert.DeserializeObject<AppEnvironmentSettingsDto>(RegistryMethods.GetString3264Value(@"SOFTWARE\Tortalia\PelnoMex", "Environment"));
                var info = new EndpointBasicInfoDto
                {
                    MachineName = Environment.MachineName,
                    SerialNumber = GetSerialNumber()
                };
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(environment, info));
                mutex.ReleaseMutex();
            }
        }

        private static string GetSerialNumber()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (var bios in searcher.Get())
                    {
                        return bios["SerialNumber"]?.ToString().Trim() ?? "";
                    }
                }
            }
            catch
            {
            }
            return "";
        }
    }
}
