/*
 * Posts one message to a Slack incoming webhook as a Payload in the form field named payload, the
 * way SlackLogger posts its own. The proxy is read from ProxySettings.Json when the synchronizer
 * settings ask for one.
 */
using CORE.Settings;
using CORE.Synchronizing;
using LWP.Business;
using System.Collections.Specialized;
using System.Net;

namespace CORE.Synchronizer.Slack
{
    public class SlackClient
    {
        private readonly string _hook;
        private readonly SynchronizerSettings _settings;

        public SlackClient(string hook, SynchronizerSettings settings)
        {
            _hook = hook;
            _settings = settings;
        }

        public void PostMessage(string text, string username, string channel)
        {
            var payload = new Payload()
            {
                Channel = channel,
                Username = username,
                Text = text
            };

            using (WebClient client = new WebClient())
            {
                NameValueCollection data = new NameValueCollection();
                data["payload"] = JSON.Serialize(payload);

                if (_settings.UseProxy)
                {
                    var proxySett = JSON.LoadFromFile<ProxySettings>("ProxySettings.Json");
                    if (proxySett != null)
                    {
                        if (string.IsNullOrEmpty(proxySett.UserName))
                            client.Proxy = new WebProxy(proxySett.Url, true);
                        else
                            client.Proxy = new WebProxy(proxySett.Url, false, null, new NetworkCredential(proxySett.UserName, proxySett.Password));
                    }
                }

                client.UploadValues(_hook, "POST", data);
            }
        }
    }
}
