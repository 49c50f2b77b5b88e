using System.Collections.Generic;

namespace PelnoMex.Common
{
    public class AppEnvironmentSettingsDto
    {
        public string PreferredUrl { get; set; }
        public string PortalName { get; set; }
        public string IconUrl { get; set; }
        public string HotKeys { get; set; }
        public string Language { get; set; }
        public bool IsUserAutoUpdate { get; set; }
        public bool IsDiagnostics { get; set; }
        public string DownloadLink { get; set; }
        public string CurrentVersion { get; set; }
        public int CompanyId { get; set; }
        public string Token { get; set; }
        public string LoginToken { get; set; }
        public string UserEmail { get; set; }
        public string UserName { get; set; }
        public List<DesktopAppLinkDto> DesktopAppLinks { get; set; }
    }

    public class DesktopAppLinkDto
    {
        public string Text { get; set; }
        public string URL { get; set; }
        public string Tooltip { get; set; }
        public string ImageUrl { get; set; }
        public bool IsViewLink { get; set; }
        public bool IsTrayLink { get; set; }
        public bool IsToolLink { get; set; }
    }

    public class EndpointBasicInfoDto
    {
        public string MachineName { get; set; }
        public string SerialNumber { get; set; }
    }

    public class PartnerBroadcastMessageDto
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Url { get; set; }
        public int Priority { get; set; }
    }

    /// <summary>
    /// The portal's reply: what it returns stands in data.
    /// </summary>
    public class DataApiReturnResult
    {
        public object data { get; set; }
    }
}
