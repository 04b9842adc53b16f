using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CORE.Settings;
using CORE.Synchronizer;
using CORE.Synchronizing;
using LWP.Business;
using Newtonsoft.Json.Linq;
using Stubs.CoreService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CORE.Tests
{
    /// <summary>
    /// Starts the CORE service stand-in (which is the Slack webhook too) once, and writes the one
    /// settings file the synchronizer reads, beside Core.Synchronizer.exe: two clients of the
    /// stand-in plug-in, ClientA and ClientB. Each test begins from empty folders.
    /// </summary>
    public class StandIns : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "core-sync-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Chosen once when the type loads, so the settings file and every restart of the host use
        /// the same port.
        /// </summary>
        public static readonly int Port = FreePort();
        public static string CoreData => Path.Combine(Root, "core");
        public static string Journals => Path.Combine(Root, "journals");
        public static string Clients => Path.Combine(Root, "clients");
        public static string AppFolder => Path.GetDirectoryName(typeof(Processor).Assembly.Location);
        public const string ServiceCode = "STUBCORE";
        public CoreServiceHost Core { get; private set; }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused port; reading LocalEndpoint after Start
            // gives its number, and Stop frees it so the host can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public StandIns()
        {
            var library = Path.Combine(AppFolder, "ClientSystem.dll");
            var settings = new SynchronizerSettings()
            {
                CoreAPILocation = $"http://127.0.0.1:{Port}/",
                CoreUser = "sync",
                CorePass = "sync-pass",
                JournalLocation = Journals,
                TempLocation = Clients,
                ErrorEmail = "errors@sync.example",
                SlackHook = $"http://127.0.0.1:{Port}/slack",
                SlackPostable = true,
                SlackUserName = "tests",
                Synchronizers = new[] { "ClientA", "ClientB" }.Select(name => new BusinessSetting()
                    { Name = name, LibraryFile = library, Namespace = "Stubs.ClientSystem.FileClientSynchronizer" }).ToList()
            };
            // Runs before the host starts, so the settings exist before any synchronizer run reads
            // them from the app folder.
            JSON.DumpToFile(Path.Combine(AppFolder, "CORE.Synchronizer.Settings.Json"), settings);
            // Removes any *.CORE.json files left in the app folder, so they carry nothing over
            // into this fixture's run.
            foreach (var file in Directory.GetFiles(AppFolder, "*.CORE.json")) File.Delete(file);
            StartCore();
        }

        public void StartCore()
        {
            // Each start makes a new host over the same port and data folder, so records on disk
            // survive a stop and restart.
            Core = new CoreServiceHost(Port, CoreData);
            Core.Start();
        }

        /// <summary>
        /// Runs the action with the CORE stand-in stopped, and starts it again afterwards.
        /// </summary>
        public void WhileCoreStopped(Action action)
        {
            // The finally block restarts the host even when the action throws, so later tests
            // still find CORE running.
            Core.Dispose();
            try { action(); }
            finally { StartCore(); }
        }

        /// <summary>
        /// Empties core's data, the journal queues and the client systems, and makes the two
        /// client folders again. A folder that an earlier test's background task still writes to
        /// is tried again.
        /// </summary>
        public void Reset()
        {
            // Only these subfolders of CoreData are removed. Each IOException sleeps 100 ms and
            // tries again; on the 50th try the filter is false and the exception escapes. The loop
            // ends once the folder is gone.
            foreach (var folder in new[] { Journals, Clients, Path.Combine(CoreData, "records"), Path.Combine(CoreData, "journals"), Path.Combine(CoreData, "runners"), Path.Combine(CoreData, "outbox"), Path.Combine(CoreData, "notifications") })
                for (var tries = 1; Directory.Exists(folder); tries++)
                    try { Directory.Delete(folder, true); }
                    catch (IOException) when (tries < 50) { System.Threading.Thread.Sleep(100); }
            foreach (var client in new[] { "ClientA", "ClientB" })
                JSON.DumpToFile(Path.Combine(Clients, client, "settings.json"), new { supportEmailAddress = client.ToLower() + "@support.example" });
            // Both the service globals file and the in-memory Common.Globals are cleared, so no
            // state from the last test leaks through either one.
            File.Delete(Path.Combine(AppFolder, ServiceCode + "_Globals.json"));
            Common.Globals.Clear();
        }

        /// <summary>
        /// Returns an empty array for a missing folder. Sorting by full path keeps the order stable
        /// from run to run.
        /// </summary>
        public static string[] Files(string folder, string pattern = "*") =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).OrderBy(f => f).ToArray() : new string[0];

        public static List<JObject> Outbox() => Files(Path.Combine(CoreData, "outbox")).Select(f => JObject.Parse(File.ReadAllText(f))).ToList();

        /// <summary>
        /// Throws when the record is missing, unlike ClientRecord, which returns null.
        /// </summary>
        public static JObject CoreRecord(string repo, string key) => JObject.Parse(File.ReadAllText(Path.Combine(CoreData, "records", repo, key + ".json")));

        public static JObject ClientRecord(string client, string repo, string key)
        {
            var file = Path.Combine(Clients, client, "records", repo, key + ".json");
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
        }

        public static List<string> ClientRecordKeys(string client, string repo) =>
            Files(Path.Combine(Clients, client, "records", repo), "*.json").Select(Path.GetFileNameWithoutExtension).ToList();

        /// <summary>
        /// Makes a record on the client and queues its change, as a user of the client system does.
        /// </summary>
        public static void ClientChange(string client, string repo, string clientKey, object fields, string action = "update")
        {
            // The record is written before its queue entry. The queue file is named after the
            // client key, so a second change to the same key replaces the earlier entry.
            JSON.DumpToFile(Path.Combine(Clients, client, "records", repo, clientKey + ".json"), fields);
            JSON.DumpToFile(Path.Combine(Clients, client, "queue", "change-" + clientKey + ".json"),
                new JournalIndex() { RepoName = repo, ItemLocation = repo, ItemKey = clientKey, CrudAction = action });
        }

        public void Dispose()
        {
            Core.Dispose();
            // Errors while deleting the temp root are ignored, so teardown itself never fails.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInCollection : ICollectionFixture<StandIns> { }
}
