/*
 * Forces failures into the sync path and checks how Processor retries them, sets them aside and
 * reports them. FailingClient wraps a loaded IClientSynchronizer in a proxy so that one chosen
 * method throws while the others reach the real client; tests swap it into
 * processor.ClientSynchronizers before calling the jobs. The journal files show the life cycle: a
 * failing item becomes .Issue with a growing SyncAttempts, then .ERROR with an .ERRORINFO at the
 * third attempt, when the error mail and the InformPersonal outbox file are written. Offline
 * clients, an offline core, unreadable files and unknown senders each have their own checked path.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using CORE.Synchronizer;
using CORE.Synchronizing;
using LWP.Business;
using Newtonsoft.Json.Linq;
using Xunit;
using static CORE.Tests.StandIns;

namespace CORE.Tests
{
    /// <summary>
    /// Passes every call on to a loaded client, but throws the given message from one member, after
    /// running the given action; with no message that member is passed on too.
    /// </summary>
    public class FailingClient : RealProxy
    {
        /// <summary>
        /// The real client that receives every call this proxy does not fail.
        /// </summary>
        private readonly IClientSynchronizer _inner;
        /// <summary>
        /// Compared with each call's MethodName; only this member is failed or preceded by _before.
        /// </summary>
        private readonly string _member;
        /// <summary>
        /// When this is null the member is passed on to _inner after _before runs.
        /// </summary>
        private readonly string _message;
        /// <summary>
        /// Runs before the member whether or not it fails; one test uses it with a ManualResetEvent
        /// to make two clients wait on each other.
        /// </summary>
        private readonly Action _before;

        /// <summary>
        /// The proxy is built for the IClientSynchronizer interface, which is what lets Wrap cast
        /// the transparent proxy to it.
        /// </summary>
        private FailingClient(IClientSynchronizer inner, string member, string message, Action before) : base(typeof(IClientSynchronizer))
        {
            _inner = inner;
            _member = member;
            _message = message;
            _before = before;
        }

        public static IClientSynchronizer Wrap(IClientSynchronizer inner, string member, string message, Action before = null) =>
            (IClientSynchronizer)new FailingClient(inner, member, message, before).GetTransparentProxy();

        /// <summary>
        /// Every interface call arrives here as a message. It is answered with a ReturnMessage that
        /// holds either the result or an exception, and the proxy throws that exception to the
        /// caller.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            if (call.MethodName == _member) _before?.Invoke();
            // Matching is by name only, so every overload of the member fails the same way.
            if (call.MethodName == _member && _message != null) return new ReturnMessage(new Exception(_message), call);
            try
            {
                // Passes null out arguments with a count of zero, so only the return value goes
                // back to the caller.
                return new ReturnMessage(call.MethodBase.Invoke(_inner, call.Args), null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps whatever the inner client throws; unwrapping it gives the
                // caller the real exception and message.
                return new ReturnMessage(ex.InnerException, call);
            }
        }
    }

    [Collection("stand-ins")]
    public class ErrorPathTests
    {
        private readonly StandIns _standIns;

        public ErrorPathTests(StandIns standIns)
        {
            _standIns = standIns;
            standIns.Reset();
        }

        private static string CoreQueue => Path.Combine(Journals, ServiceCode);

        private static JournalRecord Only(string folder, string pattern) => JSON.LoadFromFile<JournalRecord>(Files(folder, pattern).Single());

        /// <summary>
        /// Matches mails by recipient and by the start of the subject; the empty default matches
        /// any subject.
        /// </summary>
        private static bool Mailed(string to, string subjectStart = "") =>
            Outbox().Any(mail => (string)mail["toEmail"] == to && ((string)mail["subject"]).StartsWith(subjectStart));

        /// <summary>
        /// A client counts as told of a failure once an outbox file ending in -InformPersonal.json
        /// exists.
        /// </summary>
        private static bool InformedPersonal(string client) =>
            Files(Path.Combine(Clients, client, "outbox"), "*-InformPersonal.json").Any();

        [Fact]
        public void A_client_change_failing_on_its_way_to_core_is_retried_then_set_aside_with_e_mails()
        {
            var processor = new Processor();
            // UpdateCoreJournalItem fails every time, so each ProcessCoreJournals pass is one more
            // attempt on the same queued change.
            processor.ClientSynchronizers["ClientA"] = FailingClient.Wrap(processor.ClientSynchronizers["ClientA"], "UpdateCoreJournalItem", "client read failed");
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann" });
            processor.RetrieveJournalsFromClients();

            processor.ProcessCoreJournals();
            // First failure: the journal becomes .Issue with SyncAttempts 1 and the message in
            // LastError.
            var issue = Only(CoreQueue, "*.Issue");
            Assert.Equal(1, issue.SyncAttempts);
            Assert.Contains("client read failed", issue.LastError);
            processor.ProcessCoreJournals();
            Assert.Equal(2, Only(CoreQueue, "*.Issue").SyncAttempts);
            // After two attempts nothing has been sent to the client yet.
            Assert.False(InformedPersonal("ClientA"));

            // Third attempt: SyncAttempts 3 turns the item into .ERROR. The .ERRORINFO and the
            // error mail can appear later, hence WaitFor.
            processor.ProcessCoreJournals();
            Assert.Equal(3, Only(CoreQueue, "*.ERROR").SyncAttempts);
            CoreJobsTests.WaitFor(() => Files(CoreQueue, "*.ERRORINFO").Any() && Mailed("errors@sync.example"));
            Assert.True(InformedPersonal("ClientA"));
            Assert.Empty(Files(CoreQueue, "*.Issue"));

            // A message that starts with StopError: sets the change aside at its first attempt, so
            // a second .ERROR appears with no .Issue before it.
            processor.ClientSynchronizers["ClientA"] = FailingClient.Wrap(processor.ClientSynchronizers["ClientA"], "UpdateCoreJournalItem", "StopError: order is locked");
            ClientChange("ClientA", "Patient", "a2", new { name = "Bea" });
            processor.RetrieveJournalsFromClients();
            processor.ProcessCoreJournals();
            Assert.Equal(2, Files(CoreQueue, "*.ERROR").Length);
            Assert.Empty(Files(CoreQueue, "*.Issue"));
            CoreJobsTests.WaitFor(() => Files(CoreQueue, "*.ERRORINFO").Length == 2 && Outbox().Count(mail => (string)mail["toEmail"] == "errors@sync.example") == 2);
        }

        [Fact]
        public void A_core_change_failing_on_a_client_is_retried_then_set_aside_with_e_mails()
        {
            var processor = new Processor();
            // The core record points ClientB at key gone, which ClientB does not hold, so every
            // client pass fails for ClientB only.
            processor.Core.Upsert<JObject>("Patient", new JObject() { ["name"] = "Ann", ["keys"] = new JObject() { ["ClientB"] = "gone" } }, true);
            processor.RetrieveJournalsFromService();
            var clientB = Path.Combine(Journals, "ClientB");

            processor.ProcessClientJournals();
            var issue = Only(clientB, "*.Issue");
            Assert.Equal(1, issue.SyncAttempts);
            Assert.Contains("ClientB has no Patient record gone", issue.LastError);
            processor.ProcessClientJournals();
            Assert.False(InformedPersonal("ClientB"));
            processor.ProcessClientJournals();

            Assert.Equal(3, Only(clientB, "*.ERROR").SyncAttempts);
            Assert.Single(Files(clientB, "*.ERRORINFO"));
            Assert.True(InformedPersonal("ClientB"));
            // The error mail goes to the error address only, and ClientB's support address gets
            // nothing.
            Assert.True(Mailed("errors@sync.example", "Error Synchronizing to ClientB"));
            Assert.False(Mailed("clientb@support.example"));
        }

        [Fact]
        public void A_core_delete_failing_on_a_client_is_set_aside_at_its_third_attempt()
        {
            var processor = new Processor();
            processor.ClientSynchronizers["ClientB"] = FailingClient.Wrap(processor.ClientSynchronizers["ClientB"], "DeleteItem", "cannot delete");
            // SyncAttempts starts at 2, so one failing pass is the third attempt and goes straight
            // to .ERROR.
            var delete = new JournalRecord() { RepoName = "Patient", CoreKey = "k1", CrudAction = "delete", SyncAttempts = 2 };
            delete.SetKey("ClientB", "b1");
            JSON.DumpToFile(Path.Combine(Journals, "ClientB", "delete.Journal"), delete);

            processor.ProcessClientJournals();
            Assert.Equal(3, Only(Path.Combine(Journals, "ClientB"), "*.ERROR").SyncAttempts);
            Assert.True(Mailed("errors@sync.example", "Error Synchronizing to ClientB"));
        }

        [Fact]
        public void A_client_failing_while_another_client_works_reports_its_own_change()
        {
            var processor = new Processor();
            processor.Core.Upsert<JObject>("Patient", new JObject() { ["name"] = "Ann" }, true);
            processor.RetrieveJournalsFromService();
            var queued = Files(Path.Combine(Journals, "ClientA"), "*.Journal").Single();
            var journal = JSON.LoadFromFile<JournalRecord>(queued);
            // ClientA's journal is set to two attempts, so this pass is its last. ClientA's
            // failing add first waits up to ten seconds for ClientB to start adding, yet the
            // .ERRORINFO still has to name ClientA.
            journal.SyncAttempts = 2;
            JSON.DumpToFile(queued, journal);
            var clientBAdding = new ManualResetEvent(false);
            processor.ClientSynchronizers["ClientB"] = FailingClient.Wrap(processor.ClientSynchronizers["ClientB"], "AddNewItem", null, () => clientBAdding.Set());
            processor.ClientSynchronizers["ClientA"] = FailingClient.Wrap(processor.ClientSynchronizers["ClientA"], "AddNewItem", "client add failed", () => clientBAdding.WaitOne(10000));

            processor.ProcessClientJournals();
            var info = JObject.Parse(File.ReadAllText(Files(Path.Combine(Journals, "ClientA"), "*.ERRORINFO").Single()));
            Assert.Equal("ClientA", (string)info["to"]);
            Assert.True(Mailed("errors@sync.example", "Error Synchronizing to ClientA"));
        }

        [Fact]
        public void An_offline_client_has_its_changes_skipped_with_one_notice_and_a_back_online_notice()
        {
            var processor = new Processor();
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann" });
            processor.RetrieveJournalsFromClients();
            var folder = Path.Combine(Clients, "ClientA");
            // Moving the folder away takes ClientA offline without losing its files, and moving it
            // back restores it.
            Directory.Move(folder, folder + ".away");

            // The offline client's change is skipped as .Issue with SyncAttempts left at 0, and
            // one OFFLINE mail goes to both the client's address and the error address.
            processor.ProcessCoreJournals();
            var skipped = Only(CoreQueue, "*.Issue");
            Assert.Equal("ClientA is Offline!", skipped.LastError);
            Assert.Equal(0, skipped.SyncAttempts);
            Assert.True(Mailed("clienta@support.example", "ClientA: OFFLINE!"));
            Assert.True(Mailed("errors@sync.example", "ClientA: OFFLINE!"));
            // Further passes while the client is offline send no new mail and count no attempt, so
            // the outbox stays at 2 mails.
            processor.ProcessCoreJournals();
            processor.ProcessClientJournals();
            Assert.Equal(2, Outbox().Count);
            Assert.Equal(0, Only(CoreQueue, "*.Issue").SyncAttempts);

            Directory.Move(folder + ".away", folder);
            // The next client pass finds ClientA back and mails that, and the core pass then syncs
            // the skipped change.
            processor.ProcessClientJournals();
            Assert.True(Mailed("errors@sync.example", "ClientA: back ONLINE!"));
            processor.ProcessCoreJournals();
            Assert.Single(Files(CoreQueue, "*.Synced"));
        }

        [Fact]
        public void With_core_offline_a_pass_stops_quietly_and_core_coming_back_is_mailed()
        {
            var processor = new Processor();
            Assert.True(processor.IsCoreOnline());
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann" });

            _standIns.WhileCoreStopped(() =>
            {
                // With core stopped, a pass returns without throwing, leaving the client's change
                // in its queue and core's queue empty.
                processor.DoSyncProcess();
                Assert.False(processor.IsCoreOnline());
            });
            Assert.Single(Files(Path.Combine(Clients, "ClientA", "queue"), "*.json"));
            Assert.Empty(Files(CoreQueue));

            // The next successful online check mails that core is back, with the service code in
            // the subject.
            Assert.True(processor.IsCoreOnline());
            Assert.True(Mailed("errors@sync.example", "CORE [" + ServiceCode + "]: back ONLINE!"));
        }

        [Fact]
        public void Unreadable_files_and_changes_from_unknown_clients_are_set_aside_and_the_rest_is_processed()
        {
            var processor = new Processor();
            ClientChange("ClientA", "Patient", "a1", new { name = "Ann" });
            processor.RetrieveJournalsFromClients();
            // An empty .Journal cannot be read, and the ClientZ journal names a client that is not
            // loaded; both sit beside the real change.
            File.WriteAllText(Path.Combine(CoreQueue, "000-broken.Journal"), "");
            JSON.DumpToFile(Path.Combine(CoreQueue, "000-unknown.Journal"), new JournalRecord() { From = "ClientZ", RepoName = "Patient", ItemLocation = "Patient", ItemKey = "z1" });

            // After two passes the broken file is .ERROR and the unknown sender stays .Issue with
            // its message. The real change is still synced, and the broken file name is posted to
            // the status log.
            processor.ProcessCoreJournals();
            processor.ProcessCoreJournals();
            Assert.True(File.Exists(Path.Combine(CoreQueue, "000-broken.ERROR")));
            Assert.Single(Files(CoreQueue, "*.Synced"));
            Assert.Equal("ClientZ is not loaded!", Only(CoreQueue, "*.Issue").LastError);
            var log = Path.Combine(CoreData, "slack.log");
            CoreJobsTests.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("000-broken.Journal"));

            // A second broken file with the same name becomes .1.ERROR rather than replacing the
            // first one.
            File.WriteAllText(Path.Combine(CoreQueue, "000-broken.Journal"), "");
            processor.ProcessCoreJournals();
            Assert.True(File.Exists(Path.Combine(CoreQueue, "000-broken.1.ERROR")));

            // An empty .Runner in ClientA's queue must not stop the client pass from adding the
            // change on ClientB.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Journals, "ClientA")).FullName, "bad.Runner"), "");
            processor.ProcessClientJournals();
            Assert.Equal("Ann", (string)ClientRecord("ClientB", "Patient", ClientRecordKeys("ClientB", "Patient").Single())["name"]);
        }
    }
}
