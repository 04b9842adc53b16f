/*
 * Checks library pieces on their own, outside the shared fixture. It covers JSON file and string
 * handling, JObject, string, exception, enum and time-zone helpers, DataTable encryption and TK5
 * string encoding. It also covers the SafeConnector HTTP client against a local HttpListener,
 * CommandLog files and the rules of model classes. Each test builds its own inputs, temporary
 * folders or local ports, and the Listener answers a fixed list of statuses in turn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CORE;
using CORE.Encryption;
using CORE.Encryption.Extensions;
using CORE.Exceptions;
using CORE.Repositories;
using CORE.Settings;
using CORE.Support;
using CORE.Synchronizing;
using LWP.Business;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CORE.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void L1_Json_round_trips_through_files_and_strings_in_camel_case()
        {
            // A new GUID folder under the temp path holds the file; DumpToFile has to create that
            // folder, as the read that follows shows.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
            JSON.DumpToFile(file, new BusinessSetting() { Name = "A", LibraryFile = "a.dll" });
            // Property names are written in camel case, and a missing file loads as null rather
            // than throwing.
            Assert.Contains("\"libraryFile\": \"a.dll\"", File.ReadAllText(file));
            Assert.Equal("a.dll", JSON.LoadFromFile<BusinessSetting>(file).LibraryFile);
            Assert.Null(JSON.LoadFromFile<BusinessSetting>(file + ".missing"));

            // Deserialize also camel-cases the keys of a JObject, so FirstName is read back as
            // firstName.
            var item = JSON.Deserialize<JObject>("{\"FirstName\":\"Ann\"}");
            Assert.Equal("Ann", (string)item["firstName"]);
        }

        [Fact]
        public void L2_JObject_access_ignores_case_and_helpers_work()
        {
            var jo = new JObject() { ["firstName"] = "Ann" };
            // Get and Set match keys regardless of case, Set on an existing key replaces its
            // value, and Get of a missing key gives null.
            Assert.Equal("Ann", (string)jo.Get("FirstName"));
            jo.Set("FirstName", "Bea");
            Assert.Equal("Bea", (string)jo["firstName"]);
            jo.Set("Other", 1);
            Assert.Null(jo.Get("missing"));

            // StripMask keeps only the digits, and GetInnerException returns the deepest inner
            // exception.
            Assert.Equal("5551234567", "(555) 123-4567".StripMask());
            Assert.Equal("inner", new Exception("a", new Exception("b", new Exception("inner"))).GetInnerException().Message);
            Assert.Equal("Between", CORE.Repositories.Enums.FilterOperators.Between.EnumToString());
            var utc = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // Worked example: 12:00 UTC moved to a +02:00 offset gives 14:00, and reducing takes
            // the offset off to give 10:00, for both a UTC and an unspecified time. A zone that
            // cannot be read leaves the time unchanged.
            Assert.Equal(14, utc.ToUserTimeZone("2020-01-01T00:00:00+02:00").Hour);
            Assert.Equal(10, utc.ReduceUserTimeZone("2020-01-01T00:00:00+02:00").Hour);
            Assert.Equal(10, new DateTime(2020, 1, 1, 12, 0, 0).ReduceUserTimeZone("2020-01-01T00:00:00+02:00").Hour);
            Assert.Equal(utc, utc.ToUserTimeZone("not a zone"));
        }

        private static DataTable Table()
        {
            // Two rows, the second with an empty City, so the tests can see how an empty cell is
            // handled.
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("City");
            table.Rows.Add("Ann", "Oslo");
            table.Rows.Add("Bea", "");
            return table;
        }

        [Fact]
        public void L3_Aes_tables_encrypt_and_decrypt_all_ignored_and_only_columns()
        {
            // Encryption changes non-empty cells but leaves the empty City empty, and decrypting
            // with the same two arguments gives the text back.
            var encrypted = Table().AESEncrypt("IV", "secret");
            Assert.NotEqual("Ann", encrypted.Rows[0]["Name"]);
            Assert.Equal("", encrypted.Rows[1]["City"]);
            var decrypted = encrypted.AESDecrypt("IV", "secret");
            Assert.Equal("Ann", decrypted.Rows[0]["Name"]);
            Assert.Equal("Oslo", decrypted.Rows[0]["City"]);

            // Ignore encrypts every column except City, Only encrypts just City, and the matching
            // decrypt call reverses each one.
            var ignored = Table().AESEncryptIgnore("IV", 42, "City");
            Assert.Equal("Oslo", ignored.Rows[0]["City"]);
            Assert.Equal("Bea", ignored.AESDecryptIgnore("IV", 42, "City").Rows[1]["Name"]);

            var only = Table().AESEncryptOnly("IV", 42, "City");
            Assert.Equal("Ann", only.Rows[0]["Name"]);
            Assert.Equal("Oslo", only.AESDecryptOnly("IV", 42, "City").Rows[0]["City"]);

            // Column names match regardless of case, so city still selects City. An unknown column
            // throws ArgumentException, and decrypting with another key throws.
            Assert.NotEqual("Oslo", Table().AESEncryptOnly("IV", 42, "city").Rows[0]["City"]);
            Assert.Throws<ArgumentException>(() => Table().AESEncryptIgnore("IV", 42, "Missing"));
            Assert.ThrowsAny<Exception>(() => encrypted.AESDecrypt("IV", "wrong key"));
        }

        [Fact]
        public void L4_Tk5_encodes_and_decodes_strings()
        {
            // A non-ASCII string round-trips; text that was never encoded comes back unchanged,
            // and null gives an empty string.
            var encoded = TK5Cryptography.EncodeString("Hello, Wörld!");
            Assert.NotEqual("Hello, Wörld!", encoded);
            Assert.Equal("Hello, Wörld!", TK5Cryptography.DecodeString(encoded));
            Assert.Equal("plain", TK5Cryptography.DecodeString("plain"));
            Assert.Equal(string.Empty, TK5Cryptography.DecodeString(null));
        }

        /// <summary>
        /// Answers each request on 127.0.0.1 with the next status in turn, and records the cookies.
        /// </summary>
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// One entry per answered request, null when the request had no Cookie header; read it
            /// only after the call has completed.
            /// </summary>
            public readonly List<string> Cookies = new List<string>();
            public string Url { get; }

            public Listener(params int[] statuses)
            {
                // FreePort chooses the port, and an HttpListener prefix has to end with a slash.
                Url = $"http://127.0.0.1:{StandIns.FreePort()}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // The answering loop runs on its own task and stops after one request per status,
                // so any request beyond the list gets no answer.
                Task.Run(() =>
                {
                    foreach (var status in statuses)
                    {
                        var context = _listener.GetContext();
                        Cookies.Add(context.Request.Headers["Cookie"]);
                        var bytes = Encoding.UTF8.GetBytes("{\"name\":\"ok\"}");
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Closing the listener makes a pending GetContext throw, which ends the answering
            /// task.
            /// </summary>
            public void Dispose() => _listener.Close();
        }

        [Fact]
        public void L5_SafeConnector_sends_the_session_and_reads_json()
        {
            using (var listener = new Listener(200, 200))
            using (var connector = new SafeConnector("sid|abc", listener.Url))
            {
                // The session string reaches the server as the cookie sid=abc, and the JSON body
                // is read into a BusinessSetting.
                var result = connector.PostAsync<BusinessSetting>("api/x", new { a = 1 }).Result;
                Assert.Equal("ok", result.Name);
                Assert.Contains("sid=abc", listener.Cookies[0]);
                // WebClientEx takes the second of the two answers from the same listener.
                Assert.Contains("ok", new CORE.Synchronizer.WebClientEx().DownloadString(listener.Url));
            }
        }

        [Fact]
        public void L5_SafeConnector_fails_a_409_at_once_and_retries_a_500()
        {
            using (var listener = new Listener(409))
            using (var connector = new SafeConnector(null, listener.Url))
            {
                // A 409 fails at once with a not Ready message and the status code in Data, after
                // exactly one request.
                var ex = Assert.ThrowsAny<Exception>(() => connector.GetAsync("x").GetAwaiter().GetResult());
                Assert.Contains("not Ready", ex.Message);
                Assert.Equal(HttpStatusCode.Conflict, ex.Data["StatusCode"]);
                Assert.Single(listener.Cookies);
            }
            using (var listener = new Listener(500, 200))
            using (var connector = new SafeConnector(null, listener.Url))
            {
                // A 500 is retried and the second request gets 200, so two requests reach the
                // listener.
                Assert.Contains("ok", connector.GetAsync("x").Result);
                Assert.Equal(2, listener.Cookies.Count);
            }
            // This TCP listener accepts connections but never replies. With a one-second timeout
            // the request has to cancel, and finishing in under ten seconds shows the timed-out
            // request was not retried.
            var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (var connector = new SafeConnector(null, $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", TimeSpan.FromSeconds(1)))
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                Assert.ThrowsAny<OperationCanceledException>(() => connector.GetAsync("x").GetAwaiter().GetResult());
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "a timed-out request was retried: " + watch.Elapsed);
            }
            silent.Stop();
        }

        [Fact]
        public void L6_CommandLog_keeps_state_resumes_a_pending_file_and_finishes()
        {
            var name = "Test" + Guid.NewGuid().ToString("N");
            // Start with a new name writes _name.Pending beside the library, and the properties
            // set and events logged afterwards are kept in that file.
            var log = CommandLog.Start(name);
            log.Arguments = new Dictionary<string, string>() { { "a", "1" } };
            log.Progress = "half";
            log.LogEvent("first line");
            var folder = Path.GetDirectoryName(typeof(CommandLog).Assembly.Location);
            var pending = Path.Combine(folder, "_" + name + ".Pending");
            Assert.True(File.Exists(pending));

            // Starting again with the same name resumes from the pending file and restores
            // Progress and Arguments. Finish writes name.Complete with the logged lines and
            // status, then removes the pending file.
            var resumed = CommandLog.Start(name);
            Assert.Equal("half", resumed.Progress);
            Assert.Equal("1", resumed.Arguments["a"]);
            resumed.Status = "done";
            resumed.Finish();
            var complete = File.ReadAllText(Path.Combine(folder, name + ".Complete"));
            Assert.Contains("first line", complete);
            Assert.Contains("\"status\": \"done\"", complete);
            Assert.False(File.Exists(pending));

            foreach (var header in new[] { "", "{ \"progress\": \"ha" })
            {
                File.WriteAllText(pending, header + "\n/***\nkept line\n");
                Assert.Null(CommandLog.Start(name).Progress);
                Assert.Contains("kept line", File.ReadAllText(pending));
            }
        }

        [Fact]
        public void L8_Models_keep_their_rules()
        {
            var journal = new JournalRecord() { Priority = 5, RepoName = "Jobs", ItemLocation = "Job/s", ItemKey = "7" };
            // Title is the priority as three digits, the repository, then ItemLocation without the
            // slash and the item key, so 5, Jobs, Job/s and 7 give 005-Jobs.Jobs-7; once CoreKey
            // is set, the title uses it instead.
            Assert.Equal("005-Jobs.Jobs-7", journal.Title);
            journal.CoreKey = "abc";
            Assert.Equal("005-Jobs.abc", journal.Title);
            // SetKey and GetKey ignore case, so the second SetKey replaces the first; an unknown
            // client gives an empty string.
            journal.SetKey("ClientA", "1");
            journal.SetKey("clienta", "2");
            Assert.Equal("2", journal.GetKey("CLIENTA"));
            Assert.Equal(string.Empty, journal.GetKey("other"));
            Assert.Equal("000-Jobs-SetClientKey-42", new RepositoryItemKeyInfo() { RepoName = "Jobs", Key = "42" }.Title);

            var info = new SynchronizeProcessInfo(journal);
            // LogError marks the info as failed and keeps the exception message.
            info.LogError(new Exception("boom"));
            Assert.True(info.HasError);
            Assert.Equal("boom", info.Message);

            var filter = QueryFieldFilterInfo.BetweenDates("D", DateTime.MinValue, DateTime.MaxValue);
            // BetweenDates holds three values, and Clone copies the list, so adding to the clone
            // leaves the original at three.
            var clone = filter.Clone();
            clone.Values.Add(1);
            Assert.Equal(3, filter.Values.Count);
            Assert.Empty(QueryFieldFilterInfo.IsNotNull("Key").Values);

            // CoreAPILocation is lower-cased when set, Globals starts non-null, and WebSiteLink
            // gains a trailing slash.
            var settings = new SynchronizerSettings() { CoreAPILocation = "HTTP://Core/" };
            Assert.Equal("http://core/", settings.CoreAPILocation);
            Assert.NotNull(settings.Globals);
            Assert.Equal("http://site/", new ServiceSettings() { WebSiteLink = "http://site" }.WebSiteLink);
            // ClientException.Fill puts its first argument on a From: line of the message.
            Assert.Contains("From:    A", ClientException.Fill("A", "b", "c").Message);
        }
    }
}
