/*
 * Posts one message to a Slack incoming webhook as a Payload, through the same post as SlackLogger
 * (form field payload, proxy from ProxySettings.Json when the synchronizer settings ask for one).
 */
using CORE.Synchronizing;
using System;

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

            SlackLogger.Post(new Uri(_hook), _settings.UseProxy, payload);
        }
    }
}
