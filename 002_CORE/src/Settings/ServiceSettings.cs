/*
 * Top-level service settings that gather the reporting, repository, cookie and logging sections
 * and derive folder paths from DataFolder and ApplicationName.
 */
namespace CORE.Settings
{
    public class ServiceSettings
    {
        public string ApplicationName { get; set; } = "CORE";
        public string ServiceCode { get; set; } = "CORE";
        public string DataFolder { get; set; } = @"C:\CoreService\Data";
        public int HotCacheDays { get; set; } = 190;
        public bool RepoStarted { get; set; } = false;
        private string _webSiteLink;
        public string WebSiteLink
        {
            get
            {
                // Null or empty is returned unchanged. Otherwise the getter adds a missing
                // trailing slash, so a link ending "/app" reads back ending "/app/", while the
                // stored value is left as set.
                if (string.IsNullOrEmpty(_webSiteLink)) return _webSiteLink;
                return _webSiteLink.EndsWith("/") ? _webSiteLink : _webSiteLink + "/";
            }
            set => _webSiteLink = value;
        }
        /// <summary>
        /// With the defaults this is C:\CoreService\Data\CORE, and JournalLocation adds \Journals
        /// to it. Both are recomputed on every read.
        /// </summary>
        public string StorageLocation => DataFolder + "\\" + ApplicationName;
        public string JournalLocation => StorageLocation + "\\Journals";
        public string SupportEmailAddress { get; set; }
        public string ExtensionServiceEndpoint { get; set; }
        public bool UseTwoFactorAuthorization { get; set; }
        public ReportingSettings ReportingSettings { get; set; }
        public RepositorySettings RepositorySettings { get; set; }
        public CookieSettings CookieSettings { get; set; }
        public LogSettings LoggingSettings { get; set; }
    }
    public class CookieSettings
    {
        public string CookieName { get; set; }
        public string CookiePath { get; set; }
        public string CookieDomain { get; set; }
        public int CookieTimeoutMinutes { get; set; }
    }
}
