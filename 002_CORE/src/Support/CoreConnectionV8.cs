/*
 * Client of the CORE web service, built on SafeConnector. It logs in with a LoginRequest and then
 * carries the session as SafeConnector's "name|value" cookie; each member calls one service route.
 * A service that cannot be reached raises CoreOfflineException, so callers can skip their work.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using CORE.Exceptions;
using CORE.Interfaces;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;

namespace CORE.Support
{
    public class CoreConnectionV8
    {
        private string _location;
        private string _user;
        private string _password;
        private bool _useProxy;
        private SafeConnector _connector;
        private string _serviceCode;
        private ILogManager _logger;

        public CoreConnectionV8() { }

        public CoreConnectionV8(string location, string user, string password, bool loginNow, bool useProxy)
        {
            Setup(location, user, password, loginNow, useProxy);
        }

        /// <summary>
        /// Keeps the connection details; with loginNow the log-in happens here, otherwise on the
        /// first call that needs the session.
        /// </summary>
        public void Setup(string location, string user, string password, bool loginNow, bool useProxy)
        {
            _location = location;
            _user = user;
            _password = password;
            _useProxy = useProxy;
            ResetLogin();
            if (loginNow)
                Call("api/auth/login", c => Task.FromResult(true));
        }

        public void SetLogger(ILogManager logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Drops the session, so the next call logs in again.
        /// </summary>
        public void ResetLogin()
        {
            _connector?.Dispose();
            _connector = null;
        }

        /// <summary>
        /// Read from the service once, then kept, so the name of the service stays the same while
        /// it is offline.
        /// </summary>
        public string ServiceCode
        {
            get
            {
                if (_serviceCode == null)
                    _serviceCode = Call("api/sync/servicecode", c => c.GetAsync<string>("api/sync/servicecode"));
                return _serviceCode;
            }
        }

        /// <summary>
        /// With checkLogin the question goes through the session, so a refused log-in fails it too.
        /// </summary>
        public bool IsOnline(bool checkLogin)
        {
            return Call("api/sync/online", c => c.GetAsync<bool>("api/sync/online"), checkLogin);
        }

        public List<JournalRecord> GetServiceJournals(int count)
        {
            return Call("api/sync/journals", c => c.GetAsync<List<JournalRecord>>("api/sync/journals?count=" + count));
        }

        public List<RunnerInfo> GetServiceRunners(int count)
        {
            return Call("api/sync/runners", c => c.GetAsync<List<RunnerInfo>>("api/sync/runners?count=" + count));
        }

        public bool ArchiveJournal(string key)
        {
            return Call("api/sync/archive", c => c.PostAsync<bool>("api/sync/archive?key=" + Uri.EscapeDataString(key ?? ""), null));
        }

        public long Count(string repoName, List<QueryFieldFilterInfo> filters)
        {
            return Call("api/repo/count", c => c.PostAsync<long>(RepoRoute(repoName) + "/count", filters));
        }

        public QueryResult Query(string repoName, List<QueryFieldFilterInfo> filters)
        {
            return Call("api/repo/query", c => c.PostAsync<QueryResult>(RepoRoute(repoName) + "/query", filters));
        }

        public QueryResult Query(QueryFilterInfo query)
        {
            return Call("api/query", c => c.PostAsync<QueryResult>("api/query", query));
        }

        /// <summary>
        /// Null when the repository holds no record with that key.
        /// </summary>
        public JObject Get(string repoName, string key)
        {
            return Call("api/repo/get", c => c.GetAsync<JObject>(RepoRoute(repoName) + "/" + Uri.EscapeDataString(key ?? "")));
        }

        /// <summary>
        /// The record that holds this client key for the client, a new blank one when there is
        /// none, or null when core declines the record.
        /// </summary>
        public JObject GetOrNewByClientKey(string repoName, string clientName, string clientKey)
        {
            var request = new ClientKeyRequest() { RepositoryName = repoName, ClientName = clientName, ClientKey = clientKey };
            return Call("api/repo/byclientkey", c => c.PostAsync<JObject>("api/repo/byclientkey", request));
        }

        public T Upsert<T>(string repoName, JObject item, bool canJournalize)
        {
            return Call("api/repo/upsert", c => c.PostAsync<T>(RepoRoute(repoName) + "?canJournalize=" + canJournalize, item));
        }

        /// <summary>
        /// Returns the core key of the stored record, or text starting with ERROR.
        /// </summary>
        public string SendJournal(JournalRecord journal)
        {
            return Call("api/sync/journal", c => c.PostAsync<string>("api/sync/journal", journal));
        }

        public void UpsertClientKey(RepositoryItemKeyInfo info)
        {
            Call("api/sync/clientkey", c => c.PostAsync<bool>("api/sync/clientkey", info));
        }

        public void SendEmail(EmailSendRequest request)
        {
            Call("api/email/send", c => c.PostAsync<bool>("api/email/send", request));
        }

        public void TellCoreToCleanUp()
        {
            Call("api/sync/cleanup", c => c.PostAsync<bool>("api/sync/cleanup", null));
        }

        public void ProcessNotifications()
        {
            Call("api/notifications/process", c => c.PostAsync<bool>("api/notifications/process", null));
        }

        private static string RepoRoute(string repoName)
        {
            return "api/repo/" + Uri.EscapeDataString(repoName ?? "");
        }

        /// <summary>
        /// Logs in on first use and keeps the session cookie for the calls that follow.
        /// </summary>
        private SafeConnector Connector
        {
            get
            {
                if (_connector == null)
                {
                    using (var login = new SafeConnector(null, _location, null, _useProxy))
                    {
                        var request = new LoginRequest() { UserName = _user, Password = _password, Grant_Type = "password" };
                        var response = login.PostAsync<ActionResponse>("api/auth/login", request).GetAwaiter().GetResult();
                        if (response == null || !response.IsSuccessful)
                            throw new Exception("CORE refused the log in: " + response?.Message);
                        _connector = new SafeConnector(Convert.ToString(response.Result), _location, null, _useProxy);
                    }
                }
                return _connector;
            }
        }

        /// <summary>
        /// Logs the route, then makes the call; an unreachable service becomes CoreOfflineException.
        /// Without a proxy, the port is tried first, so a stopped service fails at once instead of
        /// after SafeConnector's retries.
        /// </summary>
        private T Call<T>(string route, Func<SafeConnector, Task<T>> call, bool withSession = true)
        {
            _logger?.LogMessage("CORE call: " + route);
            if (!_useProxy && !IsReachable())
                throw new CoreOfflineException("CORE at " + _location + " cannot be reached.");
            try
            {
                if (withSession)
                    return call(Connector).GetAwaiter().GetResult();
                using (var anonymous = new SafeConnector(null, _location, null, _useProxy))
                    return call(anonymous).GetAwaiter().GetResult();
            }
            catch (HttpRequestException ex)
            {
                throw new CoreOfflineException("CORE at " + _location + " cannot be reached: " + ex.Message, ex);
            }
            catch (TaskCanceledException ex)
            {
                throw new CoreOfflineException("CORE at " + _location + " did not answer in time.", ex);
            }
        }

        private bool IsReachable()
        {
            try
            {
                var uri = new Uri(_location);
                using (var tcp = new TcpClient())
                    return tcp.ConnectAsync(uri.Host, uri.Port).Wait(3000) && tcp.Connected;
            }
            catch
            {
                return false;
            }
        }
    }
}
