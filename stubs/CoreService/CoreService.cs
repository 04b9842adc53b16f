/*
 * STAND-IN, not the real CORE web service: a small HTTP service on 127.0.0.1 that serves the routes
 * CoreConnectionV8 calls, keeping records, journals, runners, notifications and e-mails as JSON
 * files in a data folder, and that also stands in for a Slack incoming webhook (POST /slack), whose
 * messages it appends to slack.log in the same folder.
 *
 *   mono CoreService.exe <port> <data folder>
 *
 * Data folder: settings.json (service code, user, password, notification address; written with
 * defaults when missing), records/<Repo>/<key>.json, journals/*.json and runners/*.json (queued,
 * oldest first; a file written there by hand is served the same way), outbox/*.json (e-mails),
 * notifications/*.json (changes not yet mailed) and slack.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using CORE;
using CORE.Repositories;
using CORE.Repositories.Enums;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using LWP.Business;
using Newtonsoft.Json.Linq;

namespace Stubs.CoreService
{
    /// <summary>
    /// Listens on a background task and answers each request on a further task, but routing and
    /// file work run under one lock, one request at a time. A route's result goes back as JSON with
    /// status 200, UnauthorizedAccessException becomes 401, and any other exception becomes 500,
    /// each with the exception message as the body. Only POST /slack, the log-in and the online
    /// check work without a session. Every other route needs the coresession cookie that Login
    /// issues, and Login's Result carries it as "coresession|id" for CoreConnectionV8. Sessions are
    /// held only in memory, so after a restart an old cookie gets 401.
    /// </summary>
    public class ServiceSettings
    {
        public string ServiceCode { get; set; } = "STUBCORE";
        public string UserName { get; set; } = "sync";
        public string Password { get; set; } = "sync-pass";
        public string NotificationEmail { get; set; } = "changes@core.example";
    }

    public class CoreServiceHost : IDisposable
    {
        private const string SessionCookie = "coresession";
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly object _lock = new object();
        private readonly string _data;
        private int _sequence;

        public CoreServiceHost(int port, string dataFolder)
        {
            _data = Path.GetFullPath(dataFolder);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: CoreService.exe <port> <data folder>");
                return;
            }
            var host = new CoreServiceHost(int.Parse(args[0]), args[1]);
            host.Start();
            Console.WriteLine($"CORE service stand-in on http://127.0.0.1:{args[0]}/ with data in {host._data}");
            Thread.Sleep(Timeout.Infinite);
        }

        public ServiceSettings Settings
        {
            get
            {
                var file = Path.Combine(_data, "settings.json");
                if (!File.Exists(file)) JSON.DumpToFile(file, new ServiceSettings());
                return JSON.LoadFromFile<ServiceSettings>(file);
            }
        }

        public void Start()
        {
            Directory.CreateDirectory(_data);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    Task.Run(() => Answer(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                object result;
                lock (_lock) result = Route(context.Request, response, body);
                Write(response, 200, JSON.Serialize(result));
            }
            catch (UnauthorizedAccessException ex)
            {
                Write(response, 401, ex.Message);
            }
            catch (Exception ex)
            {
                Write(response, 500, ex.Message);
            }
        }

        private static void Write(HttpListenerResponse response, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private object Route(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            var path = request.Url.AbsolutePath.Trim('/');
            var query = request.QueryString;
            var post = request.HttpMethod == "POST";

            if (post && path == "slack") return PostToSlack(body);
            if (post && path == "api/auth/login") return Login(JSON.Deserialize<LoginRequest>(body), response);
            if (path == "api/sync/online") return true;

            var session = request.Cookies[SessionCookie];
            if (session == null || !_sessions.Contains(session.Value))
                throw new UnauthorizedAccessException("Log in first.");

            switch (path)
            {
                case "api/sync/servicecode": return Settings.ServiceCode;
                case "api/sync/journals": return Queued<JournalRecord>("journals", int.Parse(query["count"])).Select(ServeJournal).ToList();
                case "api/sync/runners": return Queued<RunnerInfo>("runners", int.Parse(query["count"])).Select(x => { x.Item2.FromKey = x.Item1; return x.Item2; }).ToList();
                case "api/sync/archive": return Archive(query["key"]);
                case "api/sync/cleanup": return CleanUp();
                case "api/sync/journal": return StoreJournal(JSON.Deserialize<JournalRecord>(body));
                case "api/sync/clientkey": return StoreClientKey(JSON.Deserialize<RepositoryItemKeyInfo>(body));
                case "api/email/send": return SendEmail(JSON.Deserialize<EmailSendRequest>(body));
                case "api/notifications/process": return ProcessNotifications();
                case "api/repo/byclientkey": return GetOrNewByClientKey(JSON.Deserialize<ClientKeyRequest>(body));
                case "api/query": return Query(JSON.Deserialize<QueryFilterInfo>(body));
            }

            var parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (parts.Length >= 3 && parts[0] == "api" && parts[1] == "repo")
            {
                var repo = parts[2];
                if (parts.Length == 3 && post) return Upsert(repo, JSON.Deserialize<JObject>(body), bool.Parse(query["canJournalize"] ?? "false"));
                if (parts.Length == 4 && post && parts[3] == "count") return Filter(repo, JSON.Deserialize<List<QueryFieldFilterInfo>>(body)).LongCount();
                if (parts.Length == 4 && post && parts[3] == "query")
                    return Query(new QueryFilterInfo() { ResourceName = repo, Filters = JSON.Deserialize<List<QueryFieldFilterInfo>>(body), NumberPerPage = int.MaxValue });
                if (parts.Length == 4 && !post) return Load(repo, parts[3]);
            }
            throw new InvalidOperationException("No route " + request.HttpMethod + " /" + path);
        }

        private ActionResponse Login(LoginRequest login, HttpListenerResponse response)
        {
            var settings = Settings;
            if (login == null || login.UserName != settings.UserName || login.Password != settings.Password)
                return new ActionResponse() { IsSuccessful = false, Message = "Wrong user name or password." };
            var session = Guid.NewGuid().ToString("N");
            _sessions.Add(session);
            response.Headers.Add("Set-Cookie", $"{SessionCookie}={session}; path=/");
            return new ActionResponse() { IsSuccessful = true, Result = SessionCookie + "|" + session };
        }

        private bool PostToSlack(string body)
        {
            var payload = JObject.Parse(HttpUtility.ParseQueryString(body)["payload"]);
            File.AppendAllText(Path.Combine(_data, "slack.log"),
                $"[{DateTime.Now:s}] #{payload["channel"]} {payload["username"]}: {payload["text"]}\n");
            return true;
        }

        #region records
        private string RecordFile(string repo, string key) => Path.Combine(_data, "records", repo, key + ".json");

        private JObject Load(string repo, string key)
        {
            var file = RecordFile(repo, key);
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
        }

        private IEnumerable<JObject> Records(string repo)
        {
            var folder = Path.Combine(_data, "records", repo ?? "");
            if (!Directory.Exists(folder)) return Enumerable.Empty<JObject>();
            return Directory.GetFiles(folder, "*.json").OrderBy(f => f).Select(f => JObject.Parse(File.ReadAllText(f)));
        }

        /// <summary>
        /// Fills the fields every record has, stores it and remembers the change as a notification.
        /// </summary>
        private JObject Save(string repo, JObject record, string action)
        {
            if (string.IsNullOrEmpty((string)record["key"])) record["key"] = Guid.NewGuid().ToString("N");
            var key = (string)record["key"];
            if (string.IsNullOrEmpty((string)record["id"])) record["id"] = key;
            if (record["clientKey"] == null) record["clientKey"] = "";
            if (string.IsNullOrEmpty((string)record["creationDate"])) record["creationDate"] = DateTime.UtcNow.ToString("o");
            if (!(record["errors"] is JArray)) record["errors"] = new JArray();
            if (!(record["keys"] is JObject)) record["keys"] = new JObject();
            Directory.CreateDirectory(Path.GetDirectoryName(RecordFile(repo, key)));
            File.WriteAllText(RecordFile(repo, key), record.ToString());
            JSON.DumpToFile(NewFile("notifications"), new { repoName = repo, key, action, stamp = DateTime.UtcNow });
            return record;
        }

        private JObject Upsert(string repo, JObject item, bool canJournalize)
        {
            var key = (string)item.Get("key");
            var record = (string.IsNullOrEmpty(key) ? null : Load(repo, key)) ?? new JObject();
            var action = record.Count == 0 ? "add" : "update";
            record.Merge(item);
            record = Save(repo, record, action);
            if (canJournalize)
            {
                var journal = new JournalRecord() { RepoName = repo, CoreKey = (string)record["key"], ItemKey = (string)record["key"], ItemLocation = repo, CrudAction = action, RepoItem = record };
                JSON.DumpToFile(NewFile("journals"), journal);
            }
            return record;
        }

        private JObject GetOrNewByClientKey(ClientKeyRequest request)
        {
            var found = Records(request.RepositoryName).FirstOrDefault(r => string.Equals(ClientKeyOf(r, request.ClientName), request.ClientKey));
            return found ?? new JObject() { ["errors"] = new JArray() };
        }

        private static string ClientKeyOf(JObject record, string clientName)
        {
            var keys = record["keys"] as JObject;
            return (string)keys?.Properties().FirstOrDefault(p => string.Equals(p.Name, clientName, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        private static void SetClientKey(JObject record, string clientName, string clientKey)
        {
            var keys = (JObject)record["keys"];
            keys.Properties().Where(p => string.Equals(p.Name, clientName, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(p => p.Remove());
            keys[clientName] = clientKey;
        }

        /// <summary>
        /// Stores the record a client change carries: its fields over the stored ones, and the
        /// sender's key for it. Answers the core key, or ERROR text.
        /// </summary>
        private string StoreJournal(JournalRecord journal)
        {
            if (journal?.RepoItem == null || string.IsNullOrEmpty(journal.RepoName))
                return "ERROR: the journal carries no record.";
            var item = journal.RepoItem;
            var key = (string)item.Get("key");
            var record = (string.IsNullOrEmpty(key) ? null : Load(journal.RepoName, key)) ?? new JObject() { ["key"] = key };
            var action = record["keys"] == null ? "add" : "update";
            foreach (var property in item.Properties().Where(p => p.Name != "keys"))
                record[property.Name] = property.Value;
            if (!(record["keys"] is JObject)) record["keys"] = new JObject();
            SetClientKey(record, journal.From, journal.ItemKey);
            return (string)Save(journal.RepoName, record, action)["key"];
        }

        private bool StoreClientKey(RepositoryItemKeyInfo info)
        {
            var record = Load(info.RepoName, info.Key);
            if (record == null) return false;
            SetClientKey(record, info.ClientName, info.ClientKey);
            Save(info.RepoName, record, "clientkey");
            return true;
        }

        private IEnumerable<JObject> Filter(string repo, List<QueryFieldFilterInfo> filters)
        {
            return Records(repo).Where(r => (filters ?? new List<QueryFieldFilterInfo>()).All(f => Matches(r, f)));
        }

        private static bool Matches(JObject record, QueryFieldFilterInfo filter)
        {
            var value = record.Get(filter.FieldName);
            var present = value != null && value.Type != JTokenType.Null;
            switch (filter.Operator)
            {
                case FilterOperators.IsNotNull: return present;
                case FilterOperators.IsNull: return !present;
                case FilterOperators.Equals: return present && string.Equals(value.ToString(), Convert.ToString(filter.Values[0]), StringComparison.OrdinalIgnoreCase);
                default: throw new NotSupportedException("The stand-in does not filter with " + filter.Operator);
            }
        }

        private QueryResult Query(QueryFilterInfo query)
        {
            var all = Filter(query.ResourceName, query.Filters).ToList();
            var page = Math.Max(query.PageNumber, 1);
            return new QueryResult()
            {
                Data = all.Skip((int)Math.Min(int.MaxValue, (long)(page - 1) * query.NumberPerPage)).Take(query.NumberPerPage).ToList(),
                TotalItems = all.Count,
                IsPaged = true,
                PageNumber = page
            };
        }
        #endregion

        #region journals and runners
        private string NewFile(string folder)
        {
            Directory.CreateDirectory(Path.Combine(_data, folder));
            return Path.Combine(_data, folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Interlocked.Increment(ref _sequence):000000}.json");
        }

        /// <summary>
        /// Queued files, oldest first, each with its key: the file name.
        /// </summary>
        private List<Tuple<string, T>> Queued<T>(string folder, int count)
        {
            var path = Path.Combine(_data, folder);
            if (!Directory.Exists(path)) return new List<Tuple<string, T>>();
            return Directory.GetFiles(path, "*.json").OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f).Take(count)
                .Select(f => Tuple.Create(Path.GetFileNameWithoutExtension(f), JSON.LoadFromFile<T>(f))).ToList();
        }

        /// <summary>
        /// A journal written by hand may name only the record: its keys come from the stored record.
        /// </summary>
        private JournalRecord ServeJournal(Tuple<string, JournalRecord> queued)
        {
            var journal = queued.Item2;
            journal.JournalRecordKey = queued.Item1;
            if (string.IsNullOrEmpty(journal.ItemKey)) journal.ItemKey = journal.CoreKey;
            var record = string.IsNullOrEmpty(journal.CoreKey) ? null : Load(journal.RepoName, journal.CoreKey);
            if (journal.Keys.Count == 0 && record?["keys"] is JObject keys)
                foreach (var p in keys.Properties()) journal.SetKey(p.Name, (string)p.Value);
            return journal;
        }

        private bool Archive(string key)
        {
            foreach (var folder in new[] { "journals", "runners" })
            {
                var file = Path.Combine(_data, folder, key + ".json");
                if (!File.Exists(file)) continue;
                File.Move(file, Path.ChangeExtension(file, ".archived"));
                return true;
            }
            return false;
        }

        private bool CleanUp()
        {
            foreach (var folder in new[] { "journals", "runners" })
                if (Directory.Exists(Path.Combine(_data, folder)))
                    foreach (var file in Directory.GetFiles(Path.Combine(_data, folder), "*.archived")) File.Delete(file);
            return true;
        }
        #endregion

        #region e-mail
        private bool SendEmail(EmailSendRequest email)
        {
            JSON.DumpToFile(NewFile("outbox"), email);
            return true;
        }

        private bool ProcessNotifications()
        {
            var folder = Path.Combine(_data, "notifications");
            if (!Directory.Exists(folder)) return true;
            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f))
            {
                var change = JObject.Parse(File.ReadAllText(file));
                SendEmail(new EmailSendRequest()
                {
                    Template = "ChangeNotification.txt",
                    Subject = $"{change["action"]}: {change["repoName"]}.{change["key"]}",
                    ToEmail = Settings.NotificationEmail,
                    Parameters = change.ToObject<Dictionary<string, object>>()
                });
                File.Delete(file);
            }
            return true;
        }
        #endregion
    }
}
