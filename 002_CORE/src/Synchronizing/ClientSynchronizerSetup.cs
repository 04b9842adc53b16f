/*
 * Bundles what a client synchronizer receives at setup: its app id, synchronizer settings, core
 * connection, logger and library description.
 */
using CORE.Interfaces;
using CORE.Settings;
using CORE.Support;

namespace CORE.Synchronizing
{
    public class ClientSynchronizerSetup
    {
        public string AppId { get; set; }

        public SynchronizerSettings Settings { get; set; }
        public CoreConnectionV8 CoreConnection { get; set; }
        public ILogger Logger { get; set; }
        public BusinessSetting LibraryInfo { get; set; }
    }
}
