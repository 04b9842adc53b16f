/*
 * Logging settings with defaults: Information level for all three categories, a Logs folder under
 * the current working directory, and Slack posting switched off. LoggingLocation is computed once
 * per instance from the directory that is current at construction.
 */
using System.IO;

namespace CORE.Settings
{
    public class LogSettings
    {
        public bool IncludeScopes { get; set; } = false;
        public LogLevelInfo LogLevel { get; set; } = new LogLevelInfo();
        public string LoggingLocation { get; set; } = Directory.GetCurrentDirectory() + @"\Logs";
        public string SlackHook { get; set; } = 
            "https://hooks.slack.com/services/YOUR_WORKSPACE_ID/YOUR_CHANNEL_ID/YOUR_WEBHOOK_TOKEN";
        public bool SlackPostable { get; set; } = false;
    }

    public class LogLevelInfo
    {
        public string Default { get; set; } = "Information";
        public string System { get; set; } = "Information";
        public string Microsoft { get; set; } = "Information";
    }
}
