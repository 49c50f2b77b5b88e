using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace PelnoMex.Common
{
    public static class Diagnostics
    {
        /// <summary>
        /// An HTML report of this machine; withProcesses adds the running processes.
        /// </summary>
        public static string GetDiagnosticHTML(bool withProcesses)
        {
            var html = new StringBuilder("<html><head><title>Diagnostics</title></head><body><h1>Diagnostics of " + WebUtility.HtmlEncode(Environment.MachineName) + "</h1><table>");
            Row(html, "Machine", Environment.MachineName);
            Row(html, "User", Environment.UserDomainName + "\\" + Environment.UserName);
            Row(html, "Operating system", Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)"));
            Row(html, "Runtime", Environment.Version.ToString());
            Row(html, "Processors", Environment.ProcessorCount.ToString());
            Row(html, "Uptime", TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue).ToString(@"d\.hh\:mm\:ss"));
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.TotalSize > 0))
            {
                Row(html, "Drive " + drive.Name, (drive.AvailableFreeSpace >> 20) + " MB free of " + (drive.TotalSize >> 20) + " MB");
            }
            html.Append("</table>");
            if (withProcesses)
            {
                html.Append("<h2>Processes</h2><ul>");
                foreach (var process in System.Diagnostics.Process.GetProcesses().OrderBy(p => p.ProcessName))
                {
                    html.Append("<li>" + WebUtility.HtmlEncode(process.ProcessName) + " (" + process.Id + ")</li>");
                }
                html.Append("</ul>");
            }
            return html.Append("</body></html>").ToString();
        }

        private static void Row(StringBuilder html, string name, string value)
        {
            html.Append("<tr><th>" + WebUtility.HtmlEncode(name) + "</th><td>" + WebUtility.HtmlEncode(value) + "</td></tr>");
        }
    }
}
