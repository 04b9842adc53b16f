/*
 * STAND-IN, not a real client system: a client synchronizer plug-in whose client system is a folder
 * named after its client (AppId) under the settings' TempLocation:
 *   settings.json              { "supportEmailAddress": "..." }
 *   records/<Repo>/<key>.json  the client's records
 *   queue/<name>.json          changes made on the client (JournalIndex, written by hand);
 *                              renamed <name>.handed once handed to the synchronizer
 *   archive/                   changes the synchronizer has finished with
 *   outbox/                    what InformPersonal, FixStuff and FixStuff2 were given
 * Load it from the synchronizer settings with Namespace "Stubs.ClientSystem.FileClientSynchronizer".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using Newtonsoft.Json.Linq;

namespace Stubs.ClientSystem
{
    public class ClientSettings
    {
        public string SupportEmailAddress { get; set; }
    }

    public class FileClientSynchronizer : IClientSynchronizer
    {
        private ClientSynchronizerSetup _setup;
        private SynchronizeProcessInfo _current;
        private ClientSettings _settings;

        private string Folder => Path.Combine(_setup.Settings.TempLocation, _setup.AppId);

        private string In(params string[] parts) => Path.Combine(new[] { Folder }.Concat(parts).ToArray());

        private string RecordFile(string repoName, string clientKey) => In("records", repoName, clientKey + ".json");

        /// <summary>
        /// Keeps what it is given, and reads its settings file once, so the support address is
        /// known while the client is offline too.
        /// </summary>
        public void Setup(ClientSynchronizerSetup setupInfo)
        {
            _setup = setupInfo;
            _settings = JSON.LoadFromFile<ClientSettings>(In("settings.json"));
        }

        public MessageResponse IsOnline => Directory.Exists(Folder)
            ? MessageResponse.IsSuccessful()
            : MessageResponse.HasFailed("the client folder " + Folder + " is missing.");

        public string SupportEmailAddress => _settings?.SupportEmailAddress;

        public void SetCurrentSyncInformation(SynchronizeProcessInfo info)
        {
            _current = info;
        }

        public List<JournalIndex> GetNextJournals()
        {
            if (!Directory.Exists(In("queue"))) return new List<JournalIndex>();
            return Directory.GetFiles(In("queue"), "*.json").OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f).Select(f =>
            {
                var journal = JSON.LoadFromFile<JournalIndex>(f);
                journal.JournalRecordKey = Path.GetFileNameWithoutExtension(f);
                return journal;
            }).ToList();
        }

        public void ProcessingJournal(string journalRecordKey)
        {
            var file = In("queue", journalRecordKey + ".json");
            if (File.Exists(file)) File.Move(file, Path.ChangeExtension(file, ".handed"));
        }

        public void ArchieveJournal(string journalRecordKey)
        {
            Directory.CreateDirectory(In("archive"));
            foreach (var file in new[] { ".handed", ".json" }.Select(x => In("queue", journalRecordKey + x)).Where(File.Exists))
                File.Move(file, In("archive", journalRecordKey + ".json"));
        }

        public void CleanUpArchives()
        {
            if (Directory.Exists(In("archive")))
                foreach (var file in Directory.GetFiles(In("archive"))) File.Delete(file);
        }

        public KeyResponse AddNewItem(string repoName, string itemJson)
        {
            var clientKey = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(In("records", repoName));
            File.WriteAllText(RecordFile(repoName, clientKey), JObject.Parse(itemJson).ToString());
            return KeyResponse.ClientKeyReturned(clientKey);
        }

        public KeyResponse UpdateItem(string repoName, string clientKey, string itemJson)
        {
            if (!File.Exists(RecordFile(repoName, clientKey)))
                return KeyResponse.HasError($"{_setup.AppId} has no {repoName} record {clientKey}.");
            File.WriteAllText(RecordFile(repoName, clientKey), JObject.Parse(itemJson).ToString());
            return KeyResponse.ClientKeyReturned(clientKey);
        }

        public MessageResponse DeleteItem(string repoName, string clientKey)
        {
            File.Delete(RecordFile(repoName, clientKey));
            return MessageResponse.IsSuccessful();
        }

        /// <summary>
        /// Copies the client's record onto the core item; null when the record is gone.
        /// </summary>
        public JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem)
        {
            var file = RecordFile(journal.RepoName, journal.ItemKey);
            if (!File.Exists(file)) return null;
            foreach (var property in JObject.Parse(File.ReadAllText(file)).Properties().Where(p => p.Name != "keys" && p.Name != "coreKey"))
                coreItem[property.Name] = property.Value;
            return coreItem;
        }

        public void AfterUpdateToCoreItemJournal(string repoName, string key, JObject coreItem)
        {
            var file = RecordFile(repoName, coreItem.ToObject<EntityRecord>().GetKey(_setup.AppId));
            if (!File.Exists(file)) return;
            var record = JObject.Parse(File.ReadAllText(file));
            record["coreKey"] = key;
            File.WriteAllText(file, record.ToString());
        }

        /// <summary>
        /// Runs this class's own public method named by the runner, with the runner's parameters.
        /// </summary>
        public void RunMethod(RunnerInfo runner)
        {
            var method = GetType().GetMethod(runner.MethodName, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMethodException(GetType().Name, runner.MethodName);
            runner.Results = method.Invoke(this, runner.Parameters.ToArray());
            runner.EndDate = DateTime.Now;
        }

        public string CreateQueueTable()
        {
            Directory.CreateDirectory(In("queue"));
            return "queue ready";
        }

        public void InformPersonal(SynchronizeProcessInfo info) => ToOutbox("InformPersonal", info);

        public void FixStuff(Dictionary<string, string> att) => ToOutbox("FixStuff", att);

        public void FixStuff2(Dictionary<string, string> att) => ToOutbox("FixStuff2", att);

        private void ToOutbox(string kind, object given)
        {
            JSON.DumpToFile(In("outbox", $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{kind}.json"), given);
        }

        public bool StopCoreJournals() => false;

        public void Dispose() { }
    }
}
