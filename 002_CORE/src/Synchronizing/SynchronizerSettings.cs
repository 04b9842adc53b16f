/*
 * Settings for the synchronizer loop: interval and batch size, journal and temp folders, core API
 * credentials, error and Slack notification options, which steps run, and the list of synchronizer
 * libraries. Globals are loaded from a per-service JSON file the first time they are read, then
 * cached for the instance.
 */
using System.Collections.Generic;
using CORE.Settings;
using LWP.Business;

namespace CORE.Synchronizing
{
    public class SynchronizerSettings
    {
        public int SyncIntervalInMinutes { get; set; } = 1;
        public int NumberToSyncAtOneTime { get; set; } = 10;
        public string TempLocation { get; set; } = @"C:\temp";
        public string JournalLocation { get; set; } = @"C:\temp\Journal";
        public string CoreAPILocation
        {
            // Always returned lower-cased; the stored value keeps its original case.
            get => _coreLocation.ToLower();
            set => _coreLocation = value;
        }
        public string CoreUser { get; set; }
        public string CorePass { get; set; }
        public string ServiceCode { get; set; }
        public bool UseProxy { get; set; } = false;
        public string ErrorEmail { get; set; } = "sync.errors@mail.example";
        public string ErrorEmailFailAfter { get; set; } = "15";
        public List<BusinessSetting> Synchronizers { get; set; } = new List<BusinessSetting>();
        private Dictionary<string, object> _globals;
        public Dictionary<string, object> Globals
        {
            get
            {
                if( _globals == null )
                {
                    // The file name is built from ServiceCode, so "CORE" reads
                    // "CORE-Globals.json". When the load returns null, the cache becomes an empty
                    // dictionary, so Globals is never null.
                    var globals = JSON.LoadFromFile<Dictionary<string, object>>($"{ServiceCode}-Globals.json");
                    if( globals == null ) globals = new Dictionary<string, object>();
                    _globals = globals;
                }
                // Because the result is cached, changing ServiceCode after the first read does not
                // reload the globals.
                return _globals;
            }
        }

        public string SlackHook { get; set; } = "https://hooks.slack.com/services/YOUR_WORKSPACE_ID/YOUR_CHANNEL_ID/YOUR_WEBHOOK_TOKEN";

        public bool SlackPostable { get; set; } = false;
        public string SlackChannelName { get; set; } = "loggin";
        public string SlackUserName { get; set; } = "";
        public EnabledSynchronizerSteps EnabledSteps { get; set; } = new EnabledSynchronizerSteps();
        public int AllowedProcessorCount { get; set; } = 5;

        private string _coreLocation = string.Empty;

        public BusinessSetting CoreConnector { get; set; }
    }

    /// <summary>
    /// Switches for each stage of the synchronizing loop; every stage runs by default.
    /// </summary>
    public class EnabledSynchronizerSteps
    {
        public bool DoGetJournalsFromCore { get; set; } = true;
        public bool DoGetJournalsFromClients { get; set; } = true;
        public bool DoProcessJournalsFromCoreToClients { get; set; } = true;
        public bool DoProcessJournalsFromClientsToCore { get; set; } = true;
        public bool DoProcessNotifications { get; set; } = true;
        public bool DoCleanUp { get; set; } = true;
    }
}
