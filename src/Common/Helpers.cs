using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace PelnoMex.Common
{
    public static class Helpers
    {
        /// <summary>
        /// Downloads an image; null when there is no URL or it can't be had.
        /// </summary>
        public static Bitmap BitmapFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            try
            {
                var client = new RestClient(url);
                byte[] data = client.DownloadData(new RestRequest("", Method.Get));
                return data == null ? null : new Bitmap(new MemoryStream(data));
            }
            catch
            {
                return null;
            }
        }

        public static string ReplaceEnvironmentVariables(string path)
        {
            return Environment.ExpandEnvironmentVariables(path);
        }

        public static string FormatDeviceInfo(EndpointBasicInfoDto info)
        {
            return JsonConvert.SerializeObject(info);
        }

        /// <summary>
        /// The user's claims from the login token's payload, as JSON; empty for no or a malformed token.
        /// </summary>
        public static string GetUserInfo(string loginToken)
        {
            var parts = (loginToken ?? "").Split('.');
            if (parts.Length != 3)
            {
                return "";
            }
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))).ToString(Formatting.None);
            }
            catch
            {
                return "";
            }
        }
    }

    public static class Utility
    {
        public static bool ConvertToBool(string value)
        {
            return value != null && (value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
