/*
 * Posts log entries to a Slack incoming webhook, after first passing each one to an optional
 * chained logger. Each level is checked against DoPosting and then its own flag. A message that
 * passes is prefixed with the client name and a tag (ERR, EVT or MSG), wrapped in a Payload and
 * sent as a form field named payload. Instances come only from Start, and every post reads the
 * proxy file and blocks until the webhook answers.
 */
using CORE.Interfaces;
using CORE.Settings;
using LWP.Business;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using static CORE.Synchronizer.Slack.SlackLogger;

namespace CORE.Synchronizer.Slack
{
    public class SlackLogger : ILogger
    {
        /// <summary>
        /// DoPosting turns off posting for all levels at once; by default errors and events are
        /// posted and plain messages are not.
        /// </summary>
        public class SlackSettings
        {
            public string ClientName { get; set; }
            public bool UseProxy { get; set; } = false;
            public Uri Hook { get; set; }
            public bool DoPosting { get; set; } = true;
            public bool DoMessages { get; set; } = false;
            public bool DoEvents { get; set; } = true;
            public bool DoErrors { get; set; } = true;

        }

        public class Payload
        {
            [JsonProperty("channel")]
            public string Channel { get; set; }
            [JsonProperty("username")]
            public string Username { get; set; }
            [JsonProperty("text")]
            public string Text { get; set; }
        }

        public SlackSettings Settings { get; set; }
        /// <summary>
        /// Set by SetOtherLogger. It receives every entry before the Slack flags are checked, so it
        /// still logs when posting is off.
        /// </summary>
        private ILogger OtherLogger;

        private SlackLogger() { }

        /// <summary>
        /// The private constructor makes this the only way to create a logger. Settings must be
        /// supplied, because every logging method reads it without a null check.
        /// </summary>
        public static SlackLogger Start(SlackSettings Settings)
        {
            var logger = new SlackLogger();
            logger.Settings = Settings;

            return logger;

        }

        public void LogError(Exception exp)
        {
            if (OtherLogger != null)
                OtherLogger.LogError(exp);

            if (!Settings.DoPosting)
                return;


            if (!Settings.DoErrors)
                return;

            // Only the exception's message and stack trace are sent, not its type or inner
            // exceptions.
            var message = $"> `{Settings.ClientName}` \n ```ERR: \n {exp.Message} \n\n Stack: {exp.StackTrace}```";

            PostMessage(message);
        }

        public void LogError(string message)
        {
            if (OtherLogger != null)
                OtherLogger.LogError(message);


            if (!Settings.DoPosting)
                return;

            if (!Settings.DoErrors)
                return;

            message = $"> `{Settings.ClientName}` \n ```ERR: \n {message}```";

            PostMessage(message);
        }

        public void LogEvent(string message)
        {
            if (OtherLogger != null)
                OtherLogger.LogEvent(message);

            if (!Settings.DoPosting)
                return;

            if (!Settings.DoEvents)
                return;

            message = $"> `{Settings.ClientName}` \n ```EVT: {message}```";

            PostMessage(message);
        }

        public void LogMessage(string message)
        {
            if (OtherLogger != null)
                OtherLogger.LogMessage(message);

            if (!Settings.DoPosting)
                return;

            if (!Settings.DoMessages)
                return;

            message = $"> `{Settings.ClientName}` \n ```MSG: {message}```";
            PostMessage(message);
        }
        /// <summary>
        /// Posts at once, ignoring DoPosting and every level flag.
        /// </summary>
        public void PostNow(string message)
        {
            message = $"> `{Settings.ClientName}` \n ```MSG: {message}```";
            PostMessage(message);
        }


        /// <summary>
        /// Wraps the text in a payload addressed to the fixed channel "Loggin", with the client
        /// name as the user name.
        /// </summary>
        public void PostMessage(string text)
        {
            var payload = new Payload()
            {
                Channel = "Loggin",
                Username = Settings.ClientName,
                Text = text
            };

            PostMessage(payload);
        }
        private void PostMessage(Payload payload)
        {
            Post(Settings.Hook, Settings.UseProxy, payload);
        }

        /// <summary>
        /// Posts a payload to a webhook as the form field payload; SlackClient posts through here
        /// too.
        /// </summary>
        internal static void Post(Uri hook, bool useProxy, object payload)
        {
            string payloadJson = JSON.Serialize(payload);

            using (WebClient client = new WebClient())
            {
                NameValueCollection data = new NameValueCollection();
                data["payload"] = payloadJson;

                // ProxySettings.Json is resolved against the current directory and read again on
                // every post. Without a user name, local addresses bypass the proxy; with one,
                // every address goes through the proxy using the given credentials.
                if (useProxy)
                {
                    var proxySett = JSON.LoadFromFile<ProxySettings>("ProxySettings.Json");
                    if (proxySett != null)
                    {
                        if (string.IsNullOrEmpty(proxySett.UserName))
                        {
                            client.Proxy = new WebProxy(proxySett.Url, true);
                        }
                        else
                            client.Proxy = new WebProxy(proxySett.Url, false, null, new NetworkCredential(proxySett.UserName, proxySett.Password));
                    }

                }

                // UploadValues sends the form URL-encoded and blocks until the webhook replies; a
                // failed request throws to the caller.
                client.UploadValues(hook, "POST", data);
            }
        }

        public void SetOtherLogger(ILogger logger)
        {
            OtherLogger = logger;
        }
    }
}
