/*
 * Drives a Processor through the client-side jobs against shared folders and checks what lands in
 * each client folder, the core queue and the core record store. Each test writes a change with
 * ClientChange, then calls the Processor steps in the order the sync needs: retrieve journals from
 * clients into the core queue, process core journals into core records and other clients' queues,
 * then process client journals onto each client. ClientToCore bundles the first half of that path
 * and returns the key core gave the record. The other tests cover the online check, a full Start
 * pass, fix commands and loading extra synchronizer settings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CORE.Settings;
using CORE.Synchronizer;
using CORE.Synchronizing;
using LWP.Business;
using Newtonsoft.Json.Linq;
using Xunit;
using static CORE.Tests.StandIns;

namespace CORE.Tests
{
    /// <summary>
    /// Sharing this collection with the other fixture-based test classes stops xUnit from running
    /// them in parallel, since they all read and write the same folders.
    /// </summary>
    [Collection("stand-ins")]
    public class ClientJobsTests
    {
        public ClientJobsTests(StandIns standIns)
        {
            // xUnit creates a new instance for each Fact, so Reset runs before every test, and the
            // tests expect to find no files left by another test.
            standIns.Reset();
        }

        /// <summary>
        /// Core's own queue is the journals folder named after the service code; changes retrieved
        /// from clients wait here as .Journal files and end up as .Synced or .Issue.
        /// </summary>
        private static string CoreQueue => Path.Combine(Journals, ServiceCode);

        /// <summary>
        /// Carries ClientA's change to core as the buttons Retrieve Journals From Clients and
        /// Process Journal for Core do, and answers the core key.
        /// </summary>
        private static string ClientToCore(Processor processor)
        {
            // CleanUp sits between retrieving and processing, as the two buttons do; Single fails
            // the test unless exactly one Patient record exists on core, so this helper only works
            // while a single record is in play.
            processor.RetrieveJournalsFromClients();
            processor.CleanUp();
            processor.ProcessCoreJournals();
            return Path.GetFileNameWithoutExtension(Files(Path.Combine(CoreData, "records", "Patient"), "*.json").Single());
        }

        [Fact]
        public void S5_Each_client_is_reported_online_or_offline()
        {
            // Removing ClientB's folder is what makes it offline; the result has one line per
            // client, with ClientA first.
            Directory.Delete(Path.Combine(Clients, "ClientB"), true);
            var lines = new Processor().CheckClientsAreOnline();
            Assert.Equal("ClientA is Online.", lines[0]);
            Assert.StartsWith("ClientB is OFFLINE: the client folder", lines[1]);
        }

        [Fact]
        public void S8_S9_A_client_change_reaches_core_and_the_other_client_queue()
        {
            var processor = new Processor();
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann" });
            processor.RetrieveJournalsFromClients();
            // After retrieval the change sits in core's queue with its sender in From, and the
            // client's queue file is renamed to .handed rather than removed.
            var queued = JSON.LoadFromFile<JournalRecord>(Files(CoreQueue, "*.Journal").Single());
            Assert.Equal("ClientA", queued.From);
            Assert.True(File.Exists(Path.Combine(Clients, "ClientA", "queue", "change-a1.handed")));
            Assert.Equal(1, processor.HowManyPendingJournalForCore());

            // Processing the core queue creates the core record under a new key and stores
            // ClientA's local key a1 under keys. It forwards a journal with that core key to
            // ClientB only, marks the queue item .Synced, archives the client change and writes
            // the core key back onto ClientA's record.
            processor.ProcessCoreJournals();
            var key = Path.GetFileNameWithoutExtension(Files(Path.Combine(CoreData, "records", "Patient")).Single());
            var record = CoreRecord("Patient", key);
            Assert.Equal("Ann", (string)record["name"]);
            Assert.Equal("a1", (string)record["keys"]["ClientA"]);
            Assert.Equal(key, JSON.LoadFromFile<JournalRecord>(Files(Path.Combine(Journals, "ClientB"), "*.Journal").Single()).CoreKey);
            Assert.Empty(Files(Path.Combine(Journals, "ClientA"), "*.Journal"));
            Assert.Single(Files(CoreQueue, "*.Synced"));
            Assert.Single(Files(Path.Combine(Clients, "ClientA", "archive")));
            Assert.Equal(key, (string)ClientRecord("ClientA", "Patient", "a1")["coreKey"]);
        }

        [Fact]
        public void S9_A_change_whose_client_record_is_gone_is_archived_on_both_sides()
        {
            var processor = new Processor();
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann" });
            // Deleting the client record before retrieval leaves the journal with nothing to read.
            // Processing then writes no core record and queues nothing for ClientB, yet both the
            // core item and the client change are still archived.
            File.Delete(Path.Combine(Clients, "ClientA", "records", "Patient", "a1.json"));
            processor.RetrieveJournalsFromClients();
            processor.ProcessCoreJournals();
            Assert.Empty(Files(Path.Combine(CoreData, "records", "Patient")));
            Assert.Single(Files(CoreQueue, "*.Synced"));
            Assert.Single(Files(Path.Combine(Clients, "ClientA", "archive")));
            Assert.Empty(Files(Path.Combine(Journals, "ClientB")));
        }

        [Fact]
        public void S7_Core_changes_add_update_and_delete_on_the_client_and_runners_run()
        {
            var processor = new Processor();
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann" });
            var key = ClientToCore(processor);

            // The first client pass adds the record on ClientB under a key that ClientB chooses,
            // and that key is stored back in the core record's keys map.
            processor.ProcessClientJournals();
            var bKey = ClientRecordKeys("ClientB", "Patient").Single();
            Assert.Equal("Ann", (string)ClientRecord("ClientB", "Patient", bKey)["name"]);
            Assert.Equal(bKey, (string)CoreRecord("Patient", key)["keys"]["ClientB"]);

            // A second change to the same client key a1 has to update the existing ClientB record,
            // so ClientB still holds exactly one Patient key after the pass.
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann Lee" });
            ClientToCore(processor);
            processor.ProcessClientJournals();
            Assert.Equal(bKey, ClientRecordKeys("ClientB", "Patient").Single());
            Assert.Equal("Ann Lee", (string)ClientRecord("ClientB", "Patient", bKey)["name"]);

            // A delete journal and a runner are dropped straight into core's folders, and
            // RetrieveJournalsFromService moves them into client queues. The next client pass then
            // removes the ClientB record and runs CreateQueueTable, which creates ClientB's queue
            // folder and consumes the .Runner file.
            JSON.DumpToFile(Path.Combine(CoreData, "journals", "delete.json"), new { repoName = "Patient", coreKey = key, crudAction = "delete" });
            JSON.DumpToFile(Path.Combine(CoreData, "runners", "r1.json"), new { clientName = "ClientB", methodName = "CreateQueueTable" });
            processor.RetrieveJournalsFromService();
            processor.ProcessClientJournals();
            Assert.Empty(ClientRecordKeys("ClientB", "Patient"));
            Assert.True(Directory.Exists(Path.Combine(Clients, "ClientB", "queue")));
            Assert.Empty(Files(Path.Combine(Journals, "ClientB"), "*.Runner"));
        }

        [Fact]
        public void S2_One_start_pass_carries_a_change_from_client_A_through_core_to_client_B()
        {
            // The success marker is deleted first, so if it exists after Stop, the Start pass
            // wrote it.
            var success = Path.Combine(AppFolder, "Logs", "SyncService.CurrentLog.Success");
            File.Delete(success);
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann" });
            var processor = new Processor();
            // By the time Stop returns, the whole pass has run and the change from ClientA has
            // been added on ClientB.
            processor.Start();
            processor.Stop();
            var bKey = ClientRecordKeys("ClientB", "Patient").Single();
            Assert.Equal("Ann", (string)ClientRecord("ClientB", "Patient", bKey)["name"]);
            Assert.True(File.Exists(success));
        }

        [Fact]
        public void S14_Fix_bad_orders_reaches_FixStuff_and_FixStuff2_of_each_client()
        {
            var processor = new Processor();
            // OID and ORIGREC are empty and MakeNewSample is true; the test checks that this flag
            // reaches the outbox as makeNewSample.
            var commands = new Dictionary<string, string> { { "OID", "" }, { "ORIGREC", "" }, { "MakeNewSample", "true" } };
            foreach (var item in processor.ClientSynchronizers)
            {
                // Core journals are processed between FixStuff and FixStuff2. Each client ends
                // with exactly two outbox files, and the second one carries the flag.
                item.Value.FixStuff(commands);
                processor.CleanUp();
                processor.ProcessCoreJournals();
                item.Value.FixStuff2(commands);
            }
            foreach (var client in new[] { "ClientA", "ClientB" })
            {
                var outbox = Files(Path.Combine(Clients, client, "outbox"));
                Assert.Equal(2, outbox.Length);
                Assert.Equal("true", (string)JObject.Parse(File.ReadAllText(outbox[1]))["makeNewSample"]);
            }
        }

        [Fact]
        public void S16_Core_json_files_add_synchronizers_a_repeated_name_is_left_out_and_an_unknown_connector_keeps_the_built_in_one()
        {
            // The extra settings file adds ClientC and repeats ClientA, both pointing at the test
            // client library.
            var extra = Path.Combine(AppFolder, "extra.CORE.json");
            var library = Path.Combine(AppFolder, "ClientSystem.dll");
            JSON.DumpToFile(extra, new AllBusinessSetting()
            {
                Synchronizers = new[] { "ClientC", "ClientA" }.Select(name => new BusinessSetting()
                    { Name = name, LibraryFile = library, Namespace = "Stubs.ClientSystem.FileClientSynchronizer" }).ToList()
            });
            var settingsFile = Path.Combine(AppFolder, "CORE.Synchronizer.Settings.Json");
            var original = File.ReadAllText(settingsFile);
            // The finally block restores the settings file and deletes the extra file even when an
            // assert fails, because later tests load the same settings.
            try
            {
                // The keys come out as ClientA, ClientB, ClientC: the repeated ClientA does not
                // appear twice, and the new name follows the built-in ones.
                Assert.Equal(new[] { "ClientA", "ClientB", "ClientC" }, new Processor().ClientSynchronizers.Keys.ToArray());

                var settings = JSON.Deserialize<SynchronizerSettings>(original);
                // The library has no type by this name, yet the Processor still reaches core and
                // keeps three synchronizers.
                settings.CoreConnector = new BusinessSetting() { LibraryFile = library, Namespace = "Stubs.ClientSystem.NoSuchConnector" };
                JSON.DumpToFile(settingsFile, settings);
                var processor = new Processor();
                Assert.True(processor.IsCoreOnline());
                Assert.Equal(3, processor.ClientSynchronizers.Count);
            }
            finally
            {
                File.Delete(extra);
                File.WriteAllText(settingsFile, original);
            }
        }
    }
}
