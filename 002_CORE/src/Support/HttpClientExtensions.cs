/*
 * Adds JSON helpers to HttpClient and HttpContent. The post and put helpers serialize the body
 * with the shared JSON serializer into UTF-8 application/json content. ReadAsAsync reads the whole
 * body as a string and deserializes it to T. SafeConnector calls these for every JSON request and
 * typed response.
 */
using CORE.Support;
using LWP.Business;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace CORE.Support
{
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client, string requestUrl, T theObj)
        {
            var content = new StringContent(JSON.Serialize(theObj), Encoding.UTF8, "application/json");
            return client.PostAsync(requestUrl, content);
        }

        public static Task<HttpResponseMessage> PutAsJsonAsync<T>(this HttpClient client, string requestUrl, T theObj)
        {
            var content = new StringContent(JSON.Serialize(theObj), Encoding.UTF8, "application/json");
            return client.PutAsync(requestUrl, content);
        }

        public static async Task<T> ReadAsAsync<T>(this HttpContent content)
        {
            return JSON.Deserialize<T>(await content.ReadAsStringAsync());
        }
    }
}
