/*
 * Checks the core-facing jobs of Processor, and two static helpers, against the running core
 * service of the shared fixture. The jobs covered are the online check, moving core journals and
 * runners into client queues, mailing stored changes, posting status messages and the raw core
 * connection. WaitFor polls for work finished on another thread. SaveGlobals rewrites the globals
 * file that the online check is expected to read, and one test runs its last check inside
 * WhileCoreStopped so that the connection fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CORE.Support;
using CORE.Synchronizer;
using LWP.Business;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CORE.Tests
{
    [Collection("stand-ins")]
    public class CoreJobsTests
    {
        private readonly StandIns _standIns;

        public CoreJobsTests(StandIns standIns)
        {
            _standIns = standIns;
            standIns.Reset();
        }

        /// <summary>
        /// Polls up to 100 times with a 100 ms sleep each time, about ten seconds in all, then
        /// asserts once more, so a condition that never comes true fails the test instead of
        /// hanging it.
        /// </summary>
        internal static void WaitFor(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        private static void SaveGlobals(long testOrderCounts)
        {
            // The in-memory Globals are cleared before the file is rewritten; the test that
            // follows expects the next online check to use the count just written.
            Common.Globals.Clear();
            JSON.DumpToFile(Path.Combine(StandIns.AppFolder, StandIns.ServiceCode + "_Globals.json"), new { testOrderCounts });
        }

        [Fact]
        public void S4_Core_is_online_when_up_and_ready_and_offline_without_a_throw_when_stopped()
        {
            var processor = new Processor();
            processor.ResetCoreLogin();
            Assert.True(processor.IsCoreOnline());

            // Two TestOrder records are stored, so a saved count of 3 is reported offline and 2
            // online; the file keeps the count as saved.
            processor.Core.Upsert<JObject>("TestOrder", new JObject() { ["name"] = "one" }, false);
            processor.Core.Upsert<JObject>("TestOrder", new JObject() { ["name"] = "two" }, false);
            SaveGlobals(3);
            Assert.False(processor.IsCoreOnline());
            SaveGlobals(2);
            Assert.True(processor.IsCoreOnline());
            var saved = JSON.LoadFromFile<JObject>(Path.Combine(StandIns.AppFolder, StandIns.ServiceCode + "_Globals.json"));
            Assert.Equal(2, (long)saved["testOrderCounts"]);

            _standIns.WhileCoreStopped(() =>
            {
                // After ResetCoreLogin the check has to reach the stopped service, and it returns
                // false rather than throwing.
                processor.ResetCoreLogin();
                Assert.False(processor.IsCoreOnline());
            });
        }

        [Fact]
        public void S6_Core_changes_and_runners_land_in_client_queues_and_are_archived_on_core()
        {
            var processor = new Processor();
            var record = processor.Core.Upsert<JObject>("Patient", new JObject() { ["name"] = "Ann" }, true);
            // The runner names only ClientA, so only ClientA's queue gets a .Runner, while the
            // Patient change goes to both clients.
            JSON.DumpToFile(Path.Combine(StandIns.CoreData, "runners", "r1.json"), new { clientName = "ClientA", methodName = "CreateQueueTable" });

            // The first call returns true because it moved work. The second returns false, and no
            // .json is left in core's journals folder.
            Assert.True(processor.RetrieveJournalsFromService());
            foreach (var client in new[] { "ClientA", "ClientB" })
            {
                var queued = StandIns.Files(Path.Combine(StandIns.Journals, client), "*.Journal").Single();
                Assert.Equal((string)record["key"], JSON.LoadFromFile<CORE.Synchronizing.JournalRecord>(queued).CoreKey);
            }
            Assert.Single(StandIns.Files(Path.Combine(StandIns.Journals, "ClientA"), "*.Runner"));
            Assert.Empty(StandIns.Files(Path.Combine(StandIns.Journals, "ClientB"), "*.Runner"));
            Assert.Equal(new[] { "ClientA: 1", "ClientB: 1" }, processor.HowManyPendingJournalsForClients());

            Assert.False(processor.RetrieveJournalsFromService());
            Assert.Empty(StandIns.Files(Path.Combine(StandIns.CoreData, "journals"), "*.json"));
        }

        [Fact]
        public void S10_Stored_changes_are_mailed_once()
        {
            var processor = new Processor();
            processor.Core.Upsert<JObject>("Patient", new JObject() { ["name"] = "Ann" }, false);
            processor.Core.Upsert<JObject>("Patient", new JObject() { ["name"] = "Bea" }, false);

            // Each stored change yields one mail whose subject starts with the action and
            // repository; the second call sends nothing more, so each change is mailed once.
            processor.ProcessNotifications();
            Assert.Equal(2, StandIns.Outbox().Count);
            Assert.All(StandIns.Outbox(), mail => Assert.StartsWith("add: Patient.", (string)mail["subject"]));
            processor.ProcessNotifications();
            Assert.Equal(2, StandIns.Outbox().Count);
        }

        [Fact]
        public void S11_Status_messages_reach_the_slack_webhook()
        {
            var log = Path.Combine(StandIns.CoreData, "slack.log");
            var message = "Testing " + Guid.NewGuid();
            // AddToSlack does not finish before returning, so the test polls the log written by
            // the fixture's webhook for its unique message.
            StatusLogger.AddToSlack(message);
            WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(message));
        }

        [Fact]
        public void L7_Core_connection_refuses_a_wrong_password_and_gives_null_for_an_unknown_key()
        {
            var url = $"http://127.0.0.1:{StandIns.Port}/";
            // With a wrong password, IsOnline(true) throws a message containing refused, while
            // IsOnline(false) still returns true.
            var wrong = new CoreConnectionV8(url, "sync", "wrong", false, false);
            Assert.Contains("refused", Assert.ThrowsAny<Exception>(() => wrong.IsOnline(true)).Message);
            Assert.True(wrong.IsOnline(false));

            var core = new CoreConnectionV8(url, "sync", "sync-pass", true, false);
            // An unknown key gives null rather than an exception, and ServiceCode carries the
            // fixture's service code.
            Assert.Null(core.Get("Patient", "no-such-key"));
            Assert.Equal(StandIns.ServiceCode, core.ServiceCode);
        }
    }
}
