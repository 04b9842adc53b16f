/*
 * Holds report storage and sharing settings; shared reports expire after 120 minutes by default.
 */
using System;

namespace CORE.Settings
{
    public class ReportingSettings
    {
        public string ServiceToUse { get; set; }
        public string ReportStorageLocation { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Key { get; set; }
        public string JournalizeReports { get; set; } = "false";
        public int ShareReportExpireMinutes { get; set; } = 120;
        /// <summary>
        /// Convert.ToBoolean accepts "true" or "false" in any case, treats null as false and throws
        /// FormatException for other text.
        /// </summary>
        public bool CanJournalize => Convert.ToBoolean(JournalizeReports);
    }
}
