/*
 * Wraps one HttpClient, created on first use, for calls to a single base URL. It sends JSON
 * bodies, asks for JSON back and can carry a session cookie. Each public verb passes a send
 * delegate and a response reader to InvokeAsync, which builds the client if needed and turns 409
 * and other failing statuses into exceptions that carry the status code. Only after that does it
 * read the body. The delete methods check the status themselves. Every request first passes
 * through HttpRetryMessageHandler, so InvokeAsync only sees the final response after any retries.
 * Dispose releases the client and its inner handler.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using CORE.Settings;
using LWP.Business;
using Polly;

namespace CORE.Support
{
    public class SafeConnector : IDisposable
    {
        private readonly TimeSpan _timeout;
        private HttpClient _httpClient;
        private HttpClientHandler _httpClientHandler;
        private readonly string _baseUrl;

        private const string ClientUserAgent = "AdminApplicaiton";
        private const string MediaTypeJson = "application/json";
        private readonly string _sessionId;
        private readonly string _cookieName;
        /// <summary>
        /// Set from the constructor's last argument; when true, CreateHttpClient loads proxy
        /// settings from ProxySettings.Json.
        /// </summary>
        private readonly bool UseProxy;

        public SafeConnector(string sessionInfo, string baseUrl, TimeSpan? timeout = null, bool useProxy = false )
        {
            // sessionInfo is read as "name|value": "sid|abc" gives cookie name sid and value abc.
            // Only the first two parts are used, and without a pipe no cookie is sent.
            if( !String.IsNullOrEmpty( sessionInfo ) && sessionInfo.Contains("|") )
            {
                var parts = sessionInfo.Split('|');
                _sessionId = parts[1];
                _cookieName = parts[0];
            }

            // The trailing slash matters for relative request URIs: with base path /api, "items"
            // resolves to /items, but with /api/ it resolves to /api/items. baseUrl must not be
            // null here.
            _baseUrl = NormalizeBaseUrl(baseUrl);
            _timeout = timeout ?? TimeSpan.FromSeconds(90);

            UseProxy = useProxy;
        }

        /// <summary>
        /// Executes a Post request to the given uri with provided data and tries to verify that the call is succeeded.
        /// </summary>
        /// <typeparam name="T">The type of the requested object.</typeparam>
        /// <param name="uri">The uri that the request will be sent.</param>
        /// <param name="input">Simple .NET POCO object that will be serialized as json in request data.</param>
        /// <returns>The result value as a Task object.</returns>
        public virtual Task<T> PostAsync<T>(string uri, object input)
        {            
            // Both the send and the read go through InvokeAsync, so a failing status throws before
            // ReadAsAsync tries to deserialize the body.
            return InvokeAsync( client => client.PostAsJsonAsync(uri, input)
                                , response => response.Content.ReadAsAsync<T>()
                            );
        }

        /// <summary>
        /// Executes a Post request to the given uri with provided data and tries to verify that the call is succeeded. Returns the response as a string.
        /// </summary>
        /// <param name="uri">The uri that the request will be sent.</param>
        /// <param name="input">Simple .NET POCO object that will be serialized as json in request data.</param>
        /// <returns></returns>
        public Task<string> PostAsync(string uri, object input)
        {
            return InvokeAsync
                (
                     client => client.PostAsJsonAsync(uri, input),
                     response => response.Content.ReadAsStringAsync()
                );
        }

        
        /// <summary>
        /// Executes a GET request to the given uri, checks response is success and tries to read response as a string (e.x. for a text that returns in service).
        /// </summary>        
        /// <param name="url">The url that the request will be sent.</param>
        /// <returns>JSON string value as a Task object.</returns>
        public virtual Task<string> GetAsync(string url)
        {
            // The body comes back as raw text, with no JSON parsing.
            return InvokeAsync<string>(client => client.GetAsync(url), response => response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Executes a GET request to the given uri, checks response is success and tries to read response as json.
        /// </summary>
        /// <typeparam name="T">The type of the requested object.</typeparam>
        /// <param name="uri">The url that the request will be sent.</param>
        /// <returns>The result value as a Task object.</returns>
        public Task<T> GetAsync<T>(string uri)
        {
            return InvokeAsync<T>( client => client.GetAsync(uri), response => response.Content.ReadAsAsync<T>());
        }

        /// <summary>
        /// Executes a GET request to the given uri, checks response is success and tries to read response as byte array (e.x. for downloading large binary files).
        /// </summary>     
        /// <param name="uri">The url that the request will be sent.</param>
        /// <returns>The result as byte array.</returns>
        public Task<byte[]> GetByteArrayAsync(string uri)
        {
            // Reads the whole body into memory as one array.
            return InvokeAsync<byte[]>(client => client.GetAsync(uri), response => response.Content.ReadAsByteArrayAsync());
        }

        /// <summary>
        /// Executes a PUT request to the given uri with provided data and tries to verify that the call is succeeded.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="input">Simple .NET POCO object that will be serialized as json in request data.</param>
        /// <returns></returns>
        public virtual Task<string> PutAsync(string url, object input)
        {
            return InvokeAsync<string>( client => client.PutAsJsonAsync(url, input)
                , response => response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Executes a PUT request to the given uri with provided data and tries to verify that the call is succeeded.
        /// </summary>
        /// <typeparam name="T">The type of the requested object.</typeparam>
        /// <param name="url"></param>
        /// <param name="input">Simple .NET POCO object that will be serialized as json in request data.</param>
        /// <returns></returns>
        public virtual Task<T> PutAsync<T>(string url, object input)
        {
            return InvokeAsync( client => client.PutAsJsonAsync(url, input), 
                response => response.Content.ReadAsAsync<T>());
        }


        /// <summary>
        /// Executes a Delete request to the given uri with provided data and tries to verify that the call is succeeded.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public virtual async Task<string> DeleteAsync(string url)
        {
            // Unlike the other verbs, this bypasses InvokeAsync. A failing status, including 409,
            // throws HttpRequestException from EnsureSuccessStatusCode rather than the exception
            // with Data["StatusCode"]. Retries still apply because the shared client is used.
            EnsureHttpClientCreated();
            using (var response = await _httpClient.DeleteAsync(url)) { response.EnsureSuccessStatusCode(); return await response.Content.ReadAsStringAsync(); }
        }

        public virtual string Delete(string url)
        {
            EnsureHttpClientCreated();
            // Synchronous twin of DeleteAsync: blocks until both the delete and the body read
            // finish, with the same status handling.
            using (var response = _httpClient.DeleteAsync(url).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Executes a given operation and tries to verify that the call is succeeded.
        /// A 409 response means the remote side is not ready to synchronize and raises an exception,
        /// as does any other unsuccessful status code.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        private async Task<T> InvokeAsync<T>( Func<HttpClient, Task<HttpResponseMessage>> operation
                                                        , Func<HttpResponseMessage, Task<T>> actionOnResponse = null )
        {
            if( operation == null )
            {
                throw new ArgumentNullException(nameof(operation));
            }

            EnsureHttpClientCreated();

            // ConfigureAwait(false) lets the rest of the method continue on a pool thread instead
            // of the caller's context.
            var response = await operation(_httpClient)
                    .ConfigureAwait(continueOnCapturedContext: false);

            // 409 is checked before the general success test so callers can tell "not ready to
            // synchronize" apart from other errors by the message. Both exceptions store the
            // HttpStatusCode under Data["StatusCode"]. The retry handler never retries 409, so it
            // arrives here after a single attempt.
            if( response.StatusCode == HttpStatusCode.Conflict )
            {
                var ex = new Exception(string.Format("ERROR: Core is not Ready to Synchronize!\n StatusCode: {0}", response.StatusCode ) );
                ex.Data.Add( "StatusCode", response.StatusCode );
                throw ex;
            }

            // Reached only after the retry handler has given up on the status, for example after
            // four attempts for a 500.
            if( !response.IsSuccessStatusCode )
            {
                var ex = new Exception(string.Format("ERROR: Request returned an error.\n StatusCode: {0}", response.StatusCode));
                ex.Data.Add( "StatusCode", response.StatusCode );
                throw ex;
            }

            // ReSharper disable once InvertIf
            if (actionOnResponse != null)
            {
                return await actionOnResponse( response )
                        .ConfigureAwait(continueOnCapturedContext: false);
            }
            // With no reader, a successful call returns default(T), for example null for string.
            return default(T);
        }

        public virtual void Dispose()
        {
            // The client was built with disposeHandler: false, so the inner HttpClientHandler is
            // disposed here explicitly.
            _httpClientHandler?.Dispose();
            _httpClient?.Dispose();
        }

        private void CreateHttpClient()
        {
            // The container holds the session cookie for the base URL and any cookies the server
            // sets, so they go out again on later requests through this client.
            var cc = new CookieContainer();

            // GZip and Deflate responses are decompressed before the readers see them.
            _httpClientHandler = new HttpClientHandler
            {
                UseCookies = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };


            if( UseProxy )
            {
                // Read only when the client is first built; if this yields null, the handler keeps
                // its default proxy behaviour.
                var settings = JSON.LoadFromFile<ProxySettings>("ProxySettings.Json");
                if( settings != null)
                {
                    _httpClientHandler.UseProxy = true;
                    // Credentials are attached only when a user name is given. The false argument
                    // means local addresses also go through the proxy.
                    if (!string.IsNullOrEmpty(settings.UserName))
                        _httpClientHandler.Proxy = new WebProxy(settings.Url, false, null, new NetworkCredential(settings.UserName, settings.Password));
                    else
                        _httpClientHandler.Proxy = new WebProxy(settings.Url);
                }
            }

            _httpClientHandler.CookieContainer = cc;

            // The cookie is scoped to the base URL's host and path, so new Uri needs an absolute
            // base URL here.
            if( _sessionId != null ) cc.Add( new Uri( _baseUrl ), new Cookie( _cookieName, _sessionId ) );
         
            // The retry handler sits between HttpClient and the network handler, so every request,
            // including deletes, goes through the retry policy.
            _httpClient = new HttpClient(new HttpRetryMessageHandler(_httpClientHandler), disposeHandler: false)
            {
                Timeout = _timeout
            };

            if( !string.IsNullOrWhiteSpace( _baseUrl ) )
            {
                _httpClient.BaseAddress = new Uri( _baseUrl );
            }

            // Every request asks for application/json responses.
            _httpClient.DefaultRequestHeaders.Accept.Add( new MediaTypeWithQualityHeaderValue( MediaTypeJson ));
        }

        /// <summary>
        /// The client is built once per instance on first use, so proxy settings and the session
        /// cookie are fixed from then on.
        /// </summary>
        private void EnsureHttpClientCreated()
        {
            if( _httpClient == null )
            {
                CreateHttpClient();
            }
        }

        private static string ConvertToJsonString(object obj)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            return JSON.Serialize(obj);
        }

        private static string NormalizeBaseUrl(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }

        public class HttpRetryMessageHandler : DelegatingHandler
        {
            public HttpRetryMessageHandler(HttpClientHandler handler) : base(handler) { }

            /// <summary>
            /// Retries up to three times after the first attempt. It retries on
            /// HttpRequestException, on TaskCanceledException, or on any status that is neither 2xx
            /// nor 409. The waits are 3^n seconds: 3, 9 and 27, which is 39 seconds in all. If the
            /// last attempt still fails, the final response is returned or the exception is
            /// rethrown. A request cancelled by its caller or by the client's Timeout is not
            /// retried, and a wait ends when it is cancelled.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Policy
                    .Handle<HttpRequestException>()
                    .Or<TaskCanceledException>(ex => !cancellationToken.IsCancellationRequested)
                    .OrResult<HttpResponseMessage>(x => !(x.StatusCode == HttpStatusCode.Conflict || x.IsSuccessStatusCode))
                    .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(3, retryAttempt)))
                    .ExecuteAsync(token => base.SendAsync(request, token), cancellationToken);
        }

    }
}
